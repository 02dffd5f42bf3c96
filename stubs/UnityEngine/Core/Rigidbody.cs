// Stand-in for UnityEngine's Rigidbody: keeps its body state; each frame HostLoop moves a
// non-kinematic body by its velocity (no gravity or contacts are simulated).
namespace UnityEngine;

public enum ForceMode
{
    Force = 0,
    Impulse = 1,
    VelocityChange = 2,
    Acceleration = 5,
}

[Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezePositionX = 2,
    FreezePositionY = 4,
    FreezePositionZ = 8,
    FreezeRotationX = 16,
    FreezeRotationY = 32,
    FreezeRotationZ = 64,
    FreezePosition = 14,
    FreezeRotation = 112,
    FreezeAll = 126,
}

public enum RigidbodyInterpolation
{
    None = 0,
    Interpolate = 1,
    Extrapolate = 2,
}

public class Rigidbody : Component
{
    internal Vector3 m_Velocity;
    internal Vector3 m_AngularVelocity;
    internal bool m_IsKinematic;
    internal bool m_UseGravity = true;
    internal float m_Mass = 1f;
    internal float m_Drag;
    internal float m_AngularDrag = 0.05f;
    internal RigidbodyConstraints m_Constraints;
    internal RigidbodyInterpolation m_Interpolation;
    internal bool m_DetectCollisions = true;

    public Rigidbody() : base() { HostLoop.Register(this); }

    public Rigidbody(IntPtr ptr) : base(ptr) { HostLoop.Register(this); }

    private Rigidbody Rb => (Rigidbody)Me;

    public Vector3 velocity { get { return Rb.m_Velocity; } set { Rb.m_Velocity = value; } }

    public Vector3 angularVelocity { get { return Rb.m_AngularVelocity; } set { Rb.m_AngularVelocity = value; } }

    public bool isKinematic { get { return Rb.m_IsKinematic; } set { Rb.m_IsKinematic = value; } }

    public bool useGravity { get { return Rb.m_UseGravity; } set { Rb.m_UseGravity = value; } }

    public float mass { get { return Rb.m_Mass; } set { Rb.m_Mass = value; } }

    public float drag { get { return Rb.m_Drag; } set { Rb.m_Drag = value; } }

    public float angularDrag { get { return Rb.m_AngularDrag; } set { Rb.m_AngularDrag = value; } }

    public RigidbodyConstraints constraints { get { return Rb.m_Constraints; } set { Rb.m_Constraints = value; } }

    public RigidbodyInterpolation interpolation { get { return Rb.m_Interpolation; } set { Rb.m_Interpolation = value; } }

    public bool detectCollisions { get { return Rb.m_DetectCollisions; } set { Rb.m_DetectCollisions = value; } }

    public Vector3 position { get { return transform.position; } set { transform.position = value; } }

    public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

    /// <summary>
    /// The transform moves at once here, whereas Unity moves the body during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;

    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

    public void AddForce(Vector3 force, ForceMode mode)
    {
        var rb = Rb;
        if (rb.m_IsKinematic) return;
        float dt = Time.fixedDeltaTime;
        // Velocity changes at once here, whereas Unity applies the force in the next physics step.
        rb.m_Velocity += mode switch
        {
            ForceMode.Force => force * (dt / rb.m_Mass),
            ForceMode.Impulse => force / rb.m_Mass,
            ForceMode.Acceleration => force * dt,
            _ => force,
        };
    }

    public void Sleep() { Rb.m_Velocity = Vector3.zero; Rb.m_AngularVelocity = Vector3.zero; }

    public void WakeUp() { }

    // One step of the frame's physics: position follows velocity.
    internal void Step(float dt)
    {
        if (m_IsKinematic || dt <= 0f) return;
        var v = m_Velocity;
        if ((m_Constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
        if ((m_Constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
        if ((m_Constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
        // Angular velocity and drag are stored but never applied here, unlike Unity.
        if (v.sqrMagnitude > 0f) transform.position += v * dt;
    }
}
