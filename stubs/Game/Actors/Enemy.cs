// Stand-in for the game's enemies: Enemy (hp, flags, damage and death), the behaviours on an
// enemy (EnemyMovementRb steers its body toward the player, AnimatedMesh ticks its mesh frames,
// EnemyDissolve fades a dead enemy out and removes it, EnemyHpBar, VisualizeTargeting).
// EnemyManager drives MyFixedUpdate every fixed step. Nothing is drawn.
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors;
using Assets.Scripts.Managers;
using UnityEngine;

namespace Assets.Scripts.Actors.Enemies
{
    public class Enemy : MonoBehaviour
    {
        public uint id;
        public float hp;
        public float maxHp;
        public EnemyData enemyData;
        public EEnemyFlag enemyFlag;
        public Rigidbody rb;
        public Collider collider;
        public global::Actors.Enemies.EnemyMovementRb movement;
        public EnemyDissolve dissolve;
        public bool isDead;
        public string killedBy;

        public Enemy() { }
        public Enemy(IntPtr ptr) : base(ptr) { }

        public bool IsElite() => (enemyFlag & EEnemyFlag.Elite) != 0;

        public bool IsBoss() => (enemyFlag & (EEnemyFlag.Boss | EEnemyFlag.StageBoss | EEnemyFlag.SummonerMiniboss | EEnemyFlag.FinalBoss)) != 0;

        public bool IsStageBoss() => (enemyFlag & EEnemyFlag.StageBoss) != 0;

        public bool IsFinalBoss() => (enemyFlag & EEnemyFlag.FinalBoss) != 0;

        // A hit from outside the weapons (the game's external damage path).
        public void DamageExternal(DamageContainer dc)
        {
            var me = GameCanon.Of(this);
            if (me.isDead || dc == null) return;
            me.hp -= dc.damage;
            if (me.hp <= 0f) me.Kill(dc.damageSource ?? "DamageExternal");
        }

        public void Kill(string source)
        {
            var me = GameCanon.Of(this);
            if (me.isDead) return;
            me.isDead = true;
            me.killedBy = source;
            if (me.hp > 0f) me.hp = 0f;
            if (me.rb != null) me.rb.velocity = Vector3.zero;
            if (me.collider != null) me.collider.enabled = false;
            if (EnemyManager.Instance != null) EnemyManager.Instance.OnEnemyDied(me);
            if (me.dissolve != null) me.dissolve.enabled = true;
            else Destroy(me.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MyFixedUpdate()
        {
            if (isDead || movement == null || !movement.enabled) return;
            movement.MyFixedUpdate();
        }
    }

    public class AnimatedMesh : MonoBehaviour
    {
        public float framesPerSecond = 12f;
        public int frameCount = 4;
        public int frame;
        private float _time;

        public AnimatedMesh() { }
        public AnimatedMesh(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            _time += Time.deltaTime * framesPerSecond;
            frame = frameCount <= 0 ? 0 : (int)_time % frameCount;
        }
    }

    // Fades a dead enemy out over its duration, then destroys it.
    public class EnemyDissolve : MonoBehaviour
    {
        public float duration = 0.5f;
        public float progress;

        public EnemyDissolve() { }
        public EnemyDissolve(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            progress += duration <= 0f ? 1f : Time.deltaTime / duration;
            if (progress >= 1f) Destroy(gameObject);
        }
    }

    // The hp bar over an enemy: the fraction of hp left.
    public class EnemyHpBar : MonoBehaviour
    {
        public Enemy enemy;
        public float fill = 1f;

        public EnemyHpBar() { }
        public EnemyHpBar(IntPtr ptr) : base(ptr) { }

        private void LateUpdate()
        {
            if (enemy != null && enemy.maxHp > 0f) fill = Mathf.Clamp01(enemy.hp / enemy.maxHp);
        }
    }

    // A boss's marker toward the player it targets.
    public class VisualizeTargeting : MonoBehaviour
    {
        public Enemy enemy;
        public Vector3 target;

        public VisualizeTargeting() { }
        public VisualizeTargeting(IntPtr ptr) : base(ptr) { }

        private void LateUpdate()
        {
            var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
            if (player != null) target = player.transform.position;
        }
    }
}

namespace Actors.Enemies
{
    using Assets.Scripts.Actors.Enemies;

    // Steers the enemy's body across the ground toward the player while its body is not frozen.
    public class EnemyMovementRb : MonoBehaviour
    {
        public Enemy enemy;
        public Rigidbody rb;
        public float speed = 4f;
        public float stopDistance = 1.5f;

        public EnemyMovementRb() { }
        public EnemyMovementRb(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MyFixedUpdate()
        {
            if (rb == null || rb.isKinematic) return;
            var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
            if (player == null) return;
            Vector3 to = player.transform.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            if (distance <= stopDistance)
            {
                rb.velocity = Vector3.zero;
                return;
            }
            // The engine's physics step moves the body by its velocity.
            rb.velocity = to / distance * speed;
        }
    }
}
