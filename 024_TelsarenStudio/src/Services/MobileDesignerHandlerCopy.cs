/*
 * Moves mobile control event handlers between page sources. Extract slices the handler members of
 * one control, with any description block directly above each, out of a source text. TryAppend
 * renames copied handlers for the destination control, rejects name clashes and inserts the blocks
 * just before the destination's final End Class. Both methods rely on SourceMemberParser for
 * member boundaries, and on the 1-based line numbers of those members.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Copies handlers as whole mobile event-handler members. A description directly above a member moves
/// with it; unrelated snippets in the source are never treated as part of a member.
/// </summary>
internal static class MobileDesignerHandlerCopy
{
    internal static string Extract(string code, Telsaren.Mobile.Layout.MobileLayoutControl control)
    {
        var events = MobilePageDesignerViewModel.MobileControlEvents(control.Type.ToString());
        // Handler names follow the pattern control name, underscore, event name, and match without
        // regard to case.
        var names = events.Select(name => control.Name + "_" + name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var parsed = new SourceMemberParser().Parse(code);
        if (parsed is null)
            return "";
        // Splitting on '\n' keeps any '\r' at the end of each line, so CRLF endings survive the
        // re-join with "\n".
        var lines = code.Split('\n');
        var copied = parsed.Members.OfType<MethodMemberInfo>()
            .Where(member => member.Kind is MemberKind.Sub or MemberKind.Function && names.Contains(member.Name))
            .Select(member =>
            {
                var start = member.DescriptionStartLine > 0 && member.DescriptionEndLine == member.OpenerLine - 1
                    ? member.DescriptionStartLine
                    : member.OpenerLine;
                return string.Join("\n", lines.Skip(start - 1).Take(member.CloserLine - start + 1));
            });
        return string.Join("\n", copied);
    }

    /// <summary>
    /// Inserts handlers before the final <c>End Class</c>. Lines after that closer stay last.
    /// </summary>
    internal static bool TryAppend(string destination,
        IReadOnlyList<(string Origin, string OriginName, string DestinationName, string Source)> copies,
        out string result, out string reason)
    {
        result = destination;
        reason = "";
        var copiedBlocks = new List<string>();
        // The set grows with each accepted copy, so two copies that rename to the same handler
        // also clash.
        var declaredNames = WebHandlerSource.DeclaredMethodNames(destination)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (originName, originControl, destinationControl, source) in copies)
        {
            if (source.Length == 0)
                continue;
            // Each snippet is wrapped in a temporary class so it can be renamed as whole members.
            // The wrapper is later cut off by its fixed prefix and suffix lengths, which requires
            // the rename to leave those two lines as they were.
            var renamed = WebHandlerSource.RenameHandlerMethods("Class ClipboardPage\n" + source + "\nEnd Class",
                originName, originControl, destinationControl,
                Telsaren.Studio.ViewModels.MobilePageDesignerViewModel.MobileControlEvents);
            foreach (var handlerName in WebHandlerSource.DeclaredMethodNames(renamed))
            {
                if (!declaredNames.Add(handlerName))
                {
                    reason = $"The copied handler '{handlerName}' already exists. Rename or remove that method first.";
                    // On failure, result still holds the unchanged destination assigned at entry.
                    return false;
                }
            }

            copiedBlocks.Add(renamed["Class ClipboardPage\n".Length..^("\nEnd Class".Length)]);
        }
        // When every copy is empty, the call succeeds with the destination unchanged.
        if (copiedBlocks.Count == 0)
            return true;

        var parsed = new SourceMemberParser().Parse(destination);
        var destinationLines = destination.Split('\n');
        // The closer is the last line before the postamble. It counts only if the type keyword is
        // Class and the line reads End Class after dropping any text from '#'.
        var closerIndex = parsed is null ? -1 : destinationLines.Length - parsed.PostambleLines.Count - 1;
        if (parsed is null || closerIndex < 0 || !parsed.TypeKeyword.Equals("Class", StringComparison.OrdinalIgnoreCase)
            || !destinationLines[closerIndex].Split('#', 2)[0].Trim().Equals("End Class", StringComparison.OrdinalIgnoreCase))
        {
            reason = "The page needs a complete class declaration before handlers can be pasted.";
            return false;
        }

        // The offset counts each earlier line plus its '\n', which is the start of the closer
        // line. For "Class P\nEnd Class" the offset is 7 + 1 = 8.
        var insertionOffset = destinationLines.Take(closerIndex).Sum(line => line.Length + 1);
        // If any CRLF is present, CRLF joins the blocks. The trailing newline pair leaves a blank
        // line between the pasted handlers and End Class.
        var newline = destination.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        result = destination.Insert(insertionOffset, string.Join(newline, copiedBlocks.Select(block => block.TrimEnd('\r')))
            + newline + newline);
        return true;
    }
}
