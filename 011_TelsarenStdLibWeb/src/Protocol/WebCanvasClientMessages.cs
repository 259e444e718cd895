/*
 * Immutable records address a canvas control by activation, control id and client generation.
 */
using System;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebCanvasRefreshMessage(long ActivationId, Guid ControlId, long ClientGeneration);

/// <summary>
/// Unlike the refresh record, this one derives from WebClientMessage and carries sequenced text
/// flagged as error.
/// </summary>
public sealed record WebCanvasOutputRequest(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration,
    long ClientSequence,
    string Text,
    bool IsError) : WebClientMessage;
