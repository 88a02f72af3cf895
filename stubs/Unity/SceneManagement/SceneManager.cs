// Stand-in for the Unity engine: scenes are builders the host registers by name. Loading one
// (Single mode, the only one the client uses) destroys the objects of the current scene and runs
// its builder; after the first load the [RuntimeInitializeOnLoadMethod] hooks run.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        private static string s_active;
        private static string s_pendingName;
        private static AsyncOperation s_pendingOperation;
        private static bool s_started;

        internal static void Register(string name, Action builder) => s_builders[name] = builder;

        internal static bool IsRegistered(string name) => name != null && s_builders.ContainsKey(name);

        internal static string ActiveName => s_active;

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!IsRegistered(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            s_pendingName = sceneName;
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
            Load(name);
            operation.SetDone();
        }

        internal static void Load(string name)
        {
            if (!IsRegistered(name)) throw new ArgumentException($"No scene named '{name}' is registered.");
            bool first = !s_started;
            s_started = true;
            PlayerLoop.DestroyScene(false);
            s_active = name;
            s_builders[name]();
            if (first) RunHooks();
        }

        internal static void Reset()
        {
            s_active = null;
            s_pendingName = null;
            s_pendingOperation = null;
            s_started = false;
        }

        /// Every hook runs after the first scene load (the client's hooks are all AfterSceneLoad).
        private static void RunHooks()
        {
            foreach (MethodInfo method in FindHooks())
            {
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
