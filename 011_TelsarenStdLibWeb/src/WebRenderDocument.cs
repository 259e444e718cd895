/*
 * Holds one rendered page activation as an immutable record: identifiers, name, title and
 * controls, plus layout options defaulting to contained width and reconnect-time disconnect
 * content.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.StdLib.Web;

public sealed record WebRenderDocument(
    long ActivationId,
    Guid PageSourceId,
    string PageName,
    string Title,
    IReadOnlyList<WebRenderControl> Controls,
    WebNavigationFrame? NavigationFrame = null,
    WebPageWidth PageWidth = WebPageWidth.Contained,
    int? ExtraWideThreshold = null,
    WebDisconnectContent DisconnectContent =
        WebDisconnectContent.DuringReconnect);
