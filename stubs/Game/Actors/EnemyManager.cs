// Stand-in for the game's EnemyManager (the live enemies by id, the stage bosses, the spawn
// calls and the waves its Update spawns around the player while enabledWaves is on; its
// FixedUpdate steps every enemy) and GraveyardBossRoom's boss event. A run's code turns the
// waves on; nothing spawns on its own before that. Each generation starts it empty.
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Steam;
using Assets.Scripts.UI.InGame.Levelup;
using UnityEngine;

namespace Assets.Scripts.Managers
{
    public class EnemyManager : MonoBehaviour
    {
        private static EnemyManager s_instance;

        public static EnemyManager Instance => s_instance != null ? s_instance : null;

        public static Il2CppSystem.Action A_StageBossDied;

        public Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy> enemies;
        public Il2CppSystem.Collections.Generic.List<Enemy> stageBosses;
        public int numEnemies;
        public int numEnemiesKilled;
        public bool enabledWaves;
        public bool stageBossIsDead;
        public EnemyData testEnemy;
        // Seconds of game time between waves, and enemies per wave.
        public float waveInterval = 3f;
        public int enemiesPerWave = 4;
        public int waveNumber;
        public float nextWaveAt = 3f;
        public float waveTime;
        private uint _nextId = 1;
        private System.Random _random = new System.Random(1);

        public EnemyManager() { }
        public EnemyManager(IntPtr ptr) : base(ptr) { }

        private void Awake()
        {
            s_instance = this;
            enemies = new Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>();
            stageBosses = new Il2CppSystem.Collections.Generic.List<Enemy>();
            testEnemy = EnemyData.For(EEnemy.Skeleton);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(s_instance, this)) s_instance = null;
        }

        // The cap on live enemies: it grows with the run's tier.
        public int GetNumMaxEnemies()
        {
            int tier = MapController.runConfig != null ? MapController.runConfig.mapTierIndex : 0;
            return 150 + 50 * Math.Max(0, tier);
        }

        // Drops every enemy and the wave clock; the waves stay off until the run turns them on.
        public void ResetForRun()
        {
            var me = GameCanon.Of(this);
            foreach (var enemy in me.LiveEnemies())
            {
                if (enemy != null) DestroyImmediate(enemy.gameObject);
            }
            me.enemies.Clear();
            me.stageBosses.Clear();
            me.numEnemies = 0;
            me.stageBossIsDead = false;
            me.enabledWaves = false;
            me.waveNumber = 0;
            me.waveTime = 0f;
            me.nextWaveAt = me.waveInterval;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var player = MyPlayer.Instance;
            // No player means no run: whatever a finished run left is cleared.
            if (player == null)
            {
                if (numEnemies > 0) ResetForRun();
                return;
            }
            if (!enabledWaves) return;
            waveTime += Time.deltaTime;
            if (waveTime < nextWaveAt) return;
            nextWaveAt = waveTime + waveInterval;
            waveNumber++;
            SpawnWave(player.transform.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            foreach (var enemy in LiveEnemies())
            {
                if (enemy != null) enemy.MyFixedUpdate();
            }
        }

        // One wave: enemies on a ring 20-30 units around the player, standing on the ground below.
        private void SpawnWave(Vector3 around)
        {
            var kinds = new[] { EEnemy.Skeleton, EEnemy.Goblin, EEnemy.Slime, EEnemy.Bat, EEnemy.Ghost };
            var data = EnemyData.For(kinds[(waveNumber - 1) % kinds.Length]);
            for (int i = 0; i < enemiesPerWave; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2.0;
                float radius = 20f + (float)_random.NextDouble() * 10f;
                var pos = new Vector3(around.x + (float)Math.Cos(angle) * radius, around.y, around.z + (float)Math.Sin(angle) * radius);
                if (GroundBelow(new Vector3(pos.x, around.y + 50f, pos.z), out float groundY)) pos.y = groundY;
                SpawnEnemy(data, pos, waveNumber, false, EEnemyFlag.None, true, 1f);
            }
        }

        // The highest solid surface below a point: triggers (rails), enemies and the player are
        // not ground.
        private static bool GroundBelow(Vector3 from, out float groundY)
        {
            groundY = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, 200f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var root = hit.collider != null ? hit.collider.transform.root : null;
                if (root == null || root.GetComponent<Enemy>() != null || root.GetComponent<MyPlayer>() != null) continue;
                if (hit.point.y > groundY) groundY = hit.point.y;
            }
            return !float.IsNegativeInfinity(groundY);
        }

        // Null when the cap is reached and the spawn is not forced.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnEnemy(EnemyData enemyData, Vector3 pos, int level, bool forceSpawn, EEnemyFlag enemyFlag, bool canBeElite, float sizeMultiplier)
        {
            var me = GameCanon.Of(this);
            if (enemyData == null) return null;
            if (!forceSpawn && me.numEnemies >= me.GetNumMaxEnemies()) return null;
            // One enemy in ten of a wave comes out elite.
            if (canBeElite && enemyFlag == EEnemyFlag.None && me._random.Next(10) == 0) enemyFlag = EEnemyFlag.Elite;

            var go = new GameObject(enemyData.enemyName);
            go.transform.position = pos;
            float size = enemyData.size * (sizeMultiplier <= 0f ? 1f : sizeMultiplier) * ((enemyFlag & EEnemyFlag.Elite) != 0 ? 1.3f : 1f);
            go.transform.localScale = new Vector3(size, size, size);
            var rb = go.AddComponent<Rigidbody>();
            var collider = go.AddComponent<BoxCollider>();
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshRenderer>();
            model.AddComponent<AnimatedMesh>();
            var bar = new GameObject("HpBar");
            bar.transform.SetParent(go.transform, false);
            var hpBar = bar.AddComponent<EnemyHpBar>();

            var enemy = go.AddComponent<Enemy>();
            enemy.id = me._nextId++;
            enemy.enemyData = enemyData;
            enemy.enemyFlag = enemyFlag;
            float hpScale = (1f + 0.1f * Math.Max(0, level)) * ((enemyFlag & EEnemyFlag.Elite) != 0 ? 3f : 1f);
            enemy.maxHp = enemy.hp = enemyData.maxHp * hpScale;
            enemy.rb = rb;
            enemy.collider = collider;
            hpBar.enemy = enemy;
            var movement = go.AddComponent<global::Actors.Enemies.EnemyMovementRb>();
            movement.enemy = enemy;
            movement.rb = rb;
            movement.speed = enemyData.speed;
            enemy.movement = movement;
            var dissolve = go.AddComponent<EnemyDissolve>();
            dissolve.enabled = false;
            enemy.dissolve = dissolve;
            if (enemy.IsBoss()) go.AddComponent<VisualizeTargeting>().enemy = enemy;

            me.enemies.Add(enemy.id, enemy);
            me.numEnemies = me.enemies.Count;
            if ((enemyFlag & (EEnemyFlag.StageBoss | EEnemyFlag.FinalBoss)) != 0)
            {
                me.stageBosses.Add(enemy);
                me.stageBossIsDead = false;
            }
            return enemy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnBoss(EEnemy eEnemy, Vector3 pos, EEnemyFlag enemyFlag)
        {
            var me = GameCanon.Of(this);
            var data = EnemyData.For(eEnemy) ?? EnemyData.For(EEnemy.StoneGolem);
            return me.SpawnEnemy(data, pos, 0, true, enemyFlag | EEnemyFlag.Boss, false, 1f);
        }

        // Called by Enemy.Kill: drops the enemy from the live set and pays out its death.
        internal void OnEnemyDied(Enemy enemy)
        {
            var me = GameCanon.Of(this);
            if (me.enemies.ContainsKey(enemy.id)) me.enemies.Remove(enemy.id);
            me.numEnemies = me.enemies.Count;
            me.numEnemiesKilled++;
            SteamStatsManager.OnStatUpdated("enemies_killed", 1);
            LevelupScreen.AddXp(enemy.enemyData != null ? enemy.enemyData.xp : 1f);

            bool stageBoss = false;
            for (int i = 0; i < me.stageBosses.Count; i++)
            {
                if (me.stageBosses[i] == enemy) stageBoss = true;
            }
            if (stageBoss)
            {
                me.stageBosses.Remove(enemy);
                if (me.stageBosses.Count == 0)
                {
                    me.stageBossIsDead = true;
                    SteamAchievementsManager.TryUnlockAchievement(enemy.IsFinalBoss() ? "DEFEAT_FINAL_BOSS" : "DEFEAT_STAGE_BOSS");
                    A_StageBossDied?.Invoke();
                }
            }
            else if (enemy.IsBoss() && MapController.currentMap != null && MapController.currentMap.eMap == MegabonkLevels.EMap.Graveyard)
            {
                GraveyardBossRoom.A_BossDied?.Invoke();
            }
        }

        // The live enemies, copied out so a step may kill or spawn.
        internal List<Enemy> LiveEnemies()
        {
            var list = new List<Enemy>();
            if (enemies == null) return list;
            var values = enemies.Values.GetEnumerator();
            while (values.MoveNext()) list.Add(values.Current);
            return list;
        }
    }

    // The graveyard's boss room; its event fires when a boss dies on that map.
    public class GraveyardBossRoom : MonoBehaviour
    {
        public static Il2CppSystem.Action A_BossDied;

        public GraveyardBossRoom() { }
        public GraveyardBossRoom(IntPtr ptr) : base(ptr) { }
    }
}
