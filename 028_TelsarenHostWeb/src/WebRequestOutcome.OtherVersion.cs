/*
 * Describes how a web request ended, as a kind plus a response that is set only for the Response
 * kind, and derives the request service's limits from an optional handler deployment. The
 * non-response outcomes are shared singletons.
 */
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web;

public sealed record WebRequestOutcome(
    WebRequestOutcomeKind Kind,
    WebResponseData? Response)
{
    public static WebRequestOutcome Unhandled { get; } = new(WebRequestOutcomeKind.Unhandled, null);

    public static WebRequestOutcome Saturated { get; } = new(WebRequestOutcomeKind.Saturated, null);

    public static WebRequestOutcome HandlerError { get; } = new(WebRequestOutcomeKind.HandlerError, null);

    public static WebRequestOutcome Deadline { get; } = new(WebRequestOutcomeKind.DeadlineExceeded, null);

    public static WebRequestOutcome Disconnected { get; } = new(WebRequestOutcomeKind.ClientDisconnected, null);

    public static WebRequestOutcome FromResponse(WebResponseData response) => new(
        WebRequestOutcomeKind.Response,
        response);
}

public sealed record WebRequestServicePolicy(
    int MaximumRequestBodyBytes,
    int MaximumResponseBytes,
    int QueueCapacity,
    TimeSpan RequestDeadline,
    int IsolateCount)
{
    /// <summary>
    /// A null deployment yields the defaults: a 1 MiB body, a 4 MiB response, 256 queued requests,
    /// 30 seconds and 2 isolates. Every value is clamped, so 0 becomes 1 and a 32 MiB body limit
    /// becomes 16 MiB.
    /// </summary>
    public static WebRequestServicePolicy FromDeployment(WebRequestHandlerDeployment? deployment) => new(
        MaximumRequestBodyBytes: Math.Clamp(deployment?.MaximumRequestBodyBytes ?? 1_048_576, 1, 16_777_216),
        MaximumResponseBytes: Math.Clamp(deployment?.MaximumResponseBytes ?? 4_194_304, 1, 16_777_216),
        QueueCapacity: Math.Clamp(deployment?.QueueCapacity ?? 256, 1, 4_096),
        RequestDeadline: TimeSpan.FromSeconds((long)Math.Clamp(deployment?.RequestDeadlineSeconds ?? 30, 1, 600)),
        IsolateCount: Math.Clamp(deployment?.IsolateCount ?? 2, 1, 16));
}
