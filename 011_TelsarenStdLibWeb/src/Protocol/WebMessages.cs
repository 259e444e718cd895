/*
 * Declares immutable positional message records: a picture download and two client requests about
 * canvas frames.
 */
using System;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Record equality compares Data by array reference, not by contents.
/// </summary>
public sealed record WebPictureDownloadMessage(long ActivationId, string DownloadId, string FileName,
    string MimeType, string Sha256, byte[] Data);

/// <summary>
/// Only the two canvas requests derive from WebClientMessage.
/// </summary>
public sealed record WebCanvasFrameAcknowledgementRequest(long ActivationId, Guid ControlId, long ClientGeneration,
    long MetricsRevision, long FrameRevision, string Sha256, bool Presented, int DeliveryWindow) : WebClientMessage;

public sealed record WebCanvasFrameResynchroniseRequest(long ActivationId, Guid ControlId,
    long ClientGeneration) : WebClientMessage;
