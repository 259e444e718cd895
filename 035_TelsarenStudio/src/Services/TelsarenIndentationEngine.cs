/*
 * Computes a desired indentation depth for each source line by walking the lines once with a stack
 * of open block kinds. Calculate strips comments from each line, then tries in turn the blank,
 * Enum-body, closer, mid-block and opener cases. Closers and mid-block keywords trim the stack
 * with PopTo or PopToButKeep, openers push onto it, and other lines take the current depth. State
 * carried from line to line is the stack, the multi-line comment flag, a pending
 * trailing-underscore continuation and a pending Property. Results come back 1-based in a
 * snapshot, along with the owning block of each branch line and a flag for lines that start inside
 * a block comment.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services;

public static partial class TelsarenIndentationEngine
{
    /// <summary>
    /// Calculate itself works only in levels, where each level is one block on its stack.
    /// </summary>
    public const int SpacesPerLevel = 2;

    public static TelsarenIndentationSnapshot Calculate(
        IReadOnlyList<string> lines,
        CancellationToken cancellationToken = default)
    {
        int lineCount = lines.Count;
        // All three arrays are indexed by 1-based line number, so slot 0 is never written and
        // stays 0, None or false; an empty list gives arrays of length 1.
        int[] desired = new int[lineCount + 1];
        TelsarenContinuationOwner[] owners = new TelsarenContinuationOwner[lineCount + 1];
        bool[] blockCommentContinuation = new bool[lineCount + 1];
        // Open blocks, innermost last; its Count is the indentation level of an ordinary line.
        List<BlockKind> stack = new();
        // True when the previous code line ended in a continuation underscore. It adds exactly one
        // level to the next ordinary line, so every line of a longer chain gets the same single
        // extra level rather than a growing one.
        bool pendingLineContinuation = false;
        bool inMultiLineComment = false;
        // Set by a Property line; only a Get on the next code line makes it a block, since a
        // field-style Property has no End Property.
        bool propertyPending = false;

        for (int line = 1; line <= lineCount; line++)
        {
            // Checked once per line, so cancellation throws OperationCanceledException between
            // lines, never partway through one.
            cancellationToken.ThrowIfCancellationRequested();
            string raw = lines[line - 1];
            // Stores the flag before StripComment can change it, so this marks lines that begin
            // inside a multi-line comment, not the line that opens one.
            blockCommentContinuation[line] = inMultiLineComment;
            string stripped = TelsarenLexicalHelper.StripComment(raw, ref inMultiLineComment);
            string trimmed = stripped.TrimStart();
            // Blank and comment-only lines take the current depth and break any continuation
            // chain. They leave propertyPending untouched, so a comment between Property and Get
            // still lets the Get form a block.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                desired[line] = stack.Count;
                pendingLineContinuation = false;
                continue;
            }

            // Inside an Enum, member lines sit at the current depth and are not scanned further,
            // so a member whose text starts with a keyword such as Next or Get cannot open or
            // close a block; only End Enum and lines starting with @ take the normal path.
            if (stack.Contains(BlockKind.Enum)
                && !EndEnumRegex().IsMatch(trimmed)
                && !trimmed.StartsWith('@'))
            {
                desired[line] = stack.Count;
                pendingLineContinuation = false;
                continue;
            }

            // propertyPending lasts for exactly one code line: it is read here and cleared before
            // any branch can set it again.
            bool afterProperty = propertyPending;
            propertyPending = false;
            BlockKind? closer = GetCloserKind(trimmed);
            // Closers are tried first and put the line at the depth of its opener. Example: with
            // stack [Class, Sub, If], End Sub pops Sub and the unclosed If together, leaving depth
            // 1. A closer with no matching open block leaves both stack and depth as they are.
            if (closer is { } closeKind)
            {
                PopTo(stack, closeKind);
                desired[line] = stack.Count;
                pendingLineContinuation = false;
                continue;
            }

            // This must run before GetOpenerKind, because an ElseIf line ends in Then and
            // IfThenEndRegex would otherwise read it as a new If opener.
            if (TryHandleContinuation(trimmed, stack, out int continuationLevel, out BlockKind? continuationOwner))
            {
                desired[line] = continuationLevel;
                // Catch and Finally lines, and branches with no enclosing owner, are reported as
                // None.
                owners[line] = continuationOwner switch
                {
                    BlockKind.ConditionalCompilation => TelsarenContinuationOwner.ConditionalCompilation,
                    BlockKind.If => TelsarenContinuationOwner.If,
                    BlockKind.Select => TelsarenContinuationOwner.Select,
                    _ => TelsarenContinuationOwner.None,
                };
                pendingLineContinuation = EndsWithLineContinuation(stripped);
                continue;
            }

            BlockKind? opener = GetOpenerKind(trimmed);
            if (opener is { } openKind)
            {
                // A Property becomes a block only here. Property is pushed under the Get, so the
                // Get line lands one level below the Property line, and End Get then End Property
                // unwind both. Example: inside a class, the Property line is at 1, Get at 2 and
                // its body at 3.
                if (openKind == BlockKind.Get && afterProperty)
                    stack.Add(BlockKind.Property);
                // An opener takes stack.Count even if the previous line ended with an underscore;
                // only ordinary lines take the extra level.
                desired[line] = stack.Count;
                // A Property line is placed at the current depth but not pushed; the next code
                // line decides whether it becomes a block.
                propertyPending = openKind == BlockKind.Property;
                if (!propertyPending)
                    stack.Add(openKind);
                pendingLineContinuation = EndsWithLineContinuation(stripped);
                continue;
            }

            // Example: at stack depth 2, after a line ending in " _", this line gets 3.
            desired[line] = stack.Count + (pendingLineContinuation ? 1 : 0);
            pendingLineContinuation = EndsWithLineContinuation(stripped);
        }

        return new TelsarenIndentationSnapshot(desired, owners, blockCommentContinuation);
    }

    /// <summary>
    /// True when the last non-blank character of the comment-stripped line is an underscore
    /// standing on its own. For example, "a + _" and "_" qualify, while "my_" and "a__" do not,
    /// because the character before the underscore is an identifier part.
    /// </summary>
    private static bool EndsWithLineContinuation(string strippedLine)
    {
        string trimmedEnd = strippedLine.TrimEnd();
        if (trimmedEnd.Length == 0 || trimmedEnd[^1] != '_')
        {
            return false;
        }

        return trimmedEnd.Length == 1 || !IsIdentifierPart(trimmedEnd[^2]);
    }

    private static bool IsIdentifierPart(char c)
    {
        // && binds tighter than ||, so the Unicode letter, digit and non-spacing-mark checks apply
        // only above 127.
        return char.IsAsciiLetterOrDigit(c) || c == '_' || c > 127 && (char.IsLetterOrDigit(c) || char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark);
    }

    /// <summary>
    /// Handles lines that continue an open block rather than open or close one. Each case trims the
    /// stack back to the owning block without removing it. If-style branches then sit one level
    /// below the stack depth, at their opener line's depth, while Select branches sit at the stack
    /// depth and push a fresh Case. Returns false when the line is none of these, leaving level 0
    /// and owner null.
    /// </summary>
    private static bool TryHandleContinuation(
        string trimmed,
        List<BlockKind> stack,
        out int level,
        out BlockKind? owner)
    {
        level = 0;
        owner = null;

        if (ConditionalElseIfRegex().IsMatch(trimmed) || ConditionalElseRegex().IsMatch(trimmed))
        {
            // The owner is ConditionalCompilation if such a block is open, otherwise null.
            owner = NearestBlock(stack, BlockKind.ConditionalCompilation);
            PopToButKeep(stack, BlockKind.ConditionalCompilation);
            // Math.Max keeps the level at 0 when the stack is empty.
            level = Math.Max(0, stack.Count - 1);
            return true;
        }

        if (ElseIfRegex().IsMatch(trimmed))
        {
            owner = NearestBlock(stack, BlockKind.If);
            // Example: with stack [Sub, If, For] and the For still open, ElseIf trims to [Sub, If]
            // and gets level 1, the If line's own depth.
            PopToButKeep(stack, BlockKind.If);
            level = Math.Max(0, stack.Count - 1);
            return true;
        }

        if (ElseRegex().IsMatch(trimmed))
        {
            // Whichever of Select, Case or If is innermost decides. Inside a Select, a bare Else
            // is laid out like a Case, at the Select's depth plus one, with a new Case pushed for
            // its body.
            BlockKind? selectOwner = NearestBlock(stack, BlockKind.Select, BlockKind.Case, BlockKind.If);
            if (selectOwner is BlockKind.Select or BlockKind.Case)
            {
                owner = BlockKind.Select;
                PopToButKeep(stack, BlockKind.Select);
                level = stack.Count;
                stack.Add(BlockKind.Case);
            }
            else
            {
                // The owner here is If or null; when it is null, PopToButKeep leaves the stack
                // unchanged.
                owner = selectOwner;
                PopToButKeep(stack, BlockKind.If);
                level = Math.Max(0, stack.Count - 1);
            }

            return true;
        }

        // Trims back to the nearest Select, dropping the previous Case and anything left open in
        // it, then pushes a new Case. Example: a Select line at depth 1 gives Case lines at 2 and
        // their bodies at 3, and End Select later pops Select and Case together. Without an open
        // Select, the Case is still pushed at the current depth, with owner null.
        if (CaseContinuationRegex().IsMatch(trimmed))
        {
            if (NearestBlock(stack, BlockKind.Select) == BlockKind.Select)
            {
                owner = BlockKind.Select;
            }

            PopToButKeep(stack, BlockKind.Select);
            level = stack.Count;
            stack.Add(BlockKind.Case);
            return true;
        }

        // Catch and Finally return to the Try line's depth and report no owner.
        if (CatchRegex().IsMatch(trimmed) || FinallyRegex().IsMatch(trimmed))
        {
            PopToButKeep(stack, BlockKind.Try);
            level = Math.Max(0, stack.Count - 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in order and the first match wins, so for example Property is recognised before
    /// Get or Set.
    /// </summary>
    private static BlockKind? GetOpenerKind(string trimmed)
    {
        // A line with Abstract directly before Sub or Function, after any listed modifiers, opens
        // no block.
        if (AbstractMethodRegex().IsMatch(trimmed))
        {
            return null;
        }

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
        if (ConditionalIfRegex().IsMatch(trimmed)) return BlockKind.ConditionalCompilation;
        // Any line whose code ends with Then opens an If, not only lines starting with If, unless
        // some If ... Then earlier on the line is followed by more text. Example: "If a Then If b
        // Then" counts as single-line and opens nothing.
        if (IfThenEndRegex().IsMatch(trimmed))
        {
            if (!SingleLineIfRegex().IsMatch(trimmed))
            {
                return BlockKind.If;
            }
        }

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
    /// While, For and Do close on Wend, Next and Loop; Case has no closer of its own.
    /// </summary>
    private static BlockKind? GetCloserKind(string trimmed)
    {
        if (ConditionalEndIfRegex().IsMatch(trimmed)) return BlockKind.ConditionalCompilation;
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
    /// Removes the innermost block of the given kind and every block opened after it.
    /// </summary>
    private static void PopTo(List<BlockKind> stack, BlockKind kind)
    {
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
    /// Scans from the innermost block outward and returns the first entry equal to any candidate,
    /// so nesting decides, not candidate order. Example: for [Select, Case, If] with candidates
    /// Select, Case and If, it returns If. Returns null when no candidate is open.
    /// </summary>
    private static BlockKind? NearestBlock(List<BlockKind> stack, params BlockKind[] candidates)
    {
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            foreach (BlockKind candidate in candidates)
            {
                if (stack[i] == candidate)
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Removes every block opened after the innermost one of the given kind and keeps that block;
    /// it does nothing when the kind is absent.
    /// </summary>
    private static void PopToButKeep(List<BlockKind> stack, BlockKind kind)
    {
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
    /// Opener patterns allow any run of the listed modifiers, each followed by whitespace, before
    /// the keyword. The trailing \b keeps a word like "Classes" from matching. Every pattern runs
    /// case-insensitively on the left-trimmed, comment-stripped line.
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

    [GeneratedRegex(@"^(?:(?:Public|Private|Protected|Shared|Override|Abstract|Async)\s+)*Abstract\s+(?:Sub|Function)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AbstractMethodRegex();

    [GeneratedRegex(@"^Get\b", RegexOptions.IgnoreCase)]
    private static partial Regex GetOpenerRegex();

    [GeneratedRegex(@"^Set\b", RegexOptions.IgnoreCase)]
    private static partial Regex SetOpenerRegex();

    /// <summary>
    /// A conditional-compilation If opens a block only when Then ends the line.
    /// </summary>
    [GeneratedRegex(@"^@If\b.*\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConditionalIfRegex();

    [GeneratedRegex(@"\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IfThenEndRegex();

    /// <summary>
    /// Used only on lines already ending in Then; a Then followed by more text marks an If whose
    /// body is on the same line.
    /// </summary>
    [GeneratedRegex(@"\bIf\b.*\bThen\s+\S", RegexOptions.IgnoreCase)]
    private static partial Regex SingleLineIfRegex();

    [GeneratedRegex(@"^Select\s+Case\b", RegexOptions.IgnoreCase)]
    private static partial Regex SelectCaseOpenerRegex();

    [GeneratedRegex(@"^While\b", RegexOptions.IgnoreCase)]
    private static partial Regex WhileOpenerRegex();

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

    [GeneratedRegex(@"^Next\b", RegexOptions.IgnoreCase)]
    private static partial Regex NextRegex();

    [GeneratedRegex(@"^Loop\b", RegexOptions.IgnoreCase)]
    private static partial Regex LoopRegex();

    [GeneratedRegex(@"^@ElseIf\b.*\bThen\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConditionalElseIfRegex();

    [GeneratedRegex(@"^@Else\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ConditionalElseRegex();

    /// <summary>
    /// Else counts as a branch only with nothing after it on the line.
    /// </summary>
    [GeneratedRegex(@"^Else\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ElseRegex();

    [GeneratedRegex(@"^ElseIf\b", RegexOptions.IgnoreCase)]
    private static partial Regex ElseIfRegex();

    /// <summary>
    /// Matches Case Else as well as Case followed by values.
    /// </summary>
    [GeneratedRegex(@"^Case\b", RegexOptions.IgnoreCase)]
    private static partial Regex CaseContinuationRegex();

    [GeneratedRegex(@"^Catch\b", RegexOptions.IgnoreCase)]
    private static partial Regex CatchRegex();

    /// <summary>
    /// Finally counts only when it stands alone on the line.
    /// </summary>
    [GeneratedRegex(@"^Finally\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex FinallyRegex();

    /// <summary>
    /// Block kinds kept on Calculate's stack. Case is pushed only by TryHandleContinuation, and
    /// Property only when a Get follows a Property line; no opener or closer pattern yields Case.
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
        ConditionalCompilation,
        If,
        Select,
        Case,
        While,
        For,
        Do,
        Try,
        Event,
        Lock,
    }
}
