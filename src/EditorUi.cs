namespace MegabonkLevels
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Shared vocabulary for the level editor's uGUI: colors, rect math, and
    /// widget construction. A palette slot is a border frame around a fill,
    /// addressed by one name.
    /// </summary>
    public static class EditorUi
    {
        /// <summary>
        /// Only the name is held here; the font asset itself is passed in as a TMP_FontAsset.
        /// </summary>
        public const string FontName = "RobotoMono";

        public static readonly Color PanelBorder = Gray(0.55f);
        public static readonly Color PanelFill = Gray(0.36f, 0.95f);
        public static readonly Color SlotBorder = Gray(0.15f);
        public static readonly Color SlotFill = Gray(0.22f);
        public static readonly Color HoverFill = Gray(0.30f);
        public static readonly Color SelectedFill = Gray(0.42f);
        public static readonly Color SearchFill = Gray(0.12f);

        public static Color Gray(float value, float alpha = 1f)
        {
            return new Color(value, value, value, alpha);
        }

        /// <summary>
        /// Vertical offset in pixels reserved at the top of the screen for editor panels.
        /// </summary>
        public const float TopInset = 33f;

        /// <summary>
        /// Border thickness in pixels; Bordered insets the fill by this much on every side, so the
        /// frame's color shows as a 2 px ring.
        /// </summary>
        public const float Border = 2f;

        /// <summary>
        /// A visible rect's bounds as a screen-pixel widget (top-left origin),
        /// or null when it is absent or inactive.
        /// </summary>
        public static UiWidget? ToWidget(string name, RectTransform? rect, bool enabled = true)
        {
            // Absent or inactive-in-hierarchy rects give null, so hidden panels never count as
            // widgets.
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return null;
            }

            Rect bounds = rect.rect;
            // TransformPoint turns the rect's local corners into world space, which for a
            // screen-space overlay canvas is screen pixels with origin bottom-left; FromScreenRect
            // gets Screen.height to flip to top-left.
            Vector3 min = rect.TransformPoint(new Vector3(bounds.xMin, bounds.yMin));
            Vector3 max = rect.TransformPoint(new Vector3(bounds.xMax, bounds.yMax));
            return UiWidgets.FromScreenRect(name, min.x, min.y, max.x, max.y, Screen.height, enabled);
        }

        public static GameObject NewCanvas(string name)
        {
            GameObject go = new GameObject(name);
            // The canvas outlives scene loads, so it must be destroyed explicitly when the editor
            // closes.
            Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the editor above the game's own overlay canvases that use
            // a lower order.
            canvas.sortingOrder = 1000;
            return go;
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        /// <summary>
        /// Adds a border/fill rect pair under <paramref name="parent"/> and
        /// returns (frame, border image, fill image).
        /// </summary>
        public static (RectTransform frame, Image border, Image fill) Bordered(string name, Transform parent, Color border, Color fill)
        {
            RectTransform frame = NewRect(name, parent);
            Image borderImage = frame.gameObject.AddComponent<Image>();
            borderImage.color = border;
            RectTransform fillRect = NewRect("Fill", frame);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(Border, Border);
            // Negative max offsets pull the fill's top-right corner inward; both corners together
            // inset it by Border.
            fillRect.offsetMax = new Vector2(-Border, -Border);
            Image fillImage = fillRect.gameObject.AddComponent<Image>();
            fillImage.color = fill;
            return (frame, borderImage, fillImage);
        }

        public static void PlaceTopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // y is measured downward from the top edge, hence the negation with the top-left
            // anchor and pivot.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Stretches a full-width header/footer bar across the top.</summary>
        public static void Stretch(RectTransform rect, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // 8 px side margins; the bar extends height pixels down from the top edge.
            rect.offsetMin = new Vector2(8f, -height);
            rect.offsetMax = new Vector2(-8f, 0f);
        }

        /// <summary>
        /// A TMP label whose outline and underlay keywords/properties are reset
        /// at runtime, so it renders plain fill text regardless of the asset's
        /// authoring.
        /// </summary>
        public static TextMeshProUGUI NewLabel(RectTransform rect, TMP_FontAsset font, TextAlignmentOptions alignment, float fontSize)
        {
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // A null font leaves TextMeshPro's default font in place.
            if (font != null)
            {
                label.font = font;
            }

            label.fontSize = fontSize;
            label.alignment = alignment;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.color = Color.white;
            // Labels never take raycasts, so clicks pass through to the slot images beneath.
            label.raycastTarget = false;
            StripEffects(label);
            return label;
        }

        private static void StripEffects(TextMeshProUGUI label)
        {
            // Reading fontMaterial gives this label its own material instance, so the resets below
            // do not change other labels sharing the font.
            Material mat = label.fontMaterial;
            mat.DisableKeyword("UNDERLAY_ON");
            mat.DisableKeyword("OUTLINE_ON");
            foreach (string property in new[] { "_OutlineWidth", "_UnderlaySoftness", "_UnderlayDilate", "_FaceDilate" })
            {
                // Properties are reset only when the shader defines them, since shaders vary by
                // font asset.
                if (mat.HasProperty(property))
                {
                    mat.SetFloat(property, 0f);
                }
            }

            if (mat.HasProperty("_UnderlayColor"))
            {
                mat.SetColor("_UnderlayColor", Color.clear);
            }

            mat.SetFloat("_Sharpness", 1f);
        }

        /// <summary>
        /// Aligns an input field's text to the baseline on the left, then nudges
        /// it down by 0.3 x the font size.
        /// </summary>
        public static void FixInputBaseline(TextMeshProUGUI label)
        {
            label.alignment = TextAlignmentOptions.BaselineLeft;
            // The shift is relative to the current position, so calling this twice moves the text
            // down twice: at font size 20 each call moves it 6 px.
            label.rectTransform.anchoredPosition += new Vector2(0f, -label.fontSize * 0.3f);
        }
    }
}
