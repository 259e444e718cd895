/*
 * Defines two immutable records for web protocol messages: a hello message describing a page (its
 * version, identity, title, theme and rendered controls, plus optional deployment, upload,
 * navigation and layout settings) and a smaller message holding session credentials.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Parameters after Controls are optional and take defaults.
/// </summary>
public sealed record WebHelloMessage(
    int ProtocolVersion,
    long ActivationId,
    Guid PageSourceId,
    string PageName,
    string Title,
    WebThemePayload Theme,
    IReadOnlyList<WebRenderControl> Controls,
    string SessionIdentifier = "",
    string ReconnectTicket = "",
    Deployment.WebCanvasClientDeployment? CanvasClient = null,
    IReadOnlyList<Deployment.WebImageAssetDeployment>? Images = null,
    WebUploadLimitsPayload? UploadLimits = null,
    NavigationBar.WebNavigationFrame? NavigationFrame = null,
    Controls.WebPageWidth PageWidth = global::Telsaren.StdLib.Web.Controls.WebPageWidth.Contained,
    int? ExtraWideThreshold = null,
    Controls.WebDisconnectContent DisconnectContent = global::Telsaren.StdLib.Web.Controls.WebDisconnectContent.DuringReconnect);

/// <summary>
/// Holds the same two session fields that WebHelloMessage also carries, on their own.
/// </summary>
public sealed record WebSessionCredentialsMessage(string SessionIdentifier, string ReconnectTicket);
