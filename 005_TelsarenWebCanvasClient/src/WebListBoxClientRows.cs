/*
 * Declares immutable records for list box data: a row's contents and state, a cell's rectangle,
 * and a hit locating a row and column.
 */
using System.Buffers.Text;
using System.Numerics;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so rows holding equal
/// contents in separate collections are unequal.
/// </summary>
public sealed record WebListBoxClientRow(
    long Index,
    string Key,
    IReadOnlyList<string> Cells,
    IReadOnlyList<bool> Checks,
    IReadOnlyList<int> Types,
    bool Selected,
    IReadOnlyDictionary<string, string> Paint);

/// <summary>
/// ClipLeft and ClipTop default to zero when omitted.
/// </summary>
public sealed record WebListBoxClientCell(
    long Row,
    int Column,
    double X,
    double Y,
    double Width,
    double Height,
    bool Header,
    double ClipLeft = 0,
    double ClipTop = 0);

public sealed record WebListBoxClientHit(long Row, int Column, double X, double Y, double Width, double Height);
