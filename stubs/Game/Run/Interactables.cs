// Stand-in for the game's interactables: BaseInteractable (what the player can use: CanInteract,
// GetInteractString, Interact) and the kinds the plugin reaches: chests, the shady guy, the Moai,
// the five shrines, charge shrines, the boombox, the boss spawner (with its static boss events)
// and the boss portal to the next stage. Interact acts on the canonical object, so a rewrapped
// instance uses the same one.
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Audio.Music;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.UI.InGame.Rewards;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Assets.Scripts.Managers
{
    public class BaseInteractable : MonoBehaviour
    {
        public bool used;
        public string interactString = "Use";

        public BaseInteractable() { }
        public BaseInteractable(IntPtr ptr) : base(ptr) { }

        protected T Canonical<T>() where T : BaseInteractable => (T)(Il2CppObjectBase.Canonical(Pointer) ?? this);

        public virtual bool CanInteract() => !Canonical<BaseInteractable>().used && MyPlayer.Instance != null;

        public virtual string GetInteractString() => Canonical<BaseInteractable>().interactString;

        public virtual bool Interact()
        {
            var me = Canonical<BaseInteractable>();
            if (!me.CanInteract()) return false;
            me.used = true;
            return true;
        }

        internal static ItemInventory PlayerItems => MyPlayer.Instance?.inventory?.itemInventory;
    }

    public class InteractableBossSpawner : BaseInteractable
    {
        public static Il2CppSystem.Action A_BossSpawned;
        public static Il2CppSystem.Action<bool> A_BossDefeated;
        public static Il2CppSystem.Action<int> A_NumBossesDefeated;

        private static int s_alive;
        private static int s_defeated;
        private static bool s_hooked;

        public InteractableBossSpawner() { interactString = "Summon the boss"; }
        public InteractableBossSpawner(IntPtr ptr) : base(ptr) { }

        // Spawns the stage boss and one more per boss curse next to the spawner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Interact()
        {
            var me = Canonical<InteractableBossSpawner>();
            var enemies = EnemyManager.Instance;
            if (!me.CanInteract() || enemies == null) return false;
            me.used = true;
            Hook();
            var stage = MapController.currentStage;
            var boss = stage != null ? stage.bossEnemy : EEnemy.StoneGolem;
            bool final = MapController.IsLastStage;
            var flags = EEnemyFlag.Boss | EEnemyFlag.StageBoss | (final ? EEnemyFlag.FinalBoss : EEnemyFlag.None);
            int copies = 1 + (GameManager.Instance != null ? GameManager.Instance.bossCurses : 0);
            s_alive = 0;
            s_defeated = 0;
            for (int i = 0; i < copies; i++)
            {
                var pos = me.transform.position + me.transform.forward * 8f + me.transform.right * (i * 4f);
                if (enemies.SpawnBoss(boss, pos, flags) != null) s_alive++;
            }
            A_BossSpawned?.Invoke();
            return true;
        }

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EnemyManager.A_StageBossDied += (Il2CppSystem.Action)(Action)OnStageBossDied;
        }

        // Every stage boss down: the boss portal to the next stage opens.
        private static void OnStageBossDied()
        {
            s_defeated++;
            A_NumBossesDefeated?.Invoke(s_defeated);
            if (s_defeated < s_alive) return;
            A_BossDefeated?.Invoke(true);
            var controller = FindObjectOfType<MapGenerationController>();
            if (controller != null && controller.bossPortal != null) controller.bossPortal.SetActive(true);
        }
    }

    // Bookkeeping of the run that the boss spawner and shrines read.
    public class GameManager : MonoBehaviour
    {
        private static GameManager s_instance;

        public static GameManager Instance => s_instance != null ? s_instance : null;

        public int bossCurses;
        public int shrinesUsed;

        public GameManager() { }
        public GameManager(IntPtr ptr) : base(ptr) { }

        private void Awake() => s_instance = this;

        internal void ResetRun()
        {
            bossCurses = 0;
            shrinesUsed = 0;
        }
    }
}

namespace Assets.Scripts.Game.MapGeneration
{
    // Holds the effect prefabs the generator places; here the boombox quest's radio.
    public class EffectManager : MonoBehaviour
    {
        private static EffectManager s_instance;

        public static EffectManager Instance => s_instance != null ? s_instance : null;

        public GameObject boomboxQuest;

        public EffectManager() { }
        public EffectManager(IntPtr ptr) : base(ptr) { }

        private void Awake() => s_instance = this;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Chests
{
    // A chest: an item rolled with the player's luck, or a free one.
    public class InteractableChest : BaseInteractable
    {
        public bool isFree;
        public EItem? lastItem;

        public InteractableChest() { interactString = "Open chest"; }
        public InteractableChest(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Interact()
        {
            var me = Canonical<InteractableChest>();
            var items = PlayerItems;
            if (!me.CanInteract() || items == null) return false;
            me.used = true;
            float luck = MyPlayer.Instance.inventory.playerStats.GetStat(EStat.Luck);
            var item = ItemUtility.GetRandomChestItem(items, luck);
            me.lastItem = item;
            // The chest window offers the item; without the run's UI it goes straight in.
            if (!ChestWindowUi.Open(me.isFree ? "Free chest" : "Chest", new EncounterOffer(item.ToString(), () => items.AddItem(item, 1))))
                items.AddItem(item, 1);
            var lid = me.transform.Find("Lid");
            if (lid != null) lid.gameObject.SetActive(false);
            return true;
        }
    }
}

namespace Assets.Scripts.Objects.Pickups.Shrines
{
    // The five shrines: each is used once and changes the run.
    public class InteractableShrineChallenge : BaseInteractable
    {
        public InteractableShrineChallenge() { interactString = "Accept the challenge"; }
        public InteractableShrineChallenge(IntPtr ptr) : base(ptr) { }

        // A miniboss fight next to the shrine.
        public override bool Interact()
        {
            var me = Canonical<InteractableShrineChallenge>();
            if (!me.CanInteract() || EnemyManager.Instance == null) return false;
            me.used = true;
            EnemyManager.Instance.SpawnBoss(EEnemy.BigSlime, me.transform.position + me.transform.right * 6f, EEnemyFlag.Boss);
            ShrineUsed();
            return true;
        }

        internal static void ShrineUsed()
        {
            if (GameManager.Instance != null) GameManager.Instance.shrinesUsed++;
        }
    }

    public class InteractableShrineMagnet : BaseInteractable
    {
        public float pickupRangeBonus = 1f;

        public InteractableShrineMagnet() { interactString = "Pray for reach"; }
        public InteractableShrineMagnet(IntPtr ptr) : base(ptr) { }

        public override bool Interact() => Bless(this, EStat.PickupRange, Canonical<InteractableShrineMagnet>().pickupRangeBonus);

        internal static bool Bless(BaseInteractable shrine, EStat stat, float amount)
        {
            var me = (BaseInteractable)(Il2CppObjectBase.Canonical(shrine.Pointer) ?? shrine);
            var stats = MyPlayer.Instance?.inventory?.playerStats;
            if (!me.CanInteract() || stats == null) return false;
            me.used = true;
            stats.stats[stat] = stats.GetStat(stat) + amount;
            InteractableShrineChallenge.ShrineUsed();
            return true;
        }
    }

    public class InteractableShrineCursed : BaseInteractable
    {
        public InteractableShrineCursed() { interactString = "Take the curse"; }
        public InteractableShrineCursed(IntPtr ptr) : base(ptr) { }

        // One more boss at the stage's end.
        public override bool Interact()
        {
            var me = Canonical<InteractableShrineCursed>();
            if (!me.CanInteract()) return false;
            me.used = true;
            if (GameManager.Instance != null) GameManager.Instance.bossCurses++;
            InteractableShrineChallenge.ShrineUsed();
            return true;
        }
    }

    public class InteractableShrineGreed : BaseInteractable
    {
        public InteractableShrineGreed() { interactString = "Feed your greed"; }
        public InteractableShrineGreed(IntPtr ptr) : base(ptr) { }

        public override bool Interact() => InteractableShrineMagnet.Bless(this, EStat.Luck, 0.25f);
    }

    public class InteractableShrineBalance : BaseInteractable
    {
        public InteractableShrineBalance() { interactString = "Seek balance"; }
        public InteractableShrineBalance(IntPtr ptr) : base(ptr) { }

        public override bool Interact() => InteractableShrineMagnet.Bless(this, EStat.DamageReduction, 0.05f);
    }
}

// The shady guy sells an item for gold; here he hands over one rolled item.
public class InteractableShadyGuy : BaseInteractable
{
    public EItem? soldItem;

    public InteractableShadyGuy() { interactString = "Trade"; }
    public InteractableShadyGuy(IntPtr ptr) : base(ptr) { }

    public override bool Interact()
    {
        var me = Canonical<InteractableShadyGuy>();
        var items = PlayerItems;
        if (!me.CanInteract() || items == null) return false;
        me.used = true;
        var offers = new List<EncounterOffer>();
        for (int i = 0; i < 3; i++)
        {
            var item = ItemUtility.GetRandomChestItem(items, 1f);
            offers.Add(new EncounterOffer(item.ToString(), () => { me.soldItem = item; items.AddItem(item, 1); }));
        }
        // Three items on offer; without the run's UI the first is taken.
        if (!EncounterUi.Open("Shady Guy", offers.ToArray())) offers[0].onChosen();
        return true;
    }
}

// The Moai statue raises max hp and heals.
public class InteractableShrineMoai : BaseInteractable
{
    public int maxHpBonus = 10;

    public InteractableShrineMoai() { interactString = "Honour the Moai"; }
    public InteractableShrineMoai(IntPtr ptr) : base(ptr) { }

    public override bool Interact()
    {
        var me = Canonical<InteractableShrineMoai>();
        var health = MyPlayer.Instance?.inventory?.playerHealth;
        if (!me.CanInteract() || health == null) return false;
        me.used = true;
        health.maxHp += me.maxHpBonus;
        health.hp = health.maxHp;
        return true;
    }
}

// The boombox steps the music on.
public class InteractableBoombox : BaseInteractable
{
    public InteractableBoombox() { interactString = "Change the music"; }
    public InteractableBoombox(IntPtr ptr) : base(ptr) { }

    public override bool CanInteract() => MusicController.Instance != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Interact()
    {
        var music = MusicController.Instance;
        if (music == null) return false;
        music.PlayMusicTrack(MusicUtility.NextStockTrack(music.currentTrack));
        return true;
    }
}

// The portal to the next stage, open once the stage's bosses are down.
public class InteractableBossPortal : BaseInteractable
{
    public InteractableBossPortal() { interactString = "Next stage"; }
    public InteractableBossPortal(IntPtr ptr) : base(ptr) { }

    public override bool Interact()
    {
        var me = Canonical<InteractableBossPortal>();
        if (!me.CanInteract()) return false;
        me.used = true;
        MapController.LoadNextStage();
        return true;
    }
}

// A charge shrine charges while the player stands in it, then heals the player; a golden one
// heals fully. It is not used by interacting.
public class ChargeShrine : BaseInteractable
{
    public bool isGolden;
    public Material goldMaterial;
    public MeshRenderer meshRenderer;
    public float radius = 6f;
    public float chargeSeconds = 3f;
    public float charge;
    public bool completed;

    public ChargeShrine() { interactString = "Stand in the circle to charge"; }
    public ChargeShrine(IntPtr ptr) : base(ptr) { }

    public override bool CanInteract() => false;

    public override bool Interact() => false;

    private void Update()
    {
        var player = MyPlayer.Instance;
        if (completed || player == null || !player.started) return;
        var d = player.transform.position - transform.position;
        if (new Vector2(d.x, d.z).magnitude > radius) return;
        charge += Time.deltaTime;
        if (charge < chargeSeconds) return;
        completed = true;
        var health = player.inventory.playerHealth;
        health.hp = isGolden ? health.maxHp : Mathf.Min(health.maxHp, health.hp + health.maxHp / 4);
    }
}
