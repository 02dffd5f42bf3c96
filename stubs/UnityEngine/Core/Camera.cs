// Stand-ins for UnityEngine's Camera (a pinhole camera on its transform: vertical field of view,
// the screen or its target texture as the image; rendering is not rebuilt) and Light.
namespace UnityEngine;

public enum CameraClearFlags
{
    Skybox = 1,
    SolidColor = 2,
    Depth = 3,
    Nothing = 4,
}

public class Camera : Behaviour
{
    internal float m_FieldOfView = 60f;
    internal float m_Near = 0.3f;
    internal float m_Far = 1000f;
    internal int m_CullingMask = -1;
    internal CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
    internal Color m_Background = new Color(0.19f, 0.3f, 0.47f, 0f);
    internal RenderTexture m_Target;
    internal float m_Depth;
    internal bool m_Orthographic;
    internal float m_OrthographicSize = 5f;

    public Camera() : base() { }

    public Camera(IntPtr ptr) : base(ptr) { }

    private Camera Cam => (Camera)Me;

    // The first enabled camera on an active object tagged MainCamera, else the first enabled
    // camera rendering to the screen.
    public static Camera main
    {
        get
        {
            var cams = Object.FindLive(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToList();
            // Unity returns null when no enabled camera is tagged MainCamera; this stub instead
            // falls back to the first enabled camera with no target texture.
            return cams.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cams.FirstOrDefault(c => c.targetTexture == null);
        }
    }

    /// <summary>
    /// In Unity this is the camera rendering at that moment, and null outside rendering; this stub
    /// always gives main.
    /// </summary>
    public static Camera current => main;

    public static int allCamerasCount => Object.FindLive(typeof(Camera), false).Cast<Camera>().Count(c => c.enabled);

    public float fieldOfView { get { return Cam.m_FieldOfView; } set { Cam.m_FieldOfView = value; } }

    public float nearClipPlane { get { return Cam.m_Near; } set { Cam.m_Near = value; } }

    public float farClipPlane { get { return Cam.m_Far; } set { Cam.m_Far = value; } }

    public int cullingMask { get { return Cam.m_CullingMask; } set { Cam.m_CullingMask = value; } }

    public CameraClearFlags clearFlags { get { return Cam.m_ClearFlags; } set { Cam.m_ClearFlags = value; } }

    public Color backgroundColor { get { return Cam.m_Background; } set { Cam.m_Background = value; } }

    public RenderTexture targetTexture { get { return Cam.m_Target; } set { Cam.m_Target = value; } }

    public float depth { get { return Cam.m_Depth; } set { Cam.m_Depth = value; } }

    public bool orthographic { get { return Cam.m_Orthographic; } set { Cam.m_Orthographic = value; } }

    public float orthographicSize { get { return Cam.m_OrthographicSize; } set { Cam.m_OrthographicSize = value; } }

    /// <summary>
    /// The camera's viewport rect is ignored, so this is the whole screen or texture; Unity scales
    /// by the camera's rect.
    /// </summary>
    public int pixelWidth => Cam.m_Target != null ? Cam.m_Target.width : Screen.width;

    public int pixelHeight => Cam.m_Target != null ? Cam.m_Target.height : Screen.height;

    /// <summary>
    /// Always worked out from the pixel size here; Unity also lets aspect be set.
    /// </summary>
    public float aspect => (float)pixelWidth / pixelHeight;

    // The renderer is not rebuilt: rendering only clears the target to the background colour.
    public void Render()
    {
        var cam = Cam;
        if (cam.m_Target != null && (cam.m_ClearFlags == CameraClearFlags.SolidColor || cam.m_ClearFlags == CameraClearFlags.Skybox))
            cam.m_Target.Clear(cam.m_Background);
    }

    // A ray from the eye through a pixel (origin at the bottom left), starting on the near plane.
    public Ray ScreenPointToRay(Vector3 pos)
    {
        var t = transform;
        float nx = 2f * pos.x / pixelWidth - 1f, ny = 2f * pos.y / pixelHeight - 1f;
        if (orthographic)
        {
            float h = orthographicSize;
            var origin = t.position + t.rotation * new Vector3(nx * h * aspect, ny * h, nearClipPlane);
            return new Ray(origin, t.forward);
        }
        float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
        var dir = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
        return new Ray(t.position + t.rotation * (dir * nearClipPlane), t.rotation * dir);
    }

    public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(new Vector3(pos.x * pixelWidth, pos.y * pixelHeight, pos.z));

    // The inverse of ScreenPointToRay: pixel x, y and the depth along the camera's forward axis.
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var t = transform;
        var local = Quaternion.Inverse(t.rotation) * (position - t.position);
        if (orthographic)
        {
            float h = orthographicSize;
            return new Vector3((local.x / (h * aspect) + 1f) * 0.5f * pixelWidth, (local.y / h + 1f) * 0.5f * pixelHeight, local.z);
        }
        float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
        float z = local.z;
        float div = Math.Abs(z) < 1e-6f ? 1e-6f : z;
        float nx = local.x / (div * tanHalf * aspect), ny = local.y / (div * tanHalf);
        return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, z);
    }

    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var s = WorldToScreenPoint(position);
        return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
    }

    public Vector3 ScreenToWorldPoint(Vector3 position)
    {
        var ray = ScreenPointToRay(position);
        // position.z is the depth along forward; the ray's direction has forward component 1
        // before normalisation.
        var t = transform;
        float along = Vector3.Dot(ray.direction, t.forward);
        return t.position + ray.direction * (along > 1e-6f ? position.z / along : position.z);
    }
}

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
    Area = 3,
}

public enum LightShadows
{
    None = 0,
    Hard = 1,
    Soft = 2,
}

public class Light : Behaviour
{
    public Light() : base() { }

    public Light(IntPtr ptr) : base(ptr) { }

    private Light L => (Light)Me;

    internal LightType m_Type = LightType.Point;
    internal Color m_Color = Color.white;
    internal float m_Intensity = 1f;
    internal float m_Range = 10f;
    internal int m_CullingMask = -1;
    internal LightShadows m_Shadows;

    public LightType type { get { return L.m_Type; } set { L.m_Type = value; } }

    public Color color { get { return L.m_Color; } set { L.m_Color = value; } }

    public float intensity { get { return L.m_Intensity; } set { L.m_Intensity = value; } }

    public float range { get { return L.m_Range; } set { L.m_Range = value; } }

    public int cullingMask { get { return L.m_CullingMask; } set { L.m_CullingMask = value; } }

    public LightShadows shadows { get { return L.m_Shadows; } set { L.m_Shadows = value; } }
}
