// Stand-in for UnityEngine.UI's graphics and controls (Graphic, Image, RawImage, Selectable with
// its Navigation, Button with onClick) and UnityEngine.Events' UnityEvent/UnityAction. They keep
// their state; nothing is drawn.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        internal Color m_Color = Color.white;
        internal bool m_RaycastTarget = true;

        public Graphic() : base() { }

        public Graphic(IntPtr ptr) : base(ptr) { }

        private Graphic MeGraphic => (Graphic)Self;

        public virtual Color color
        {
            get { return MeGraphic.m_Color; }
            // Only stores the value; Unity's Graphic.color setter also marks the vertices dirty so
            // the graphic redraws with the new tint.
            set { MeGraphic.m_Color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return MeGraphic.m_RaycastTarget; }
            set { MeGraphic.m_RaycastTarget = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Image() : base() { }

        public Image(IntPtr ptr) : base(ptr) { }
    }

    public class RawImage : Graphic
    {
        internal Texture m_Texture;

        public RawImage() : base() { }

        public RawImage(IntPtr ptr) : base(ptr) { }

        public Texture texture
        {
            get { return ((RawImage)Self).m_Texture; }
            // Only stores the texture; Unity's RawImage setter also marks its vertices and
            // material dirty so the new texture is drawn.
            set { ((RawImage)Self).m_Texture = value; }
        }
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public Selectable selectOnLeft { get; set; }

        public Selectable selectOnRight { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        internal bool m_Interactable = true;
        internal Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };

        public Selectable() : base() { }

        public Selectable(IntPtr ptr) : base(ptr) { }

        private Selectable MeSelectable => (Selectable)Self;

        public bool interactable
        {
            get { return MeSelectable.m_Interactable; }
            // Only stores the flag; Unity's setter also moves the selectable to its disabled or
            // normal visual state and deselects it when disabled.
            set { MeSelectable.m_Interactable = value; }
        }

        public Navigation navigation
        {
            get { return MeSelectable.m_Navigation; }
            set { MeSelectable.m_Navigation = value; }
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        internal ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public Button() : base() { }

        public Button(IntPtr ptr) : base(ptr) { }

        public ButtonClickedEvent onClick
        {
            get { return ((Button)Self).m_OnClick; }
            set { ((Button)Self).m_OnClick = value; }
        }
    }
}
