/*
 * Builds a single log line from one frame's raw keyboard state. Typed characters are shown escaped
 * and also as decimal codes, and Backspace and Return presses are added as flags. The focus flag
 * is appended only when some input is present, so a frame with no input gives null.
 */
namespace MegabonkLevels;

using System.Collections.Generic;
using System.Text;

public static class RealInputDiagnostic
{
    /// <summary>
    /// Summarises one frame's real keyboard input for the log, or returns null when there was none.
    /// </summary>
    public static string? Describe(string? inputString, bool backspaceDown, bool returnDown, bool fieldFocused)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(inputString))
        {
            // For the input "a\n", this part reads inputString="a\n" codes=97 10, so the codes
            // reveal characters that the escaped text could hide.
            parts.Add("inputString=\"" + Escape(inputString!) + "\" codes=" + string.Join(" ", inputString!.Select(c => (int)c)));
        }

        if (backspaceDown)
        {
            parts.Add("Backspace down");
        }

        if (returnDown)
        {
            parts.Add("Return down");
        }

        return parts.Count == 0
            ? null
            : "RealInput: " + string.Join(", ", parts) + ", focused=" + (fieldFocused ? "true" : "false");
    }

    /// <summary>Keeps one-line logs tractable.</summary>
    private static string Escape(string text)
    {
        var escaped = new StringBuilder();
        foreach (var current in text)
        {
            switch (current)
            {
                case '\\': escaped.Append("\\\\"); break;
                case '"': escaped.Append("\\\""); break;
                case '\n': escaped.Append("\\n"); break;
                case '\r': escaped.Append("\\r"); break;
                case '\b': escaped.Append("\\b"); break;
                default:
                    // Any other control character becomes a two-digit hex escape, so a tab (code
                    // 9) is written as \x09.
                    if (char.IsControl(current))
                    {
                        escaped.Append($"\\x{(int)current:x2}");
                    }
                    else
                    {
                        escaped.Append(current);
                    }
                    break;
            }
        }

        return escaped.ToString();
    }
}
