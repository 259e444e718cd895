/*
 * Plain data holders with no behaviour: one object carries the strings and line lists around a
 * single type declaration plus its members, and each orphan line pairs its text with a source line
 * number.
 */
namespace Telsaren.Studio.Models;

public class ParsedSourceFile
{
    public string? InheritsClause { get; set; }
    public string? ImplementsClause { get; set; }
    public bool IsDeprecated { get; set; }
    public string? DeprecationMessage { get; set; }
    public string TypeKeyword { get; set; } = "";
    public string TypeName { get; set; } = "";
    public string TypeParameters { get; set; } = "";
    public string TypeDeclarationLine { get; set; } = "";
    public string TypeCloserLine { get; set; } = "";
    /// <summary>
    /// Every list starts empty rather than null, so callers can add to it straight away.
    /// </summary>
    public List<MemberInfo> Members { get; set; } = new();
    public List<string> PreambleLines { get; set; } = new();
    public List<string> PostambleLines { get; set; } = new();
    public List<OrphanLine> OrphanLines { get; set; } = new();
}

public class OrphanLine
{
    public int SourceLineNumber { get; set; }
    public string Text { get; set; } = "";
}
