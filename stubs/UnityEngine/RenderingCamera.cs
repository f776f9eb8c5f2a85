// Stand-in for Unity's Camera and CullingGroup: plain holders with real perspective math; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public int cullingMask = -1;
        [SerializeField] bool m_CustomProjection;
        [SerializeField] Matrix4x4 m_Projection;

        // Enabled cameras on active objects, oldest first.
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).Where(c => c.enabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

        /// <summary>
        /// Here these are private and always the full screen, unlike Unity, where pixelWidth and
        /// pixelHeight are public and follow the camera's viewport rect.
        /// </summary>
        int pixelWidth => Screen.width;
        int pixelHeight => Screen.height;
        /// <summary>
        /// Here aspect is read-only and always follows the screen, unlike Unity, where it can be
        /// set and then stays fixed until ResetAspect is called.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        public Matrix4x4 projectionMatrix
        {
            get => m_CustomProjection ? m_Projection : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set { m_Projection = value; m_CustomProjection = true; }
        }
        // View space looks down -z, as in Unity (OpenGL convention); scale is ignored.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var p = projectionMatrix;
            float x = p.m00 * view.x + p.m01 * view.y + p.m02 * view.z + p.m03;
            float y = p.m10 * view.x + p.m11 * view.y + p.m12 * view.z + p.m13;
            float w = p.m30 * view.x + p.m31 * view.y + p.m32 * view.z + p.m33;
            if (w == 0f) w = 1e-6f;
            return new Vector3((x / w + 1f) * 0.5f * pixelWidth, (y / w + 1f) * 0.5f * pixelHeight, -view.z);
        }

        // Copies the other camera's settings, its transform and its layer, as Unity does.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask;
            m_CustomProjection = other.m_CustomProjection; m_Projection = other.m_Projection;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Whether a world sphere touches this camera's view frustum.
        internal bool Sees(Vector3 center, float radius)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(center);
            float d = -v.z;
            if (d + radius < nearClipPlane || d - radius > farClipPlane) return false;
            float ty = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * aspect;
            return (Mathf.Abs(v.x) - d * tx) / Mathf.Sqrt(1 + tx * tx) <= radius
                && (Mathf.Abs(v.y) - d * ty) / Mathf.Sqrt(1 + ty * ty) <= radius;
        }

        // Unity evaluates culling groups when their camera renders; here that is once per frame after Update.
        void LateUpdate() => CullingGroup.Evaluate(this);
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;
        public BoundingSphere(Vector3 pos, float rad) { position = pos; radius = rad; }
    }

    public struct CullingGroupEvent
    {
        internal CullingGroupEvent(int index, bool visible, bool wasVisible, int distance, int previousDistance)
        { this.index = index; isVisible = visible; this.wasVisible = wasVisible; currentDistance = distance; this.previousDistance = previousDistance; }
        public int index { get; }
        public bool isVisible { get; }
        public bool wasVisible { get; }
        public int currentDistance { get; }
        public int previousDistance { get; }
    }

    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        static readonly List<CullingGroup> live = new();
        static CullingGroup() { PlayerLoop.Resetting += () => live.Clear(); }

        BoundingSphere[] spheres = Array.Empty<BoundingSphere>();
        int count;
        float[] distances = Array.Empty<float>();
        Transform referenceTransform;
        bool[] visible = Array.Empty<bool>();
        int[] bands = Array.Empty<int>();

        public CullingGroup() { live.Add(this); }

        public Camera targetCamera { get; set; }
        public StateChanged onStateChanged { get; set; }
        public bool enabled { get; set; } = true;

        public void SetBoundingSpheres(BoundingSphere[] array) { spheres = array ?? Array.Empty<BoundingSphere>(); }
        public void SetBoundingSphereCount(int count) { this.count = count; }
        public void SetBoundingDistances(float[] distances) { this.distances = (float[])(distances ?? Array.Empty<float>()).Clone(); }
        public void SetDistanceReferencePoint(Transform transform) { referenceTransform = transform; }
        public void Dispose() { live.Remove(this); onStateChanged = null; }

        internal static void Evaluate(Camera camera)
        {
            foreach (var group in live.ToArray())
                if (group.enabled && group.targetCamera == camera) group.Evaluate();
        }

        void Evaluate()
        {
            int n = Math.Min(count, spheres.Length);
            if (visible.Length != n) { Array.Resize(ref visible, n); Array.Resize(ref bands, n); }
            Vector3 reference = referenceTransform != null ? referenceTransform.position : targetCamera.transform.position;
            for (int i = 0; i < n; i++)
            {
                var sphere = spheres[i];
                bool nowVisible = targetCamera.Sees(sphere.position, sphere.radius);
                float distance = Mathf.Max(0f, Vector3.Distance(reference, sphere.position) - sphere.radius);
                int band = 0;
                while (band < distances.Length && distance >= distances[band]) band++;
                if (nowVisible == visible[i] && band == bands[i]) continue;
                var change = new CullingGroupEvent(i, nowVisible, visible[i], band, bands[i]);
                visible[i] = nowVisible; bands[i] = band;
                onStateChanged?.Invoke(change);
            }
        }
    }
}
