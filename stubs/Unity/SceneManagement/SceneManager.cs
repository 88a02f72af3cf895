// Stand-in for the Unity engine: scenes are builders the host registers by name. Loading one
// (Single mode) destroys the objects of the current scene and runs its builder; the first load
// also runs the [RuntimeInitializeOnLoadMethod] hooks.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded => name != null;

        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        private static readonly List<string> s_order = new List<string>();
        private static string s_active;
        private static string s_pendingName;
        private static LoadSceneMode s_pendingMode;
        private static AsyncOperation s_pendingOperation;
        private static bool s_started;

        internal static void Register(string name, Action builder)
        {
            if (!s_builders.ContainsKey(name)) s_order.Add(name);
            s_builders[name] = builder;
        }

        internal static bool IsRegistered(string name) => name != null && s_builders.ContainsKey(name);

        public static Scene GetActiveScene() => new Scene(s_active, s_active == null ? -1 : s_order.IndexOf(s_active));

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!IsRegistered(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            s_pendingName = sceneName;
            s_pendingMode = mode;
            s_pendingOperation = new AsyncOperation();
            return s_pendingOperation;
        }

        /// Called at the start of each frame: finishes a LoadSceneAsync asked for earlier.
        internal static void LoadPending()
        {
            if (s_pendingName == null) return;
            string name = s_pendingName;
            AsyncOperation operation = s_pendingOperation;
            s_pendingName = null;
            s_pendingOperation = null;
            Load(name, s_pendingMode);
            operation.SetDone();
        }

        internal static void Load(string name, LoadSceneMode mode)
        {
            if (!IsRegistered(name)) throw new ArgumentException($"No scene named '{name}' is registered.");
            bool first = !s_started;
            s_started = true;
            if (first) RunHooks(false);
            if (mode == LoadSceneMode.Single) PlayerLoop.DestroyScene(false);
            s_active = name;
            s_builders[name]();
            if (first) RunHooks(true);
        }

        internal static void Reset()
        {
            s_active = null;
            s_pendingName = null;
            s_pendingOperation = null;
            s_started = false;
        }

        private static void RunHooks(bool afterSceneLoad)
        {
            foreach (MethodInfo method in FindHooks())
            {
                var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if ((attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad) != afterSceneLoad) continue;
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// Static hook methods in every loaded assembly that uses the engine (and what those reference).
        private static List<MethodInfo> FindHooks()
        {
            string engine = typeof(Object).Assembly.GetName().Name;
            bool UsesEngine(Assembly a) => Array.Exists(a.GetReferencedAssemblies(), r => r.Name == engine);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!UsesEngine(a)) continue;
                foreach (AssemblyName reference in a.GetReferencedAssemblies())
                {
                    try
                    {
                        Assembly.Load(reference);
                    }
                    catch (Exception)
                    {
                        // A reference that cannot be loaded has no hooks to run.
                    }
                }
            }
            var hooks = new List<MethodInfo>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic || !UsesEngine(a)) continue;
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) hooks.Add(method);
                    }
                }
            }
            return hooks;
        }
    }
}
