using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

/// <summary>
/// Where a run starts so the caret is on screen, kept across frames so the window only moves when it has to.
///
/// TMP does not scroll, so a caret past the capacity would simply be drawn off the panel. Moving the start only on
/// demand gives the view motion with the caret instead of a recentre on every character.
/// </summary>
public static class TextWindow
{
    public static int Start(int caret, int length, int capacity, int currentStart)
    {
        // Pulls the start back when text shrank, so a short text is never shown scrolled with
        // empty space after it.
        var start = Math.Min(currentStart, Math.Max(0, length - capacity));

        if (caret < start)
        {
            start = caret;
        }
        else if (caret > start + capacity)
        {
            start = caret - capacity;
        }

        return start;
    }

    /// <summary>
    /// Start must not exceed the text length; Start guarantees this for caret and length from the
    /// same model.
    /// </summary>
    public static string Visible(string text, int start, int capacity) => text.Substring(start, Math.Min(capacity, text.Length - start));
}

/// <summary>
/// Renders a <see cref="TextFieldModel"/> into a label and a caret.
///
/// The caret column is computed from the label's preferred width for a run of glyphs, with one cell's width divided
/// back out, rather than asked of TMP.
///
/// Everything about the text other than where the caret is drawn lives in the model.
/// </summary>
public sealed class TextFieldView
{
    private const float CaretWidth = 2f;
    private const float BlinkPerSecond = 2f;
    private const float CaretLift = 0.3f;

    private readonly TextMeshProUGUI _label;

    private readonly RectTransform _caret;

    private readonly bool _blockCaret;

    private float _charWidth;
    private int _start;

    public TextFieldView(TextMeshProUGUI label, bool blockCaret = false)
    {
        _label = label;
        _blockCaret = blockCaret;

        // Overflow keeps TMP from wrapping or clipping the run, so the measured cell width stays
        // valid for every column.
        label.overflowMode = TextOverflowModes.Overflow;

        _caret = EditorUi.NewRect("Caret", label.rectTransform);
        _caret.anchorMin = new Vector2(0f, .5f);
        _caret.anchorMax = new Vector2(0f, .5f);
        _caret.pivot = new Vector2(0f, .5f);
        _caret.sizeDelta = new Vector2(CaretWidth, label.fontSize);

        var image = _caret.gameObject.AddComponent<Image>();

        // A block caret is translucent so the glyph under it stays readable.
        image.color = blockCaret ? new Color(1f, 1f, 1f, .55f) : Color.white;
        image.raycastTarget = false;
    }

    public void Render(TextFieldModel model, bool focused, string placeholder)
    {
        if (_charWidth <= 0f)
        {
            // Ten glyphs, not one: dividing the width of ten copies by ten averages out the spacing between glyphs.
            _charWidth = _label.GetPreferredValues("0000000000").x / 10f;

            if (_blockCaret)
            {
                _caret.sizeDelta = new Vector2(_charWidth, _label.fontSize);
            }
        }

        // At least one cell, so a zero-width rect still shows the glyph at the caret.
        var capacity = Mathf.Max(1, Mathf.FloorToInt(_label.rectTransform.rect.width / _charWidth));

        _start = TextWindow.Start(model.Caret, model.Text.Length, capacity, _start);
        // The placeholder shows only for empty text; the caret is still drawn at cell 0 over it.
        _label.text = model.Text.Length == 0 ? placeholder ?? "" : TextWindow.Visible(model.Text, _start, capacity);

        // The label's left edge is exactly the window's start, so placing the caret at (caret - start) cells lands
        // it between glyphs. It blinks only while the field has focus.
        _caret.anchoredPosition = new Vector2((model.Caret - _start) * _charWidth, _label.fontSize * CaretLift);
        // unscaledTime keeps the blink going while the game is paused; at 2 per second it shows
        // for each half second.
        _caret.gameObject.SetActive(focused && (int)(Time.unscaledTime * BlinkPerSecond) % 2 == 0);
    }
}
