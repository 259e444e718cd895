/*
 * Immutable record types for a page protocol: a full page message with theme, controls and
 * optional deployments, a patch message batching per-control operations, and an event result
 * message; each message except the individual patch operation carries an ActivationId.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Omitted optional members are null, except PageWidth and DisconnectContent, which default to
/// Contained and DuringReconnect.
/// </summary>
public sealed record WebPageMessage(
    int ProtocolVersion,
    long ActivationId,
    Guid PageSourceId,
    string PageName,
    string Title,
    WebThemePayload Theme,
    IReadOnlyList<WebRenderControl> Controls,
    WebCanvasClientDeployment? CanvasClient = null,
    IReadOnlyList<WebImageAssetDeployment>? Images = null,
    WebUploadLimitsPayload? UploadLimits = null,
    WebNavigationFrame? NavigationFrame = null,
    WebPageWidth PageWidth = WebPageWidth.Contained,
    int? ExtraWideThreshold = null,
    WebDisconnectContent DisconnectContent = WebDisconnectContent.DuringReconnect);

/// <summary>
/// Records compare by value across all six fields; Index defaults to null when omitted.
/// </summary>
public sealed record WebProtocolPatchOperation(
    long Sequence,
    Guid ControlId,
    WebPatchOperationKind Operation,
    string? Property,
    WebPropertyValue? Value,
    int? Index = null);

public sealed record WebPatchMessage(
    long ActivationId,
    IReadOnlyList<WebProtocolPatchOperation> Operations);

/// <summary>
/// Echoes the control and the client's sequence number with a Handled flag.
/// </summary>
public sealed record WebEventResultMessage(
    long ActivationId,
    Guid ControlId,
    long ClientSequence,
    bool Handled);
