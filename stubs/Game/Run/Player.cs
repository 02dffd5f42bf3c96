// Stand-in for the game's player: MyPlayer (the run's player object: spawn, start, teleports,
// its inventory), PlayerMovement (a kinematic body with gravity, ground contact, landings, a
// slope limit and rail grinding), Rail, PlayerCamera (the chase camera) and the player's
// inventory parts. The body's Rigidbody sits on a child at the feet; the player's transform is
// 1.925 above them, as the plugin measures.
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public const float BodyOffset = 1.925f;

        private static MyPlayer s_instance;

        public static MyPlayer Instance => s_instance != null ? s_instance : null;

        public PlayerInventory inventory;
        public PlayerMovement playerMovement;
        public ECharacter character;
        // True between StartPlayer and the end of the stage: the body moves only then.
        public bool started;

        public MyPlayer() { }
        public MyPlayer(IntPtr ptr) : base(ptr) { }

        internal MyPlayer Canon => (MyPlayer)(Il2CppObjectBase.Canonical(Pointer) ?? this);

        // Builds the player object for a run: the root at body height, the physics body at the feet.
        internal static MyPlayer Create(ECharacter character, CharacterData data)
        {
            var root = new GameObject("Player");
            var player = root.AddComponent<MyPlayer>();
            var body = new GameObject("PlayerBody");
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, -BodyOffset, 0f);
            var rb = body.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = BodyOffset;
            capsule.center = new Vector3(0f, BodyOffset / 2f, 0f);
            var movement = root.AddComponent<PlayerMovement>();
            movement.rb = rb;
            movement.playerCollider = capsule;
            player.playerMovement = movement;
            player.character = character;
            player.inventory = new PlayerInventory(player, data);
            s_instance = player;
            return player;
        }

        internal static void DestroyCurrent()
        {
            if (s_instance != null) DestroyImmediate(s_instance.gameObject);
            s_instance = null;
        }

        // Places the player at a spawn point and holds it there until StartPlayer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Vector3 position, Quaternion rotation)
        {
            var me = Canon;
            me.started = false;
            me.inventory.playerHealth.ResetForStage();
            me.PlaceAt(position, rotation * Vector3.forward);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPlayer()
        {
            var me = Canon;
            me.started = true;
            me.playerMovement.grounded = false;
            if (EnemyManager.Instance != null) EnemyManager.Instance.enabledWaves = true;
        }

        // The move to the next stage's spawn point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayerNextStage(Vector3 position)
        {
            var me = Canon;
            me.started = false;
            me.PlaceAt(position, me.transform.forward);
        }

        // Moves the body's feet to pos at once, facing fwd, with the camera at the given pitch.
        public void TeleportPlayerImmediate(Vector3 pos, Vector3 forward, Vector3 cameraForward, float cameraPitch)
        {
            var me = Canon;
            me.PlaceAt(pos, forward);
            if (PlayerCamera.Instance != null) PlayerCamera.Instance.Face(cameraForward, cameraPitch);
        }

        internal void PlaceAt(Vector3 feet, Vector3 forward)
        {
            var movement = playerMovement;
            if (movement.IsGrinding()) movement.StopRail();
            movement.rb.velocity = Vector3.zero;
            movement.fallSpeed = 0f;
            var flat = new Vector3(forward.x, 0f, forward.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            movement.SetFeet(feet);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(s_instance, this)) s_instance = null;
        }
    }

    // What the player carries: health, stats, character data and items.
    public class PlayerInventory : Il2CppSystem.Object
    {
        public PlayerHealth playerHealth;
        public PlayerStatsNew playerStats;
        public CharacterData characterData;
        public ItemInventory itemInventory;

        public PlayerInventory() { }
        public PlayerInventory(IntPtr ptr) : base(ptr) { }

        internal PlayerInventory(MyPlayer player, CharacterData data)
        {
            characterData = data;
            playerStats = new PlayerStatsNew(data);
            itemInventory = new ItemInventory();
            playerHealth = new PlayerHealth(player, playerStats);
        }
    }
}

public class PlayerMovement : MonoBehaviour
{
    private const float Gravity = 30f;
    private const float GroundFriction = 12f;
    private const float StepUp = 0.6f;
    private const float RailSpeed = 18f;

    public Rigidbody rb;
    public Collider playerCollider;
    public bool grounded;
    public float fallSpeed;
    public float maxSlopeAngle = 50f;
    public Rail rail;
    public float progress;
    public float railDirectionMultiplier = 1f;

    public PlayerMovement() { }
    public PlayerMovement(IntPtr ptr) : base(ptr) { }

    private PlayerMovement Canon => (PlayerMovement)(Il2CppObjectBase.Canonical(Pointer) ?? this);

    internal Vector3 Feet => rb.position;

    // Moves the body's feet and keeps the player's transform 1.925 above them.
    internal void SetFeet(Vector3 feet)
    {
        transform.position = feet + Vector3.up * MyPlayer.BodyOffset;
        rb.transform.localPosition = new Vector3(0f, -MyPlayer.BodyOffset, 0f);
        rb.position = feet;
    }

    public bool IsGrinding() => Canon.rail != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStartGrind()
    {
        var me = Canon;
        return me.rail == null && !me.GetComponent<MyPlayer>().inventory.playerHealth.IsDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRail(Rail rail)
    {
        var me = Canon;
        if (rail == null) return;
        rail = rail.Canon;
        me.rail = rail;
        me.progress = rail.ProgressAt(me.Feet);
        // Ride towards the far end from where the rail was caught.
        me.railDirectionMultiplier = me.progress < 0.5f ? 1f : -1f;
        me.grounded = false;
        me.fallSpeed = 0f;
        me.rb.velocity = Vector3.zero;
        me.SetFeet(rail.PointAt(me.progress));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopRail()
    {
        var me = Canon;
        var current = me.rail;
        if (current == null) return;
        me.rail = null;
        // Leave the rail along its direction of travel with a small hop.
        me.rb.velocity = current.Direction * (RailSpeed * me.railDirectionMultiplier) + Vector3.up * 4f;
        current.Cooldown(me.playerCollider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RailMovement()
    {
        var me = Canon;
        var current = me.rail;
        if (current == null) return;
        me.progress += me.railDirectionMultiplier * RailSpeed * Time.deltaTime / Mathf.Max(0.01f, current.Length);
        me.SetFeet(current.PointAt(Mathf.Clamp01(me.progress)));
        me.rb.velocity = current.Direction * (RailSpeed * me.railDirectionMultiplier);
        if (me.progress >= 1f || me.progress <= 0f) me.StopRail();
    }

    private void Update()
    {
        var player = GetComponent<MyPlayer>();
        if (player == null || !player.started || player.inventory.playerHealth.IsDead()) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        // The body follows the rigidbody wherever something else put it.
        SetFeet(rb.position);
        if (rail != null)
        {
            RailMovement();
            return;
        }
        Step(player, dt);
        if (rail == null) TryCatchRail();
        MapController.CheckOutOfWorld(player);
    }

    // Gravity, friction on the ground, walls that stop horizontal motion, and the floor: a
    // walkable one (within maxSlopeAngle) holds the body and a landing on it is reported, a
    // steeper one holds it too but slides it downhill.
    private void Step(MyPlayer player, float dt)
    {
        var velocity = rb.velocity;
        velocity.y -= Gravity * dt;
        if (grounded)
        {
            float damp = Mathf.Clamp01(1f - GroundFriction * dt);
            velocity.x *= damp;
            velocity.z *= damp;
        }
        var from = Feet;
        var horizontal = new Vector3(velocity.x, 0f, velocity.z) * dt;
        if (horizontal.sqrMagnitude > 1e-8f && WallAhead(from, horizontal, player.transform))
        {
            velocity.x = 0f;
            velocity.z = 0f;
            horizontal = Vector3.zero;
        }
        var to = from + horizontal + Vector3.up * (velocity.y * dt);
        bool landed = false;
        // A floor within the body (a tile raised under it) pushes the body up onto it.
        bool found = SurfaceBelow(to, from.y + StepUp, player.transform, out float y, out Vector3 normal)
            || SurfaceBelow(to, from.y + MyPlayer.BodyOffset, player.transform, out y, out normal);
        if (found && to.y <= y + 0.01f && velocity.y <= 0f)
        {
            to.y = y;
            if (normal.y >= Mathf.Cos(maxSlopeAngle * Mathf.Deg2Rad) - 0.001f)
            {
                if (!grounded)
                {
                    fallSpeed = -velocity.y;
                    landed = true;
                }
                grounded = true;
            }
            else
            {
                grounded = false;
                fallSpeed = 0f;
                velocity += new Vector3(normal.x, 0f, normal.z) * (Gravity * dt);
            }
            velocity.y = 0f;
        }
        else
        {
            grounded = false;
            fallSpeed = Mathf.Max(0f, -velocity.y);
        }
        rb.velocity = velocity;
        SetFeet(to);
        // The landing is reported once the body stands on the floor it hit.
        if (landed) player.inventory.playerHealth.OnPlayerLanded();
    }

    // The highest upward-facing surface under (x, z) between top and a little below the point.
    private static bool SurfaceBelow(Vector3 point, float top, Transform self, out float y, out Vector3 normal)
    {
        var origin = new Vector3(point.x, Mathf.Max(top, point.y) + 0.05f, point.z);
        float reach = origin.y - point.y + 0.5f;
        y = float.NegativeInfinity;
        normal = Vector3.up;
        bool found = false;
        foreach (var hit in Physics.RaycastAll(origin, Vector3.down, reach))
        {
            var col = hit.collider;
            if (col == null || col.isTrigger || col.transform.IsChildOf(self) || hit.normal.y <= 0.05f) continue;
            if (found && hit.point.y <= y) continue;
            found = true;
            y = hit.point.y;
            normal = hit.normal;
        }
        return found;
    }

    // A wall (a near-vertical surface) across the way at knee height.
    private static bool WallAhead(Vector3 feet, Vector3 step, Transform self)
    {
        var origin = feet + Vector3.up * StepUp;
        foreach (var hit in Physics.RaycastAll(origin, step.normalized, step.magnitude + 0.5f))
        {
            var col = hit.collider;
            if (col == null || col.isTrigger || col.transform.IsChildOf(self)) continue;
            if (Mathf.Abs(hit.normal.y) < 0.3f) return true;
        }
        return false;
    }

    // The game catches a rail the body touches.
    private void TryCatchRail()
    {
        foreach (var col in Physics.OverlapSphere(Feet, 0.75f))
        {
            var found = col != null ? col.GetComponentInParent<Rail>() : null;
            if (found == null || found.IsOnCooldown()) continue;
            if (CanStartGrind()) StartRail(found);
            return;
        }
    }
}

// A grind rail: a straight segment from the object's position along its forward axis.
public class Rail : MonoBehaviour
{
    public float length = 20f;
    public float cooldownSeconds = 0.5f;
    private float _cooldownUntil = -1f;

    public Rail() { }
    public Rail(IntPtr ptr) : base(ptr) { }

    internal Rail Canon => (Rail)(Il2CppObjectBase.Canonical(Pointer) ?? this);

    internal float Length => Canon.length * transform.lossyScale.z;

    internal Vector3 Direction => transform.forward;

    internal Vector3 PointAt(float t) => transform.position + transform.forward * (Length * t);

    internal float ProgressAt(Vector3 point) => Mathf.Clamp01(Vector3.Dot(point - transform.position, transform.forward) / Mathf.Max(0.01f, Length));

    public bool IsOnCooldown() => Time.time < Canon._cooldownUntil;

    public void Cooldown(Collider collider) => Canon._cooldownUntil = Time.time + Canon.cooldownSeconds;
}

// The chase camera behind and above the player.
public class PlayerCamera : MonoBehaviour
{
    private static PlayerCamera s_instance;

    public static PlayerCamera Instance => s_instance != null ? s_instance : null;

    public Camera camera;
    public float distance = 9f;
    public float pitch = 20f;
    public float yaw;

    public PlayerCamera() { }
    public PlayerCamera(IntPtr ptr) : base(ptr) { }

    internal static PlayerCamera Create()
    {
        var go = new GameObject("PlayerCamera");
        go.tag = "MainCamera";
        var cam = go.AddComponent<Camera>();
        var pc = go.AddComponent<PlayerCamera>();
        pc.camera = cam;
        s_instance = pc;
        return pc;
    }

    internal static void DestroyCurrent()
    {
        if (s_instance != null) DestroyImmediate(s_instance.gameObject);
        s_instance = null;
    }

    internal void Face(Vector3 forward, float newPitch)
    {
        if (new Vector2(forward.x, forward.z).sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        pitch = newPitch;
        Follow();
    }

    // Follows in Update, so a LateUpdate camera override (the plugin's) has the last word.
    private void Update() => Follow();

    private void Follow()
    {
        var player = MyPlayer.Instance;
        if (player == null || camera == null) return;
        var rotation = Quaternion.Euler(pitch, yaw, 0f);
        var target = player.transform.position;
        camera.transform.position = target - rotation * Vector3.forward * distance;
        camera.transform.rotation = rotation;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(s_instance, this)) s_instance = null;
    }
}
