namespace MegabonkLevels
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// A pooled mouse label for hover hints: one rect, shown beside the
    /// pointer, that never takes clicks.
    /// </summary>
    public sealed class EditorTooltip
    {
        /// <summary>
        /// LabelMargin pads the text inside the background on the left and right only.
        /// </summary>
        private const float LabelMargin = 8f;
        private const float PointerOffset = 16f;
        /// <summary>
        /// Both the hover wait and the grace period are two seconds, shared by every handle from
        /// NewHoverDelay.
        /// </summary>
        private const float HoverSeconds = 2f;
        private const float GraceSeconds = 2f;

        /// <summary>
        /// One hint activity shared by every tooltip in the process.
        /// </summary>
        private static readonly HoverActivity SharedActivity = new HoverActivity();

        private readonly RectTransform _rect;
        private readonly TextMeshProUGUI _label;

        public EditorTooltip(Transform parent, TMP_FontAsset font, float fontSize)
        {
            _rect = EditorUi.NewRect("Tooltip", parent);
            _rect.anchorMin = new Vector2(0f, 1f);
            _rect.anchorMax = new Vector2(0f, 1f);
            _rect.pivot = new Vector2(0f, 1f);
            _rect.gameObject.AddComponent<Image>().color = EditorUi.Gray(0.08f, 0.95f);

            RectTransform inner = EditorUi.NewRect("Label", _rect);
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            inner.offsetMin = new Vector2(LabelMargin, 0f);
            inner.offsetMax = new Vector2(-LabelMargin, 0f);
            _label = EditorUi.NewLabel(inner, font, TextAlignmentOptions.Left, fontSize);
            // Rich text is off so hint text is shown verbatim and markup in it is never
            // interpreted.
            _label.richText = false;
            _rect.gameObject.SetActive(false);
        }

        /// <summary>A fresh hover activity handle for one editor session.</summary>
        public static HoverDelay NewHoverDelay()
        {
            return new HoverDelay(HoverSeconds, GraceSeconds, SharedActivity);
        }

        public void Hide()
        {
            _rect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows <paramref name="text"/> beside the mouse (screen pixels,
        /// origin bottom-left), clamped to the visible screen.
        /// </summary>
        public void Show(string text, Vector2 mouse)
        {
            _label.text = text;
            // The box is the text's preferred size plus 16 px horizontally and 12 px vertically,
            // capped at the screen width.
            Vector2 size = _label.GetPreferredValues(text) + new Vector2(PointerOffset, 12f);
            size.x = Mathf.Min(size.x, Screen.width);

            _rect.sizeDelta = size;
            // The box sits 16 px right of the pointer and is clamped so its right edge stays on
            // screen.
            float x = Mathf.Clamp(mouse.x + PointerOffset, 0f, Screen.width - size.x);
            // Mouse y is bottom-up while the rect is anchored top-left, so y is flipped into a
            // top-down distance: on a 1080 px screen, a pointer at y = 1000 gives 80 + 16 = 96 px
            // from the top, and the rect is placed at -96. Max(0, …) keeps the upper clamp bound
            // from going below zero when the box is taller than the screen.
            float y = Mathf.Clamp(Screen.height - mouse.y + PointerOffset, 0f, Mathf.Max(0f, Screen.height - size.y));
            _rect.anchoredPosition = new Vector2(x, -y);
            _rect.gameObject.SetActive(true);
        }
    }
}
