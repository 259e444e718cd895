using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Telsaren.Studio.Views;

/// <summary>
/// The stored form of a ListBox's column headers and alignments, as the code generator reads it:
/// headers one per line (InitialColumns), alignments as comma-separated codes 0 Left, 1 Centre,
/// 2 Right (ColumnTextAlignments). Entries beyond the column count are ignored; missing ones are
/// an empty header and Left.
/// </summary>
public partial class ControlInspectorView
{
    /// <summary>The choices of a column's alignment combo box, as FormatTextAlignment names them.</summary>
    private static readonly string[] ListBoxTextAlignmentOptions = ["Left", "Centre", "Right"];

    /// <summary>The headers of columnCount columns; a missing line is an empty header.</summary>
    internal static List<string> ReadListBoxColumnHeaderCells(string? headers, int columnCount)
    {
        var lines = string.IsNullOrEmpty(headers)
            ? []
            : headers.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var result = new List<string>(Math.Max(0, columnCount));
        for (var column = 0; column < columnCount; column++)
            result.Add(column < lines.Length ? lines[column] : "");
        return result;
    }

    /// <summary>The alignment codes of columnCount columns; unparsable entries are 0, others clamped to 0..2.</summary>
    internal static List<int> ReadListBoxColumnTextAlignments(string? alignments, int columnCount)
    {
        var parts = string.IsNullOrWhiteSpace(alignments)
            ? []
            : alignments.Split(',', StringSplitOptions.TrimEntries);
        var result = new List<int>(Math.Max(0, columnCount));
        for (var column = 0; column < columnCount; column++)
        {
            var code = column < parts.Length
                && int.TryParse(parts[column], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? Math.Clamp(parsed, 0, 2)
                    : 0;
            result.Add(code);
        }
        return result;
    }

    internal static int ReadListBoxColumnTextAlignment(string? alignments, int columnCount, int column)
    {
        var codes = ReadListBoxColumnTextAlignments(alignments, columnCount);
        return column >= 0 && column < codes.Count ? codes[column] : 0;
    }

    /// <summary>
    /// Joins the headers one per line. With no header set (anyHeader false and every entry empty)
    /// the stored value is empty, as a new ListBox has it.
    /// </summary>
    internal static string SerializeListBoxColumnHeaders(IReadOnlyList<string> headers, bool anyHeader)
        => anyHeader || headers.Any(header => header.Length > 0)
            ? string.Join("\n", headers.Select(header => header.Replace("\r", "", StringComparison.Ordinal).Replace('\n', ' ')))
            : "";

    /// <summary>Joins the codes with commas; all Left is stored empty, as a new ListBox has it.</summary>
    internal static string SerializeListBoxColumnTextAlignments(IReadOnlyList<int> alignments)
        => alignments.All(code => code == 0)
            ? ""
            : string.Join(",", alignments.Select(code => Math.Clamp(code, 0, 2).ToString(CultureInfo.InvariantCulture)));

    /// <summary>The headers with column's text replaced, for columnCount columns.</summary>
    internal static string SetListBoxColumnHeader(string? headers, int columnCount, int column, string text)
    {
        var cells = ReadListBoxColumnHeaderCells(headers, columnCount);
        if (column >= 0 && column < cells.Count)
            cells[column] = text;
        return SerializeListBoxColumnHeaders(cells, anyHeader: false);
    }

    /// <summary>The alignments with column's code replaced, for columnCount columns.</summary>
    internal static string SetListBoxColumnTextAlignment(string? alignments, int columnCount, int column, int alignment)
    {
        var codes = ReadListBoxColumnTextAlignments(alignments, columnCount);
        if (column >= 0 && column < codes.Count)
            codes[column] = Math.Clamp(alignment, 0, 2);
        return SerializeListBoxColumnTextAlignments(codes);
    }

    /// <summary>The headers without column; the later columns move down one.</summary>
    internal static string RemoveListBoxColumnHeader(string? headers, int columnCount, int column)
    {
        var cells = ReadListBoxColumnHeaderCells(headers, columnCount);
        if (column >= 0 && column < cells.Count)
            cells.RemoveAt(column);
        return SerializeListBoxColumnHeaders(cells, anyHeader: false);
    }

    /// <summary>The alignments without column; the later columns move down one.</summary>
    internal static string RemoveListBoxColumnTextAlignmentSpec(string? alignments, int columnCount, int column)
    {
        var codes = ReadListBoxColumnTextAlignments(alignments, columnCount);
        if (column >= 0 && column < codes.Count)
            codes.RemoveAt(column);
        return SerializeListBoxColumnTextAlignments(codes);
    }

    internal static string[] GetListBoxColumnHeadersForEditor(string? headers, int columnCount)
        => ReadListBoxColumnHeaderCells(headers, columnCount).ToArray();

    internal static int[] GetListBoxColumnTextAlignmentsForEditor(string? alignments, int columnCount)
        => ReadListBoxColumnTextAlignments(alignments, columnCount).ToArray();

    internal static string GetListBoxColumnTextAlignments(IReadOnlyList<int> alignments)
        => SerializeListBoxColumnTextAlignments(alignments);

    /// <summary>The headers the designer draws: an empty header shows as "Column n" (from 1), as the web inspector lists them.</summary>
    internal static string[] GetListBoxDesignerPreviewHeaders(string? headers, int columnCount)
        => ReadListBoxColumnHeaderCells(headers, columnCount)
            .Select((header, column) => header.Length > 0 ? header : "Column " + (column + 1).ToString(CultureInfo.InvariantCulture))
            .ToArray();
}
