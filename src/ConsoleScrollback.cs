/*
 * Holds console output as display lines, newest last, capped at a maximum count by dropping the
 * oldest. Append splits text on line breaks, drops empty pieces and hard-wraps each piece at a
 * fixed column width before storing it. _offset counts lines scrolled back from the newest: 0
 * follows new output, and every operation keeps it between 0 and Count minus the viewport.
 */
namespace MegabonkLevels;

public sealed class ConsoleScrollback
{
    readonly List<string> _lines = new();
    readonly int _maxLines;
    readonly int _viewport;
    readonly int _wrapColumns;
    int _offset;

    public ConsoleScrollback(int maxLines, int viewportLines, int wrapColumns = int.MaxValue)
    {
        _maxLines = System.Math.Max(1, maxLines);
        _viewport = System.Math.Max(1, viewportLines);
        _wrapColumns = System.Math.Max(1, wrapColumns);
    }

    public IReadOnlyList<string> Lines => _lines;

    public int Count => _lines.Count;

    public int Viewport => _viewport;

    public int Offset => _offset;

    public IReadOnlyList<string> VisibleLines
    {
        get
        {
            int end = System.Math.Clamp(_lines.Count - _offset, 0, _lines.Count);
            int start = System.Math.Max(0, end - _viewport);
            return _lines.GetRange(start, end - start);
        }
    }

    public static IReadOnlyList<string> Split(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }
        var output = new List<string>();
        // CRLF and lone CR become LF; empty pieces, including blank lines, are dropped, so null or
        // empty text adds nothing.
        foreach (string part in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (part.Length > 0)
            {
                output.Add(part);
            }
        }
        return output;
    }

    public static IReadOnlyList<string> Wrap(string line, int columns)
    {
        // Cuts every `columns` characters with no regard for word boundaries: 10 characters at 4
        // columns give pieces of 4, 4 and 2, and an empty line gives none.
        columns = System.Math.Max(1, columns);
        var output = new List<string>();
        for (int start = 0; start < line.Length; start += columns)
        {
            output.Add(line.Substring(start, System.Math.Min(columns, line.Length - start)));
        }
        return output;
    }

    public void Append(string text)
    {
        // When the user is scrolled back, the offset is raised by the number of added lines so the
        // same lines stay in view, capped at the furthest scroll.
        bool followingNewest = _offset == 0;
        int countBefore = _lines.Count;
        foreach (string raw in Split(text))
        {
            _lines.AddRange(Wrap(raw, _wrapColumns));
        }
        int added = _lines.Count - countBefore;
        if (_lines.Count > _maxLines)
        {
            _lines.RemoveRange(0, _lines.Count - _maxLines);
        }
        if (followingNewest)
        {
            ScrollToBottom();
        }
        else
        {
            _offset = System.Math.Min(_offset + added, System.Math.Max(0, _lines.Count - _viewport));
        }
    }

    public void Clear()
    {
        _lines.Clear();
        _offset = 0;
    }

    public void PageUp()
    {
        // Moves back a full viewport but never past the oldest page.
        _offset = System.Math.Min(_offset + _viewport, System.Math.Max(0, _lines.Count - _viewport));
    }

    public void ScrollBy(int lines)
    {
        _offset = System.Math.Clamp(_offset + lines, 0, System.Math.Max(0, _lines.Count - _viewport));
    }

    public void PageDown()
    {
        _offset = System.Math.Max(0, _offset - _viewport);
    }

    public void ScrollToBottom()
    {
        _offset = 0;
    }

    public void Follow()
    {
        ScrollToBottom();
    }
}
