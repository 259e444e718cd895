/*
 * Immutable records describe a list box window: request identity, the first row and column shown,
 * column and row snapshots, an optional error and an optional viewport holding scroll position and
 * column geometry.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Optional members default to zero, except FocusColumn, which defaults to -1, and
/// GeometryRevision, a string defaulting to "0".
/// </summary>
public sealed record WebListBoxViewport(
    double Width,
    double TotalWidth,
    double FrozenWidth,
    double ScrollX,
    IReadOnlyList<WebListBoxColumnGeometry> Columns,
    int FocusColumn = -1,
    string GeometryRevision = "0",
    double Height = 0,
    double ControlWidth = 0,
    double ControlHeight = 0,
    double Left = 0,
    double Top = 0
);

/// <summary>
/// Nothing here checks that Cells, Checks and Types have the same length.
/// </summary>
public sealed record WebListBoxRowSnapshot(
    string Index,
    string Key,
    IReadOnlyList<string> Cells,
    IReadOnlyList<bool> Checks,
    IReadOnlyList<int> Types,
    bool Selected,
    IReadOnlyDictionary<string, string> Paint
);

/// <summary>
/// Error defaults to an empty string and Viewport to null, so a window can be built without either.
/// </summary>
public sealed record WebListBoxWindow(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    WebListBoxView View,
    long FirstRow,
    int FirstColumn,
    IReadOnlyList<WebListBoxColumnSnapshot> Columns,
    IReadOnlyList<WebListBoxRowSnapshot> Rows,
    string Error = "",
    WebListBoxViewport? Viewport = null
);
