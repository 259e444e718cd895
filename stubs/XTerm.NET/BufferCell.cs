// Stand-in for XTerm.NET (not served by any registry here): one cell of the terminal grid and the
// SGR attributes it was written with.
namespace XTerm.Buffer;

/// <summary>
/// Colour codes follow xterm: 0-255 index the palette (mode 0), 256 is the default foreground and
/// 257 the default background; mode 1 holds a packed 0xRRGGBB colour.
/// </summary>
public readonly record struct CellAttributes(int Fg, int FgMode, int Bg, int BgMode, CellFlags Flags)
{
    public const int DefaultFg = 256;
    public const int DefaultBg = 257;
    public static CellAttributes Default { get; } = new(DefaultFg, 0, DefaultBg, 0, CellFlags.None);

    public int GetFgColor() => Fg;
    public int GetFgColorMode() => FgMode;
    public int GetBgColor() => Bg;
    public int GetBgColorMode() => BgMode;
    public bool IsBold() => Flags.HasFlag(CellFlags.Bold);
    public bool IsDim() => Flags.HasFlag(CellFlags.Dim);
    public bool IsItalic() => Flags.HasFlag(CellFlags.Italic);
    public bool IsUnderline() => Flags.HasFlag(CellFlags.Underline);
    public bool IsStrikethrough() => Flags.HasFlag(CellFlags.Strikethrough);
    public bool IsOverline() => Flags.HasFlag(CellFlags.Overline);
    public bool IsInverse() => Flags.HasFlag(CellFlags.Inverse);
}

[Flags]
public enum CellFlags
{
    None = 0,
    Bold = 1,
    Dim = 2,
    Italic = 4,
    Underline = 8,
    Inverse = 16,
    Strikethrough = 32,
    Overline = 64,
}

/// <summary>
/// Width 1 for a normal character, 2 for a wide one (its right half is a width-0 cell), and an
/// empty Content for a blank cell.
/// </summary>
public readonly record struct BufferCell(string Content, int Width, CellAttributes Attributes)
{
    public static BufferCell Blank(CellAttributes attributes) => new("", 1, attributes);
}

public sealed class BufferLine
{
    private BufferCell[] _cells;

    public BufferLine(int cols, CellAttributes fill)
    {
        _cells = new BufferCell[cols];
        Array.Fill(_cells, BufferCell.Blank(fill));
    }

    public int Length => _cells.Length;

    /// <summary>The line continues the one above it after an automatic wrap.</summary>
    public bool IsWrapped { get; set; }

    public BufferCell this[int index]
    {
        get => _cells[index];
        set => _cells[index] = value;
    }

    internal void Resize(int cols, CellAttributes fill)
    {
        int old = _cells.Length;
        Array.Resize(ref _cells, cols);
        for (int i = old; i < cols; i++) _cells[i] = BufferCell.Blank(fill);
        // A wide character cut in half at the new edge becomes a blank.
        if (cols > 0 && cols < old && _cells[cols - 1].Width == 2) _cells[cols - 1] = BufferCell.Blank(fill);
    }

    internal void Fill(int start, int end, CellAttributes fill)
    {
        for (int i = Math.Max(0, start); i < Math.Min(end, _cells.Length); i++) _cells[i] = BufferCell.Blank(fill);
    }

    /// <summary>The text of columns [start, end), blanks as spaces, halves of wide characters skipped.</summary>
    public string TranslateToString(int start = 0, int end = int.MaxValue)
    {
        var text = new System.Text.StringBuilder();
        for (int i = Math.Max(0, start); i < Math.Min(end, _cells.Length); i++)
        {
            var cell = _cells[i];
            if (cell.Width == 0) continue;
            text.Append(cell.Content.Length == 0 ? " " : cell.Content);
        }
        return text.ToString();
    }
}
