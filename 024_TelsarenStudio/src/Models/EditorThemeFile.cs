using System.Collections.Generic;

namespace Telsaren.Studio.Models;

/// <summary>
/// An exported editor theme (.objotheme): the token colours and styles and the editor and
/// Markdown colour slots for light and dark, under the same names the preferences use.
/// </summary>
public sealed class EditorThemeFile
{
    public string Name { get; set; } = "";
    public Dictionary<string, string>? LightTokenColours { get; set; }
    public Dictionary<string, string>? DarkTokenColours { get; set; }
    public Dictionary<string, TokenTextStyle>? LightTokenStyles { get; set; }
    public Dictionary<string, TokenTextStyle>? DarkTokenStyles { get; set; }
    public Dictionary<string, string>? LightEditorColours { get; set; }
    public Dictionary<string, string>? DarkEditorColours { get; set; }
    public Dictionary<string, string>? LightMarkdownColours { get; set; }
    public Dictionary<string, string>? DarkMarkdownColours { get; set; }
}
