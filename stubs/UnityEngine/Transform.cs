// Stand-in for UnityEngine.Transform: a local pose under a parent, world values computed on demand.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue is not null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root gives 0 here, whereas Unity returns its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue is null ? 0 : parentValue.children.IndexOf(this);
        /// <summary>
        /// Enumerates a copy of the child list taken at the start, whereas Unity reads children by
        /// index as it goes, so reparenting during a loop behaves differently.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation) { localPosition = position; localRotation = rotation; }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentValue is null ? local : parentValue.TransformPoint(local);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parentValue is null ? point : parentValue.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector)
        {
            var local = localRotation * Vector3.Scale(localScale, vector);
            return parentValue is null ? local : parentValue.TransformVector(local);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var local = parentValue is null ? vector : parentValue.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRotation) * local, localScale);
        }
        static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                var parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = Divide(scale, parentScale);
            }
            if (wasActive != gameObject.activeInHierarchy) PlayerLoop.ActivationChanged(gameObject, !wasActive);
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in node.children) if (child.name == part) { next = child; break; }
                if (next is null) return null;
                node = next;
            }
            return node;
        }
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t is not null; t = t.parentValue) if (t == ancestor) return true;
            return false;
        }
    }
}
