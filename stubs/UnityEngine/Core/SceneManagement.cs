// Stand-in for UnityEngine.SceneManagement: scenes are handles over the root GameObjects that
// belong to them; LoadScene replaces the active scene (objects kept by DontDestroyOnLoad stay).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode
{
    Single = 0,
    Additive = 1,
}

public struct Scene
{
    internal int m_Handle;

    internal Scene(int handle) { m_Handle = handle; }

    public int handle => m_Handle;

    public string name => SceneManager.NameOf(m_Handle);

    public bool isLoaded => SceneManager.NameOf(m_Handle) != null;

    public int buildIndex => SceneManager.BuildIndexOf(m_Handle);

    public bool IsValid() => isLoaded;

    public int rootCount => Roots().Count();

    public Il2CppReferenceArray<GameObject> GetRootGameObjects() => new Il2CppReferenceArray<GameObject>(Roots().ToArray());

    private IEnumerable<GameObject> Roots()
    {
        int h = m_Handle;
        if (h == 0) return Enumerable.Empty<GameObject>();
        return Object.Live.OfType<GameObject>()
            .Where(g => g.IsAlive && g.transform.m_parent == null && g.m_sceneHandle == h);
    }

    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;

    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;

    public override bool Equals(object obj) => obj is Scene s && s.m_Handle == m_Handle;

    public override int GetHashCode() => m_Handle;
}

public static class SceneManager
{
    private static readonly Dictionary<int, (string Name, int BuildIndex)> s_scenes = new()
    {
        [1] = ("Main", 0),
        [2] = ("DontDestroyOnLoad", -1),
    };
    private static int s_active = 1;
    private static int s_nextHandle = 3;

    internal const int DontDestroyScene = 2;

    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    public static event Action<Scene> sceneUnloaded;

    public static int sceneCount => s_scenes.Count - 1;

    public static Scene GetActiveScene() => new Scene(s_active);

    public static bool SetActiveScene(Scene scene)
    {
        if (!scene.isLoaded || scene.handle == DontDestroyScene) return false;
        s_active = scene.handle;
        return true;
    }

    public static Scene GetSceneByName(string name)
        => new Scene(s_scenes.Where(p => p.Value.Name == name).Select(p => p.Key).FirstOrDefault());

    // Creates an empty scene; the active scene stays as it was.
    public static Scene CreateScene(string sceneName)
    {
        int handle = s_nextHandle++;
        s_scenes[handle] = (sceneName, -1);
        return new Scene(handle);
    }

    // Single mode unloads every other scene (destroying its objects) except DontDestroyOnLoad.
    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

    /// <summary>
    /// The scene loads and sceneLoaded fires at once here, whereas Unity finishes loading on the
    /// next frame.
    /// </summary>
    public static void LoadScene(string sceneName, LoadSceneMode mode)
    {
        var old = s_scenes.Keys.Where(h => h != DontDestroyScene).ToList();
        int handle = s_nextHandle++;
        // The build index is just the scene count at load time, whereas Unity takes it from the
        // build settings list.
        s_scenes[handle] = (sceneName, s_scenes.Count);
        if (mode == LoadSceneMode.Single)
        {
            foreach (var h in old)
            {
                var scene = new Scene(h);
                foreach (var root in scene.GetRootGameObjects()) Object.DestroyNow(root);
                s_scenes.Remove(h);
                sceneUnloaded?.Invoke(scene);
            }
            s_active = handle;
        }
        sceneLoaded?.Invoke(new Scene(handle), mode);
    }

    internal static string NameOf(int handle) => s_scenes.TryGetValue(handle, out var s) ? s.Name : null;

    internal static int BuildIndexOf(int handle) => s_scenes.TryGetValue(handle, out var s) ? s.BuildIndex : -1;
}
