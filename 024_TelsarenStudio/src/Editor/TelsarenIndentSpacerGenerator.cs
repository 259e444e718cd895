using Avalonia.Controls;
using Avalonia.Layout;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Generates invisible spacer elements that visually indent lines. Produces a "gutter"
/// element at the START of each line that has non-zero indentation. This element reserves
/// the correct pixel width so that subsequent inline elements (colorized text, etc.) are
/// pushed right.
/// </summary>
public class TelsarenIndentSpacerGenerator : VisualLineElementGenerator
{
    /// <summary>
    /// Each indent level is this many space widths wide.
    /// </summary>
    private const int SpacesPerLevel = 2;
    
    private readonly TelsarenIndentCalculator _calculator;
    private bool _generatedForThisLine;

    internal TelsarenIndentSpacerGenerator(TelsarenIndentCalculator calculator)
    {
        _calculator = calculator;
    }

    public override void StartGeneration(ITextRunConstructionContext context)
    {
        base.StartGeneration(context);
        // The flag is reset at the start of each generation pass so every line gets one chance at
        // a spacer.
        _generatedForThisLine = false;
    }

    /// <summary>
    /// Only intercept the very first offset of each line that has indent.
    /// This returns startOffset if we want to generate an element at the line start.
    /// </summary>
    public override int GetFirstInterestedOffset(int startOffset)
    {
        // After this line's spacer has been considered, later offsets on the same line are
        // ignored.
        if (_generatedForThisLine)
        {
            return -1;
        }

        // Get the line that starts at startOffset
        var line = CurrentContext.Document.GetLineByOffset(startOffset);
        
        // Only handle if this offset IS the line start (beginning of line)
        if (startOffset == line.Offset)
        {
            return startOffset;
        }

        return -1;
    }

    /// <summary>
    /// Generate a transparent element with width = indentLevel * SpacesPerLevel * wideSpaceWidth.
    /// This element occupies pixels at the start of the line but is invisible (empty border).
    /// The length is 0 because this is a zero-length element that renders but doesn't
    /// consume any actual text.
    /// </summary>
    public override VisualLineElement? ConstructElement(int offset)
    {
        // Set before any early return so the zero-indent path also stops further requests on this
        // line; otherwise GetFirstInterestedOffset would keep offering the line start.
        _generatedForThisLine = true;
        
        var line = CurrentContext.Document.GetLineByOffset(offset);
        // Indent comes from the calculator by line number, not from leading whitespace, so the
        // document text is never changed.
        int indentLevel = _calculator.GetIndentLevel(line.LineNumber);

        if (indentLevel <= 0)
        {
            // No indent for this line; return null to let default rendering happen
            return null;
        }

        // Calculate pixel width for this indent level
        // WideSpaceWidth = width of one space character
        double spaceWidth = CurrentContext.TextView.WideSpaceWidth;
        // Worked example: indent level 3 with a space width of 8 pixels gives 3 * 2 * 8 = 48
        // pixels.
        double indentWidth = indentLevel * SpacesPerLevel * spaceWidth;

        // Create an invisible border element with the calculated width
        // This element occupies space but doesn't render visible pixels
        var spacer = new Border
        {
            Width = indentWidth
        };

        // Return a zero-length inline element that contains the spacer
        return new InlineObjectElement(0, spacer);
    }
}
