// Stand-in for XTerm.NET (not served by any registry here): the mouse selection over a terminal's
// buffer. Rows given by callers are screen rows of the view; the selection itself is kept in
// buffer lines, so it stays on its text while the view scrolls.
using XTerm.Buffer;

namespace XTerm.Selection;

public enum SelectionMode
{
    Normal,
    Word,
    Line
}

public sealed class TerminalSelection
{
    private const string WordSeparators = " ()[]{}'\",;`<>|";
    private readonly Func<TerminalBuffer> _buffer;
    private (int Col, int Line)? _anchor;
    private (int Col, int Line) _focus;
    private SelectionMode _mode;

    internal TerminalSelection(Func<TerminalBuffer> buffer) => _buffer = buffer;

    public bool IsSelecting { get; private set; }

    /// <summary>A plain drag selects once it has moved off its first cell; a word or line click selects at once.</summary>
    public bool HasSelection => _anchor is { } anchor && (_mode != SelectionMode.Normal || anchor != _focus);

    public void StartSelection(int col, int row, SelectionMode mode)
    {
        var buffer = _buffer();
        _anchor = (col, buffer.ViewportY + row);
        _focus = _anchor.Value;
        _mode = mode;
        IsSelecting = true;
    }

    public void UpdateSelection(int col, int row)
    {
        if (_anchor is null) return;
        _focus = (col, _buffer().ViewportY + row);
    }

    public void EndSelection() => IsSelecting = false;

    public void ClearSelection()
    {
        _anchor = null;
        IsSelecting = false;
    }

    public void SelectAll()
    {
        var buffer = _buffer();
        _mode = SelectionMode.Normal;
        _anchor = (0, 0);
        _focus = (buffer.Cols, buffer.Length - 1);
        IsSelecting = false;
    }

    public bool IsCellSelected(int col, int row)
    {
        if (!TryGetRange(out var start, out var end)) return false;
        var line = _buffer().ViewportY + row;
        if (line < start.Line || line > end.Line) return false;
        if (line == start.Line && col < start.Col) return false;
        return line != end.Line || col < end.Col;
    }

    public string GetSelectionText()
    {
        if (!TryGetRange(out var start, out var end)) return "";
        var buffer = _buffer();
        var text = new System.Text.StringBuilder();
        for (int y = start.Line; y <= end.Line; y++)
        {
            var line = buffer.GetLine(y);
            if (line is null) continue;
            // A line that wrapped onto the next one is joined to it without a line break.
            if (y > start.Line && !line.IsWrapped) text.Append('\n');
            text.Append(line.TranslateToString(y == start.Line ? start.Col : 0, y == end.Line ? end.Col : int.MaxValue));
        }
        return text.ToString();
    }

    /// <summary>Lines dropped from the top of the buffer move the selection up with its text.</summary>
    internal void OnTrimmed(int lines)
    {
        if (_anchor is not { } anchor) return;
        if (Math.Max(anchor.Line, _focus.Line) - lines < 0)
        {
            ClearSelection();
            return;
        }
        _anchor = (anchor.Col, Math.Max(0, anchor.Line - lines));
        _focus = (_focus.Col, Math.Max(0, _focus.Line - lines));
    }

    /// <summary>Start is inclusive, end exclusive in its column.</summary>
    private bool TryGetRange(out (int Col, int Line) start, out (int Col, int Line) end)
    {
        start = end = default;
        if (!HasSelection) return false;
        var anchor = _anchor!.Value;
        bool anchorFirst = anchor.Line < _focus.Line || anchor.Line == _focus.Line && anchor.Col <= _focus.Col;
        (start, end) = anchorFirst ? (anchor, _focus) : (_focus, anchor);
        var buffer = _buffer();
        switch (_mode)
        {
            case SelectionMode.Line:
                start = (0, start.Line);
                end = (buffer.Cols, end.Line);
                break;
            case SelectionMode.Word:
                start = (WordStart(buffer.GetLine(start.Line), start.Col), start.Line);
                end = (WordEnd(buffer.GetLine(end.Line), end.Col), end.Line);
                break;
        }
        return true;
    }

    private static bool IsWordCell(BufferLine line, int col) =>
        col >= 0 && col < line.Length && line[col].Content is { Length: > 0 } content && !WordSeparators.Contains(content[0]);

    private static int WordStart(BufferLine? line, int col)
    {
        if (line is null || !IsWordCell(line, col)) return col;
        while (col > 0 && (IsWordCell(line, col - 1) || line[col - 1].Width == 0)) col--;
        return col;
    }

    private static int WordEnd(BufferLine? line, int col)
    {
        if (line is null || !IsWordCell(line, col)) return col + 1;
        while (col + 1 < line.Length && (IsWordCell(line, col + 1) || line[col + 1].Width == 0)) col++;
        return col + 1;
    }
}
