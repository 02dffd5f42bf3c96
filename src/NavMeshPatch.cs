/*
 * Logs the name of the game object whenever a NavMeshSurface's BuildNavMesh returns, through a
 * Harmony postfix. The logger comes from Install, and until Install has been called the postfix
 * writes nothing.
 */
using Assets.Scripts.MapGeneration.ProceduralTiles;
using Assets.Scripts.MapGeneration.ProceduralTiles.HelperObjects;
using UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.AI.Navigation;

namespace MegabonkLevels;

public static class NavMeshPatch
{
    private static ModLogger? _logger;
    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    [HarmonyPatch(typeof(NavMeshSurface), nameof(NavMeshSurface.BuildNavMesh))]
    private static class BuildNavMeshPostfix
    {
        private static void Postfix(NavMeshSurface __instance)
        {
            // Failures while building the message are logged here instead of escaping from the
            // patched call.
            try
            {
                _logger?.Msg($"NavMesh: BuildNavMesh() called on '{__instance?.gameObject.name}'");
            }
            catch (System.Exception error)
            {
                _logger?.Msg($"NavMesh: BuildNavMeshPostfix.Postfix threw: {error}");
            }
        }
    }
}
