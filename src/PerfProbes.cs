using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using HarmonyLib;

namespace MegabonkLevels;

/// <summary>
/// Pure probe-list helpers: no Unity/Harmony types touched. <see cref="CensusNode"/> and
/// <see cref="AttachNode"/> build the <c>types</c> array of the probes result from rows the
/// game side resolves.
/// </summary>
public static class PerfProbePlan
{
    /// <summary>
    /// Serialize census rows into the <c>types</c> array shape:
    /// <c>[{"name","scene","live","any"}, ...]</c>.
    /// </summary>
    public static JsonArray CensusNode(IEnumerable<(string Name, int Scene, int Live, int Any)> rows)
    {
        var arr = new JsonArray();
        foreach (var (name, scene, live, any) in rows)
            arr.Add(new JsonObject
            {
                ["name"] = name,
                ["scene"] = scene,
                ["live"] = live,
                ["any"] = any,
            });
        return arr;
    }

    /// <summary>
    /// Serialize attach rows into the <c>types</c> array shape:
    /// <c>[{"name","patched"}, ...]</c>.
    /// </summary>
    public static JsonArray AttachNode(IEnumerable<(string Name, bool Patched)> rows)
    {
        var arr = new JsonArray();
        foreach (var (name, patched) in rows)
            arr.Add(new JsonObject { ["name"] = name, ["patched"] = patched });
        return arr;
    }
}

/// <summary>
/// Game-side timing probes: each nested Harmony patch brackets one game update method with
/// <see cref="PerfMonitor"/> ProbeEnter/ProbeExit, and <see cref="AttachNode()"/> reports
/// which probe targets carry Harmony patches.
/// </summary>
public static class PerfProbes
{
#if !PERF
    /// <summary>Probe name, game type, method name — one row per probed method.</summary>
    static readonly (string Name, Type Type, string Method)[] ProbeTargets =
    {
        ("EnemyManager.Update", typeof(EnemyManager), "Update"),
        ("EnemyManager.FixedUpdate", typeof(EnemyManager), "FixedUpdate"),
        ("Enemy.MyFixedUpdate", typeof(Enemy), "MyFixedUpdate"),
        ("EnemyMovementRb.MyFixedUpdate", typeof(Actors.Enemies.EnemyMovementRb), "MyFixedUpdate"),
        ("AnimatedMesh.Update", typeof(AnimatedMesh), "Update"),
        ("EnemyDissolve.Update", typeof(EnemyDissolve), "Update"),
        ("MinimapUi.Update", typeof(MinimapUi), "Update"),
        ("AlwaysManager.Update", typeof(AlwaysManager), "Update"),
    };

    static List<(string, bool)> _attachRows;

    public static void Install(ModLogger logger)
    {
    }

    /// <summary>Attach rows for every probe target (built once): whether the method resolves and carries Harmony patches.</summary>
    public static JsonArray AttachNode()
    {
        if (_attachRows == null)
        {
            var rows = new List<(string, bool)>();
            foreach (var (name, type, method) in ProbeTargets)
            {
                var target = AccessTools.Method(type, method);
                rows.Add((name, target != null && Harmony.GetPatchInfo(target) != null));
            }
            _attachRows = rows;
        }
        return PerfProbePlan.AttachNode(_attachRows);
    }

    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.Update))]
    static class EnemyManagerUpdateProbe
    {
        const string Name = "EnemyManager.Update";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.FixedUpdate))]
    static class EnemyManagerFixedUpdateProbe
    {
        const string Name = "EnemyManager.FixedUpdate";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(AnimatedMesh), nameof(AnimatedMesh.Update))]
    static class AnimatedMeshUpdateProbe
    {
        const string Name = "AnimatedMesh.Update";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(Enemy), "MyFixedUpdate")]
    static class EnemyMyFixedUpdateProbe
    {
        const string Name = "Enemy.MyFixedUpdate";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(Actors.Enemies.EnemyMovementRb), "MyFixedUpdate")]
    static class EnemyMovementRbMyFixedUpdateProbe
    {
        const string Name = "EnemyMovementRb.MyFixedUpdate";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(EnemyDissolve), nameof(EnemyDissolve.Update))]
    static class EnemyDissolveUpdateProbe
    {
        const string Name = "EnemyDissolve.Update";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(MinimapUi), nameof(MinimapUi.Update))]
    static class MinimapUiUpdateProbe
    {
        const string Name = "MinimapUi.Update";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }

    [HarmonyPatch(typeof(AlwaysManager), nameof(AlwaysManager.Update))]
    static class AlwaysManagerUpdateProbe
    {
        const string Name = "AlwaysManager.Update";
        static void Prefix(out double __state) => PerfMonitor.ProbeEnter(Name, out __state);
        static void Postfix(double __state) => PerfMonitor.ProbeExit(Name, __state);
    }
#endif
}
