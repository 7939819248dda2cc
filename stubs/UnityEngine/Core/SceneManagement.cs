// Stand-in for UnityEngine.SceneManagement: scenes are built by code registered in the build settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string path { get; internal set; }
        public bool isLoaded => handle != 0 && SceneManager.IsLoaded(handle);
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, Scene> loaded = new Dictionary<int, Scene>();
        static int nextHandle = 1;
        static Scene active;
        static (string path, AsyncOperation op)? pending;
        static bool initializedAfterLoad;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static int ActiveHandle => active.handle;
        internal static Scene DontDestroyScene => new Scene { handle = -1, path = "DontDestroyOnLoad" };
        internal static Scene SceneFor(int handle) => loaded.TryGetValue(handle, out Scene s) ? s : default;
        internal static bool IsLoaded(int handle) => handle == -1 || loaded.ContainsKey(handle);
        internal static int BuildIndexOf(string pathOrName) =>
            StandIn.BuildSettings.Scenes.FindIndex(s => s.Path == pathOrName || System.IO.Path.GetFileNameWithoutExtension(s.Path) == pathOrName);

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The mode is ignored: every load goes through Load, which removes all objects not kept by
        /// DontDestroyOnLoad and reports LoadSceneMode.Single. A later call before the next frame
        /// replaces the pending load, and the earlier operation never becomes done.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (BuildIndexOf(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            pending = (sceneName, op);
            return op;
        }

        /// <summary>A requested load happens at the start of the next frame, as the engine's does.</summary>
        internal static void RunPendingLoad()
        {
            if (pending == null) return;
            var (path, op) = pending.Value;
            pending = null;
            Load(path);
            op.isDone = true;
        }

        /// <summary>Replaces the scene's objects (but those kept by DontDestroyOnLoad) with the ones the scene's builder makes.</summary>
        internal static void Load(string path)
        {
            // Only the BeforeSceneLoad and AfterSceneLoad initializers are run, once each after a
            // reset. Unity also runs methods marked for its earlier load types, such as
            // SubsystemRegistration and AfterAssembliesLoaded.
            if (!initializedAfterLoad && loaded.Count == 0) RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
            loaded.Clear();
            StandIn.BuildSettings.Entry entry = StandIn.BuildSettings.Scenes[BuildIndexOf(path)];
            active = new Scene { handle = nextHandle++, path = entry.Path };
            loaded[active.handle] = active;
            entry.Build();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            if (!initializedAfterLoad)
            {
                initializedAfterLoad = true;
                RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            }
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetReferencedAssemblies().All(a => a.Name != "UnityEngine")) continue;
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when)
                        {
                            try { m.Invoke(null, null); }
                            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                        }
            }
        }

        internal static void ResetState()
        {
            loaded.Clear(); active = default; pending = null; initializedAfterLoad = false; sceneLoaded = null;
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The stand-in's own: the build settings' scene list; each scene is built by code.</summary>
    public static class BuildSettings
    {
        public sealed class Entry
        {
            public string Path;
            public Action Build;
        }

        public static readonly List<Entry> Scenes = new List<Entry>();

        public static void Add(string path, Action build) => Scenes.Add(new Entry { Path = path, Build = build });

        /// <summary>Loads build index 0 as the player does at start-up, and runs the load-time initializers.</summary>
        public static void StartFirstScene() => SceneManagement.SceneManager.Load(Scenes[0].Path);
    }
}
