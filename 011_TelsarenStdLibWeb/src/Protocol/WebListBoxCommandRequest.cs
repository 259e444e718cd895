/*
 * Client message carrying one list-box operation and its row, column and text arguments.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// The last five parameters are optional and may be omitted; TargetColumn defaults to -1 and the
/// others to zero.
/// </summary>
public sealed record WebListBoxCommandRequest(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    long Revision,
    string Operation,
    long Row,
    long LastRow,
    int Column,
    string Key,
    string Text,
    bool Flag,
    bool Additive,
    long GeometryRevision = 0,
    double X = 0,
    double Y = 0,
    int TargetColumn = -1,
    double Width = 0) : WebClientMessage;
