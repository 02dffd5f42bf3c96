using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Per-frame driver for the mod, run as a MonoBehaviour registered in Il2Cpp.
/// </summary>
public class ModTick : MonoBehaviour
{
    internal static ModTick? Instance;

    /// <summary>
    /// Il2Cpp-registered types need this pointer constructor so the runtime can wrap native
    /// instances.
    /// </summary>
    public ModTick(nint ptr) : base(ptr) { }

    private void Update()
    {
        MegabonkLevelsMod.Tick();
    }

    /// <summary>Last in the frame order, so it beats the orbit rig's own LateUpdate.</summary>
    private void LateUpdate() => CameraOverride.Apply();

    /// <summary>
    /// Clears level music on quit so runtime tracks are released before shutdown.
    /// </summary>
    private void OnApplicationQuit() => LevelMusic.Clear();

    /// <summary>Starts a managed coroutine on the tick object.</summary>
    [HideFromIl2Cpp]
    internal static void Run(System.Collections.IEnumerator routine) =>
        Instance!.StartCoroutine(
            BepInEx.Unity.IL2CPP.Utils.Collections.CollectionExtensions.WrapToIl2Cpp(routine)
        );
}
