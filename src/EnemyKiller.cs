/*
 * Kills chosen live enemies by handing each a large-damage container through Enemy.DamageExternal,
 * then reports what happened. Kill needs an EnemyManager with an enemy dictionary, asks Select for
 * the targets by name, damages each in turn and reads hp before and after to count deaths. The
 * returned JSON lists each enemy plus totals and the manager's stage-boss flag. A missing manager,
 * a missing player for the nearest target, or an unknown target name throws before any damage is
 * dealt.
 */
using System.Text.Json.Nodes;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

/// <summary>
/// Kills enemies through the game's own damage path, so the harness can reach a winnable boss window
/// without mashing weapons.
/// </summary>
/// <remarks>
/// A <see cref="DamageContainer"/> is handed to <c>Enemy.DamageExternal</c>, sized to a number no
/// enemy survives, and the enemy decides what "dead" means.
/// </remarks>
public static class EnemyKiller
{
    private const string Source = "HarnessKill";
    /// <summary>
    /// Sent in every container; the enemy's own damage handling decides the outcome.
    /// </summary>
    private const float LethalDamage = 1_000_000f;

    public static JsonObject Kill(string target)
    {
        EnemyManager? manager = EnemyManager.Instance;
        if (manager?.enemies == null)
        {
            throw new InvalidOperationException("kill-enemies: no enemy manager in the scene");
        }

        List<Enemy> chosen = Select(manager, target);
        JsonArray enemies = new();
        int bossesFound = 0;
        int deathsObserved = 0;
        foreach (Enemy enemy in chosen)
        {
            // Boss status, hp and id are read before the hit, so the report shows them as they
            // were.
            bool wasBoss = enemy.IsBoss();
            float hpBefore = enemy.hp;
            uint id = enemy.id;
            Submit(enemy);
            float hpAfter = enemy.hp;
            bossesFound += wasBoss ? 1 : 0;
            // Counted as killed only if hp is at or below zero right after DamageExternal returns.
            deathsObserved += hpAfter <= 0f ? 1 : 0;
            enemies.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = enemy.gameObject != null ? enemy.gameObject.name : null,
                ["boss"] = wasBoss,
                ["stageBoss"] = enemy.IsStageBoss(),
                ["hpBefore"] = hpBefore,
                ["hpAfter"] = hpAfter,
            });
        }

        return new JsonObject
        {
            ["target"] = target,
            ["found"] = chosen.Count,
            ["killed"] = deathsObserved,
            ["bossesFound"] = bossesFound,
            ["stageBossDied"] = manager.stageBossIsDead,
            ["enemies"] = enemies,
        };
    }

    private static void Submit(Enemy enemy)
    {
        DamageContainer container = new(1f, Source)
        {
            damage = LethalDamage,
            enemy = enemy,
            flags = (DcFlags)23,
        };
        enemy.DamageExternal(container);
    }

    private static List<Enemy> Select(EnemyManager manager, string target)
    {
        List<Enemy> all = new();
        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>.ValueCollection.Enumerator values = manager.enemies.Values.GetEnumerator();
        while (values.MoveNext())
        {
            Enemy? enemy = values.Current;
            // Only non-null enemies with hp above zero are candidates, so ones already dead are
            // neither hit nor counted.
            if (enemy != null && enemy.hp > 0f)
            {
                all.Add(enemy);
            }
        }

        switch (target)
        {
            case EnemyKillTargets.All:
                return all;
            case EnemyKillTargets.Bosses:
                return all.FindAll(enemy => enemy.IsBoss());
            case EnemyKillTargets.Nearest:
            {
                MyPlayer? player = MyPlayer.Instance;
                if (player is null)
                {
                    throw new InvalidOperationException("kill-enemies: no player: start a run first");
                }
                Vector3 position = player.transform.position;
                Enemy? nearest = null;
                float best = float.MaxValue;
                foreach (Enemy enemy in all)
                {
                    // Squared distance ranks the same as distance without a square root; on a tie
                    // the first enemy found stays.
                    float distance = Vector3.SqrMagnitude(enemy.transform.position - position);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = enemy;
                    }
                }
                // With no live enemies this is an empty list, and Kill reports found 0 and killed
                // 0.
                return nearest == null ? new List<Enemy>() : new List<Enemy> { nearest };
            }
            default:
                throw new ArgumentException($"kill-enemies: unknown target '{target}'");
        }
    }
}

/// <summary>What the kill command accepts: one enemy, every live enemy, or the bosses only.</summary>
public static class EnemyKillTargets
{
    public const string Nearest = "nearest";
    public const string All = "all";
    public const string Bosses = "bosses";

    /// <summary>
    /// The accepted target strings, matched exactly by Select's switch.
    /// </summary>
    public static readonly string[] Names = { Nearest, All, Bosses };
}
