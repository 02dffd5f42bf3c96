using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>Caret motion for <see cref="TextFieldModel.Navigate"/>. All counts clamp to the text.</summary>
public readonly record struct CaretKeys(
    int Left = 0,
    int Right = 0,
    int Delete = 0,
    bool Home = false,
    bool End = false,
    int WordLeft = 0,
    int WordRight = 0);

/// <summary>
/// The editable string behind a text box: its text, its caret, and every way the caret moves and the text grows.
///
/// Kept apart from <see cref="TextFieldView"/> so the caret survives redraws and every move is a method a test can
/// call without rendering.
/// </summary>
public sealed class TextFieldModel
{
    private readonly int _maxLength;

    public TextFieldModel(int maxLength)
    {
        _maxLength = maxLength;
    }

    public string Text { get; private set; } = "";

    public int Caret { get; private set; }

    /// <summary>Replace the text, placing the caret at its end.</summary>
    public void Set(string text)
    {
        // Longer text is cut to the first _maxLength characters rather than rejected.
        Text = text.Length > _maxLength ? text[.._maxLength] : text;
        Caret = Text.Length;
    }

    /// <summary>Replace the text and move the caret to a known place.</summary>
    public void Set(string text, int caret)
    {
        Set(text);

        // Clamped after truncation, so a caret past the cut text lands at its end.
        Caret = Math.Clamp(caret, 0, Text.Length);
    }

    public void Clear() => Set("");

    /// <summary>
    /// Type the characters of a keystroke at the caret.
    ///
    /// Returns whether Enter was typed, because committing the name is the view's decision; this owns only what an
    /// edit does to the text and the caret.
    /// </summary>
    public bool Type(string input)
    {
        foreach (var character in input)
        {
            if (character == '\b')
            {
                // Backspace at the start does nothing but still consumes the character.
                if (Caret > 0)
                {
                    Text = Text.Remove(Caret - 1, 1);
                    Caret--;
                }

                continue;
            }

            if (character is '\r' or '\n')
            {
                // Characters after Enter in the same input are dropped, not typed.
                return true;
            }

            // At the length cap further characters are skipped but a later backspace in the same
            // input still applies.
            if (char.IsControl(character) || Text.Length >= _maxLength)
            {
                continue;
            }

            Text = Text.Insert(Caret, character.ToString());
            Caret++;
        }

        return false;
    }

    /// <summary>Delete to the start of the word the caret is in.</summary>
    public void DeleteWordLeft()
    {
        // With the caret at 0 or after only whitespace the start is 0 or the word start, so Remove
        // never gets a negative count.
        var start = WordStartLeft(Caret);

        Text = Text.Remove(start, Caret - start);
        Caret = start;
    }

    /// <summary>Delete from the caret to the start of the line.</summary>
    public void DeleteToStart()
    {
        Text = Text[Caret..];

        Caret = 0;
    }

    /// <summary>Delete from the caret to the end of the line.</summary>
    public void DeleteToEnd() => Text = Text[..Caret];

    /// <summary>
    /// Move the caret, then delete forward as many characters as the keys ask for.
    /// </summary>
    public void Navigate(CaretKeys keys)
    {
        if (keys.Home)
        {
            Caret = 0;
        }

        // Left and Right net out before clamping: Left=3, Right=1 from caret 5 moves to 3, not
        // past 0 first.
        Caret = Math.Clamp(Caret - keys.Left + keys.Right, 0, Text.Length);

        for (var step = 0; step < keys.WordLeft; step++)
        {
            Caret = WordStartLeft(Caret);
        }

        for (var step = 0; step < keys.WordRight; step++)
        {
            Caret = WordEndRight(Caret);
        }

        // End is applied last, so it wins over every other move in the same keys.
        if (keys.End)
        {
            Caret = Text.Length;
        }

        // Delete forward takes what is to the right of where the caret ended up.
        var deleting = Math.Min(keys.Delete, Text.Length - Caret);

        // Delete does not move the caret; what follows it slides left into place.
        if (deleting > 0)
        {
            Text = Text.Remove(Caret, deleting);
        }
    }

    /// <remarks>
    /// A word is a run of non-whitespace; the whitespace before it is skipped first.
    /// </remarks>
    private int WordStartLeft(int from)
    {
        int start = from;

        while (start > 0 && char.IsWhiteSpace(Text[start - 1])) start--;
        while (start > 0 && !char.IsWhiteSpace(Text[start - 1])) start--;

        return start;
    }

    private int WordEndRight(int from)
    {
        // Mirrors WordStartLeft: skips whitespace first, then stops after the word, not at the
        // next one's start.
        int end = from;

        while (end < Text.Length && char.IsWhiteSpace(Text[end])) end++;
        while (end < Text.Length && !char.IsWhiteSpace(Text[end])) end++;

        return end;
    }
}
