/*
 * Record types for web canvas messages: a ready acknowledgement, and a frame carrying bytes, a
 * hash string, revision counters and optional resource entries.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebCanvasReadyAcknowledgementMessage(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration);

public sealed record WebCanvasFrameResource(int Handle, string Sha256);

/// <summary>
/// Record equality compares Frame and Resources by reference, not by their contents.
/// </summary>
public sealed record WebCanvasFrameMessage(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration,
    long MetricsRevision,
    long FrameRevision,
    string Sha256,
    byte[] Frame,
    IReadOnlyList<WebCanvasFrameResource>? Resources = null);
