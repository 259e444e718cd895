// Stand-in for XTerm.NET (not served by any registry here): the options a Terminal is made with.
namespace XTerm.Options;

public sealed class TerminalOptions
{
    public int Cols { get; set; } = 80;
    public int Rows { get; set; } = 24;
    /// <summary>Lines kept above the screen once they scroll off its top.</summary>
    public int Scrollback { get; set; } = 1000;
    /// <summary>A line feed also returns the cursor to the first column.</summary>
    public bool ConvertEol { get; set; }
}
