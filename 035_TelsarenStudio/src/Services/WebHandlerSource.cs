/*
 * Keeps event handler methods in page source in step with components, where a handler for
 * component X and event E is a constructor, Sub or Function named X_E. Most public operations
 * parse the whole page once through ParseMembers, then work from the parsed members' 1-based line
 * numbers, or from lexer token offsets when a name is rewritten. Renaming splices a new name over
 * the declaration token only, and removal deletes whole line ranges. Extraction captures blocks of
 * text, and pasting renames those blocks and inserts them before the last End Class. When there is
 * nothing to do or parsing yields null, the input text comes back unchanged.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Services;

/// <summary>
/// OpenerIndex is the zero-based line of the declaration within Text, and Text holds the original
/// lines joined by '\n'.
/// </summary>
public sealed record ExtractedHandlerBlock(string ComponentName, string EventName, string HandlerName, int OpenerIndex, string Text);

public static class WebHandlerSource
{
    /// <summary>
    /// Matching ignores case; blank input or a failed parse gives false.
    /// </summary>
    public static bool HasHandlerDeclaration(string? pageCode, string methodName)
    {
        if (string.IsNullOrWhiteSpace(pageCode) || string.IsNullOrWhiteSpace(methodName)) return false;
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return false;
        return parsed.Members.OfType<MethodMemberInfo>()
            .Any(member => member.Kind is MemberKind.Constructor or MemberKind.Sub or MemberKind.Function
                && member.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An empty set comes back on blank input or a failed parse.
    /// </summary>
    public static IReadOnlySet<string> DeclaredMethodNames(string? pageCode)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(pageCode)) return names;
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return names;
        foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
            if (member.Kind is MemberKind.Constructor or MemberKind.Sub or MemberKind.Function)
                names.Add(member.Name);
        return names;
    }

    private static ParsedSourceFile? ParseMembers(string pageCode)
    {
        // Every full parse is counted, so a caller can measure how many parses one operation
        // caused.
        WebHandlerSource._fullSourceParseCount.Value++;
        return new SourceMemberParser().Parse(pageCode);
    }

    internal static long FullSourceParseCount => WebHandlerSource._fullSourceParseCount.Value;

    internal static void ResetFullSourceParseCountForTests()
    {
        WebHandlerSource._fullSourceParseCount.Value = 0;
    }

    /// <summary>
    /// An AsyncLocal value flows with the execution context, so changes made in a child async flow
    /// don't reach the caller's count.
    /// </summary>
    private static readonly AsyncLocal<long> _fullSourceParseCount = new();

    public static string RenameHandlerMethods(string? pageCode, string oldName, string newName, string? controlType,
        Func<string, IReadOnlyList<string>>? resolveEvents = null)
    {
        if (string.IsNullOrWhiteSpace(pageCode) || string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            return pageCode!;
        var events = EventsFor(controlType, resolveEvents);
        if (events.Count == 0) return pageCode;
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return pageCode;
        // The source is lexed separately because parsed members carry only line numbers, while a
        // rename needs the character offset of the name.
        var tokens = new Lexer(pageCode).Tokenize();
        var renames = new List<(int NameStart, int OldLength, string NewSpelling)>();
        foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
        {
            if (member.Kind is not (MemberKind.Constructor or MemberKind.Sub or MemberKind.Function)) continue;
            string? newMethodName = null;
            foreach (var evt in events)
                if (member.Name.Equals(oldName + "_" + evt, StringComparison.OrdinalIgnoreCase)) { newMethodName = newName + "_" + evt; break; }
            if (newMethodName is null) continue;
            // The method is skipped when its name can't be located on the opener line, for example
            // because a modifier outside the recognised list comes first.
            if (!TryResolveDeclarationNameStart(tokens, member.OpenerLine, member.Name, out var nameStart)) continue;
            renames.Add((nameStart, member.Name.Length, newMethodName));
        }
        if (renames.Count == 0) return pageCode;
        return ApplyRenames(pageCode, renames);
    }

    public static string RemoveHandlerMethods(string? pageCode,
        IReadOnlyList<(string ComponentName, string? ComponentType)> removedComponents,
        Func<string, IReadOnlyList<string>>? resolveEvents = null)
    {
        // Nothing changes when the input is blank or no components are listed.
        if (string.IsNullOrWhiteSpace(pageCode) || removedComponents.Count == 0) return pageCode!;
        var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (componentName, controlType) in removedComponents)
        {
            if (string.IsNullOrWhiteSpace(componentName)) continue;
            foreach (var evt in EventsFor(controlType, resolveEvents))
                targetNames.Add(componentName + "_" + evt);
        }
        if (targetNames.Count == 0) return pageCode;
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return pageCode;
        var ranges = new List<(int Start, int End)>();
        foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
        {
            if (member.Kind is not (MemberKind.Constructor or MemberKind.Sub or MemberKind.Function)) continue;
            if (!targetNames.Contains(member.Name)) continue;
            // The removed range starts at an attached description so that the comment goes with
            // its method.
            var blockStart = AttachedDescriptionStartLine(member);
            ranges.Add((blockStart, member.CloserLine));
        }
        if (ranges.Count == 0) return pageCode;
        return RemoveLineRanges(pageCode, ranges);
    }

    public static IReadOnlyList<ExtractedHandlerBlock> ExtractHandlerMethods(string? pageCode,
        IReadOnlyList<(string ComponentName, string? ComponentType)> components)
    {
        // EventsFor is called here without a resolver, so extraction always uses the built-in
        // event mapping.
        if (string.IsNullOrWhiteSpace(pageCode) || components.Count == 0) return Array.Empty<ExtractedHandlerBlock>();
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return Array.Empty<ExtractedHandlerBlock>();
        var methodsByName = new Dictionary<string, MethodMemberInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
        {
            if (member.Kind is not (MemberKind.Constructor or MemberKind.Sub or MemberKind.Function)) continue;
            // When a name is declared more than once, the first declaration wins.
            if (!methodsByName.ContainsKey(member.Name)) methodsByName.Add(member.Name, member);
        }
        var lines = pageCode.Split('\n');
        var blocks = new List<ExtractedHandlerBlock>();
        foreach (var (componentName, controlType) in components)
        {
            if (string.IsNullOrWhiteSpace(componentName)) continue;
            foreach (var evt in EventsFor(controlType))
            {
                if (!methodsByName.TryGetValue(componentName + "_" + evt, out var member)) continue;
                var startLine = AttachedDescriptionStartLine(member);
                // This guards against a closer beyond the text; lines are 1-based, hence the
                // lines[line - 1] below.
                if (member.CloserLine < startLine || member.CloserLine > lines.Length) continue;
                var lineList = new List<string>();
                for (var line = startLine; line <= member.CloserLine; line++) lineList.Add(lines[line - 1]);
                blocks.Add(new ExtractedHandlerBlock(componentName, evt, member.Name, member.OpenerLine - startLine, string.Join('\n', lineList)));
            }
        }
        return blocks;
    }

    public static string PasteHandlerMethods(string? pageCode,
        IReadOnlyList<(string OldComponentName, string NewComponentName)> pastedComponents,
        IReadOnlyList<ExtractedHandlerBlock> handlerBlocks)
    {
        // Nothing changes when the page is blank or no components or blocks are given.
        if (string.IsNullOrWhiteSpace(pageCode) || pastedComponents.Count == 0
            || handlerBlocks is null || handlerBlocks.Count <= 0) return pageCode!;
        var nameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (oldName, newName) in pastedComponents)
        {
            if (!string.IsNullOrWhiteSpace(oldName) && !string.IsNullOrWhiteSpace(newName))
                nameMap[oldName] = newName;
        }
        if (nameMap.Count == 0) return pageCode;
        var parsed = ParseMembers(pageCode);
        if (parsed is null) return pageCode;
        var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
        {
            if (member.Kind is MemberKind.Constructor or MemberKind.Sub or MemberKind.Function)
                existingNames.Add(member.Name);
        }
        var blocksToInsert = new List<string>();
        foreach (var block in handlerBlocks)
        {
            // Only blocks whose component appears among the pasted components get inserted.
            if (!nameMap.TryGetValue(block.ComponentName, out var newComponentName)) continue;
            var newMethodName = newComponentName + "_" + block.EventName;
            // Existing handlers are never overwritten; the block is dropped instead.
            if (existingNames.Contains(newMethodName)) continue;
            if (block.OpenerIndex < 0) continue;
            var blockTokens = new Lexer(block.Text).Tokenize();
            // Adding 1 converts the zero-based OpenerIndex to the lexer's 1-based line within the
            // block text.
            if (!TryResolveDeclarationNameStart(blockTokens, block.OpenerIndex + 1, block.HandlerName, out var nameStart)) continue;
            var finalText = ApplyRenames(block.Text, [(nameStart, block.HandlerName.Length, newMethodName)]);
            blocksToInsert.Add(finalText);
            // This stops two blocks that map to the same new name from both being inserted.
            existingNames.Add(newMethodName);
        }
        if (blocksToInsert.Count == 0) return pageCode;
        return InsertBlocksBeforeEndClass(pageCode, blocksToInsert);
    }

    /// <summary>
    /// A supplied resolver decides for every type, with null passed as an empty string. Otherwise
    /// Timer, matched in any case, gives Tick, while the other special types match
    /// case-sensitively; any remaining type goes to WebControlContracts.
    /// </summary>
    public static IReadOnlyList<string> EventsFor(string? componentType, Func<string, IReadOnlyList<string>>? resolveEvents = null)
        => resolveEvents is not null
            ? resolveEvents(componentType ?? string.Empty)
            : string.Equals(componentType, "Timer", StringComparison.OrdinalIgnoreCase)
                ? ["Tick"]
                : componentType == "NavigationBarAction"
                    ? ["Pressed"]
                : componentType == "NavigationBarItem" || componentType == "NavigationBarSeparator"
                    ? Array.Empty<string>()
                    : componentType == "AudioPlayer" ? ["PlaybackStarted", "PlaybackCompleted", "PlaybackError"] : WebControlContracts.Events(componentType);

    private static int AttachedDescriptionStartLine(MethodMemberInfo member)
        => member.DescriptionStartLine > 0 && member.DescriptionEndLine == member.OpenerLine - 1
            ? member.DescriptionStartLine
            : member.OpenerLine;

    private static string InsertBlocksBeforeEndClass(string pageCode, IReadOnlyList<string> blocks)
    {
        // The whole page keeps CRLF endings if any CRLF appears in it; inserted blocks lose a
        // trailing '\r' and take the page's ending inside and between them and on the final join.
        var newline = pageCode.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Endings are normalised to '\n' so the line search works on uniform lines.
        var lines = pageCode.ReplaceLineEndings("\n").Split('\n').ToList();
        var endClassLine = lines.Count;
        // The search runs from the bottom and matches End Class anywhere in a line. If no line
        // matches, the blocks are appended after the last line.
        for (var index = lines.Count - 1; index >= 0; index--)
        {
            if (lines[index].Contains("End Class", StringComparison.OrdinalIgnoreCase))
            {
                endClassLine = index;
                break;
            }
        }
        // All blocks go in as one entry, joined by the newline with no blank line between them.
        lines.Insert(endClassLine, string.Join(newline, blocks.Select(block => block.TrimEnd('\r').ReplaceLineEndings(newline))));
        return string.Join(newline, lines);
    }

    /// <summary>
    /// Ranges are 1-based and inclusive. Splitting only on '\n' leaves '\r' on each line, so CRLF
    /// text keeps its endings.
    /// </summary>
    private static string RemoveLineRanges(string pageCode, IReadOnlyList<(int Start, int End)> ranges)
    {
        var lines = pageCode.Split('\n');
        var remove = new bool[lines.Length];
        foreach (var range in ranges.OrderByDescending(range => range.Start))
        {
            var startLine = range.Start;
            var endLine = range.End;
            for (var lineNumber = startLine; lineNumber <= endLine && lineNumber <= lines.Length; lineNumber++)
                remove[lineNumber - 1] = true;
            var before = startLine - 2;
            var after = endLine;
            if (before >= 0 && after < lines.Length && string.IsNullOrWhiteSpace(lines[before]) && string.IsNullOrWhiteSpace(lines[after]))
                remove[after] = true;
        }
        var kept = new List<string>(lines.Length);
        for (var index = 0; index < lines.Length; index++)
            if (!remove[index]) kept.Add(lines[index]);
        return string.Join("\n", kept);
    }

    private static bool TryResolveDeclarationNameStart(IReadOnlyList<Token> tokens, int openerLine, string memberName, out int nameStart)
    {
        nameStart = -1;
        // The bound of Count - 1 keeps the tokens[index + 1] read in range.
        for (var index = 0; index < tokens.Count - 1; index++)
        {
            // Only the first token on openerLine is examined, because every path after this
            // returns.
            if (tokens[index].Location.Line < openerLine) continue;
            if (tokens[index].Location.Line > openerLine) return false;
            while (index < tokens.Count - 1
                && tokens[index].Type is TokenType.Private or TokenType.Public or TokenType.Protected
                    or TokenType.Shared or TokenType.Override or TokenType.Async)
                index++;
            if (index >= tokens.Count - 1 || tokens[index].Type is not (TokenType.Sub or TokenType.Function)) return false;
            var nameToken = tokens[index + 1];
            // The lexeme must match the member name exactly, including case.
            if (nameToken.Type != TokenType.Identifier || !nameToken.Lexeme.Equals(memberName, StringComparison.Ordinal)) return false;
            nameStart = nameToken.StartOffset;
            return true;
        }
        return false;
    }

    private static string ApplyRenames(string pageCode, IReadOnlyList<(int NameStart, int OldLength, string NewSpelling)> renames)
    {
        var sb = new System.Text.StringBuilder(pageCode.Length + 16);
        var cursor = 0;
        // Renames are applied in offset order; one starting inside an earlier replaced span is
        // skipped.
        foreach (var rename in renames.OrderBy(rename => rename.NameStart))
        {
            if (rename.NameStart < cursor) continue;
            // For example, "Sub A_Click()" with a rename at offset 4, length 7 and new spelling
            // "B_Click" becomes "Sub B_Click()".
            sb.Append(pageCode, cursor, rename.NameStart - cursor);
            sb.Append(rename.NewSpelling);
            cursor = rename.NameStart + rename.OldLength;
        }
        sb.Append(pageCode, cursor, pageCode.Length - cursor);
        return sb.ToString();
    }
}
