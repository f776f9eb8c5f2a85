// Stand-in for Unity's component classes: Component, Behaviour and MonoBehaviour.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectValue;
        [NonSerialized] internal bool awoken, started, enabledCalled;
        [NonSerialized] internal int order;
        [NonSerialized] internal long sequence;
        [NonSerialized] internal Action[] callbacks;

        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public string tag { get => gameObjectValue.tag; set => gameObjectValue.tag = value; }
        /// <summary>
        /// An undefined tag simply compares false in this stub, whereas Unity reports an error for
        /// a tag that is not defined.
        /// </summary>
        public bool CompareTag(string value) => gameObjectValue.tag == value;
        public Component GetComponent(Type type) => gameObjectValue.GetComponent(type);
        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public T[] GetComponents<T>() => gameObjectValue.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObjectValue.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectValue.GetComponentInParent<T>(includeInactive);

        // Whether the engine's per-frame callbacks reach this component now.
        internal virtual bool Live => gameObjectValue.activeInHierarchy;
        // Called on a copy made by Instantiate once its fields are copied from the source.
        internal virtual void OnCopied(Component source) { }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (value == enabledValue) return; enabledValue = value; PlayerLoop.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => enabledValue && gameObjectValue.activeInHierarchy;
        internal override bool Live => isActiveAndEnabled;
    }

    public class MonoBehaviour : Behaviour { }
}
