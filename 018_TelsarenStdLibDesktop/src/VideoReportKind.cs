/*
 * Kinds of report a video backend raises, including position, completion and failure.
 */
namespace Telsaren.StdLib.Desktop;

public enum VideoReportKind
{
    Loaded,
    State,
    Position,
    Duration,
    Completed,
    Failed
}
