/*
 * Assigns each line of a Basic document a nesting depth in one top-to-bottom pass that keeps a
 * stack of open block kinds. Recalculate strips comments from each line, carrying block-comment
 * state from line to line, then tests what is left against closer, continuation-keyword and opener
 * patterns, in that order. The first test that matches adjusts the stack and stores the line's
 * depth in an array that GetIndentLevel reads. The array reflects the document as it was at the
 * last Recalculate call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AvaloniaEdit.Document;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Computes the indent depth of each line of a Basic source document.
/// </summary>
/// <remarks>
/// Indent depth is the nesting level of the line itself: block-opening
/// declaration lines are placed at the depth of the enclosing context, and
/// their body lines one level deeper. Continuation keywords (Else, Case,
/// Catch, Finally, ElseIf) share the level of the line that opens their
/// section instead of nesting deeper.
/// </remarks>
public partial class TelsarenBasicIndentCalculator
{
    /// <summary>
    /// Indexed by 1-based line number, so slot 0 is never used. It stays empty until the first
    /// Recalculate call, and each call replaces it with a new array.
    /// </summary>
    private int[] _levels = Array.Empty<int>();

    /// <summary>
    /// Returns 0 for line numbers below 1 or past the last recalculated line, including every line
    /// before Recalculate has run.
    /// </summary>
    public int GetIndentLevel(int lineNumber)
    {
        if (lineNumber < 1 || lineNumber >= _levels.Length)
            return 0;
        return _levels[lineNumber];
    }

    /// <summary>
    /// Invariant kept through the loop: stack.Count is the depth of an ordinary body line at the
    /// current point. Openers record their level before pushing, and closers record theirs after
    /// popping, so both sides of a block line up.
    /// </summary>
    public void Recalculate(TextDocument document)
    {
        int lineCount = document.LineCount;
        // One extra slot so that line n maps directly to _levels[n].
        _levels = new int[lineCount + 1];
        var stack = new List<BlockKind>();
        // True when the previous code line ended in '_', so the next plain line is indented one
        // extra level.
        bool continuation = false;
        // Passed by ref to the comment stripper so that a comment opened on one line still hides
        // text on the lines that follow.
        bool inBlockComment = false;
        // Set by a Property line; only a Get on the next code line makes it a block, since a
        // field-style Property has no End Property.
        bool propertyPending = false;

        for (int n = 1; n <= lineCount; n++)
        {
            var line = document.GetLineByNumber(n);
            var text = document.GetText(line.Offset, line.Length);
            var stripped = TelsarenLexicalHelper.StripComment(text, ref inBlockComment);
            var trimmed = stripped.TrimStart();

            // Blank or comment-only lines take the current body depth and end any pending '_'
            // continuation. They skip the propertyPending reset, so a Property line, blank lines
            // and then Get still form a block.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                _levels[n] = stack.Count;
                continuation = false;
                continue;
            }

            bool afterProperty = propertyPending;
            propertyPending = false;
            // Closers are tested first. Example: with stack [Class, Sub] at depth 2, End Sub pops
            // Sub, and the line gets 1, matching the Sub line.
            var closer = GetCloserKind(trimmed);
            if (closer is not null)
            {
                PopTo(stack, closer.Value);
                _levels[n] = stack.Count;
                continuation = false;
                continue;
            }

            // Else, ElseIf, Case, Catch and Finally reshape the stack themselves and report their
            // own level.
            if (TryHandleContinuation(trimmed, stack, out var continuationLevel))
            {
                _levels[n] = continuationLevel;
                continuation = EndsWithLineContinuation(stripped);
                continue;
            }

            var opener = GetOpenerKind(trimmed);
            if (opener is not null)
            {
                // The Property block is pushed only now, once a Get confirms it has accessors.
                // This puts the Get line one level below the Property line and the Get body two
                // levels below it.
                if (opener == BlockKind.Get && afterProperty)
                    stack.Add(BlockKind.Property);
                // The opener takes the depth before its own push. Its body lines then land one
                // level deeper.
                _levels[n] = stack.Count;
                // A Property line is not pushed; it only marks the next code line. If that line is
                // not Get, the property never opens a block.
                propertyPending = opener == BlockKind.Property;
                if (!propertyPending)
                    stack.Add(opener.Value);
                continuation = EndsWithLineContinuation(stripped);
                continue;
            }

            // Example: at depth 2, a line ending in '_' is followed by a plain line, which gets 2
            // + 1 = 3. Opener and continuation-keyword lines set the flag but ignore it for their
            // own level.
            _levels[n] = stack.Count + (continuation ? 1 : 0);
            continuation = EndsWithLineContinuation(stripped);
        }
    }

    /// <summary>
    /// Underscore line continuation: a trailing '_' outside a comment
    /// means the next line is a continuation.
    /// </summary>
    private static bool EndsWithLineContinuation(string strippedLine)
    {
        // The caller passes text with comments already removed, so an underscore inside a comment
        // is not counted.
        var trimmed = strippedLine.TrimEnd();
        return trimmed.Length > 0 && trimmed[trimmed.Length - 1] == '_';
    }

    private static bool TryHandleContinuation(string trimmed, List<BlockKind> stack, out int level)
    {
        level = 0;

        // ElseIf keeps the If open and drops anything nested in it. stack.Count - 1 is the If
        // line's own depth. Math.Max stops an empty stack from giving -1.
        if (ElseIfRegex().IsMatch(trimmed))
        {
            PopToButKeep(stack, BlockKind.If);
            level = Math.Max(0, stack.Count - 1);
            return true;
        }

        // Only a bare Else matches. The innermost Select, Case or If on the stack decides whether
        // it acts as a Case label or as an If branch.
        if (ElseRegex().IsMatch(trimmed))
        {
            var nearest = NearestBlock(stack, BlockKind.Select, BlockKind.Case, BlockKind.If);
            if (nearest is BlockKind.Select or BlockKind.Case)
            {
                PopToButKeep(stack, BlockKind.Select);
                // Handled like a Case label. Example: Select pushed at depth 1 gives count 2, so
                // this line is at 2 and its body at 3.
                level = stack.Count;
                stack.Add(BlockKind.Case);
            }
            else
            {
                PopToButKeep(stack, BlockKind.If);
                level = Math.Max(0, stack.Count - 1);
            }
            return true;
        }

        // The previous Case and anything nested in it are removed and a new Case is pushed. Labels
        // therefore sit one level under Select, and their bodies two levels under it.
        if (CaseContinuationRegex().IsMatch(trimmed))
        {
            PopToButKeep(stack, BlockKind.Select);
            level = stack.Count;
            stack.Add(BlockKind.Case);
            return true;
        }

        // Catch and Finally line up with their Try line, and their bodies go one level deeper.
        if (CatchRegex().IsMatch(trimmed) || FinallyRegex().IsMatch(trimmed))
        {
            PopToButKeep(stack, BlockKind.Try);
            level = Math.Max(0, stack.Count - 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first matching pattern wins. Matching ignores case and is anchored at the first
    /// non-space character.
    /// </summary>
    private static BlockKind? GetOpenerKind(string trimmed)
    {
        // A Sub or Function declared with Abstract returns null before any opener test, so it
        // never opens a block.
        if (AbstractMethodRegex().IsMatch(trimmed))
            return null;

        if (ClassOpenerRegex().IsMatch(trimmed)) return BlockKind.Class;
        if (InterfaceOpenerRegex().IsMatch(trimmed)) return BlockKind.Interface;
        if (ModuleOpenerRegex().IsMatch(trimmed)) return BlockKind.Module;
        if (EnumOpenerRegex().IsMatch(trimmed)) return BlockKind.Enum;
        if (ConstructorOpenerRegex().IsMatch(trimmed)) return BlockKind.Constructor;
        if (DestructorOpenerRegex().IsMatch(trimmed)) return BlockKind.Destructor;
        if (SubOpenerRegex().IsMatch(trimmed)) return BlockKind.Sub;
        if (FunctionOpenerRegex().IsMatch(trimmed)) return BlockKind.Function;
        if (PropertyOpenerRegex().IsMatch(trimmed)) return BlockKind.Property;
        if (GetOpenerRegex().IsMatch(trimmed)) return BlockKind.Get;
        if (SetOpenerRegex().IsMatch(trimmed)) return BlockKind.Set;
        // Any line ending in Then opens an If, unless text follows a Then after an If on the same
        // line; for example, "If x Then Return" opens nothing.
        if (IfThenEndRegex().IsMatch(trimmed) && !SingleLineIfRegex().IsMatch(trimmed)) return BlockKind.If;
        if (SelectCaseOpenerRegex().IsMatch(trimmed)) return BlockKind.Select;
        if (WhileOpenerRegex().IsMatch(trimmed)) return BlockKind.While;
        if (ForOpenerRegex().IsMatch(trimmed)) return BlockKind.For;
        if (DoOpenerRegex().IsMatch(trimmed)) return BlockKind.Do;
        if (TryOpenerRegex().IsMatch(trimmed)) return BlockKind.Try;
        if (EventOpenerRegex().IsMatch(trimmed)) return BlockKind.Event;
        if (LockOpenerRegex().IsMatch(trimmed)) return BlockKind.Lock;

        return null;
    }

    /// <summary>
    /// Wend, Next and Loop close While, For and Do. Each other closer is End followed by the
    /// block's name.
    /// </summary>
    private static BlockKind? GetCloserKind(string trimmed)
    {
        if (EndClassRegex().IsMatch(trimmed)) return BlockKind.Class;
        if (EndInterfaceRegex().IsMatch(trimmed)) return BlockKind.Interface;
        if (EndModuleRegex().IsMatch(trimmed)) return BlockKind.Module;
        if (EndEnumRegex().IsMatch(trimmed)) return BlockKind.Enum;
        if (EndConstructorRegex().IsMatch(trimmed)) return BlockKind.Constructor;
        if (EndDestructorRegex().IsMatch(trimmed)) return BlockKind.Destructor;
        if (EndSubRegex().IsMatch(trimmed)) return BlockKind.Sub;
        if (EndFunctionRegex().IsMatch(trimmed)) return BlockKind.Function;
        if (EndPropertyRegex().IsMatch(trimmed)) return BlockKind.Property;
        if (EndGetRegex().IsMatch(trimmed)) return BlockKind.Get;
        if (EndSetRegex().IsMatch(trimmed)) return BlockKind.Set;
        if (EndIfRegex().IsMatch(trimmed)) return BlockKind.If;
        if (EndSelectRegex().IsMatch(trimmed)) return BlockKind.Select;
        if (EndTryRegex().IsMatch(trimmed)) return BlockKind.Try;
        if (EndEventRegex().IsMatch(trimmed)) return BlockKind.Event;
        if (EndLockRegex().IsMatch(trimmed)) return BlockKind.Lock;
        if (WendRegex().IsMatch(trimmed)) return BlockKind.While;
        if (NextRegex().IsMatch(trimmed)) return BlockKind.For;
        if (LoopRegex().IsMatch(trimmed)) return BlockKind.Do;

        return null;
    }

    /// <summary>
    /// Removes the nearest open block of the given kind and everything
    /// nested inside it. A closer without a matching opener is ignored.
    /// </summary>
    private static void PopTo(List<BlockKind> stack, BlockKind kind)
    {
        // Searches from the innermost block outward. If the kind is not found, the stack stays
        // unchanged and the closer line just takes the current depth.
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i] == kind)
            {
                stack.RemoveRange(i, stack.Count - i);
                return;
            }
        }
    }

    /// <summary>
    /// Returns the kind of the innermost stack entry that is one of the candidates, or null if none
    /// is. The order of the candidates does not affect the result.
    /// </summary>
    private static BlockKind? NearestBlock(List<BlockKind> stack, params BlockKind[] candidates)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            foreach (var candidate in candidates)
            {
                if (stack[i] == candidate)
                    return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Like <see cref="PopTo"/>, but leaves the matched block open on top of
    /// the stack. Used for continuation keywords that belong inside their
    /// block (Case within Select Case, ElseIf and Else within If, and
    /// Catch and Finally within Try).
    /// </summary>
    private static void PopToButKeep(List<BlockKind> stack, BlockKind kind)
    {
        // If the kind is not on the stack, nothing is removed. Callers then compute the level from
        // whatever stack is left.
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i] == kind)
            {
                if (i + 1 < stack.Count)
                {
                    stack.RemoveRange(i + 1, stack.Count - i - 1);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Calls the helper's one-argument overload. Unlike the call in Recalculate, it passes no
    /// block-comment flag in or out.
    /// </summary>
    private static string StripComment(string line) => TelsarenLexicalHelper.StripComment(line);

    /// <summary>
    /// Case is pushed only by continuation handling and has no closer of its own. It leaves the
    /// stack when the next Case arrives or when its Select is popped. Property is pushed only when
    /// a Get follows a Property line.
    /// </summary>
    private enum BlockKind
    {
        Class,
        Interface,
        Module,
        Enum,
        Constructor,
        Destructor,
        Sub,
        Function,
        Property,
        Get,
        Set,
        If,
        Select,
        Case,
        While,
        For,
        Do,
        Try,
        Event,
        Lock
    }

    /// <summary>
    /// Any number of listed modifiers, in any order and with repeats, may come before the keyword.
    /// The trailing \b keeps longer words such as Classes from matching.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Abstract)\s+)*Class\b", RegexOptions.IgnoreCase)]
    private static partial Regex ClassOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared)\s+)*Interface\b", RegexOptions.IgnoreCase)]
    private static partial Regex InterfaceOpenerRegex();

    [GeneratedRegex(@"^Module\b", RegexOptions.IgnoreCase)]
    private static partial Regex ModuleOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected)\s+)*Enum\b", RegexOptions.IgnoreCase)]
    private static partial Regex EnumOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override)\s+)*Constructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex ConstructorOpenerRegex();

    [GeneratedRegex(@"^Destructor\b", RegexOptions.IgnoreCase)]
    private static partial Regex DestructorOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Async)\s+)*Sub\b", RegexOptions.IgnoreCase)]
    private static partial Regex SubOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Async)\s+)*Function\b", RegexOptions.IgnoreCase)]
    private static partial Regex FunctionOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Readonly)\s+)*Property\b", RegexOptions.IgnoreCase)]
    private static partial Regex PropertyOpenerRegex();

    /// <summary>
    /// Abstract must come directly before Sub or Function. Other modifiers may come before it.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Abstract|Async)\s+)*Abstract\s+(?:Sub|Function)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AbstractMethodRegex();

    [GeneratedRegex(@"^Get\b", RegexOptions.IgnoreCase)]
    private static partial Regex GetOpenerRegex();

    [GeneratedRegex(@"^Set\b", RegexOptions.IgnoreCase)]
    private static partial Regex SetOpenerRegex();

    /// <summary>
    /// Not anchored to If, so any line whose last word is Then matches.
    /// </summary>
    [GeneratedRegex(@"\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IfThenEndRegex();

    /// <summary>
    /// Matches when non-space text follows Then, which marks a complete If on a single line.
    /// </summary>
    [GeneratedRegex(@"\bIf\b.*\bThen\s+\S", RegexOptions.IgnoreCase)]
    private static partial Regex SingleLineIfRegex();

    [GeneratedRegex(@"^Select\s+Case\b", RegexOptions.IgnoreCase)]
    private static partial Regex SelectCaseOpenerRegex();

    [GeneratedRegex(@"^While\b", RegexOptions.IgnoreCase)]
    private static partial Regex WhileOpenerRegex();

    /// <summary>
    /// Covers both For and For Each; Next closes either one.
    /// </summary>
    [GeneratedRegex(@"^(?:For\s+Each|For)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ForOpenerRegex();

    [GeneratedRegex(@"^Do\b", RegexOptions.IgnoreCase)]
    private static partial Regex DoOpenerRegex();

    [GeneratedRegex(@"^Try\b", RegexOptions.IgnoreCase)]
    private static partial Regex TryOpenerRegex();

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared)\s+)*Event\b", RegexOptions.IgnoreCase)]
    private static partial Regex EventOpenerRegex();

    [GeneratedRegex(@"^Lock\b", RegexOptions.IgnoreCase)]
    private static partial Regex LockOpenerRegex();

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

    [GeneratedRegex(@"^Next\b", RegexOptions.IgnoreCase)]
    private static partial Regex NextRegex();

    [GeneratedRegex(@"^Loop\b", RegexOptions.IgnoreCase)]
    private static partial Regex LoopRegex();

    /// <summary>
    /// Allows nothing after Else, so text such as "Else If" does not match here.
    /// </summary>
    [GeneratedRegex(@"^Else\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ElseRegex();

    [GeneratedRegex(@"^ElseIf\b", RegexOptions.IgnoreCase)]
    private static partial Regex ElseIfRegex();

    /// <summary>
    /// Also matches "Case Else", which is then treated like any other Case label.
    /// </summary>
    [GeneratedRegex(@"^Case\b", RegexOptions.IgnoreCase)]
    private static partial Regex CaseContinuationRegex();

    [GeneratedRegex(@"^Catch\b", RegexOptions.IgnoreCase)]
    private static partial Regex CatchRegex();

    [GeneratedRegex(@"^Finally\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex FinallyRegex();
}
