// Stand-in for Unity's scene management and Resources: scenes and resources are built from the content the host hands in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> Builders = new();
        static readonly Dictionary<string, Object> built = new();
        static readonly Dictionary<string, Object> builtins = new();

        public static T Load<T>(string path) where T : Object => Load(path) as T;
        static Object Load(string path)
        {
            if (built.TryGetValue(path, out var found)) return found;
            if (!Builders.TryGetValue(path, out var build)) return null;
            return built[path] = PlayerLoop.BuildAsset(build);
        }
        public static T[] LoadAll<T>(string path) where T : Object =>
            Builders.Keys.Where(p => p == path || p.StartsWith(path.TrimEnd('/') + "/")).OrderBy(p => p).Select(Load).OfType<T>().ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            (T)(builtins.TryGetValue(path, out var found) ? found : builtins[path] = (T)Activator.CreateInstance(typeof(T), path));
        internal static void Reset() { built.Clear(); builtins.Clear(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.Names.TryGetValue(handle, out var n) ? n : "";
        public bool isLoaded => SceneManager.Names.ContainsKey(handle);
        public bool IsValid() => handle != 0 && SceneManager.Names.ContainsKey(handle);
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> Builders = new();
        internal static readonly Dictionary<int, string> Names = new();
        static int nextHandle = 1;
        static string pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new(PlayerLoop.ActiveSceneHandle);
        public static AsyncOperation LoadSceneAsync(string sceneName) { pending = sceneName; return new AsyncOperation(); }

        // Loads at once: old scenes' objects go, the named scene is built, then sceneLoaded is raised.
        internal static void Load(string sceneName, bool raise = true)
        {
            if (!Builders.TryGetValue(sceneName, out var build)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings."); return; }
            foreach (var handle in Names.Keys.ToList()) PlayerLoop.UnloadScene(handle);
            Names.Clear();
            int created = ++nextHandle;
            Names[created] = sceneName;
            PlayerLoop.ActiveSceneHandle = created;
            PlayerLoop.Build(build);
            if (raise) sceneLoaded?.Invoke(new Scene(created), LoadSceneMode.Single);
        }
        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            Load(name);
        }

        /// <summary>
        /// The parameters are ignored here, unlike Unity, which gives the new scene its own physics
        /// scene when a local physics mode is asked for.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            int created = ++nextHandle;
            Names[created] = sceneName;
            return new Scene(created);
        }
        /// <summary>
        /// Here a child object moves its whole root hierarchy, whereas Unity only accepts root
        /// GameObjects.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject.sceneHandle = scene.handle;
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // The scene unloads at once and the operation is already done, unlike Unity, which
            // unloads asynchronously over later frames.
            PlayerLoop.UnloadScene(scene.handle);
            Names.Remove(scene.handle);
            return new AsyncOperation { isDone = true };
        }
        internal static void Reset() { Names.Clear(); pending = null; nextHandle = 1; sceneLoaded = null; }
    }
}
