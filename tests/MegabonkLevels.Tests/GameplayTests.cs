using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Managers;
using UnityEngine;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// Gameplay rules that a level's settings switch on: fall damage with a free
/// height and a reference character, kill floor, lava and slope limit, ground zones and the grass
/// mask, rails, extra shrines, interactable randomization and chest luck, boss pools, the boss
/// redirect and event log, the death screen's Retry, and level music. Each test writes and loads its
/// own level and reads what the game and the plugin then did.
/// </summary>
public class GameplayTests
{
    [Fact]
    public void LandingWithinTheFreeHeightIsFreeAndOneBeyondItIsScoredAsTheReferenceCharacter()
    {
        // A tower cell 32 high at (0,0), the rest flat; the player (Tony, reduction 0.25) is scored as Calcium (0.5).
        var level = Scratch(701, (x, z) => x == 0 && z == 0 ? 4 : 0);
        level["fallDamageCharacter"] = "calcium";
        level["fallDamageFreeHeight"] = 10f;
        Runs.Start("gp-fall", level);

        // 30 units of air over the floor it took off from: a fast landing, but no drop, so free.
        var free = Fall(40f, 30f, -40f);
        var freeOverride = free["fallDamageOverride"]!;
        Assert.True(free["fallSpeed"]!.GetValue<float>() > free["minFallDamageSpeed"]!.GetValue<float>(), free.ToJsonString());
        Assert.True(freeOverride["freeLanding"]!.GetValue<bool>(), free.ToJsonString());
        Assert.Equal(0f, freeOverride["lastDrop"]!.GetValue<float>(), 0.1f);
        Assert.Equal(freeOverride["hpBefore"]!.GetValue<float>(), freeOverride["hpAfter"]!.GetValue<float>());

        // Up onto the tower, then off it onto the floor 32 below: beyond the free height.
        Fall(-80f, 33f, -80f);
        var hurt = Fall(-40f, 33f, -80f);
        var o = hurt["fallDamageOverride"]!;
        Assert.False(o["freeLanding"]!.GetValue<bool>(), hurt.ToJsonString());
        Assert.Equal(32f, o["lastDrop"]!.GetValue<float>(), 0.1f);
        Assert.Equal(0.25f, o["lastPlayerValue"]!.GetValue<float>(), 0.001f);
        Assert.Equal(0.5f, o["lastReferenceValue"]!.GetValue<float>(), 0.001f);
        // The game read Calcium's 0.5 while it scored the landing, and the landing hurt.
        Assert.Equal(0.5f, o["lastReadBack"]!.GetValue<float>(), 0.001f);
        Assert.True(o["hpAfter"]!.GetValue<float>() < o["hpBefore"]!.GetValue<float>(), hurt.ToJsonString());
        // The player's own value is back once the landing is scored.
        Assert.Equal(0.25f, hurt["stats"]!["fallDamageReduction"]!.GetValue<float>(), 0.001f);
    }

    [Fact]
    public void SlopeLimitLavaAndKillFloorActOnThePlayer()
    {
        var level = Scratch(702, (_, _) => 0);
        level["maxSlopeAngle"] = 20f;
        level["killFloorY"] = -20f;
        // Level cell (1,1): tile (5,5) of the 13x13 grid the 5x5 level sits in at (4,4).
        level["lavaZones"] = new JsonArray(new JsonObject { ["minX"] = 5, ["maxX"] = 5, ["minZ"] = 5, ["maxZ"] = 5, ["damage"] = 7f, ["interval"] = 0.5f });
        string log = Runs.Start("gp-hazards", level);
        Assert.Contains("LiveEdit: max slope angle 50 -> 20", log);
        Assert.Equal(20f, MyPlayer.Instance!.playerMovement.maxSlopeAngle);
        var armed = Regex.Match(log, @"KillFloor: armed at y=(-?[\d.]+)");
        Assert.True(armed.Success, log);
        float floor = float.Parse(armed.Groups[1].Value, CultureInfo.InvariantCulture);

        var health = MyPlayer.Instance!.inventory.playerHealth;
        int before = health.hp;
        Runs.Ok("""{"command":"teleport","position":[-40,1,-40]}""");
        Game.Frames(5);
        Assert.Equal("Lava", health.lastDamageSource);
        Assert.Equal(before - 7, health.hp);
        Game.Frames(30);
        Assert.Equal(before - 14, health.hp);

        // Off the map: the player falls and dies at the kill floor, before the world's own trigger.
        int from = Game.Log().Length;
        Runs.Ok("""{"command":"teleport","position":[-400,5,-400]}""");
        var fell = Regex.Match(Game.Until(from, "KillFloor: player fell to y="), @"KillFloor: player fell to y=(-?[\d.]+)");
        Assert.True(float.Parse(fell.Groups[1].Value, CultureInfo.InvariantCulture) < floor);
        Assert.True(health.IsDead());
    }

    [Fact]
    public void GroundZonesRepaintTheirTilesAndDropTheGrassOnThem()
    {
        var level = Scratch(703, (_, _) => 0);
        // Tiles (4..5, 4..8): the level's two western columns.
        level["groundZones"] = new JsonArray(new JsonObject { ["material"] = "m_topGrass_Desert", ["minX"] = 4, ["maxX"] = 5, ["minZ"] = 4, ["maxZ"] = 8 });
        Runs.Start("gp-zones", level);
        var tiles = UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.proceduralTiles;
        string Ground(int x, int z) => tiles[x][z].GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.sharedMaterial.name).Single(n => n.StartsWith("m_topGrass"));
        Assert.Equal("m_topGrass_Desert", Ground(4, 4));
        Assert.Equal("m_topGrass_Desert", Ground(5, 8));
        Assert.Equal("m_topGrass_Forest", Ground(6, 4));

        var grass = UnityEngine.Object.FindObjectOfType<GrassChunkManager>()!.precomputedGrassPositions;
        var blades = new List<Vector3>();
        foreach (var list in grass.Values) foreach (var blade in list) blades.Add(blade.position);
        Assert.NotEmpty(blades);
        Assert.DoesNotContain(blades, b => LavaZones.CellOf(13, 13, b.x, b.z) is var (x, z) && x is 4 or 5 && z is >= 4 and <= 8);
        Assert.Contains(blades, b => LavaZones.CellOf(13, 13, b.x, b.z).X == 6);

        // On a level over the map's own generation, the generated tiles are repainted too.
        level = Play.Level(713);
        level["groundZones"] = new JsonArray(new JsonObject { ["material"] = "m_topGrass_Desert", ["minX"] = 0, ["maxX"] = 5, ["minZ"] = 0, ["maxZ"] = 12 });
        Runs.Start("gp-zones-generated", level);
        tiles = UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.proceduralTiles;
        Assert.Equal("m_topGrass_Desert", Ground(0, 0));
        Assert.Equal("m_topGrass_Desert", Ground(5, 12));
        Assert.Equal("m_topGrass_Forest", Ground(6, 0));

        // A level without grass, then a stock start: the stock map keeps its grass.
        level = Play.Level(714);
        level["noGrass"] = true;
        Runs.Start("gp-no-grass", level);
        Assert.False(UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.grassRenderer.enabled);
        MapController.GoToMainMenu();
        Game.Frames(5);
        int from = Game.Log().Length;
        var forest = LevelLoaderPatch.FindMapData(EMap.Forest);
        MapController.StartNewMap(new RunConfig { mapData = forest, stageData = forest.stages[0] });
        Assert.DoesNotContain("LiveEdit: grass disabled by the level", Game.Until(from, "A_GenerationComplete"));
        Assert.True(UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.grassRenderer.enabled);
    }

    [Fact]
    public void GrindNeedsSlideTheAssistCatchesANearRailTheRideHandsOffAndEndsBeforeAWall()
    {
        var level = Play.Level(704);
        level["grindRequiresSlide"] = true;
        Runs.Start("gp-rails", level);
        Runs.Ok("""{"command":"spawns","enabled":false}""");
        Runs.Ok("""{"command":"kill-enemies","target":"all"}""");
        Runs.Ok("""{"command":"invulnerable"}""");
        // Two rails end to end high above the map, heading +z, and a wall just past the second.
        var rails = UnityEngine.Object.FindObjectsOfType<Rail>();
        Assert.True(rails.Length >= 2);
        rails[0].transform.SetPositionAndRotation(new Vector3(0f, 60f, 0f), Quaternion.identity);
        rails[1].transform.SetPositionAndRotation(new Vector3(0f, 60f, 21f), Quaternion.identity);
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(0f, 60f, 45f);
        wall.transform.localScale = new Vector3(10f, 10f, 2f);
        Physics.SyncTransforms();
        var movement = MyPlayer.Instance!.playerMovement;
        try
        {
            // Slide released: touching the rail starts no grind.
            int from = Game.Log().Length;
            Runs.Ok("""{"command":"grind-slide","held":false}""");
            Runs.Ok("""{"command":"teleport","position":[0,60,2]}""");
            Game.Frames(3);
            Assert.False(movement.IsGrinding());
            Assert.Contains("GrindGate: slide released, grind start blocked", Game.Log()[from..]);

            // Slide held: the grind starts, hands off onto the second rail at the end of the first,
            // and ends short of the wall.
            from = Game.Log().Length;
            Runs.Ok("""{"command":"grind-slide","held":true}""");
            Runs.Ok("""{"command":"teleport","position":[0,60,2]}""");
            Game.Frames(3);
            Assert.True(movement.IsGrinding());
            string ride = Game.Until(from, "RailWallEnd: ended the grind", maxFrames: 300);
            Assert.Contains("GrindGate: slide held, grind started at (0.0, 60.0,", ride);
            Assert.Matches(@"RailHandoff: moved onto rail at distance [\d.]+, progress 0\.0\d\d, direction 1\.0", ride);
            Assert.False(movement.IsGrinding());
            Assert.True(movement.rb.position.z < 44f, ride);

            // Beside a rail, out of the game's own reach: the assist catches it; releasing Slide ends the ride.
            Runs.Ok("""{"command":"grind-slide","held":false}""");
            Game.Frames(60);
            Runs.Ok("""{"command":"grind-slide","held":true}""");
            from = Game.Log().Length;
            Runs.Ok("""{"command":"teleport","position":[1.5,60,8]}""");
            Game.Frames(2);
            Assert.True(movement.IsGrinding());
            Assert.Contains("GrindAssist: caught the rail at (0.0, 60.0, 0.0) from 1.25 units", Game.Log()[from..]);
            Runs.Ok("""{"command":"grind-slide","held":false}""");
            Game.Frames(2);
            Assert.False(movement.IsGrinding());
            Assert.Contains("GrindGate: slide released, the grind ends at", Game.Log()[from..]);
        }
        finally
        {
            UnityEngine.Object.Destroy(wall);
            Game.Run("""{"command":"grind-slide"}""");
            Game.Run("""{"command":"vulnerable"}""");
            Game.Run("""{"command":"spawns","enabled":true}""");
        }
    }

    [Fact]
    public void ExtraShrinesLandOnAFloorWithoutOverlapping()
    {
        var level = Play.Level(705);
        level["extraShrines"] = 4;
        string log = Runs.Start("gp-shrines", level);
        Assert.Contains("ExtraShrines: spawned=4 requested=4 ", log);
        var spawned = Regex.Matches(log, @"ExtraShrines: spawned (\w+) at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)")
            .Select(m => new Vector3(F(m.Groups[2]), F(m.Groups[3]), F(m.Groups[4]))).ToList();
        Assert.Equal(4, spawned.Count);
        var interactables = UnityEngine.Object.FindObjectsOfType<BaseInteractable>().Select(i => i.gameObject)
            .Concat(UnityEngine.Object.FindObjectsOfType<ChargeShrine>().Select(c => c.gameObject)).Distinct().ToList();
        foreach (var at in spawned)
        {
            var shrine = interactables.Single(i => Vector3.Distance(i.transform.position, at) < 0.01f);
            // Standing on a floor...
            Assert.True(Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 1f, ~0, QueryTriggerInteraction.Ignore), $"no floor under {at}");
            Assert.Equal(at.y, hit.point.y, 0.05f);
            // ...and clear of every other interactable.
            var bounds = Bounds(shrine);
            bounds.Expand(-0.05f);
            foreach (var other in interactables.Where(i => i != shrine))
                Assert.False(bounds.Intersects(Bounds(other)), $"{shrine.name} at {at} overlaps {other.name}");
        }
    }

    [Fact]
    public void GuaranteedShrinesTakeTheLevelsAuthoredSpotsOnTheFloorUnderThem()
    {
        var level = Scratch(710, (_, _) => 0);
        level["extraShrines"] = 1;
        level["extraShrineKinds"] = new JsonArray("magnet");
        level["guaranteedShrineKinds"] = new JsonArray("cursed", "charge");
        var spots = new[] { new Vector3(-40f, 2f, 40f), new Vector3(0f, 2f, -80f), new Vector3(-80f, 2f, -40f) };
        level["shrineSpots"] = new JsonArray(spots.Select(p => (JsonNode)new JsonArray(p.x, p.y, p.z)).ToArray());
        string log = Runs.Start("gp-spots", level);
        Assert.Contains("ExtraShrines: spawned=3 planned=3 guaranteed=2 spots=3 ", log);
        var placed = Regex.Matches(log, @"ExtraShrines: spawned (?:golden )?(\w+) at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\) for authored spot \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.Equal(new[] { "Charge", "Cursed", "Magnet" }, placed.Select(m => m.Groups[1].Value).Order());
        foreach (Match m in placed)
        {
            var at = new Vector3(F(m.Groups[2]), F(m.Groups[3]), F(m.Groups[4]));
            var spot = new Vector3(F(m.Groups[5]), F(m.Groups[6]), F(m.Groups[7]));
            Assert.Contains(spots, p => Vector3.Distance(p, spot) < 0.1f);
            // On the flat floor under the spot (y 0), nudged at most a few units aside.
            Assert.Equal(0f, at.y, 0.05f);
            Assert.True(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(spot.x, spot.z)) <= 8.01f, m.Value);
        }
    }

    [Fact]
    public void RandomizedChestsMoveToReachableFloorAnEditedChestStaysAndChestLuckShiftsTheRoll()
    {
        var level = Play.Level(706);
        level["randomizeChests"] = true;
        level["chestLuckRange"] = new JsonArray(2f, 2f);
        level["edits"] = new JsonArray(new JsonObject { ["opType"] = "object.remove", ["target"] = "gen:object:Chest:0001", ["payload"] = "{}" });
        string log = Runs.Start("gp-chests", level);
        var moves = Regex.Matches(log, @"InteractableRandomization: object:(Chest\w*:\d+) Chest \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\) -> \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.NotEmpty(moves);
        Assert.DoesNotContain(moves, m => m.Groups[1].Value == "Chest:0001");
        var reachable = Regex.Match(log, @"InteractableRandomization: (\d+) flat floor samples reachable from cell \((\d+), (\d+)\)");
        Assert.True(reachable.Success, log);
        var tiles = UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.proceduralTiles;
        var chests = UnityEngine.Object.FindObjectsOfType<InteractableChest>();
        foreach (Match move in moves)
        {
            var from = new Vector3(F(move.Groups[2]), F(move.Groups[3]), F(move.Groups[4]));
            var to = new Vector3(F(move.Groups[5]), F(move.Groups[6]), F(move.Groups[7]));
            Assert.True(Vector3.Distance(from, to) >= 8f, move.Value);
            Assert.Contains(chests, c => Vector3.Distance(c.transform.position, to) < 0.01f);
            // On the top of a flat tile, within its cell.
            var (x, z) = LavaZones.CellOf(13, 13, to.x, to.z);
            var tile = tiles[x][z];
            Assert.NotNull(tile);
            Assert.Equal(tile.transform.position.y, to.y, 0.01f);
            Assert.True(UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.flatTiles.Contains(tile.gameObject), move.Value);
        }

        // The run's luck shift (here exactly 2) is added to the chest's roll.
        Assert.Contains("ChestLuck: this run's chest luck shift is 2.00 (range 2.00 to 2.00)", log);
        int at = Game.Log().Length;
        Runs.Ok("""{"command":"interact","type":"Chest","force":true}""");
        var rolled = Regex.Match(Game.Log()[at..], @"ChestLuck: chest loot rolled with luck (-?[\d.]+) shifted to (-?[\d.]+)");
        Assert.True(rolled.Success, Game.Log()[at..]);
        Assert.Equal(F(rolled.Groups[1]) + 2f, F(rolled.Groups[2]), 0.011f);
        Game.Run("""{"command":"dismiss-offers","choice":0}""");
    }

    [Fact]
    public void BossPoolsPickTheBossesWhichLeaveTheSpawnerRoomAndTheEventsAndRetryFollow()
    {
        var level = Play.Level(707, Play.Edit("tile.setHeight", """{"x":2,"z":2,"height":2}"""));
        level["bossPool"] = new JsonArray("Lich");
        level["minibossPool"] = new JsonArray("GhostLord");
        Runs.Start("gp-bosses", level);
        Runs.Ok("""{"command":"spawns","enabled":false}""");
        Runs.Ok("""{"command":"kill-enemies","target":"all"}""");
        Runs.Ok("""{"command":"invulnerable"}""");

        int from = Game.Log().Length;
        Assert.True(Runs.Ok("""{"command":"interact","type":"BossSpawner","force":true}""")["interacted"]!.GetValue<bool>());
        Game.Frames(2);
        string log = Game.Log()[from..];
        Assert.Contains("BossPool: Boss spawn of StoneGolem (flags Boss, StageBoss) replaced by Lich", log);
        Assert.Contains("BossEvents: A_BossSpawned", log);
        var spawner = UnityEngine.Object.FindObjectOfType<InteractableBossSpawner>()!.transform.position;
        var boss = EnemyManager.Instance!.stageBosses[0];
        Assert.Equal(EEnemy.Lich, boss.enemyData.eEnemy);
        // Moved out of the spawner room onto a floor 35-68 away.
        Assert.Contains("BossSpawnRedirect: boss 1/1 moved from", log);
        float away = Vector2.Distance(new Vector2(boss.transform.position.x, boss.transform.position.z), new Vector2(spawner.x, spawner.z));
        Assert.InRange(away, 35f, 68f);

        // A challenge shrine's miniboss is drawn from the miniboss pool.
        Runs.Ok("""{"command":"interact","type":"ShrineChallenge","force":true}""");
        Assert.Contains("BossPool: Miniboss spawn of BigSlime (flags Boss) replaced by GhostLord", Game.Log()[from..]);

        Runs.Ok("""{"command":"kill-enemies","target":"bosses"}""");
        Game.Frames(2);
        log = Game.Log()[from..];
        Assert.Contains("BossEvents: A_StageBossDied", log);
        Assert.Contains("BossEvents: A_NumBossesDefeated", log);
        Assert.Contains("BossEvents: A_BossDefeated", log);

        // Death on a custom run offers Retry, which starts the run again with the level's edits.
        Runs.Ok("""{"command":"vulnerable"}""");
        Runs.Ok("""{"command":"kill"}""");
        Game.Frames(3);
        var screen = UnityEngine.Object.FindObjectOfType<DeathScreen>()!;
        Assert.True(screen.restartBtn.activeSelf);
        Runs.Ok("""{"command":"press-death-confirm"}""");
        from = Game.Log().Length;
        screen.restartBtn.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Game.Until(from, "A_GenerationComplete");
        Game.Frames(5);
        string retry = Game.Log()[from..];
        Assert.Contains("DeathRestart: restarting the custom run, level edits queued again", retry);
        Assert.Contains("LiveEdit: applied 1 edit(s)", retry);
        Runs.Ok("""{"command":"spawns","enabled":true}""");
    }

    [Fact]
    public void BundleMusicPlaysStepsThroughItsPackAndAdvancesWhenTheClipEnds()
    {
        string pack = Path.Combine(Game.Root, "UserData", "LevelPacks", "tunes");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "music.bundle"), "AudioClip Alpha 8\nAudioClip Beta 8\nAudioClip Gamma 8\n");
        var level = Play.Level(708);
        level["music"] = "bundle:tunes/Beta";
        string log = Runs.Start("gp-music", level);
        Assert.Contains("Music: using clip 'Beta' from pack 'tunes' (8s)", log);
        var music = MusicController.Instance!;
        Assert.Equal("Beta", music.currentTrack.trackName);
        Assert.True(music.musicSource.isPlaying);
        Assert.Equal("Beta", music.musicSource.clip.name);

        var list = Music("list");
        Assert.Equal("""["Alpha","Beta","Gamma"]""", list["tracks"]!.ToJsonString());
        Assert.Equal(2, list["current"]!.GetValue<int>());
        Assert.Equal(3, Music("next")["current"]!.GetValue<int>());
        Assert.Equal("Gamma", music.currentTrack.trackName);
        Assert.Equal(2, Music("prev")["current"]!.GetValue<int>());
        Assert.Equal("Beta", music.currentTrack.trackName);
        Assert.Contains("Beta", Music("now")["message"]!.GetValue<string>());
        Assert.False(Game.Run("""{"command":"music","action":"track","track":4}""")["ok"]!.GetValue<bool>());
        // The console's verbs and the boombox step the same playlist.
        Game.Console("music.track 1");
        Assert.Equal("Alpha", music.currentTrack.trackName);
        Runs.Ok("""{"command":"interact","type":"Boombox","force":true}""");
        Assert.Equal("Beta", music.currentTrack.trackName);

        // Pause and play act on the music source.
        Music("pause");
        Game.Frames(1);
        Assert.False(music.musicSource.isPlaying);
        Music("play");
        Game.Frames(1);
        Assert.True(music.musicSource.isPlaying);

        // A clip that ends (the probe seeks near its end) moves the playlist on.
        int from = Game.Log().Length;
        Runs.Ok("""{"command":"music-probe","action":"seek","value":7.5}""");
        Game.Until(from, "Radio: clip ended, moving to the next.", maxFrames: 120);
        Assert.Equal("Gamma", music.currentTrack.trackName);
        Assert.True(music.musicSource.isPlaying);
        Directory.Delete(pack, true);
    }

    [Fact]
    public void NativeInfoAnswersAndATrackLevelFallsBackToStockMusicOffWin64()
    {
        var info = Runs.Ok("""{"command":"music-probe","action":"native-info"}""");
        Assert.Equal("native-info", info["action"]!.GetValue<string>());
        Assert.True(info["controller"]!.GetValue<bool>());
        Assert.True(info["source"]!.GetValue<bool>());
        foreach (var (call, resolved) in info["icalls"]!.AsObject()) Assert.True(resolved!.GetValue<bool>(), call);
        bool win64 = OperatingSystem.IsWindows() && IntPtr.Size == 8;
        Assert.Equal(win64, info["supported"]!.GetValue<bool>());
        if (win64) return;

        // track: music needs the Win64 player's native clip calls: here the level keeps the stock music.
        Assert.Contains("Win64", info["unsupported"]!.GetValue<string>());
        var level = Play.Level(709);
        level["music"] = "track:theme";
        string log = Runs.Start("gp-track", level);
        Assert.Contains("Music: could not prepare 'track:theme': Native clip ABI is verified only on the Win64 player", log);
        Assert.NotNull(MusicController.Instance!.currentTrack);
        Assert.False(Music("list")["playlist"]!.GetValue<bool>());

        // The managed decoder's PCM reaches the music source through the default (Il2Cpp array) filter;
        // the file is 40 silent MPEG-1 Layer III frames.
        var frame = new byte[417];
        (frame[0], frame[1], frame[2]) = (0xFF, 0xFB, 0x90);
        string music = Directory.CreateDirectory(Path.Combine(Game.Root, "UserData", "CustomMusic")).FullName;
        File.WriteAllBytes(Path.Combine(music, "quiet.mp3"), Enumerable.Repeat(frame, 40).SelectMany(b => b).ToArray());
        var played = Runs.Ok("""{"command":"music-probe","action":"play","path":"quiet.mp3"}""");
        Assert.True(played["playing"]!.GetValue<bool>(), played.ToJsonString());
        Assert.Contains("MusicFilterStruct", played["components"]!.ToJsonString());
        Game.Frames(10);
        var status = Runs.Ok("""{"command":"music-probe","action":"status"}""");
        Assert.True(status["fillCalls"]!.GetValue<long>() > 0, status.ToJsonString());
        Assert.Null(status["error"]);
        Runs.Ok("""{"command":"music-probe","action":"detach"}""");
    }

    // --- helpers ---

    private static float F(Group g) => float.Parse(g.Value, CultureInfo.InvariantCulture);

    private static JsonObject Music(string action) => Runs.Ok(new JsonObject { ["command"] = "music", ["action"] = action }.ToJsonString());

    private static Bounds Bounds(GameObject go)
    {
        var colliders = go.GetComponentsInChildren<Collider>(true);
        var b = colliders[0].bounds;
        foreach (var c in colliders) b.Encapsulate(c.bounds);
        return b;
    }

    /// <summary>Puts the player's feet at (x, y, z), waits for the landing and reads fall-damage.</summary>
    private static JsonObject Fall(float x, float y, float z)
    {
        Runs.Ok(new JsonObject { ["command"] = "teleport", ["position"] = new JsonArray(x, y, z) }.ToJsonString());
        Game.Frames(2);
        for (int i = 0; i < 300 && !MyPlayer.Instance!.playerMovement.grounded; i++) Game.Frames(1);
        Game.Frames(5);
        return Runs.Ok("""{"command":"fall-damage"}""");
    }

    /// <summary>A 5x5 from-scratch Forest level (centred in the 13x13 tile grid at (4,4), cell (x,z) at
    /// world ((x-2)*40, (z-2)*40)), each cell at the given height (8 units a step); spawn over cell (3,1).</summary>
    private static JsonObject Scratch(int seed, Func<int, int, int> height)
    {
        var cells = new JsonArray();
        for (int x = 0; x < 5; x++)
            for (int z = 0; z < 5; z++)
                cells.Add(new JsonObject { ["x"] = x, ["z"] = z, ["height"] = height(x, z) });
        var level = Play.Level(seed);
        level["baseline"] = "none";
        level["grid"] = new JsonObject { ["width"] = 5, ["depth"] = 5, ["cells"] = cells };
        level["spawn"] = new JsonObject { ["position"] = new JsonArray(40f, 2f, -40f), ["rotation"] = new JsonArray(0f, 0f, 0f) };
        level["bossSpawner"] = new JsonObject { ["position"] = new JsonArray(80f, 0f, 40f), ["rotation"] = new JsonArray(0f, 0f, 0f) };
        return level;
    }
}
