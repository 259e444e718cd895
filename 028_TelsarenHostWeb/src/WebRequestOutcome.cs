using Telsaren.StdLib.Web;

namespace Telsaren.Host.Web;

public enum WebRequestOutcomeKind
{
    Response,
    Unhandled,
    Saturated,
    HandlerError,
    DeadlineExceeded,
    ClientDisconnected,
    ShuttingDown,
}

/// <summary>
/// Describes the result of handling one Web request.
/// </summary>
public sealed record WebRequestOutcome(
    WebRequestOutcomeKind Kind,
    WebResponseData? Response)
{
    /// <summary>Creates a normal application response.</summary>
    public static WebRequestOutcome FromResponse(WebResponseData response)
        => new(WebRequestOutcomeKind.Response, response);

    /// <summary>No automatic Web service or application branch claimed the request.</summary>
    public static WebRequestOutcome Unhandled { get; }
        = new(WebRequestOutcomeKind.Unhandled, null);

    /// <summary>The request service had no queue slot.</summary>
    public static WebRequestOutcome Saturated { get; }
        = new(WebRequestOutcomeKind.Saturated, null);

    /// <summary>An Telsaren request handler faulted, timed out, or produced no response.</summary>
    public static WebRequestOutcome HandlerError { get; }
        = new(WebRequestOutcomeKind.HandlerError, null);

    /// <summary>The request deadline passed or the service is stopping.</summary>
    public static WebRequestOutcome Deadline { get; }
        = new(WebRequestOutcomeKind.DeadlineExceeded, null);

    /// <summary>The client aborted before the request handler completed.</summary>
    public static WebRequestOutcome Disconnected { get; }
        = new(WebRequestOutcomeKind.ClientDisconnected, null);

    /// <summary>Stable per-connection identity for outbound-only WebSockets.</summary>
    internal string? SocketIdentity { get; init; }
}
