/*
 * Positional record holding button rows, two flags and a revision; equality compares Rows by array
 * reference.
 */
namespace Telsaren.StdLib.Desktop;

internal sealed record ToolbarSegmentSnapshot(
    SegmentedButtonRow[] Rows,
    bool Multiple,
    bool EqualWidths,
    long Revision);
