/*
 * A request for a window of a list box: RowCount rows from FirstRow and ColumnCount columns from
 * FirstColumn. The viewport, focus and offset parameters have defaults, so callers may omit them.
 */
namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebListBoxWindowRequest(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long Revision,
    long FirstRow,
    int RowCount,
    int FirstColumn,
    int ColumnCount,
    double ViewportWidth = 0,
    double HorizontalOffset = 0,
    int FocusColumn = -1,
    int FocusDirection = 1,
    double ViewportHeight = 0,
    long TopVisibleRow = -1,
    double ControlWidth = 0,
    double ControlHeight = 0,
    double ViewportLeft = 0,
    double ViewportTop = 0,
    bool FocusVisible = false,
    double TopVisibleRowOffset = 0) : WebClientMessage;
