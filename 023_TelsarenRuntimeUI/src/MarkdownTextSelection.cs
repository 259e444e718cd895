/*
 * Maps points to character positions across the CTextBlock descendants of a document control and
 * spreads selections over them. Document order is the order GetVisualDescendants yields the
 * blocks, and Apply, Compare and WholeDocument all depend on it. TryResolve hit-tests first, can
 * fall back to the nearest block, then reads the index through a temporary selection. Selection
 * state lives in each block: Apply, SelectAll and Clear set it block by block, and GetText joins
 * what each block has selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;

namespace Telsaren.Runtime.UI;

/// <summary>
/// Resolves character positions between the independent CTextBlock runs that form a rendered
/// Markdown document, and applies inclusive cross-run selections.
/// </summary>
internal static class MarkdownTextSelection
{
    /// <summary>
    /// A character offset within one block; Index runs from 0 to Text.Length, where Text.Length
    /// stands after the last character.
    /// </summary>
    internal readonly record struct Position(CTextBlock TextBlock, int Index);

    /// <summary>
    /// A block with its rectangle in the document's coordinates, as built by GetTextBlockBounds.
    /// </summary>
    private sealed record TextBlockBounds(CTextBlock TextBlock, Rect Bounds);

    /// <summary>
    /// Expands <paramref name="position"/> to its surrounding word, selecting punctuation,
    /// whitespace, or an underscore-delimited identifier as contiguous runs. Apostrophes and
    /// typographic apostrophes are included only when enclosed by word characters.
    /// </summary>
    internal static Range WordAt(Position position)
    {
        var text = position.TextBlock.Text;
        if (text.Length == 0)
        {
            // There are no characters to classify, so the result is an empty range at the given
            // position.
            return new Range(position, position);
        }

        // Clamping lets a position at the very end classify the last character: in "ab" index 2
        // becomes 1, so "ab" is selected.
        var index = Math.Min(position.Index, text.Length - 1);
        var kind = GetSelectionCharacterKind(text, index);
        var start = index;
        // Start is inclusive and end exclusive. In "don't stop" at index 1, the walk left reaches
        // 0 and the walk right passes the enclosed apostrophe and stops at the space, giving 0..5,
        // "don't".
        while (start > 0 && GetSelectionCharacterKind(text, start - 1) == kind)
        {
            start--;
        }

        var end = index + 1;
        while (end < text.Length && GetSelectionCharacterKind(text, end) == kind)
        {
            end++;
        }

        return new Range(
            new Position(position.TextBlock, start),
            new Position(position.TextBlock, end));
    }

    private static SelectionCharacterKind GetSelectionCharacterKind(string text, int index)
    {
        var character = text[index];
        // An apostrophe joins a word only between two letters, digits or underscores; both
        // apostrophes in "'quote'" are punctuation.
        var enclosedApostrophe = character is '\'' or '\u2019'
                                 && index > 0
                                 && index + 1 < text.Length
                                 && IsCoreWordCharacter(text[index - 1])
                                 && IsCoreWordCharacter(text[index + 1]);

        if (char.IsLetterOrDigit(character) || character == '_' || enclosedApostrophe)
        {
            return SelectionCharacterKind.Word;
        }

        // Anything else, such as "--" or "?!", groups as punctuation.
        return char.IsWhiteSpace(character)
            ? SelectionCharacterKind.Whitespace
            : SelectionCharacterKind.Punctuation;
    }

    private static bool IsCoreWordCharacter(char character)
    {
        return char.IsLetterOrDigit(character) || character == '_';
    }

    /// <summary>
    /// Converts <paramref name="point"/> from the enclosing document band's local coordinates into
    /// a character position. When <paramref name="nearest"/> is false, returns false rather than
    /// snapping to a block that is merely closer (used to resolve the document's current edge).
    /// </summary>
    internal static bool TryResolve(Control document, Point point, out Position position, bool nearest = true)
    {
        var candidates = GetTextBlockBounds(document);
        if (candidates.Length == 0)
        {
            position = default;
            return false;
        }

        CTextBlock? hitTextBlock = null;
        // The hit may be a child visual of a block, so its ancestors are searched too.
        if (document.InputHitTest(point) is Visual hit)
        {
            hitTextBlock = hit as CTextBlock
                           ?? hit.GetVisualAncestors().OfType<CTextBlock>().FirstOrDefault();
        }

        // Stays null when nothing was hit or the hit block has no bounds in the document.
        var hitBounds = candidates.FirstOrDefault(candidate => ReferenceEquals(candidate.TextBlock, hitTextBlock));
        if (nearest)
        {
            // The fallback picks the block with the smallest squared distance to its rectangle; a
            // point inside a block gives 0.
            hitBounds ??= candidates.MinBy(candidate => DistanceSquared(candidate.Bounds, point));
        }
        if (hitBounds is null)
        {
            position = default;
            return false;
        }

        // If the two visuals can't be related, the stored origin is subtracted instead.
        var local = document.TranslatePoint(point, hitBounds.TextBlock)
                    ?? new Point(point.X - hitBounds.Bounds.X, point.Y - hitBounds.Bounds.Y);
        var pointer = hitBounds.TextBlock.CalcuatePointerFrom(local.X, local.Y);
        position = new Position(
            hitBounds.TextBlock,
            Math.Clamp(IndexOf(hitBounds.TextBlock, pointer), 0, hitBounds.TextBlock.Text.Length));
        return true;
    }

    /// <summary>
    /// The text index a pointer stands at, read through a momentary empty selection; the block's
    /// own selection is put back afterwards.
    /// </summary>
    private static int IndexOf(CTextBlock textBlock, TextPointer pointer)
    {
        var previous = textBlock.Selection;
        textBlock.Select(pointer, pointer);
        var index = textBlock.Selection?.From ?? 0;
        if (previous is null) textBlock.ClearSelection();
        else textBlock.Select(previous.From, previous.To);
        return index;
    }

    private static TextBlockBounds[] GetTextBlockBounds(Control document)
    {
        return document.GetVisualDescendants()
            .OfType<CTextBlock>()
            .Select(textBlock =>
            {
                var origin = textBlock.TranslatePoint(new Point(), document);
                return origin is null ? null : new TextBlockBounds(textBlock, new Rect(origin.Value, textBlock.Bounds.Size));
            })
            .OfType<TextBlockBounds>()
            .ToArray();
    }

    private static double DistanceSquared(Rect bounds, Point point)
    {
        // Distance is measured to the rectangle's edges and is 0 on an axis the point lies within;
        // for x 10..110, y 0..20 and point (0, 50): dx 10, dy 30, result 1000.
        var dx = point.X < bounds.Left ? bounds.Left - point.X
                 : point.X > bounds.Right ? point.X - bounds.Right
                 : 0;
        var dy = point.Y < bounds.Top ? bounds.Top - point.Y
                 : point.Y > bounds.Bottom ? point.Y - bounds.Bottom
                 : 0;
        return dx * dx + dy * dy;
    }

    internal static void Apply(Control document, Position anchor, Position current)
    {
        var blocks = document.GetVisualDescendants().OfType<CTextBlock>().ToArray();
        var anchorIndex = Array.IndexOf(blocks, anchor.TextBlock);
        var currentIndex = Array.IndexOf(blocks, current.TextBlock);
        // If either end is not a block of this document, the method returns before clearing, so
        // existing selections stay.
        if (anchorIndex < 0 || currentIndex < 0)
        {
            return;
        }

        // Clearing every block first removes highlights left outside the new range.
        foreach (var block in blocks)
        {
            block.ClearSelection();
        }

        if (anchorIndex == currentIndex)
        {
            // Within one block the two indexes are passed in their given order.
            anchor.TextBlock.Select(anchor.Index, current.Index);
            return;
        }

        if (anchorIndex < currentIndex)
        {
            // Forward: the anchor block from the anchor to its end, blocks between wholly, the
            // current block up to the current index.
            anchor.TextBlock.Select(anchor.Index, anchor.TextBlock.Text.Length);
            for (var index = anchorIndex + 1; index < currentIndex; index++)
            {
                blocks[index].Select(0, blocks[index].Text.Length);
            }

            current.TextBlock.Select(0, current.Index);
            return;
        }

        // Backward mirrors this: the anchor block up to the anchor, the current block from the
        // current index to its end.
        anchor.TextBlock.Select(0, anchor.Index);
        for (var index = currentIndex + 1; index < anchorIndex; index++)
        {
            blocks[index].Select(0, blocks[index].Text.Length);
        }

        current.TextBlock.Select(current.Index, current.TextBlock.Text.Length);
    }

    internal static int Compare(Control document, Position first, Position second)
    {
        if (ReferenceEquals(first.TextBlock, second.TextBlock))
        {
            return first.Index.CompareTo(second.Index);
        }

        // Whichever block appears first in descendant order is earlier; 0 if neither is found.
        foreach (var block in document.GetVisualDescendants().OfType<CTextBlock>())
        {
            if (ReferenceEquals(first.TextBlock, block)) return -1;
            if (ReferenceEquals(second.TextBlock, block)) return 1;
        }

        return 0;
    }

    internal static Range? WholeDocument(Control document)
    {
        // Empty blocks are skipped so the range starts and ends on text; null when no block has
        // text.
        var blocks = document.GetVisualDescendants().OfType<CTextBlock>()
            .Where(block => block.Text.Length > 0)
            .ToArray();
        return blocks.Length == 0
            ? null
            : new Range(new Position(blocks[0], 0), new Position(blocks[^1], blocks[^1].Text.Length));
    }

    internal static string GetText(Control root)
    {
        var text = new System.Text.StringBuilder();
        foreach (var block in root.GetVisualDescendants().OfType<CTextBlock>())
        {
            var selected = block.GetSelectedText();
            if (string.IsNullOrEmpty(selected))
            {
                continue;
            }

            // A line break separates blocks, with none before the first.
            if (text.Length > 0) text.AppendLine();
            text.Append(selected);
        }

        return text.ToString();
    }

    internal static void SelectAll(Control root)
    {
        foreach (var block in root.GetVisualDescendants().OfType<CTextBlock>())
        {
            block.Select(0, block.Text.Length);
        }
    }

    internal static void Clear(Control root)
    {
        foreach (var block in root.GetVisualDescendants().OfType<CTextBlock>())
        {
            block.ClearSelection();
        }
    }

    internal readonly record struct Range(Position Start, Position End);

    private enum SelectionCharacterKind
    {
        Word,
        Whitespace,
        Punctuation
    }
}
