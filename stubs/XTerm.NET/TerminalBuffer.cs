// Stand-in for XTerm.NET (not served by any registry here): the lines of a terminal, scrollback
// first and the screen's Rows lines last, with the cursor and the viewport that is shown.
namespace XTerm.Buffer;

public sealed class TerminalBuffer
{
    private readonly List<BufferLine> _lines = new();
    private readonly int _scrollback;

    internal TerminalBuffer(int cols, int rows, int scrollback)
    {
        Cols = cols;
        Rows = rows;
        _scrollback = Math.Max(0, scrollback);
        for (int i = 0; i < rows; i++) _lines.Add(NewLine());
    }

    internal int Cols { get; private set; }
    internal int Rows { get; private set; }

    /// <summary>Cursor column on the screen.</summary>
    public int X { get; internal set; }
    /// <summary>Cursor row on the screen.</summary>
    public int Y { get; internal set; }
    /// <summary>Buffer line at the top of the screen; the lines above it are the scrollback.</summary>
    public int YBase { get; private set; }
    /// <summary>Buffer line at the top of the view; YBase when the view follows the output.</summary>
    public int ViewportY { get; set; }
    public int Length => _lines.Count;
    public bool IsAtBottom => ViewportY >= YBase;

    /// <summary>Raised with the number of lines dropped from the top of the scrollback.</summary>
    internal event Action<int>? Trimmed;

    public void ScrollToBottom() => ViewportY = YBase;

    public BufferLine? GetLine(int y) => y >= 0 && y < _lines.Count ? _lines[y] : null;

    internal BufferLine ScreenLine(int row) => _lines[YBase + row];

    internal CellAttributes Fill { get; set; } = CellAttributes.Default;

    private BufferLine NewLine() => new(Cols, Fill);

    /// <summary>Moves the cursor down a line, scrolling the screen up at its bottom.</summary>
    internal void LineFeed()
    {
        if (Y < Rows - 1)
        {
            Y++;
            return;
        }
        bool following = IsAtBottom;
        _lines.Add(NewLine());
        YBase++;
        if (following) ViewportY = YBase;
        TrimScrollback();
    }

    private void TrimScrollback()
    {
        int excess = YBase - _scrollback;
        if (excess <= 0) return;
        _lines.RemoveRange(0, excess);
        YBase -= excess;
        ViewportY = Math.Max(0, ViewportY - excess);
        Trimmed?.Invoke(excess);
    }

    internal void EraseInDisplay(int mode)
    {
        switch (mode)
        {
            case 0:
                ScreenLine(Y).Fill(X, Cols, Fill);
                for (int row = Y + 1; row < Rows; row++) ScreenLine(row).Fill(0, Cols, Fill);
                break;
            case 1:
                for (int row = 0; row < Y; row++) ScreenLine(row).Fill(0, Cols, Fill);
                ScreenLine(Y).Fill(0, X + 1, Fill);
                break;
            case 2:
                for (int row = 0; row < Rows; row++) ScreenLine(row).Fill(0, Cols, Fill);
                break;
            case 3:
                // Clears the scrollback and keeps the screen.
                _lines.RemoveRange(0, YBase);
                int dropped = YBase;
                YBase = 0;
                ViewportY = 0;
                if (dropped > 0) Trimmed?.Invoke(dropped);
                break;
        }
    }

    internal void EraseInLine(int mode)
    {
        var line = ScreenLine(Y);
        switch (mode)
        {
            case 0: line.Fill(X, Cols, Fill); break;
            case 1: line.Fill(0, X + 1, Fill); break;
            case 2: line.Fill(0, Cols, Fill); break;
        }
    }

    /// <summary>
    /// Lines keep their cells (no reflow). A smaller screen first drops blank lines below the
    /// cursor, then pushes lines into the scrollback; a larger one pulls them back first.
    /// </summary>
    internal void Resize(int cols, int rows)
    {
        bool following = IsAtBottom;
        if (cols != Cols)
        {
            foreach (var line in _lines) line.Resize(cols, Fill);
            Cols = cols;
        }
        while (rows < Rows)
        {
            if (_lines.Count - 1 > YBase + Y) _lines.RemoveAt(_lines.Count - 1);
            else
            {
                YBase++;
                Y--;
            }
            Rows--;
        }
        while (rows > Rows)
        {
            if (YBase > 0)
            {
                YBase--;
                Y++;
            }
            else _lines.Add(NewLine());
            Rows++;
        }
        X = Math.Clamp(X, 0, Math.Max(0, Cols - 1));
        Y = Math.Clamp(Y, 0, Math.Max(0, Rows - 1));
        ViewportY = following ? YBase : Math.Min(ViewportY, YBase);
        TrimScrollback();
    }
}
