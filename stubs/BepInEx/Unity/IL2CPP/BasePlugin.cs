// Stand-in for BepInEx.Unity.IL2CPP's BasePlugin: the base of an IL2CPP plugin, with its log source
// and a way to put a component on a hidden object that survives scene loads.
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Log = Logger.CreateLogSource(info?.Name ?? GetType().Name);
    }

    public ManualLogSource Log { get; }

    public abstract void Load();

    public virtual bool Unload() => false;

    public T AddComponent<T>() where T : UnityEngine.Component
    {
        if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>())
            ClassInjector.RegisterTypeInIl2Cpp<T>();
        var holder = new UnityEngine.GameObject(typeof(T).FullName);
        holder.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        return holder.AddComponent<T>();
    }
}
