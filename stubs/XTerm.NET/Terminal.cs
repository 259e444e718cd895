// Stand-in for XTerm.NET (not served by any registry here): a terminal emulator core. Write takes
// output text with its control characters and escape sequences (CSI cursor moves, erases and SGR
// attributes; other sequences are read and ignored) and draws it into the buffer's cells; the
// caller renders the cells itself.
using System.Globalization;
using System.Text;
using XTerm.Buffer;
using XTerm.Options;
using XTerm.Selection;

namespace XTerm;

public sealed class Terminal
{
    private enum ParseState { Ground, Escape, Csi, Osc, OscEscape }

    private readonly TerminalOptions _options;
    private ParseState _state;
    private readonly StringBuilder _csi = new();
    private CellAttributes _attributes = CellAttributes.Default;
    private bool _pendingWrap;
    private char _highSurrogate;

    public Terminal(TerminalOptions options)
    {
        _options = options;
        Buffer = new TerminalBuffer(Math.Max(1, options.Cols), Math.Max(1, options.Rows), options.Scrollback);
        Selection = new TerminalSelection(() => Buffer);
        Buffer.Trimmed += Selection.OnTrimmed;
    }

    public int Cols => Buffer.Cols;
    public int Rows => Buffer.Rows;
    public TerminalBuffer Buffer { get; }
    public TerminalSelection Selection { get; }

    public void Resize(int cols, int rows)
    {
        Buffer.Resize(Math.Max(1, cols), Math.Max(1, rows));
        _pendingWrap = false;
    }

    public void Write(string data)
    {
        foreach (char ch in data)
        {
            switch (_state)
            {
                case ParseState.Ground: Ground(ch); break;
                case ParseState.Escape: Escape(ch); break;
                case ParseState.Csi: Csi(ch); break;
                case ParseState.Osc:
                    if (ch == '\a') _state = ParseState.Ground;
                    else if (ch == '\u001b') _state = ParseState.OscEscape;
                    break;
                case ParseState.OscEscape:
                    _state = ch == '\\' ? ParseState.Ground : ParseState.Osc;
                    break;
            }
        }
    }

    private void Ground(char ch)
    {
        switch (ch)
        {
            case '\u001b': _state = ParseState.Escape; return;
            case '\r': Buffer.X = 0; _pendingWrap = false; return;
            case '\n':
            case '\v':
            case '\f':
                if (_options.ConvertEol) Buffer.X = 0;
                _pendingWrap = false;
                Buffer.LineFeed();
                return;
            case '\b':
                if (_pendingWrap) _pendingWrap = false;
                else Buffer.X = Math.Max(0, Buffer.X - 1);
                return;
            case '\t':
                Buffer.X = Math.Min(Cols - 1, (Buffer.X / 8 + 1) * 8);
                return;
        }
        if (char.IsHighSurrogate(ch))
        {
            _highSurrogate = ch;
            return;
        }
        string text = char.IsLowSurrogate(ch) && _highSurrogate != '\0' ? new string([_highSurrogate, ch]) : ch.ToString();
        _highSurrogate = '\0';
        if (char.IsControl(text, 0)) return;
        Print(text);
    }

    private void Print(string text)
    {
        var rune = Rune.GetRuneAt(text, 0);
        int width = CharacterWidth(rune);
        var buffer = Buffer;
        if (width == 0)
        {
            // A combining mark joins the character before it.
            int previous = _pendingWrap ? Cols - 1 : buffer.X - 1;
            if (previous < 0) return;
            var line = buffer.ScreenLine(buffer.Y);
            if (line[previous].Width == 0 && previous > 0) previous--;
            line[previous] = line[previous] with { Content = line[previous].Content + text };
            return;
        }
        if (_pendingWrap || buffer.X + width > Cols)
        {
            // Automatic wrap: the next line continues this one.
            buffer.X = 0;
            buffer.LineFeed();
            buffer.ScreenLine(buffer.Y).IsWrapped = true;
            _pendingWrap = false;
        }
        var target = buffer.ScreenLine(buffer.Y);
        target[buffer.X] = new BufferCell(text, width, _attributes);
        if (width == 2) target[buffer.X + 1] = new BufferCell("", 0, _attributes);
        if (buffer.X + width >= Cols)
        {
            buffer.X = Cols - 1;
            _pendingWrap = true;
        }
        else buffer.X += width;
    }

    private void Escape(char ch)
    {
        switch (ch)
        {
            case '[':
                _csi.Clear();
                _state = ParseState.Csi;
                break;
            case ']':
                _state = ParseState.Osc;
                break;
            case 'c':
                _attributes = CellAttributes.Default;
                Buffer.Fill = _attributes;
                Buffer.EraseInDisplay(2);
                MoveTo(0, 0);
                _state = ParseState.Ground;
                break;
            default:
                // Character set choices, keypad modes and the like have no effect on the cells.
                _state = ch is '(' or ')' or '*' or '+' or '#' or '%' ? ParseState.Escape : ParseState.Ground;
                if (_state == ParseState.Escape) _csi.Clear();
                break;
        }
    }

    private void Csi(char ch)
    {
        if (ch is >= '\u0040' and <= '\u007e')
        {
            _state = ParseState.Ground;
            Dispatch(ch, _csi.ToString());
        }
        else if (ch == '\u001b') _state = ParseState.Escape;
        else _csi.Append(ch);
    }

    private void Dispatch(char final, string parameters)
    {
        // Private sequences (`?25h` and others) change modes this core does not keep.
        if (parameters.Length > 0 && parameters[0] is '?' or '>' or '<' or '=') return;
        var values = parameters.Split(';', ':').Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray();
        int Arg(int index, int fallback) => index < values.Length && values[index] > 0 ? values[index] : fallback;
        var buffer = Buffer;
        switch (final)
        {
            case 'A': MoveTo(buffer.X, buffer.Y - Arg(0, 1)); break;
            case 'B': MoveTo(buffer.X, buffer.Y + Arg(0, 1)); break;
            case 'C': MoveTo(buffer.X + Arg(0, 1), buffer.Y); break;
            case 'D': MoveTo(buffer.X - Arg(0, 1), buffer.Y); break;
            case 'E': MoveTo(0, buffer.Y + Arg(0, 1)); break;
            case 'F': MoveTo(0, buffer.Y - Arg(0, 1)); break;
            case 'G': MoveTo(Arg(0, 1) - 1, buffer.Y); break;
            case 'd': MoveTo(buffer.X, Arg(0, 1) - 1); break;
            case 'H':
            case 'f': MoveTo(Arg(1, 1) - 1, Arg(0, 1) - 1); break;
            case 'J': buffer.EraseInDisplay(values.Length > 0 ? values[0] : 0); break;
            case 'K': buffer.EraseInLine(values.Length > 0 ? values[0] : 0); break;
            case 'm': SelectGraphicRendition(values.Length == 0 ? [0] : values); break;
        }
    }

    private void MoveTo(int x, int y)
    {
        Buffer.X = Math.Clamp(x, 0, Cols - 1);
        Buffer.Y = Math.Clamp(y, 0, Rows - 1);
        _pendingWrap = false;
    }

    private void SelectGraphicRendition(int[] values)
    {
        var a = _attributes;
        for (int i = 0; i < values.Length; i++)
        {
            int code = values[i];
            switch (code)
            {
                case 0: a = CellAttributes.Default; break;
                case 1: a = a with { Flags = a.Flags | CellFlags.Bold }; break;
                case 2: a = a with { Flags = a.Flags | CellFlags.Dim }; break;
                case 3: a = a with { Flags = a.Flags | CellFlags.Italic }; break;
                case 4: a = a with { Flags = a.Flags | CellFlags.Underline }; break;
                case 7: a = a with { Flags = a.Flags | CellFlags.Inverse }; break;
                case 9: a = a with { Flags = a.Flags | CellFlags.Strikethrough }; break;
                case 53: a = a with { Flags = a.Flags | CellFlags.Overline }; break;
                case 22: a = a with { Flags = a.Flags & ~(CellFlags.Bold | CellFlags.Dim) }; break;
                case 23: a = a with { Flags = a.Flags & ~CellFlags.Italic }; break;
                case 24: a = a with { Flags = a.Flags & ~CellFlags.Underline }; break;
                case 27: a = a with { Flags = a.Flags & ~CellFlags.Inverse }; break;
                case 29: a = a with { Flags = a.Flags & ~CellFlags.Strikethrough }; break;
                case 55: a = a with { Flags = a.Flags & ~CellFlags.Overline }; break;
                case >= 30 and <= 37: a = a with { Fg = code - 30, FgMode = 0 }; break;
                case >= 90 and <= 97: a = a with { Fg = code - 90 + 8, FgMode = 0 }; break;
                case 39: a = a with { Fg = CellAttributes.DefaultFg, FgMode = 0 }; break;
                case >= 40 and <= 47: a = a with { Bg = code - 40, BgMode = 0 }; break;
                case >= 100 and <= 107: a = a with { Bg = code - 100 + 8, BgMode = 0 }; break;
                case 49: a = a with { Bg = CellAttributes.DefaultBg, BgMode = 0 }; break;
                case 38:
                case 48:
                    // 38;5;n picks a palette entry, 38;2;r;g;b a true colour (48 for the background).
                    int colour, mode;
                    if (i + 2 < values.Length && values[i + 1] == 5)
                    {
                        colour = Math.Clamp(values[i + 2], 0, 255);
                        mode = 0;
                        i += 2;
                    }
                    else if (i + 4 < values.Length && values[i + 1] == 2)
                    {
                        colour = (Math.Clamp(values[i + 2], 0, 255) << 16) | (Math.Clamp(values[i + 3], 0, 255) << 8) | Math.Clamp(values[i + 4], 0, 255);
                        mode = 1;
                        i += 4;
                    }
                    else
                    {
                        i = values.Length;
                        break;
                    }
                    a = code == 38 ? a with { Fg = colour, FgMode = mode } : a with { Bg = colour, BgMode = mode };
                    break;
            }
        }
        _attributes = a;
        Buffer.Fill = a with { Flags = CellFlags.None, Fg = CellAttributes.DefaultFg, FgMode = 0 };
    }

    /// <summary>0 for combining marks and zero-width characters, 2 for East Asian wide and emoji, else 1.</summary>
    internal static int CharacterWidth(Rune rune)
    {
        int value = rune.Value;
        var category = Rune.GetUnicodeCategory(rune);
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format) return 0;
        bool wide =
            value is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0x303E or >= 0x3041 and <= 0x33FF
            or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xA000 and <= 0xA4CF
            or >= 0xAC00 and <= 0xD7A3 or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F
            or >= 0xFF00 and <= 0xFF60 or >= 0xFFE0 and <= 0xFFE6 or >= 0x1F300 and <= 0x1F64F
            or >= 0x1F900 and <= 0x1F9FF or >= 0x1FA70 and <= 0x1FAFF or >= 0x20000 and <= 0x3FFFD;
        return wide ? 2 : 1;
    }
}
