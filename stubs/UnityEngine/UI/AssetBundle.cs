// Stand-in for UnityEngine's AssetBundle and its load requests. A stand-in bundle file is plain
// text, one asset a line, kind then name (`GameObject Crate`, `AudioClip Theme`, also Material,
// Texture2D, Mesh), an AudioClip optionally followed by its length in seconds (`AudioClip Theme 30`,
// default 1 s); any other file is not a bundle. Loading makes fresh asset objects of those
// names (a GameObject is a cube with a mesh, a "Standard" material and a BoxCollider);
// Unload(true) destroys them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

// Loads here finish at once, so a request holds its result from the start.
public class AssetBundleCreateRequest : YieldInstruction
{
    internal AssetBundle m_bundle;

    public AssetBundleCreateRequest() : base() { }

    public AssetBundleCreateRequest(IntPtr ptr) : base(ptr) { }

    public AssetBundle assetBundle => m_bundle;
}

public class AssetBundleRequest : YieldInstruction
{
    internal Object[] m_assets = Array.Empty<Object>();

    public AssetBundleRequest() : base() { }

    public AssetBundleRequest(IntPtr ptr) : base(ptr) { }

    public Il2CppReferenceArray<Object> allAssets => new Il2CppReferenceArray<Object>(m_assets);
}

public class AssetBundle : Object
{
    private static readonly string[] Kinds = { "GameObject", "AudioClip", "Material", "Texture2D", "Mesh" };
    private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

    internal string m_path;
    internal List<(string Kind, string Name)> m_entries = new List<(string, string)>();
    internal List<Object> m_assets;

    public AssetBundle() : base() { }

    public AssetBundle(IntPtr ptr) : base(ptr) { }

    private AssetBundle Me => (AssetBundle)Self;

    public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        => new AssetBundleCreateRequest { m_bundle = LoadFromFile(path) };

    // Null (with an error logged, as Unity does) when the file is missing, not a bundle, or
    // already loaded.
    internal static AssetBundle LoadFromFile(string path)
    {
        string full;
        string[] lines;
        try
        {
            full = Path.GetFullPath(path);
            lines = File.ReadAllLines(full);
        }
        catch (Exception)
        {
            Debug.LogError($"Unable to open archive file: {path}");
            return null;
        }
        var entries = new List<(string, string)>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            int space = line.IndexOf(' ');
            string kind = space > 0 ? line.Substring(0, space) : line;
            string name = space > 0 ? line.Substring(space + 1).Trim() : "";
            if (!Kinds.Contains(kind) || name.Length == 0 || line.Any(char.IsControl))
            {
                Debug.LogError($"Unable to read header from archive file: {path}");
                return null;
            }
            entries.Add((kind, name));
        }
        if (entries.Count == 0)
        {
            Debug.LogError($"Unable to read header from archive file: {path}");
            return null;
        }
        s_loaded.RemoveAll(b => b == null);
        if (s_loaded.Any(b => b.m_path == full))
        {
            Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
            return null;
        }
        var bundle = new AssetBundle { name = Path.GetFileName(full), m_path = full, m_entries = entries };
        s_loaded.Add(bundle);
        return bundle;
    }

    public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type type)
        => new AssetBundleRequest { m_assets = Assets(type?.ManagedType).ToArray() };

    // The bundle's assets of a type, made on the first load and the same objects after.
    private IEnumerable<Object> Assets(Type type)
    {
        var me = Me;
        if (!me.IsAlive) throw new InvalidOperationException("The AssetBundle has been unloaded.");
        if (me.m_assets == null)
        {
            me.m_assets = new List<Object>();
            foreach (var (kind, name) in me.m_entries) me.m_assets.Add(Make(kind, name));
        }
        me.m_assets.RemoveAll(a => a == null);
        return me.m_assets.Where(a => type == null || type.IsInstanceOfType(a));
    }

    private static Object Make(string kind, string name)
    {
        bool wasCreating = HostLoop.CreatingAssets;
        HostLoop.CreatingAssets = true;
        try
        {
            switch (kind)
            {
                case "GameObject":
                    var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.name = name;
                    go.GetComponent<MeshFilter>().sharedMesh.name = name;
                    go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
                    return go;
                case "AudioClip":
                    int cut = name.LastIndexOf(' ');
                    float seconds = 1f;
                    if (cut > 0 && float.TryParse(name.Substring(cut + 1), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float given) && given > 0f)
                    {
                        seconds = given;
                        name = name.Substring(0, cut).TrimEnd();
                    }
                    return AudioClip.Create(name, Math.Max(1, (int)(44100 * seconds)), 2, 44100, false);
                case "Material":
                    return new Material(Shader.Find("Standard")) { name = name };
                case "Texture2D":
                    return new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
                default:
                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    var mesh = Instantiate(cube.GetComponent<MeshFilter>().sharedMesh);
                    mesh.name = name;
                    DestroyImmediate(cube);
                    return mesh;
            }
        }
        finally
        {
            HostLoop.CreatingAssets = wasCreating;
        }
    }

    // Unloads the bundle; with true its loaded assets are destroyed too.
    public void Unload(bool unloadAllLoadedObjects)
    {
        var me = Me;
        if (!me.IsAlive) return;
        if (unloadAllLoadedObjects && me.m_assets != null)
            foreach (var asset in me.m_assets) DestroyImmediate(asset);
        me.m_assets = null;
        s_loaded.Remove(me);
        DestroyImmediate(me);
    }
}
