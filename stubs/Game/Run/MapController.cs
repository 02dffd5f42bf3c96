// Stand-in for the game's run lifecycle: RunConfig (map, stage, tier), MapController (start a
// run, load each stage into a fresh scene, generate it over frames, spawn the player through the
// spawn portal, restart, next stage, death, back to the menu) and LoadingScreen.
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Audio.Music;
using Assets.Scripts.Game.Interactables;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using Assets.Scripts.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using System.Runtime.CompilerServices;

namespace Assets.Scripts.Managers
{
    public class RunConfig : Il2CppSystem.Object
    {
        public MapData mapData;
        public StageData stageData;
        public int mapTierIndex;

        public RunConfig() { }
        public RunConfig(IntPtr ptr) : base(ptr) { }
    }

    public class MapController : MonoBehaviour
    {
        public static MapData currentMap;
        public static StageData currentStage;
        public static RunConfig runConfig;
        public static int index = -1;

        private static System.Collections.IEnumerator s_routine;
        private static WorldColliderTrigger s_worldTrigger;

        public MapController() { }
        public MapController(IntPtr ptr) : base(ptr) { }

        public static bool IsLastStage => currentMap != null && index >= currentMap.stages.Length - 1;

        // Starts a run on the config's map, at its stage, with a new player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartNewMap(RunConfig newRunConfig)
        {
            if (newRunConfig?.mapData == null) throw new ArgumentException("StartNewMap needs a RunConfig with mapData");
            runConfig = newRunConfig;
            currentMap = newRunConfig.mapData;
            BeginRun();
        }

        // The same run from its first stage, with a new player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RestartRun()
        {
            if (runConfig?.mapData == null) return;
            currentMap = runConfig.mapData;
            BeginRun();
        }

        private static void BeginRun()
        {
            MyTime.Unpause();
            GameManager.Instance?.ResetRun();
            MyPlayer.DestroyCurrent();
            PlayerCamera.DestroyCurrent();
            index = -1;
            LoadNextStage();
        }

        // Advances to the next stage of the run (the first one on a fresh run) and loads it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadNextStage()
        {
            if (currentMap == null) return;
            index++;
            if (index == 0 && runConfig?.stageData != null)
            {
                for (int i = 0; i < currentMap.stages.Length; i++)
                    if (currentMap.stages[i] == runConfig.stageData) { index = i; break; }
            }
            if (index >= currentMap.stages.Length)
            {
                // The last stage is done: the run is won.
                GoToMainMenu();
                return;
            }
            currentStage = currentMap.stages[index];
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.LoadInstant();
            s_routine = LoadStage(currentMap, currentStage);
            // The first step runs now: the scene swap and the level's skeleton.
            Step();
        }

        // Ends the run and shows the main menu.
        public static void GoToMainMenu()
        {
            s_routine = null;
            runConfig = null;
            currentMap = null;
            currentStage = null;
            index = -1;
            MyPlayer.DestroyCurrent();
            PlayerCamera.DestroyCurrent();
            MyTime.Unpause();
            SceneManager.LoadScene("MainMenu");
            StandInGame.BuildMainMenuScene();
        }

        internal static void OnPlayerDied()
        {
            DeathScreen.Open();
        }

        // The portal let the player out: the stage is live.
        internal static void OnPortalClosed()
        {
            var player = MyPlayer.Instance;
            if (player == null) return;
            player.StartPlayer();
            // The stage's music starts with the stage.
            MusicUtility.CurrentTrack = null;
            MusicController.Instance?.PlayStageMusic();
        }

        // The game's out-of-world check: a body below the world trigger's top dies.
        internal static void CheckOutOfWorld(MyPlayer player)
        {
            if (s_worldTrigger == null) return;
            var trigger = s_worldTrigger.GetComponent<Collider>();
            if (trigger != null && player.playerMovement.rb.position.y < trigger.bounds.max.y)
                player.inventory.playerHealth.KillPlayer();
        }

        private void Update() => Step();

        // The highest solid surface under a point, looking from well above it; the point itself
        // when there is none.
        private static Vector3 GroundUnder(Vector3 point)
        {
            float best = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * 50f, Vector3.down, 100f))
                if (hit.collider != null && !hit.collider.isTrigger && hit.normal.y > 0.05f && hit.point.y > best) best = hit.point.y;
            return float.IsNegativeInfinity(best) ? point : new Vector3(point.x, best, point.z);
        }

        private static void Step()
        {
            if (s_routine == null) return;
            var routine = s_routine;
            if (!routine.MoveNext() && ReferenceEquals(s_routine, routine)) s_routine = null;
        }

        private static System.Collections.IEnumerator LoadStage(MapData map, StageData stage)
        {
            SceneManager.LoadScene(map.GetInternalName() + "_Stage" + (index + 1));
            var controller = StandInGame.BuildLevel(map, stage);
            s_worldTrigger = Object.FindObjectOfType<WorldColliderTrigger>();
            yield return null;

            var generation = controller.GenerateMap(map, stage);
            while (generation.MoveNext()) yield return null;

            // A new run's player (and its camera) comes into being with its first stage.
            bool firstStage = MyPlayer.Instance == null;
            if (firstStage)
            {
                var character = CharacterMenu.selectedCharacter;
                var data = DataManager.Instance?.GetCharacterData(character);
                var player = MyPlayer.Create(character, data);
                Object.DontDestroyOnLoad(player.gameObject);
                var camera = PlayerCamera.Create();
                Object.DontDestroyOnLoad(camera.gameObject);
            }

            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            // The player comes out of the spawn portal, wherever the generation left it, onto the
            // ground there as it is now.
            var spawn = GroundUnder(controller.spawnPortal != null ? controller.spawnPortal.transform.position : MapGenerationController.tileSpawnPosition);
            var me = MyPlayer.Instance;
            if (me == null) yield break;
            if (firstStage) me.Spawn(spawn, controller.spawnPortal != null ? controller.spawnPortal.transform.rotation : Quaternion.identity);
            else me.TeleportPlayerNextStage(spawn);
            var portal = controller.spawnPortal != null ? controller.spawnPortal.GetComponent<SpawnPlayerPortal>() : null;
            if (portal != null) portal.Open();
            else OnPortalClosed();
        }
    }
}

namespace Assets.Scripts.Game.Other
{
    // The loading screen shown while a stage loads.
    public class LoadingScreen : MonoBehaviour
    {
        private static LoadingScreen s_instance;

        public static LoadingScreen Instance => s_instance != null ? s_instance : null;

        public bool showing;

        public LoadingScreen() { }
        public LoadingScreen(IntPtr ptr) : base(ptr) { }

        private void Awake() => s_instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadInstant()
        {
            showing = true;
        }

        internal void Hide() => showing = false;
    }
}
