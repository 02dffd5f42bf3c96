// Stand-in for the game's enemy content: EEnemy (every enemy kind), EEnemyFlag (the spawn flags:
// elite, boss, stage boss, summoner miniboss, final boss) and EnemyData (an enemy kind's name, hp,
// speed, size and experience), plus DamageContainer, the hit the damage calls pass.
namespace Assets.Scripts.Actors.Enemies
{
    public enum EEnemy
    {
        None = 0,
        Skeleton,
        Goblin,
        Slime,
        Bat,
        Ghost,
        Spider,
        Mummy,
        Scorpion,
        Imp,
        // Minibosses.
        BigSlime,
        SkeletonKnight,
        GhostLord,
        // Stage bosses.
        StoneGolem,
        SandWorm,
        Lich,
        // The final boss.
        DemonKing,
    }

    [Flags]
    public enum EEnemyFlag
    {
        None = 0,
        Elite = 1 << 0,
        Boss = 1 << 1,
        StageBoss = 1 << 2,
        SummonerMiniboss = 1 << 4,
        FinalBoss = 1 << 5,
    }

    public class EnemyData : UnityEngine.ScriptableObject
    {
        private static Dictionary<EEnemy, EnemyData> s_all;

        public EEnemy eEnemy;
        public string enemyName;
        public float maxHp;
        public float speed;
        public float size;
        public float xp;

        public EnemyData() { }
        public EnemyData(IntPtr ptr) : base(ptr) { }

        // The data of one enemy kind (made once per process).
        public static EnemyData For(EEnemy eEnemy)
        {
            s_all ??= Build();
            return s_all.TryGetValue(eEnemy, out var data) ? data : null;
        }

        public static IEnumerable<EnemyData> All
        {
            get
            {
                s_all ??= Build();
                return s_all.Values;
            }
        }

        private static Dictionary<EEnemy, EnemyData> Build()
        {
            var all = new Dictionary<EEnemy, EnemyData>();
            foreach (EEnemy e in Enum.GetValues<EEnemy>())
            {
                if (e == EEnemy.None) continue;
                bool finalBoss = e == EEnemy.DemonKing;
                bool stageBoss = e >= EEnemy.StoneGolem && !finalBoss;
                bool miniboss = e >= EEnemy.BigSlime && e < EEnemy.StoneGolem;
                float hp = finalBoss ? 5000f : stageBoss ? 2000f : miniboss ? 400f : 10f + 5f * (int)e;
                var data = new EnemyData
                {
                    eEnemy = e,
                    enemyName = e.ToString(),
                    maxHp = hp,
                    speed = stageBoss || finalBoss ? 3f : miniboss ? 3.5f : 4f,
                    size = stageBoss || finalBoss ? 3f : miniboss ? 2f : 1f,
                    xp = finalBoss ? 100f : stageBoss ? 50f : miniboss ? 10f : 1f,
                };
                data.name = e.ToString();
                data.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                all[e] = data;
            }
            return all;
        }
    }
}

namespace Assets.Scripts.Actors
{
    // One hit: its damage, who takes it, where it came from and how it is applied.
    public class DamageContainer : Il2CppSystem.Object
    {
        public float damage;
        public float procCoefficient;
        public string damageSource;
        public Assets.Scripts.Actors.Enemies.Enemy enemy;
        public DcFlags flags;

        public DamageContainer() { }
        public DamageContainer(IntPtr ptr) : base(ptr) { }

        public DamageContainer(float procCoefficient, string damageSource)
        {
            this.procCoefficient = procCoefficient;
            this.damageSource = damageSource;
        }
    }
}
