// Stand-in for the game's player state: PlayerHealth (hp, shield, damage with brief
// invulnerability, fall damage on landing, death), PlayerStatsNew (stats from base values plus
// the character's modifiers), the stat and character data (EStat, StatModifier, CharacterData,
// DataManager), the item inventory (EItem, ItemInventory, ItemUtility) and the damage flags.
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.Stats;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Assets.Scripts.Actors
{
    [Flags]
    public enum DcFlags
    {
        None = 0,
        Crit = 1,
        IgnoreArmor = 2,
        IgnoreEvasion = 4,
        NoKnockback = 8,
        Execute = 16,
    }
}

namespace Assets.Scripts.Game.Combat
{
    public enum EDamageEffect
    {
        None = 0,
        Fire = 1,
        Poison = 2,
        Freeze = 3,
        Bleed = 4,
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    public class PlayerHealth : Il2CppSystem.Object
    {
        private const float HitInvulnerabilitySeconds = 0.3f;

        public int hp;
        public int maxHp;
        public float shield;
        public float overheal;
        public float minFallDamageSpeed = 25f;
        public float maxFallDamageSpeed = 60f;
        public float fallDamageTakenAtTime = -1f;
        public float lastDamageTakenAtTime = -1f;
        public string lastDamageSource;
        private bool _dead;
        private MyPlayer _player;
        private PlayerStatsNew _stats;

        public PlayerHealth() { }
        public PlayerHealth(IntPtr ptr) : base(ptr) { }

        internal PlayerHealth(MyPlayer player, PlayerStatsNew stats)
        {
            _player = player;
            _stats = stats;
            maxHp = Mathf.Max(1, Mathf.RoundToInt(stats.GetStat(EStat.MaxHealth)));
            hp = maxHp;
            shield = stats.GetStat(EStat.Shield);
        }

        private PlayerHealth Canon => (PlayerHealth)(Il2CppObjectBase.Canonical(Pointer) ?? this);

        internal void ResetForStage() => Canon.lastDamageTakenAtTime = -1f;

        public bool IsDead() => Canon._dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanTakeDamage()
        {
            var me = Canon;
            return !me._dead && me._player != null && me._player.started
                && (me.lastDamageTakenAtTime < 0f || Time.time - me.lastDamageTakenAtTime >= HitInvulnerabilitySeconds);
        }

        // Damage from outside the combat system (lava, traps): armor-reduced unless flagged,
        // shield first, then hp; death at zero.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerExternal(float damage, float knockback, Vector3 direction, bool isCrit,
            string damageSource, DcFlags flags, EDamageEffect effect, Component attacker)
        {
            var me = Canon;
            if (!me.CanTakeDamage() || damage <= 0f) return;
            if ((flags & DcFlags.IgnoreArmor) == 0)
                damage *= 1f - Mathf.Clamp(me._stats.GetStat(EStat.DamageReduction), 0f, 0.9f);
            me.TakeDamage(damage, damageSource);
            if (knockback > 0f && me._player != null && !me._dead)
                me._player.playerMovement.rb.velocity += direction.normalized * knockback;
        }

        private void TakeDamage(float damage, string source)
        {
            lastDamageTakenAtTime = Time.time;
            lastDamageSource = source;
            float absorbed = Mathf.Min(shield, damage);
            shield -= absorbed;
            damage -= absorbed;
            int loss = Mathf.CeilToInt(damage);
            if (loss <= 0) return;
            hp = Mathf.Max(0, hp - loss);
            if (hp == 0) KillPlayer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer()
        {
            var me = Canon;
            if (me._dead) return;
            me.hp = 0;
            me._dead = true;
            if (me._player != null)
            {
                var movement = me._player.playerMovement;
                if (movement.IsGrinding()) movement.StopRail();
                movement.rb.velocity = Vector3.zero;
            }
            MapController.OnPlayerDied();
        }

        // A landing: the faster the fall beyond the safe speed, the more of max hp it costs,
        // less the FallDamageReduction stat (1 = no damage).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerLanded()
        {
            var me = Canon;
            if (me._player == null || me._dead) return;
            float speed = me._player.playerMovement.fallSpeed;
            if (speed <= me.minFallDamageSpeed) return;
            float t = Mathf.Clamp01((speed - me.minFallDamageSpeed) / Mathf.Max(0.01f, me.maxFallDamageSpeed - me.minFallDamageSpeed));
            float reduction = Mathf.Clamp01(me._stats.GetStat(EStat.FallDamageReduction));
            float damage = me.maxHp * 0.6f * t * (1f - reduction);
            if (damage <= 0f || !me.CanTakeDamage()) return;
            me.fallDamageTakenAtTime = Time.time;
            me.TakeDamage(damage, "FallDamage");
        }
    }
}

namespace Assets.Scripts.Stats
{
    public enum EStatModifyType : byte
    {
        Addition = 0,
        Multiplication = 1,
        Flat = 2,
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Stats
{
    public enum EStat
    {
        MaxHealth = 0,
        HealthRegen = 1,
        Shield = 2,
        Thorns = 3,
        DamageReduction = 4,
        Evasion = 5,
        Damage = 10,
        AttackSpeed = 12,
        CritChance = 14,
        PickupRange = 20,
        MoveSpeed = 25,
        JumpHeight = 26,
        FallDamageReduction = 27,
        Luck = 30,
    }

    public class StatModifier : Il2CppSystem.Object
    {
        public EStat stat;
        public EStatModifyType modifyType;
        public float modification;

        public StatModifier() { }
        public StatModifier(IntPtr ptr) : base(ptr) { }

        internal StatModifier(EStat stat, EStatModifyType modifyType, float modification)
        {
            this.stat = stat;
            this.modifyType = modifyType;
            this.modification = modification;
        }
    }

    public class CharacterData : ScriptableObject
    {
        public ECharacter eCharacter;
        public string description;
        public Il2CppSystem.Collections.Generic.List<StatModifier> statModifiers = new Il2CppSystem.Collections.Generic.List<StatModifier>();

        public CharacterData() { }
        public CharacterData(IntPtr ptr) : base(ptr) { }
    }

    // The game's data registry; here the characters' data.
    public class DataManager : MonoBehaviour
    {
        private static DataManager s_instance;

        public static DataManager Instance => s_instance != null ? s_instance : null;

        public Il2CppSystem.Collections.Generic.List<CharacterData> characterData = new Il2CppSystem.Collections.Generic.List<CharacterData>();

        public DataManager() { }
        public DataManager(IntPtr ptr) : base(ptr) { }

        internal static void Register(DataManager manager) => s_instance = manager;

        public CharacterData GetCharacterData(ECharacter character)
        {
            var me = Instance ?? this;
            for (int i = 0; i < me.characterData.Count; i++)
                if (me.characterData[i] != null && me.characterData[i].eCharacter == character) return me.characterData[i];
            return null;
        }
    }

    // The player's stats: raw = base + the character's modifiers; stats = raw with the
    // multiplications applied. Both are kept in dictionaries the game reads back.
    public class PlayerStatsNew : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<EStat, float> stats = new Il2CppSystem.Collections.Generic.Dictionary<EStat, float>();
        public Il2CppSystem.Collections.Generic.Dictionary<EStat, float> rawStats = new Il2CppSystem.Collections.Generic.Dictionary<EStat, float>();

        public PlayerStatsNew() { }
        public PlayerStatsNew(IntPtr ptr) : base(ptr) { }

        internal PlayerStatsNew(CharacterData data)
        {
            foreach (EStat stat in Enum.GetValues(typeof(EStat)))
            {
                float raw = GetBaseValue(stat);
                float multiplier = 1f;
                var modifiers = data?.statModifiers;
                for (int i = 0; modifiers != null && i < modifiers.Count; i++)
                {
                    var m = modifiers[i];
                    if (m == null || m.stat != stat) continue;
                    if (m.modifyType == EStatModifyType.Multiplication) multiplier *= m.modification;
                    else raw += m.modification;
                }
                rawStats[stat] = raw;
                stats[stat] = raw * multiplier;
            }
        }

        public static float GetBaseValue(EStat stat) => stat switch
        {
            EStat.MaxHealth => 100f,
            EStat.MoveSpeed => 1f,
            EStat.JumpHeight => 1f,
            EStat.PickupRange => 1f,
            EStat.Damage => 1f,
            EStat.AttackSpeed => 1f,
            _ => 0f,
        };

        public float GetStat(EStat stat)
        {
            var me = (PlayerStatsNew)(Il2CppObjectBase.Canonical(Pointer) ?? this);
            return me.stats != null && me.stats.TryGetValue(stat, out var value) ? value : GetBaseValue(stat);
        }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Items
{
    public enum EItem
    {
        Key = 0,
        Battery = 1,
        Medkit = 2,
        Boots = 3,
        Clover = 4,
        Magnet = 5,
        Feather = 6,
        Anvil = 7,
        Spicy = 8,
        Beacon = 9,
    }

    public enum EItemRarity
    {
        Common = 0,
        Rare = 1,
        Epic = 2,
        Legendary = 3,
    }

    public class ItemInventory : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<EItem, int> items = new Il2CppSystem.Collections.Generic.Dictionary<EItem, int>();

        public ItemInventory() { }
        public ItemInventory(IntPtr ptr) : base(ptr) { }

        private ItemInventory Canon => (ItemInventory)(Il2CppObjectBase.Canonical(Pointer) ?? this);

        public int GetAmount(EItem item) => Canon.items.TryGetValue(item, out var n) ? n : 0;

        public void AddItem(EItem item, int amount)
        {
            var me = Canon;
            if (amount <= 0) return;
            me.items[item] = me.GetAmount(item) + amount;
        }

        // Removes one of the item, or all of them.
        public void RemoveItem(EItem item, bool removeAll)
        {
            var me = Canon;
            int left = removeAll ? 0 : me.GetAmount(item) - 1;
            if (left > 0) me.items[item] = left;
            else me.items.Remove(item);
        }
    }

    public static class ItemUtility
    {
        public static EItemRarity RarityOf(EItem item) => (EItemRarity)((int)item % 4);

        // A chest's item: the rarity is rolled with luck raising the odds of the rarer ones, then
        // an item of that rarity, all from the game's random stream.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EItem GetRandomChestItem(ItemInventory inventory, float luck)
        {
            float roll = global::Utility.MyRandom.Value() * (1f + Mathf.Max(0f, luck));
            var rarity = roll > 1.6f ? EItemRarity.Legendary : roll > 1.2f ? EItemRarity.Epic : roll > 0.7f ? EItemRarity.Rare : EItemRarity.Common;
            var pool = Enum.GetValues(typeof(EItem)).Cast<EItem>().Where(i => RarityOf(i) == rarity).ToArray();
            return pool[global::Utility.MyRandom.Range(0, pool.Length)];
        }
    }
}
