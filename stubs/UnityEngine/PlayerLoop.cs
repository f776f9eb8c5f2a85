// Stand-in for Unity's player loop: object registry, lifecycle calls in execution order, Instantiate copies,
// end-of-frame destruction and the loop's SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        enum Callback { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }
        static readonly string[] CallbackNames = Enum.GetNames<Callback>();
        static readonly Dictionary<Type, MethodInfo[]> callbackMethods = new();
        static readonly Dictionary<Type, FieldInfo[]> copiedFields = new();
        static readonly Assembly StandIn = typeof(PlayerLoop).Assembly;

        internal static event Action Resetting;
        internal static bool Running;
        internal static int ActiveSceneHandle = 1;
        internal static bool BuildingAsset => assetDepth > 0;
        static int assetDepth, suspendDepth;
        static long sequence;
        static float fixedAccumulator;
        static readonly List<GameObject> objects = new();
        static readonly List<Component> components = new();
        static readonly List<Component> suspended = new();
        static readonly List<Component> pendingStart = new();
        static readonly List<(Object target, float at)> destroyQueue = new();
        static readonly LoopContext context = new();

        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed);
        internal static IEnumerable<Component> SceneComponents() => components.Where(c => !c.destroyed);

        internal static void Register(GameObject go) { if (!go.isAsset) objects.Add(go); }

        internal static void Added(Component component)
        {
            if (component.gameObject.isAsset) return;
            Enlist(component);
            if (suspendDepth > 0) suspended.Add(component);
            else if (component.gameObject.activeInHierarchy) Activate(component);
        }

        static void Enlist(Component component)
        {
            component.sequence = ++sequence;
            component.order = component.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int index = components.Count;
            while (index > 0 && components[index - 1].order > component.order) index--;
            components.Insert(index, component);
        }

        static void Call(Component c, Callback callback)
        {
            c.callbacks ??= new Action[CallbackNames.Length];
            var methods = Methods(c.GetType());
            var method = methods[(int)callback];
            if (method == null) return;
            var action = c.callbacks[(int)callback] ??= method.ReturnType == typeof(void)
                ? (Action)method.CreateDelegate(typeof(Action), c)
                : () => method.Invoke(c, null);
            try { action(); }
            catch (Exception error) { Debug.LogException(error is TargetInvocationException { InnerException: { } inner } ? inner : error); }
        }

        static MethodInfo[] Methods(Type type)
        {
            if (callbackMethods.TryGetValue(type, out var found)) return found;
            found = new MethodInfo[CallbackNames.Length];
            for (int i = 0; i < found.Length; i++)
                for (var t = type; t != null && t != typeof(Component) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(CallbackNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return callbackMethods[type] = found;
        }

        static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Call(c, Callback.Awake); }
            if (c.destroyed || c.enabledCalled || !c.Live) return;
            c.enabledCalled = true;
            Call(c, Callback.OnEnable);
            if (!c.started && !pendingStart.Contains(c)) pendingStart.Add(c);
        }

        static void Deactivate(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Call(c, Callback.OnDisable);
        }

        static List<Component> ActiveTree(GameObject root)
        {
            var found = new List<Component>();
            void Walk(Transform node)
            {
                if (node != root.transform && !node.gameObject.activeSelf) return;
                found.AddRange(node.gameObject.components.Where(c => c is not Transform));
                foreach (var child in node.children.ToArray()) Walk(child);
            }
            Walk(root.transform);
            return found.OrderBy(c => c.order).ToList();
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (go.isAsset || suspendDepth > 0) return;
            foreach (var c in ActiveTree(go))
                if (active) { if (go.activeInHierarchy) Activate(c); }
                else Deactivate(c);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.gameObject.isAsset || suspendDepth > 0 || !b.awoken && !b.gameObject.activeInHierarchy) return;
            if (b.Live) Activate(b); else Deactivate(b);
        }

        // Objects made inside build() get their Awake and OnEnable once all of it is built.
        internal static void Build(Action build)
        {
            suspendDepth++;
            try { build(); }
            finally { suspendDepth--; }
            if (suspendDepth > 0) return;
            var ready = suspended.OrderBy(c => c.order).ToList();
            suspended.Clear();
            foreach (var c in ready) if (!c.destroyed && c.gameObject.activeInHierarchy) Activate(c);
        }

        // Objects made inside build() form an asset: no callbacks until instantiated.
        internal static Object BuildAsset(Func<Object> build)
        {
            assetDepth++;
            try { return build(); }
            finally { assetDepth--; }
        }

        internal static void Destroy(Object target, float delay) => destroyQueue.Add((target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            // Destroying a bare Transform falls through to a silent return below. Unity refuses it
            // instead and logs an error saying to destroy the GameObject.
            if (target is GameObject go)
            {
                var tree = go.GetComponentsInChildren<Component>(true).Where(c => c is not Transform).ToList();
                foreach (var c in tree) Deactivate(c);
                foreach (var c in tree) if (c.awoken) Call(c, Callback.OnDestroy);
                go.transform.parentValue?.children.Remove(go.transform);
                go.transform.parentValue = null;
                foreach (var t in go.GetComponentsInChildren<Transform>(true)) Forget(t.gameObject);
            }
            else if (target is Transform) return;
            else if (target is Component c)
            {
                Deactivate(c);
                if (c.awoken) Call(c, Callback.OnDestroy);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                components.Remove(c);
            }
            else target.destroyed = true;
        }

        static void Forget(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) { c.destroyed = true; components.Remove(c); }
            objects.Remove(go);
        }

        internal static void UnloadScene(int handle)
        {
            foreach (var root in objects.Where(g => !g.destroyed && g.transform.parent is null && g.sceneHandle == handle).ToList()) DestroyNow(root);
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is not GameObject && original is not Component)
            {
                var clone = original.ShallowCopy();
                clone.name = original.name + "(Clone)";
                return clone;
            }
            var sourceRoot = original is Component component ? component.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component source, Component copy)>();
            GameObject CopyNode(GameObject source, Transform copyParent)
            {
                var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
                copy.SetActiveQuietly(source.activeSelf);
                map[source] = copy;
                map[source.transform] = copy.transform;
                pairs.Add((source.transform, copy.transform));
                if (copyParent is not null) { copy.transform.parentValue = copyParent; copyParent.children.Add(copy.transform); }
                foreach (var c in source.components.Where(c => c is not Transform))
                {
                    var made = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.Attach(made);
                    map[c] = made;
                    pairs.Add((c, made));
                }
                foreach (var child in source.transform.children) CopyNode(child.gameObject, copy.transform);
                return copy;
            }
            var root = CopyNode(sourceRoot, null);
            foreach (var (source, copy) in pairs) CopyFields(source, copy, map);
            foreach (var (source, copy) in pairs) copy.OnCopied(source);
            root.name = sourceRoot.name + "(Clone)";
            if (parent is not null) { root.transform.parentValue = parent; parent.children.Add(root.transform); }
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            else if (parent is not null && worldPositionStays)
                root.transform.SetPositionAndRotation(sourceRoot.transform.position, sourceRoot.transform.rotation);
            var added = pairs.Select(p => p.copy).Where(c => c is not Transform).ToList();
            if (!root.isAsset)
            {
                foreach (var c in added) Enlist(c);
                if (suspendDepth > 0) suspended.AddRange(added);
                else if (root.activeInHierarchy) foreach (var c in ActiveTree(root)) if (c.gameObject.activeInHierarchy) Activate(c);
            }
            return map[original];
        }

        static void CopyFields(object source, object copy, Dictionary<Object, Object> map)
        {
            foreach (var field in Fields(source.GetType()))
            {
                var value = Remap(field.GetValue(source), map, field.DeclaringType.Assembly == StandIn, out bool keep);
                if (!keep) field.SetValue(copy, value);
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            if (copiedFields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (t.Assembly != StandIn && (f.IsInitOnly || !f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                    list.Add(f);
                }
            return copiedFields[type] = list.ToArray();
        }

        static object Remap(object value, Dictionary<Object, Object> map, bool standIn, out bool keep)
        {
            keep = false;
            switch (value)
            {
                // A null field of a serializable class stays null in the clone here. Unity's
                // serializer does not keep null for such fields and gives the clone a new default
                // instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                // Delegate fields are copied by reference here, the game's own fields included.
                // Unity does not serialize delegates, so its clone keeps the field's initial
                // value.
                case string or Delegate: return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map, standIn, out _), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map, standIn, out _));
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.Assembly == StandIn && type.IsValueType) return value;
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute)) && type.Assembly != StandIn && type.Assembly != typeof(object).Assembly)
            {
                var copy = type.IsValueType ? RuntimeHelpers.GetUninitializedObject(type) : Activator.CreateInstance(type, true);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(copy, Remap(f.GetValue(value), map, standIn, out _));
                return copy;
            }
            keep = !standIn;
            return value;
        }

        internal static void Reset()
        {
            Running = false;
            foreach (var go in objects.ToList()) Forget(go);
            objects.Clear(); components.Clear(); suspended.Clear(); pendingStart.Clear(); destroyQueue.Clear();
            suspendDepth = assetDepth = 0;
            fixedAccumulator = 0;
            ActiveSceneHandle = 1;
            context.Clear();
            Resetting?.Invoke();
        }

        internal static void InstallContext() => SynchronizationContext.SetSynchronizationContext(context);

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.OrderBy(c => c.order).ToList();
                pendingStart.Clear();
                foreach (var c in batch)
                {
                    if (c.destroyed || c.started || !c.Live) continue;
                    c.started = true;
                    Call(c, Callback.Start);
                }
            }
        }

        static void Each(Callback callback)
        {
            foreach (var c in components.ToArray())
                if (!c.destroyed && c.started && c.Live) Call(c, callback);
        }

        internal static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            RunStarts();
            fixedAccumulator += deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Each(Callback.FixedUpdate);
                Physics.AutoSimulate(Time.fixedDeltaTime);
                Time.inFixedStep = false;
            }
            RunStarts();
            Each(Callback.Update);
            context.Pump();
            Each(Callback.LateUpdate);
            GUI.BeginFrame();
            // Here OnGUI runs once for a Layout event and once for a Repaint event each frame.
            // Unity also calls it once more for each input event, such as a key or mouse event.
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type, mousePosition = Input.GuiMousePosition };
                GUI.BeginPass();
                Each(Callback.OnGUI);
            }
            GUI.EndFrame();
            var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var (target, _) in due) DestroyNow(target);
            SceneManagement.SceneManager.LoadPending();
        }

        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            /// <summary>
            /// Send runs the callback at once on the calling thread. Unity's context runs it at
            /// once only on the main thread; from other threads it queues the callback and blocks
            /// until the loop has run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            internal void Clear() => queue.Clear();
            internal void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try { item.callback(item.state); }
                    catch (Exception error) { Debug.LogException(error); }
                }
            }
        }
    }
}
