/*
 * Adds extra shrine objects to a generated level, either at authored spot coordinates or at
 * sampled reachable points on the tile ground. Spawn is the entry point: it settles which shrine
 * kinds are allowed and builds a pool of shrine prefabs, each paired with a live scene shrine of
 * the same kind when one exists. It also gathers portal anchors and routes, then follows one of
 * two placement paths. Both paths end in TryPlace, which creates a trial object, checks spacing,
 * support and overlap, and either destroys the trial or lifts it onto the floor and records it in
 * the shared static list. Objects recorded there stay until ClearStale destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu_UI.PartyEditor;
using Assets.Scripts.Stats;
using Assets.Scripts.Structs;
using Assets.Scripts.Objects.Pickups.Shrines;
using Assets.Scripts.Objects.Pickups.Shadyguy;
using Assets.Scripts.Objects.Pickups;
using Random = System.Random;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels
{
    public static class ExtraShrinesPatch
    {
        /// <summary>
        /// Holds every trial accepted by TryPlace. OverlapsObjects is also given this list, so
        /// later candidates are checked against extras placed earlier, including those from earlier
        /// Spawn calls until ClearStale empties it.
        /// </summary>
        static readonly List<GameObject> _spawned = new();
        /// <summary>
        /// Empty sentinel set that is compared by reference in Spawn. It marks "kinds were
        /// configured but none were valid", which differs from null ("no restriction").
        /// </summary>
        static readonly IReadOnlySet<ExtraShrineKind> s_skipPass = new HashSet<ExtraShrineKind>();
        /// <summary>
        /// The number of candidates TryChoose gets for each requested shrine on the tile path.
        /// </summary>
        const int CandidateBudget = 256;

        public static void ClearStale()
        {
            // The null check uses Unity's overloaded equality, so entries whose objects were
            // already destroyed elsewhere are skipped.
            foreach (var spawned in _spawned)
                if (spawned != null) UnityEngine.Object.Destroy(spawned);
            _spawned.Clear();
        }

        public static void Spawn(LevelFile settings, IReadOnlyDictionary<string, GameObject> index,
            LevelState state, ProceduralTileGeneration tiles, MeshCollider ground,
            MapGenerationController controller, ModLogger logger)
        {
            // The authored path reads only ShrineSpots. The tile path needs tiles, ground and at
            // least one tile in the state.
            if (!ExtraShrines.Enabled(settings)) return;
            bool authored = settings.ShrineSpots != null;
            if (!authored && (tiles == null || ground == null || state.Tiles.Count == 0))
            { logger.Warning("ExtraShrines: no tile ground available; no extra shrines spawned"); return; }
            var allowed = AllowedKindsFromSettings(settings, logger);
            var guaranteed = ExtraShrines.ParseKinds(settings.GuaranteedShrineKinds);
            // With only invalid kinds configured, the run goes on only when guaranteed kinds or
            // ranges can still supply kinds. An empty allowed set keeps the pool limited to those
            // kinds.
            if (allowed == s_skipPass)
            {
                if (guaranteed.Count == 0 && (settings.ShrineKindRanges == null || settings.ShrineKindRanges.Count == 0)) return;
                allowed = new HashSet<ExtraShrineKind>();
            }
            var rangedKinds = ExtraShrines.ParseKinds(settings.ShrineKindRanges?.Keys.ToList());
            // A null poolKinds lets BuildPool take every recognised kind. Example: allowed
            // {Magnet} with guaranteed {Greed} gives pool kinds {Magnet, Greed}.
            var poolKinds = allowed == null ? null : allowed.Concat(guaranteed).Concat(rangedKinds).ToHashSet();
            var pool = BuildPool(settings, controller, poolKinds, logger);
            if (pool.Count == 0) return;
            // Pushes pending transform changes to the physics scene so the raycasts and overlap
            // queries below see current positions.
            Physics.SyncTransforms();
            // PlayerStart is used only when it has exactly three components. Otherwise the
            // controller's static tile spawn position is used.
            var floorStart = settings.PlayerStart is { Count: 3 }
                ? new Vector3(settings.PlayerStart[0], settings.PlayerStart[1], settings.PlayerStart[2])
                : MapGenerationController.tileSpawnPosition;
            var hotPath = HotPathGeometry(controller, floorStart);
            var anchors = hotPath.Item1; var routes = hotPath.Item2;
            // This list grows on the tile path as each shrine is placed, so later candidates must
            // also keep clear of the new extras.
            var existing = ExistingShrinePositions(index);
            // Placement choices draw from ShrinePlacement, while the plan and the shrine count
            // draw from ShrinePlan.
            var random = LiveEditPatch.RunRandom.ShrinePlacement;
            if (authored)
            {
                // Several prefabs can share a kind, so the kind list passed to Plan can repeat
                // kinds.
                var eligible = pool.Where(entry => allowed == null || allowed.Contains(entry.Kind)).ToList();
                var plan = ExtraShrines.Plan(settings, eligible.Select(entry => entry.Kind).ToList(),
                    LiveEditPatch.RunRandom.ShrinePlan);
                logger.Msg($"ExtraShrines: plan seed={settings.Seed} kinds=[{string.Join(",", plan)}]");
                int authoredCount = SpawnAtAuthoredSpots(settings, index, pool, plan, random, logger);
                logger.Msg($"ExtraShrines: spawned={authoredCount} planned={plan.Count} guaranteed={guaranteed.Count} spots={settings.ShrineSpots.Count} pool={pool.Count} path=spots");
                return;
            }
            // The tile path begins here: it places up to `requested` shrines, each at a jittered
            // reachable sample.
            int requested = ExtraShrines.ShrineCount(settings.ExtraShrines, settings.ExtraShrinesMax, LiveEditPatch.RunRandom.ShrinePlan);
            if (rangedKinds.Count > 0) logger.Warning("ExtraShrines: shrineKindRanges need shrineSpots and are ignored on the tile probe path");
            var points = PlacementProbe.ReachablePoints(state, tiles, ground, floorStart, logger, "ExtraShrines")
                .Values.ToList();
            // Integer division, for example a scaled tile width of 30 gives a spacing of 7. The
            // jitter below is (NextDouble − 0.5) · spacing · 0.5, which stays within ±1.75 on x
            // and z for that width.
            int spacing = tiles.currentMapParameters.scaledTileWidth / 4;
            int spawned = 0;
            for (int i = 0; i < requested; i++)
            {
                // Each pool entry is equally likely, so a kind backed by more prefabs is chosen
                // more often.
                var entry = pool[random.Next(pool.Count)];
                bool placed = false;
                var position = default(Vector3);
                float nearestShrine = 0f, nearestRoute = 0f;
                // The callback rejects a candidate by returning false and writes position and
                // distances only when it accepts one.
                if (!InteractableRandomization.TryChoose(points, random.Next, candidate =>
                {
                    var jittered = candidate + new Vector3(
                        (float)(random.NextDouble() - 0.5) * spacing * 0.5f,
                        0f,
                        (float)(random.NextDouble() - 0.5) * spacing * 0.5f);
                    if (!PlacementProbe.Surface(ground, jittered, out var floor, false)) return false;
                    var observedFloor = new Vector3Data(floor.x, floor.y, floor.z);
                    // The candidate must stay 12.5 units from every anchor and from each
                    // spawn-to-boss and boss-to-final segment.
                    if (!ExtraShrines.HotPathClear(observedFloor, anchors, routes, 12.5f)) return false;
                    if (!ExtraShrines.ShrineClear(observedFloor, existing, 12.5f)) return false;
                    // The ground is passed here, so TryPlace also runs its support check against
                    // the tile mesh, with clearance required.
                    if (!TryPlace(entry, floor, ground, index, out position, out _, out _)) return false;
                    // The distances are measured before this shrine joins `existing`, so
                    // nearestShrine is the gap to other shrines and not zero.
                    nearestShrine = Nearest(observedFloor, existing);
                    nearestRoute = NearestRoute(observedFloor, routes);
                    existing.Add(observedFloor);
                    placed = true;
                    return true;
                }, CandidateBudget, out _))
                { logger.Warning($"ExtraShrines: no safe spot found for a {entry.Kind} shrine (attempt {i + 1}/{requested})"); continue; }
                // Only a shrine that the callback itself accepted is counted.
                if (!placed) continue;
                spawned++;
                logger.Msg($"ExtraShrines: spawned {entry.Kind} at {position.ToString("F3")} nearestShrine={nearestShrine:F1} nearestRoute={nearestRoute:F1}");
            }
            logger.Msg($"ExtraShrines: spawned={spawned} requested={requested} pool={pool.Count} reachableFlatSamples={points.Count} path=tiles");
        }

        /// <summary>
        /// Goes through the plan kind by kind and uses up authored spots. A kind is first limited
        /// to the spots that satisfy its guarantees, then to any spot. A spot is removed before
        /// placement is tried, so a spot that fails is never offered again, to this kind or to
        /// later ones. Returns the number of shrines spawned.
        /// </summary>
        static int SpawnAtAuthoredSpots(LevelFile settings, IReadOnlyDictionary<string, GameObject> index,
            List<PoolEntry> pool, IReadOnlyList<ExtraShrineKind> plan, Random random, ModLogger logger)
        {
            // The nudge offsets are tried in order around each spot until a floor accepts the
            // shrine.
            var offsets = ExtraShrines.NudgeOffsets(ExtraShrines.NudgeStep, ExtraShrines.NudgeRings, ExtraShrines.NudgeDirections);
            var remaining = settings.ShrineSpots.Select(spot => new Vector3Data(spot[0], spot[1], spot[2])).ToList();
            // `taken` feeds spread picking with positions only. `placed` keeps each kind as well,
            // for the spacing and guarantee checks.
            var taken = new List<Vector3Data>();
            var placed = new List<(ExtraShrineKind Kind, Vector3Data Floor)>();
            int spawned = 0;
            foreach (var kind in plan)
            {
                var shapes = pool.Where(candidate => candidate.Kind == kind).ToList();
                if (shapes.Count == 0) { logger.Warning($"ExtraShrines: no {kind} shrine prefab is available"); continue; }
                var guaranteed = true;
                while (true)
                {
                    // A null guaranteedSpots means any remaining spot can be used. Once the
                    // guaranteed pass finds nothing, it is switched off for the rest of this kind.
                    var guaranteedSpots = guaranteed ? ShrineGuarantees.CandidateIndexes(settings.ShrineGuarantees, kind, remaining, placed) : null;
                    int choice = PickAmong(
                        (guaranteedSpots ?? Enumerable.Range(0, remaining.Count).ToList())
                            .Where(i => ExtraShrines.SpotClear(kind, remaining[i], placed, settings.ShrineKindSpacing)).ToList(),
                        remaining, taken, random);
                    if (choice < 0 && guaranteedSpots != null)
                    {
                        logger.Warning($"ExtraShrines: no authored spot is left to satisfy a {kind} guarantee; placing it anywhere");
                        guaranteed = false;
                        continue;
                    }
                    if (choice < 0)
                    {
                        logger.Warning($"ExtraShrines: placement unmet: no authored spot with required spacing is left for a {kind} shrine");
                        break;
                    }
                    var spot = remaining[choice];
                    // When TryPlaceAtSpot fails below, the loop goes round again with one fewer
                    // spot and keeps the same guarantee mode.
                    remaining.RemoveAt(choice);
                    if (!TryPlaceAtSpot(shapes[random.Next(shapes.Count)], spot, offsets, index, random, logger,
                        point => ExtraShrines.SpotClear(kind, point, placed, settings.ShrineKindSpacing), out var observed)) continue;
                    taken.Add(new Vector3Data(observed.x, observed.y, observed.z));
                    placed.Add((kind, new Vector3Data(observed.x, observed.y, observed.z)));
                    spawned++;
                    break;
                }
            }
            // Runs after every planned kind has been tried and reports each guarantee that the
            // placed shrines still leave unmet.
            foreach (var unmet in ShrineGuarantees.Unmet(settings.ShrineGuarantees, placed))
                logger.Warning($"ExtraShrines: guarantee unmet: {unmet.Kind} {(unmet.Outside ? "outside" : "inside")} x[{unmet.MinX:F0},{unmet.MaxX:F0}] z[{unmet.MinZ:F0},{unmet.MaxZ:F0}]");
            return spawned;
        }

        static int PickAmong(IReadOnlyList<int> allowed, IReadOnlyList<Vector3Data> spots,
            IReadOnlyList<Vector3Data> taken, Random random)
        {
            // PickSpread returns an index into the filtered sublist, and this maps it back into
            // `spots`. Example: allowed [2, 5] with a pick of 1 returns 5; an empty result maps to
            // −1.
            int index = ExtraShrines.PickSpread(allowed.Select(i => spots[i]).ToList(), taken, random);
            return index < 0 ? -1 : allowed[index];
        }

        /// <summary>
        /// Probes the floor at each offset around the spot within a height window derived from the
        /// authored Y. The first offset whose floor takes the shrine with clearance wins. If none
        /// does, one more try is made without clearance at the first floor found, still under the
        /// spacing rule. The shrine is created without the ground mesh, so the support check is
        /// skipped here.
        /// </summary>
        static bool TryPlaceAtSpot(PoolEntry entry, Vector3Data spot,
            IReadOnlyList<(float East, float North)> offsets,
            IReadOnlyDictionary<string, GameObject> index,
            Random random, ModLogger logger, Func<Vector3Data, bool> spacingClear, out Vector3 placedAt)
        {
            placedAt = default;
            var (high, low) = ExtraShrines.SpotFloorWindow(spot.Y);
            bool placed = false;
            var position = default(Vector3);
            // Holds the most recent rejection reason for the warning, or "no floor" when no offset
            // found a floor.
            string rejection = "no floor";
            GameObject spawnedObject = null;
            // Counts the offsets that had any floor under them. The failure warning reports it
            // against the offset count.
            int floors = 0;
            Vector3? firstFloor = null;
            foreach (var (east, north) in offsets)
            {
                if (!PlacementProbe.HighestFloor(spot.X + east, spot.Z + north, high, low, null, out var floor)) continue;
                floors++;
                firstFloor ??= floor;
                if (!TryPlace(entry, floor, null, index, out position, out rejection, out spawnedObject, true, spacingClear)) continue;
                placed = true;
                break;
            }
            // a tight parcel: after the first pass, settle for no clearance before losing the spawn
            if (!placed && firstFloor is { } fallback && TryPlace(entry, fallback, null, index, out position, out rejection, out spawnedObject, false, spacingClear))
            {
                placed = true;
                logger.Msg($"ExtraShrines: authored spot ({spot.X:F1}, {spot.Y:F1}, {spot.Z:F1}) is tight; placed without clearance at {position.ToString("F3")}");
            }
            if (!placed)
            { logger.Warning($"ExtraShrines: no {entry.Kind} shrine fits near authored spot ({spot.X:F1}, {spot.Y:F1}, {spot.Z:F1}): {rejection}; floor under {floors} of {offsets.Count} offsets"); return false; }
            placedAt = position;
            // Only Charge shrines roll for golden, at GoldenChance; other kinds never call
            // SetRarity.
            bool golden = entry.Kind == ExtraShrineKind.Charge && ExtraShrines.RollGolden(random, ExtraShrines.GoldenChance);
            if (entry.Kind == ExtraShrineKind.Charge) SetRarity(spawnedObject, golden);
            logger.Msg($"ExtraShrines: spawned {(golden ? "golden " : "")}{entry.Kind} at {position.ToString("F3")} for authored spot ({spot.X:F1}, {spot.Y:F1}, {spot.Z:F1})");
            return true;
        }

        // a golden charge shrine swaps its mesh renderer to the gold material
        static void SetRarity(GameObject shrine, bool golden)
        {
            var charge = shrine.GetComponentInChildren<ChargeShrine>();
            // An object without a ChargeShrine anywhere in its hierarchy is left unchanged.
            if (charge == null) return;
            charge.isGolden = golden;
            // A non-golden roll still writes isGolden = false but keeps the prefab's material. The
            // material is swapped only when both references exist.
            if (golden && charge.goldMaterial != null && charge.meshRenderer != null)
                charge.meshRenderer.material = charge.goldMaterial;
        }

        /// <summary>
        /// Creates a trial at the floor point and measures its bounds. The lift floor.y −
        /// bounds.min.y puts the lowest point of the bounds on the floor; for example, a floor at
        /// 10 with min.y 9.2 lifts the trial by 0.8. Checks run in this order: spacing, support
        /// (only with ground), first occupant and object overlap (both only when requireClear). The
        /// first one that fails sets the rejection reason.
        /// </summary>
        static bool TryPlace(PoolEntry entry, Vector3 floor, MeshCollider ground,
            IReadOnlyDictionary<string, GameObject> index, out Vector3 position, out string rejection, out GameObject placed,
            bool requireClear = true, Func<Vector3Data, bool> spacingClear = null)
        {
            position = default; rejection = null; placed = null;
            var trial = CreateTrial(entry, floor);
            if (trial == null) { rejection = "noTrial"; return false; }
            // The new trial's colliders report bounds at its spawn position only after this sync.
            Physics.SyncTransforms();
            if (!PlacementProbe.TryBounds(trial, out var bounds))
            { rejection = "noBounds"; }
            else
            {
                // the floor height belongs to the chosen candidate, not to the trial origin
                var candidatePosition = trial.transform.position + Vector3.up * (floor.y - bounds.min.y);
                if (spacingClear != null && !spacingClear(new Vector3Data(candidatePosition.x, candidatePosition.y, candidatePosition.z))) rejection = "spacing";
                else if (ground != null && !PlacementProbe.Supported(ground, ShiftedDown(bounds, floor.y), floor.y)) rejection = "unsupported";
                else if (requireClear && PlacementProbe.FirstOccupant(ShiftedDown(bounds, floor.y), floor.y, trial.transform) is { } occupant)
                    rejection = "occupied by " + occupant.name + " at " + occupant.bounds.center.ToString("F1");
                else if (requireClear && PlacementProbe.OverlapsObjects(ShiftedDown(bounds, floor.y), trial, index, _spawned, ground != null))
                    rejection = "overlapsObject";
            }
            // Deactivating first turns the trial's colliders off at once, because Destroy takes
            // effect only at the end of the frame, and later probes in the same frame would
            // otherwise hit it.
            if (rejection != null) { trial.SetActive(false); UnityEngine.Object.Destroy(trial); return false; }
            // The lift is applied only once every check has passed, so a rejected trial never
            // moves.
            trial.transform.position += Vector3.up * (floor.y - bounds.min.y);
            Physics.SyncTransforms();
            _spawned.Add(trial);
            position = trial.transform.position;
            placed = trial;
            return true;
        }

        /// <summary>
        /// Returns null when no kinds are configured, which means no restriction. Returns
        /// s_skipPass when every configured name is unknown. Otherwise returns the allowed set
        /// built from the distinct known names. Null or empty names are left out of the warning.
        /// </summary>
        static IReadOnlySet<ExtraShrineKind> AllowedKindsFromSettings(LevelFile settings, ModLogger logger)
        {
            var names = settings.ExtraShrineKinds;
            if (names == null || names.Count == 0) return null;
            var valid = names.Where(ExtraShrines.IsKnownKind).Distinct().ToList();
            foreach (var unknown in names.Where(name => !string.IsNullOrEmpty(name) && !ExtraShrines.IsKnownKind(name)))
                logger.Warning($"ExtraShrines: unknown shrine kind '{unknown}' ignored");
            if (valid.Count == 0)
            {
                logger.Warning("ExtraShrines: no valid shrine kinds configured; no extra shrines spawned");
                return s_skipPass;
            }
            return ExtraShrines.AllowedKinds(valid);
        }

        /// <summary>
        /// Collects prefabs from the map's shrine list and from the charge and greed spawn lists of
        /// the random object placer, skipping nulls. Each prefab is classified by Kind;
        /// unrecognised or disallowed kinds are dropped. The same prefab listed twice gives two
        /// entries and so twice the weight.
        /// </summary>
        static List<PoolEntry> BuildPool(LevelFile settings, MapGenerationController controller, IReadOnlySet<ExtraShrineKind> allowed, ModLogger logger)
        {
            var prefabs = new List<GameObject>();
            var mapData = CatalogPrefabs.TryFindMap(settings.Map);
            if (mapData?.shrines != null) prefabs.AddRange(mapData.shrines.Where(p => p != null));
            var placer = controller.randomObjectPlacer;
            foreach (var list in new[] { placer?.chargeShrineSpawns, placer?.greedShrineSpawns })
                if (list?.prefabs != null) prefabs.AddRange(list.prefabs.Where(p => p != null));

            var sceneShrines = SceneShrines().ToList();
            var pool = new List<PoolEntry>();
            foreach (var prefab in prefabs)
            {
                var kind = Kind(prefab);
                if (kind == null || (allowed != null && !allowed.Contains(kind.Value))) continue;
                // LiveClone is the first active scene object of the same kind, or null when the
                // scene has none.
                pool.Add(new PoolEntry(kind.Value, prefab, sceneShrines.FirstOrDefault(go => Kind(go) == kind)));
            }
            if (pool.Count == 0)
            {
                var wanted = allowed == null ? "any" : string.Join(",", allowed);
                logger.Warning("ExtraShrines: no shrine prefabs available for kinds [" + wanted + "]; no extra shrines spawned");
            }
            return pool;
        }

        static IEnumerable<GameObject> SceneShrines()
        {
            // Scans every GameObject in the loaded scenes. GetComponentInChildren also searches
            // descendants, so a parent and its shrine child can both qualify.
            foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (go != null && go.activeInHierarchy && go.GetComponentInChildren<Collider>() != null
                    && Kind(go) != null) yield return go;
        }

        static GameObject CreateTrial(PoolEntry entry, Vector3 floor)
        {
            // spawn at the target floor with tileUp applied in the same step
            if (entry.LiveClone != null)
                return UnityEngine.Object.Instantiate(entry.LiveClone, floor, entry.LiveClone.transform.rotation);
            // Without a live clone, the prefab is rotated so that the kind's local up axis, taken
            // in the prefab's own rotation, points at world up. For example, LocalUp (0, 0, 1)
            // with an identity prefab rotation turns the prefab's +Z upward.
            var up = ExtraShrines.LocalUp(entry.Kind);
            var tileUp = new Vector3(up.X, up.Y, up.Z);
            var prefabRotation = entry.Prefab.transform.rotation;
            var alignment = Quaternion.FromToRotation(prefabRotation * tileUp, Vector3.up) * prefabRotation;
            return UnityEngine.Object.Instantiate(entry.Prefab, floor, alignment);
        }

        /// <summary>
        /// Moves the bounds so that min.y equals floorY without moving the object, which lets the
        /// probes test the final resting volume.
        /// </summary>
        static Bounds ShiftedDown(Bounds bounds, float floorY) => new(bounds.center + Vector3.up * (floorY - bounds.min.y), bounds.size);

        static List<Vector3Data> ExistingShrinePositions(IReadOnlyDictionary<string, GameObject> index)
        {
            var shrines = new List<Vector3Data>();
            // Indexed objects must be active. Pickable objects are checked only for null, and an
            // object present in both sources is listed twice.
            foreach (var go in index.Values.Where(go => go != null && go.activeInHierarchy && Kind(go) != null)
                .Concat(LiveEditPatch.PickableObjects().Select(pair => pair.Item2).Where(go => go != null).Where(go => Kind(go) != null)))
            {
                var p = go.transform.position;
                shrines.Add(new Vector3Data(p.x, p.y, p.z));
            }
            return shrines;
        }

        /// <summary>
        /// Anchors are whichever portals and the platform exist, plus the start point. Routes are
        /// added only when both of their ends exist, and the graveyard portal serves only as an
        /// anchor.
        /// </summary>
        static (List<Vector3Data> Anchors, List<(Vector3Data, Vector3Data)> Routes) HotPathGeometry(
            MapGenerationController controller, Vector3 start)
        {
            Vector3Data? Position(GameObject go) => go != null ? ToData(go.transform.position) : null;
            var anchors = new[] { controller.spawnPortal, controller.spawnPlatform, controller.bossPortal,
                controller.bossPortalFinal, controller.graveyardBossPortal }
                .Select(Position).Where(a => a.HasValue).Select(a => a.Value).ToList();
            anchors.Add(ToData(start));

            var routes = new List<(Vector3Data, Vector3Data)>();
            var spawnPortal = Position(controller.spawnPortal);
            var bossPortal = Position(controller.bossPortal);
            var finalPortal = Position(controller.bossPortalFinal);
            if (spawnPortal.HasValue && bossPortal.HasValue) routes.Add((spawnPortal.Value, bossPortal.Value));
            if (bossPortal.HasValue && finalPortal.HasValue) routes.Add((bossPortal.Value, finalPortal.Value));
            return (anchors, routes);
        }

        static Vector3Data ToData(Vector3 v) => new(v.x, v.y, v.z);

        /// <summary>
        /// With nothing to compare against, both helpers return positive infinity, which is what
        /// the log line then prints.
        /// </summary>
        static float Nearest(Vector3Data point, IReadOnlyList<Vector3Data> points) => points.Count == 0
            ? float.PositiveInfinity : points.Min(other => ExtraShrines.Distance(point, other));
        static float NearestRoute(Vector3Data point, IReadOnlyList<(Vector3Data A, Vector3Data B)> routes) => routes.Count == 0
            ? float.PositiveInfinity : routes.Min(route => ExtraShrines.SegmentDistance(point, route.A, route.B));

        static ExtraShrineKind? Kind(GameObject go)
        {
            // The first match wins, so an object carrying several shrine components takes the kind
            // that is checked earliest here.
            if (go.GetComponentInChildren<InteractableShrineChallenge>() != null) return ExtraShrineKind.Challenge;
            if (go.GetComponentInChildren<InteractableShrineMagnet>() != null) return ExtraShrineKind.Magnet;
            if (go.GetComponentInChildren<InteractableShrineCursed>() != null) return ExtraShrineKind.Cursed;
            if (go.GetComponentInChildren<InteractableShrineGreed>() != null) return ExtraShrineKind.Greed;
            if (go.GetComponentInChildren<InteractableShrineBalance>() != null) return ExtraShrineKind.Balance;
            if (go.GetComponentInChildren<InteractableShrineMoai>() != null) return ExtraShrineKind.Moai;
            if (go.GetComponentInChildren<ChargeShrine>() != null) return ExtraShrineKind.Charge;
            if (go.GetComponentInChildren<InteractableShadyGuy>() != null) return ExtraShrineKind.ShadyGuy;
            return null;
        }

        /// <summary>
        /// LiveClone may be null, in which case CreateTrial falls back to the aligned Prefab.
        /// </summary>
        readonly record struct PoolEntry(ExtraShrineKind Kind, GameObject Prefab, GameObject LiveClone);
    }
}
