/*
 * Declares immutable positional records, all but the last deriving from WebClientMessage, that
 * carry readiness, browser events, canvas size and scale, image load failures and disconnection.
 * The last record stands alone and groups upload size and count limits.
 */
using System;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebReadyMessage(int ProtocolVersion, string NotificationPermission) : WebClientMessage;

public sealed record WebEventRequest(WebBrowserEvent Event) : WebClientMessage;

public sealed record WebCanvasReadyRequest(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration,
    double Width,
    double Height,
    double ScaleFactor,
    long MetricsRevision = 1)
    : WebClientMessage;

/// <summary>
/// Has the same fields as WebCanvasReadyRequest but is a separate type, so record equality never
/// treats the two as equal. MetricsRevision defaults to 1 when omitted.
/// </summary>
public sealed record WebCanvasMetricsRequest(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration,
    double Width,
    double Height,
    double ScaleFactor,
    long MetricsRevision = 1)
    : WebClientMessage;

public sealed record WebImageLoadErrorRequest(
    long ActivationId,
    Guid ControlId,
    string LogicalName) : WebClientMessage;

public sealed record WebClientDisconnectedMessage : WebClientMessage;

public sealed record WebUploadLimitsPayload(
    long MaximumFileSizeBytes,
    long MaximumSelectionBytes,
    int MaximumFileCount,
    int MaximumConcurrentUploads);
