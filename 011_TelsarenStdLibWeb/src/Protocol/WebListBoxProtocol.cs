/*
 * Immutable records that carry a web list box's state: rows, selection, sort, scroll and loading,
 * plus per-column snapshots and column positions.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Trailing parameters have defaults, such as RowHeight 24 and a null EditRequest, so callers can
/// leave them out.
/// </summary>
public sealed record WebListBoxView(
    long Revision,
    long RowCount,
    int ColumnCount,
    long SelectedRowCount,
    long SelectedRowIndex,
    long TopVisibleRowIndex,
    int SortedColumnIndex,
    bool SortAscending,
    bool IsVirtual,
    bool IsLoading,
    string LoadError,
    int RowHeight = 24,
    int FrozenColumnCount = 0,
    long ScrollX = 0,
    long ScrollY = 0,
    bool Multiple = false,
    int HeaderHeight = 0,
    long ScrollRequestId = 0,
    WebListBoxEditRequest? EditRequest = null);

public sealed record WebListBoxColumnSnapshot(
    int Index,
    string Header,
    string Width,
    bool Visible,
    int Alignment,
    int Type);

/// <summary>
/// Left and Width here are numbers, while the wrapped snapshot keeps Width as text.
/// </summary>
public sealed record WebListBoxColumnGeometry(
    WebListBoxColumnSnapshot Column,
    double Left,
    double Width);
