/*
 * Computes AvaloniaEdit fold regions for Telsaren source by scanning the document line by line
 * with case-insensitive regexes. Each line is stripped of comments, with block-comment state
 * carried across lines, and then left-trimmed. A line is tested against the closer table before
 * any opener, and only a line that is not a closer can push an opener onto a stack of open blocks.
 * A closer pops the nearest open block of its kind, together with everything above it, and emits a
 * fold from the opener's line start to the closer's line end. Blocks that are never closed produce
 * no fold, and the result is sorted by start offset before UpdateFoldings hands it to a
 * FoldingManager.
 */
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;

/// <summary>
/// Implements NewFolding-based code folding for Visual Telsaren.
/// Supports nested blocks via a block-stack parser.
/// </summary>
public partial class TelsarenFoldingStrategy
{
    /// <summary>
    /// One stack entry per unclosed opener. StartOffset is the document offset where the opener's
    /// line begins, and Name becomes the fold's title text.
    /// </summary>
    private readonly record struct OpenBlock(BlockKind Kind, int StartOffset, string Name);

    /// <summary>
    /// Block kinds pair each opener with its closer. A closer only ends a stack entry whose Kind
    /// equals the kind listed for it in Closers.
    /// </summary>
    private enum BlockKind
    {
        Class, Interface, Module, Enum, Constructor, Destructor,
        Sub, Function, Property,
        Get, Set,
        ConditionalCompilation,
        If, Select, While, For, Do, Try, Event, Lock,
    }

    /// <summary>
    /// Group 1 captures the rest of the line after the keyword, so "Public Class Foo" yields " Foo"
    /// and the fold title becomes "Class Foo".
    /// </summary>
    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Abstract)\s+)*Class\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ClassRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared)\s+)*Interface\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex InterfaceRegex();

    [GeneratedRegex(@"^Module\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ModuleRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected)\s+)*Enum\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex EnumRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override)\s+)*Constructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex ConstructorRegex();

    [GeneratedRegex(@"^Destructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex DestructorRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Async)\s+)*Sub\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex SubRegex();

    /// <summary>
    /// Matches a Sub or Function line with Abstract directly before the keyword, for example
    /// "Public Abstract Sub Run". TryPushOpener tests this first so such a bodiless signature never
    /// opens a block that no End Sub would close.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Abstract|Async)\s+)*Abstract\s+(?:Sub|Function)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AbstractMethodRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Async)\s+)*Function\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex FunctionRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override)\s+)*Property\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex PropertyRegex();

    [GeneratedRegex(@"^Get\b", RegexOptions.IgnoreCase)]
    private static partial Regex GetRegex();

    [GeneratedRegex(@"^Set\b", RegexOptions.IgnoreCase)]
    private static partial Regex SetRegex();

    [GeneratedRegex(@"^@If\b.*\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConditionalIfRegex();

    /// <summary>
    /// This pattern is not anchored, but \bIf\b needs a word boundary before If, so "ElseIf x Then"
    /// does not match while "If x Then" does.
    /// </summary>
    [GeneratedRegex(@"\bIf\b.*\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IfThenRegex();

    /// <summary>
    /// Then followed by whitespace and a non-space character means the statement continues on the
    /// same line, e.g. "If x Then y = 1", which has no End If to fold to.
    /// </summary>
    [GeneratedRegex(@"\bIf\b.*\bThen\s+\S", RegexOptions.IgnoreCase)]
    private static partial Regex SingleLineIfRegex();

    [GeneratedRegex(@"^Select\s+Case\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex SelectCaseRegex();

    [GeneratedRegex(@"^While\b", RegexOptions.IgnoreCase)]
    private static partial Regex WhileRegex();

    [GeneratedRegex(@"^(?:For\s+Each|For)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ForRegex();

    [GeneratedRegex(@"^Do\b", RegexOptions.IgnoreCase)]
    private static partial Regex DoRegex();

    [GeneratedRegex(@"^Try\b", RegexOptions.IgnoreCase)]
    private static partial Regex TryRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared)\s+)*Event\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex EventRegex();

    [GeneratedRegex(@"^Lock\b", RegexOptions.IgnoreCase)]
    private static partial Regex LockRegex();

    [GeneratedRegex(@"^End\s+Class\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndClassRegex();

    [GeneratedRegex(@"^End\s+Interface\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndInterfaceRegex();

    [GeneratedRegex(@"^End\s+Module\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndModuleRegex();

    [GeneratedRegex(@"^End\s+Enum\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndEnumRegex();

    [GeneratedRegex(@"^End\s+Constructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndConstructorRegex();

    [GeneratedRegex(@"^End\s+Destructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndDestructorRegex();

    [GeneratedRegex(@"^End\s+Sub\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndSubRegex();

    [GeneratedRegex(@"^End\s+Function\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndFunctionRegex();

    [GeneratedRegex(@"^End\s+Property\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndPropertyRegex();

    [GeneratedRegex(@"^End\s+Get\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndGetRegex();

    [GeneratedRegex(@"^End\s+Set\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndSetRegex();

    [GeneratedRegex(@"^@EndIf\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConditionalEndIfRegex();

    [GeneratedRegex(@"^End\s+If\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndIfRegex();

    [GeneratedRegex(@"^End\s+Select\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndSelectRegex();

    [GeneratedRegex(@"^End\s+Try\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndTryRegex();

    [GeneratedRegex(@"^End\s+Event\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndEventRegex();

    [GeneratedRegex(@"^End\s+Lock\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndLockRegex();

    [GeneratedRegex(@"^Wend\b", RegexOptions.IgnoreCase)]
    private static partial Regex WendRegex();

    /// <summary>
    /// This pattern matches any line beginning with Next, so "Next i" also closes the innermost
    /// open For.
    /// </summary>
    [GeneratedRegex(@"^Next\b", RegexOptions.IgnoreCase)]
    private static partial Regex NextRegex();

    [GeneratedRegex(@"^Loop\b", RegexOptions.IgnoreCase)]
    private static partial Regex LoopRegex();

    // Maps closer kinds to the opener kinds they match.
    private static readonly (Func<string, bool> CloserTest, BlockKind OpenerKind)[] Closers =
    [
        (s => EndClassRegex().IsMatch(s), BlockKind.Class),
        (s => EndInterfaceRegex().IsMatch(s), BlockKind.Interface),
        (s => EndModuleRegex().IsMatch(s), BlockKind.Module),
        (s => EndEnumRegex().IsMatch(s), BlockKind.Enum),
        (s => EndConstructorRegex().IsMatch(s), BlockKind.Constructor),
        (s => EndDestructorRegex().IsMatch(s), BlockKind.Destructor),
        (s => EndSubRegex().IsMatch(s), BlockKind.Sub),
        (s => EndFunctionRegex().IsMatch(s), BlockKind.Function),
        (s => EndPropertyRegex().IsMatch(s), BlockKind.Property),
        (s => EndGetRegex().IsMatch(s), BlockKind.Get),
        (s => EndSetRegex().IsMatch(s), BlockKind.Set),
        (s => ConditionalEndIfRegex().IsMatch(s), BlockKind.ConditionalCompilation),
        (s => EndIfRegex().IsMatch(s), BlockKind.If),
        (s => EndSelectRegex().IsMatch(s), BlockKind.Select),
        (s => EndTryRegex().IsMatch(s), BlockKind.Try),
        (s => EndEventRegex().IsMatch(s), BlockKind.Event),
        (s => EndLockRegex().IsMatch(s), BlockKind.Lock),
        (s => WendRegex().IsMatch(s), BlockKind.While),
        (s => NextRegex().IsMatch(s), BlockKind.For),
        (s => LoopRegex().IsMatch(s), BlockKind.Do),
    ];

    /// <summary>
    /// Returns folds sorted by start offset. The token is checked once per line, so cancellation
    /// surfaces as an OperationCanceledException partway through the scan.
    /// </summary>
    public IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, CancellationToken cancellationToken = default)
    {
        var foldings = new List<NewFolding>();
        // Used as a stack, with the top at the end of the list. Entries still here after the last
        // line never get a fold.
        var stack = new List<OpenBlock>();

        // Carried by ref into StripComment so a block comment that spans several lines hides every
        // line it covers, not only the first.
        bool inBlockComment = false;
        for (int lineNum = 1; lineNum <= document.LineCount; lineNum++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = document.GetLineByNumber(lineNum);
            // The line's Length excludes its delimiter, so text holds only the visible characters.
            var text = document.GetText(line.Offset, line.Length);
            var trimmed = TelsarenLexicalHelper.StripComment(text, ref inBlockComment).TrimStart();

            // Blank lines and lines that are entirely comment neither open nor close anything.
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            // 1) Check all closers first so nested closers don't accidentally match existing openers.
            bool isCloser = false;
            // Only the first matching closer in table order is used; the break at the end of this
            // match stops further tests. @EndIf is listed before End If, and the two patterns
            // cannot both match the same line.
            foreach (var (closerTest, closerKind) in Closers)
            {
                if (closerTest(trimmed))
                {
                    isCloser = true;
                    // Searches from the top of the stack for the nearest opener of the same kind.
                    // If none exists, the closer line is still consumed: nothing is popped and
                    // nothing is pushed.
                    for (int i = stack.Count - 1; i >= 0; i--)
                    {
                        if (stack[i].Kind == closerKind)
                        {
                            var open = stack[i];
                            // Pops the matched opener and every unclosed block above it. With
                            // [Class, Sub, If] and an "End Sub" line, i is 1, two entries go, and
                            // [Class] remains; the dropped If gets no fold.
                            stack.RemoveRange(i, stack.Count - i);
                            int end = line.EndOffset;
                            // Skips a fold that would cover no text. The stack has already been
                            // popped at this point, so the opener is discarded either way.
                            if (end <= open.StartOffset) break;
                            // EndOffset is the end of the closer line without its delimiter, so a
                            // collapsed fold hides everything from the opener's line start through
                            // the closer text.
                            foldings.Add(new NewFolding(open.StartOffset, end) { Name = open.Name });
                            break;
                        }
                    }
                    break;
                }
            }

            // 2) If it's not a closer, potentially open a new block.
            if (!isCloser)
            {
                // Receives the left-trimmed text so the ^ anchors in the opener patterns see the
                // keyword first.
                TryPushOpener(trimmed, line, stack);
            }
        }

        // Inner blocks close, and are added, before outer ones. A Sub at offset 10 inside a Class
        // at offset 0 is added first, and sorting restores the order [Class, Sub] that
        // FoldingManager.UpdateFoldings expects.
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }

    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        // Uses the default token, so this full rescan cannot be cancelled.
        var foldings = CreateNewFoldings(document);
        // Passes -1 as the first-error offset, telling the manager there is no error position in
        // the new list.
        manager.UpdateFoldings(foldings, -1);
    }

    /// <summary>
    /// Pushes at most one opener per line. The checks run in a fixed order, so a line that fits
    /// several patterns is classified by the first one, and a line that fits none is ignored.
    /// </summary>
    private static void TryPushOpener(string trimmed, DocumentLine line, List<OpenBlock> stack)
    {
        // First discard abstract methods (signature without a body)
        if (AbstractMethodRegex().IsMatch(trimmed)) return;

        // Each pattern match supplies the rest of the declaration line for the fold title, while
        // keyword-only blocks such as Get, Do or Lock get a fixed name.
        if (ClassRegex().Match(trimmed) is { Success: true } m) stack.Add(new OpenBlock(BlockKind.Class, line.Offset, "Class" + m.Groups[1].Value));
        else if (InterfaceRegex().Match(trimmed) is { Success: true } m2) stack.Add(new OpenBlock(BlockKind.Interface, line.Offset, "Interface" + m2.Groups[1].Value));
        else if (ModuleRegex().Match(trimmed) is { Success: true } m3) stack.Add(new OpenBlock(BlockKind.Module, line.Offset, "Module" + m3.Groups[1].Value));
        else if (EnumRegex().Match(trimmed) is { Success: true } m4) stack.Add(new OpenBlock(BlockKind.Enum, line.Offset, "Enum" + m4.Groups[1].Value));
        else if (ConstructorRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Constructor, line.Offset, "Constructor"));
        else if (DestructorRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Destructor, line.Offset, "Destructor"));
        else if (SubRegex().Match(trimmed) is { Success: true } m5) stack.Add(new OpenBlock(BlockKind.Sub, line.Offset, "Sub" + m5.Groups[1].Value));
        else if (FunctionRegex().Match(trimmed) is { Success: true } m6) stack.Add(new OpenBlock(BlockKind.Function, line.Offset, "Function" + m6.Groups[1].Value));
        else if (PropertyRegex().Match(trimmed) is { Success: true } m7) stack.Add(new OpenBlock(BlockKind.Property, line.Offset, "Property" + m7.Groups[1].Value));
        else if (GetRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Get, line.Offset, "Get"));
        else if (SetRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Set, line.Offset, "Set"));
        else if (ConditionalIfRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.ConditionalCompilation, line.Offset, "@If..."));
        else if (IfThenRegex().IsMatch(trimmed) && !SingleLineIfRegex().IsMatch(trimmed))
        {
            // Only a multi-line If, with Then as its last word, gets a block; the single-line form
            // is excluded because it never has an End If.
            stack.Add(new OpenBlock(BlockKind.If, line.Offset, "If..."));
        }
        else if (SelectCaseRegex().Match(trimmed) is { Success: true } ms) stack.Add(new OpenBlock(BlockKind.Select, line.Offset, "Select Case" + ms.Groups[1].Value));
        else if (WhileRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.While, line.Offset, "While..."));
        else if (ForRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.For, line.Offset, "For..."));
        else if (DoRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Do, line.Offset, "Do..."));
        else if (TryRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Try, line.Offset, "Try..."));
        else if (EventRegex().Match(trimmed) is { Success: true } me) stack.Add(new OpenBlock(BlockKind.Event, line.Offset, "Event" + me.Groups[1].Value));
        else if (LockRegex().IsMatch(trimmed)) stack.Add(new OpenBlock(BlockKind.Lock, line.Offset, "Lock..."));
    }

    /// <summary>
    /// Forwards to the helper's overload that takes no block-comment state, unlike the ref overload
    /// that CreateNewFoldings calls.
    /// </summary>
    private static string StripComment(string line) => TelsarenLexicalHelper.StripComment(line);
}
