// Stand-in for UnityEngine's Canvas, CanvasGroup and RenderMode, and UnityEngine.UI's
// GraphicRaycaster. A root screen-space canvas drives its RectTransform to cover the screen
// (origin bottom-left, one unit a pixel), so the rects under it are in screen pixels; nothing is
// drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        internal RenderMode m_renderMode = RenderMode.ScreenSpaceOverlay;
        internal int m_sortingOrder;

        public Canvas() : base() { }

        public Canvas(IntPtr ptr) : base(ptr) { }

        private Canvas MeCanvas => (Canvas)Self;

        public RenderMode renderMode
        {
            get { return MeCanvas.m_renderMode; }
            set
            {
                var me = MeCanvas;
                me.m_renderMode = value;
                if (me.gameObject != null && me.transform is RectTransform rect) rect.Relayout();
            }
        }

        public int sortingOrder
        {
            get { return MeCanvas.m_sortingOrder; }
            set { MeCanvas.m_sortingOrder = value; }
        }

        // No canvas above it.
        internal bool IsRoot()
        {
            for (var t = transform?.parent; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return false;
            return true;
        }

        // Sets the root canvas's own rect and places it on the screen whatever its parents (not
        // its children); false when the canvas is not driven (world space, or nested).
        internal bool SetScreenRect()
        {
            if (gameObject == null || m_renderMode == RenderMode.WorldSpace || !IsRoot()) return false;
            if (!(transform is RectTransform rect)) return false;
            var center = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            rect.m_anchorMin = Vector2.zero;
            rect.m_anchorMax = Vector2.zero;
            rect.m_pivot = new Vector2(0.5f, 0.5f);
            rect.m_sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.m_anchoredPosition = new Vector2(center.x, center.y);
            var parent = rect.m_parent;
            if (parent == null)
            {
                rect.m_localPosition = center;
                rect.m_localRotation = Quaternion.identity;
                rect.m_localScale = Vector3.one;
            }
            else
            {
                rect.m_localPosition = parent.InverseTransformPoint(center);
                rect.m_localRotation = Quaternion.Inverse(parent.rotation);
                Vector3 ps = parent.lossyScale;
                rect.m_localScale = new Vector3(Inverse(ps.x), Inverse(ps.y), Inverse(ps.z));
            }
            return true;
        }

        private static float Inverse(float s) => s == 0f ? 1f : 1f / s;
    }

    public class CanvasGroup : Behaviour
    {
        internal float m_alpha = 1f;

        public CanvasGroup() : base() { }

        public CanvasGroup(IntPtr ptr) : base(ptr) { }

        public float alpha
        {
            get { return ((CanvasGroup)Self).m_alpha; }
            set { ((CanvasGroup)Self).m_alpha = Mathf.Clamp01(value); }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour
    {
        public GraphicRaycaster() : base() { }

        public GraphicRaycaster(IntPtr ptr) : base(ptr) { }
    }
}
