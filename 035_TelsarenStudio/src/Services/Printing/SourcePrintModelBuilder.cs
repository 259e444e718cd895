/*
 * Turns source files into a print document by splitting each file's code into numbered lines and
 * pairing them with the member spans that SourceMemberParser finds in it. Items keep the order of
 * the input sequence. A parse failure drops only that file's member spans, not the file itself.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Printing;

/// <summary>
/// One source file in a project source print, with its numbered lines and member spans.
/// </summary>
public sealed record SourcePrintItem(
    string Name,
    string KindName,
    string ProjectName,
    string FolderPath,
    IReadOnlyList<SourcePrintLine> Lines,
    IReadOnlyList<SourcePrintMemberSpan> Members);

public sealed record SourcePrintDocument(
    string SolutionName,
    IReadOnlyList<SourcePrintItem> Items);

/// <summary>
/// Builds the source-aware print document from the given source files.
/// </summary>
public static class SourcePrintModelBuilder
{
    public static SourcePrintDocument Build(
        string solutionName,
        IEnumerable<(SourceFile Source, string ProjectName)> sources)
    {
        var items = new List<SourcePrintItem>();

        foreach (var (source, projectName) in sources)
        {
            var item = BuildItem(source, projectName);
            if (item is not null) items.Add(item);
        }

        return new SourcePrintDocument(solutionName, items);
    }

    private static SourcePrintItem? BuildItem(SourceFile source, string projectName)
    {
        // Null code prints as an empty file. Normalising to '\n' means the split below and the
        // parser see the same text, so parser line numbers match the printed ones.
        var code = (source.Code ?? "").ReplaceLineEndings("\n");
        var rawLines = code.Split('\n');

        while (rawLines.Length > 0 && rawLines[^1].Length == 0)
            rawLines = rawLines[..^1];

        var lines = new List<SourcePrintLine>(rawLines.Length);
        for (var i = 0; i < rawLines.Length; i++)
            lines.Add(new SourcePrintLine(rawLines[i], i + 1, Array.Empty<PrintColourSpan>()));

        return new SourcePrintItem(
            source.Name,
            source.Kind.ToString(),
            projectName,
            source.Folder ?? "",
            lines,
            ExtractMembers(code));
    }

    private static List<SourcePrintMemberSpan> ExtractMembers(string normalisedCode)
    {
        if (string.IsNullOrWhiteSpace(normalisedCode)) return [];

        List<MemberInfo> members;
        try
        {
            members = new SourceMemberParser().Parse(normalisedCode)?.Members ?? [];
        }
        catch (Exception)
        {
            // Any parser exception yields no spans, so one unparsable file cannot stop the whole
            // print.
            return [];
        }

        var result = new List<SourcePrintMemberSpan>();
        foreach (var member in members)
        {
            if (member.IsTypeDeclaration) continue;
            if (member.OpenerLine <= 0 || member.CloserLine < member.OpenerLine) continue;
            result.Add(new SourcePrintMemberSpan(
                member.Name,
                member.Kind.ToString(),
                member.OpenerLine,
                member.CloserLine));
        }
        return result;
    }
}
