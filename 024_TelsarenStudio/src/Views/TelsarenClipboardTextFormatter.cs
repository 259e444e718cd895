using System.Collections.Generic;
using System.Text;
using AvaloniaEdit.Document;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// The plain text of a code selection as the editor shows it: the editor draws indentation
/// rather than storing it, so each copied line that starts at the beginning of its line gets its
/// displayed indentation as spaces.
/// </summary>
internal static class TelsarenClipboardTextFormatter
{
    public static string FormatSelection(TextDocument document, IReadOnlyList<ISegment> regions, TelsarenIndentCalculator calculator)
    {
        var text = new StringBuilder();
        for (var r = 0; r < regions.Count; r++)
        {
            if (r > 0)
                text.Append('\n');
            var region = regions[r];
            var end = region.Offset + region.Length;
            var line = document.GetLineByOffset(region.Offset);
            var first = true;
            while (line is not null && line.Offset <= end)
            {
                if (!first)
                    text.Append('\n');
                var start = Math.Max(line.Offset, region.Offset);
                var stop = Math.Min(line.EndOffset, end);
                var content = document.GetText(start, Math.Max(0, stop - start));
                if (start == line.Offset && content.Length > 0)
                {
                    text.Append(' ', calculator.GetIndentLevel(line.LineNumber) * TelsarenIndentationEngine.SpacesPerLevel);
                    content = content.TrimStart(' ', '\t');
                }
                text.Append(content);
                first = false;
                if (line.EndOffset >= end)
                    break;
                line = line.NextLine;
            }
        }
        return text.ToString();
    }
}
