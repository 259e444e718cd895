namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// When a page's content stays visible after its connection drops. DuringReconnect is the
/// default: the content stays while the client tries to reconnect.
/// </summary>
public enum WebDisconnectContent
{
    DuringReconnect = 0,
}
