// Stand-in for UnityEngine.SceneManagement (engine): Scene values and SceneManager loads run by the frame loop.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here, where Unity also has Additive, so every load replaces the scene and
    /// every sceneLoaded call passes Single.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name => Scenes.NameOf(m_Handle);
        public int buildIndex => m_Handle > 0 ? Scenes.Names.IndexOf(name) : -1;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var r = new List<GameObject>();
            if (m_Handle == 0) return r.ToArray();
            foreach (var o in Object.All.ToArray())
                if (o is GameObject g && Object.Alive(g) && g.transform.parent is null && g.sceneId == m_Handle) r.Add(g);
            return r.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(Scenes.ActiveId);
        public static void LoadScene(string sceneName) => Scenes.Request(sceneName);

        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}

namespace UnityEngine.StandIn
{
    // Stand-in-only scene control: the game executable sets Builder (makes a scene's objects) and Names (build order).
    public static class Scenes
    {
        public static Action<string> Builder;
        public static List<string> Names = new List<string>();

        internal const int DontDestroyOnLoadId = -1;
        internal static int ActiveId = 1;
        private static int nextId = 2;
        private static readonly Dictionary<int, string> names = new Dictionary<int, string> { [1] = "", [DontDestroyOnLoadId] = "DontDestroyOnLoad" };
        private static string pending;

        internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : "";

        // A new GameObject made straight in no scene: its components get Awake only once it is instantiated.
        public static GameObject Prefab(string name) => new GameObject(name, 0);

        internal static void Request(string name)
        {
            // Unity defers each LoadScene call to the next frame. Here a request made before the
            // frame loop has started loads at once. Later requests wait in pending until
            // LoadPending runs, and a newer request overwrites an older one.
            if (Frame.Started) pending = name;
            else Load(name);
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            string n = pending; pending = null;
            Load(n);
        }

        // Single load: everything not kept (DontDestroyOnLoad) or an asset goes; then the new scene is built.
        public static void Load(string name)
        {
            var old = new UnityEngine.SceneManagement.Scene(ActiveId);
            foreach (var o in Object.All.ToArray())
                if (o is GameObject g && Object.Alive(g) && g.transform.parent is null && g.sceneId > 0) Object.DestroyNow(g);
            Object.All.RemoveAll(o => o.collected);
            UnityEngine.SceneManagement.SceneManager.RaiseUnloaded(old);
            names.Remove(ActiveId);
            ActiveId = nextId++;
            names[ActiveId] = name;
            Time.levelLoadTime = Time.time;
            Builder?.Invoke(name);
            UnityEngine.SceneManagement.SceneManager.RaiseLoaded(new UnityEngine.SceneManagement.Scene(ActiveId));
        }
    }
}
