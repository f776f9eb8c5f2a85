// Stand-in for UnityEngine.GameObject: components, hierarchy activation, lookups by name and type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool isAsset;
        [NonSerialized] internal int sceneHandle;
        [NonSerialized] bool activeSelfValue = true;
        [NonSerialized] Transform transformValue;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = PlayerLoop.BuildingAsset;
            sceneHandle = PlayerLoop.ActiveSceneHandle;
            transformValue = new Transform();
            Attach(transformValue);
            PlayerLoop.Register(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transformValue.parent is null ? !isAsset : transformValue.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy) PlayerLoop.ActivationChanged(this, !before);
        }
        internal void SetActiveQuietly(bool value) => activeSelfValue = value;

        internal void Attach(Component component)
        {
            component.gameObjectValue = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            PlayerLoop.Added(component);
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transformValue, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var node = transformValue; node is not null; node = node.parent)
                if (includeInactive || node.gameObject.activeInHierarchy)
                {
                    var component = node.gameObject.GetComponent<T>();
                    if (component != null) return component;
                }
            return default;
        }
        public bool CompareTag(string value) => tag == value;

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/', 2);
                return PlayerLoop.SceneObjects().Where(g => g.transform.parent is null && g.name == parts[0] && g.activeInHierarchy)
                    .Select(g => g.transform.Find(parts[1])).FirstOrDefault(t => t is not null && t.gameObject.activeInHierarchy)?.gameObject;
            }
            return PlayerLoop.SceneObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a BoxCollider sized to their mesh in this stub, while Unity
                // gives both of these primitives a MeshCollider.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}
