// Stand-in for UnityEngine's RectTransform and RectTransformUtility: a Transform laid out by
// anchors, pivot, sizeDelta and anchoredPosition inside its parent's rect. Its localPosition is
// kept in step with the layout, so Transform's world maths gives screen pixels under a
// screen-space overlay canvas (the root canvas covers the screen, see Canvas).
namespace UnityEngine;

public class RectTransform : Transform
{
    internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
    internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
    internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
    internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
    internal Vector2 m_anchoredPosition;

    public RectTransform() : base() { }

    public RectTransform(IntPtr ptr) : base(ptr) { }

    private RectTransform MeRect => (RectTransform)Self;

    public Vector2 anchorMin
    {
        get { return MeRect.m_anchorMin; }
        set { MeRect.m_anchorMin = value; MeRect.Relayout(); }
    }

    public Vector2 anchorMax
    {
        get { return MeRect.m_anchorMax; }
        set { MeRect.m_anchorMax = value; MeRect.Relayout(); }
    }

    public Vector2 pivot
    {
        get { return MeRect.m_pivot; }
        set { MeRect.m_pivot = value; MeRect.Relayout(); }
    }

    public Vector2 sizeDelta
    {
        get { return MeRect.m_sizeDelta; }
        set { MeRect.m_sizeDelta = value; MeRect.Relayout(); }
    }

    public Vector2 anchoredPosition
    {
        get { return MeRect.m_anchoredPosition; }
        set { MeRect.m_anchoredPosition = value; MeRect.Relayout(); }
    }

    // The lower-left corner relative to the lower-left anchor.
    public Vector2 offsetMin
    {
        get { var me = MeRect; return me.m_anchoredPosition - Vector2.Scale(me.m_sizeDelta, me.m_pivot); }
        set
        {
            var me = MeRect;
            Vector2 offset = value - me.offsetMin;
            me.m_sizeDelta -= offset;
            me.m_anchoredPosition += Vector2.Scale(offset, Vector2.one - me.m_pivot);
            me.Relayout();
        }
    }

    // The upper-right corner relative to the upper-right anchor.
    public Vector2 offsetMax
    {
        get { var me = MeRect; return me.m_anchoredPosition + Vector2.Scale(me.m_sizeDelta, Vector2.one - me.m_pivot); }
        set
        {
            var me = MeRect;
            Vector2 offset = value - me.offsetMax;
            me.m_sizeDelta += offset;
            me.m_anchoredPosition += Vector2.Scale(offset, me.m_pivot);
            me.Relayout();
        }
    }

    // The rect in local space: the pivot sits at the origin.
    public Rect rect
    {
        get
        {
            var me = MeRect;
            Vector2 size = me.Size();
            return new Rect(-me.m_pivot.x * size.x, -me.m_pivot.y * size.y, size.x, size.y);
        }
    }

    internal Vector2 Size()
    {
        Rect parent = ParentRect();
        return new Vector2(parent.width * (m_anchorMax.x - m_anchorMin.x), parent.height * (m_anchorMax.y - m_anchorMin.y)) + m_sizeDelta;
    }

    internal Rect ParentRect()
    {
        if (!(m_parent?.Self is RectTransform p)) return new Rect(0f, 0f, 0f, 0f);
        // A root canvas is sized to the screen before its children are laid out in it.
        var canvas = p.gameObject?.GetComponent<Canvas>();
        if (canvas != null) canvas.SetScreenRect();
        return p.rect;
    }

    // Puts the pivot where the anchors and anchoredPosition say (a root canvas where the screen
    // says), then lays out the children, whose parent rect may have changed.
    internal void Relayout()
    {
        var canvas = gameObject?.GetComponent<Canvas>();
        if (canvas == null || !canvas.SetScreenRect()) Place();
        foreach (var child in m_children)
            if (child.Self is RectTransform rt) rt.Relayout();
    }

    private void Place()
    {
        Rect parent = ParentRect();
        Vector2 anchor = new Vector2(
            m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x,
            m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y);
        Vector2 local = parent.min + Vector2.Scale(anchor, parent.size) + m_anchoredPosition;
        m_localPosition = new Vector3(local.x, local.y, m_localPosition.z);
    }

    internal override void OnParentChanged() => MeRect.Relayout();
}

public static class RectTransformUtility
{
    // Screen-space overlay: world space is screen pixels, so the point is taken into the rect's
    // local space and tested against its rect. The camera is not needed for that.
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        => RectangleContainsScreenPoint(rect, screenPoint, null);

    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
    {
        if (rect == null) return false;
        Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
        Rect r = rect.rect;
        return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
    }
}
