/*
 * Describes what a browser-bridge event dispatch returns, plus an exception for using the bridge
 * after the runtime has ended. Static factories build each outcome. Applied carries a patch batch
 * tagged with an activation id. Replaced also reports Applied status but carries a whole
 * replacement document. Every other outcome carries only its status, except RuntimeErrorResult,
 * which also carries the error.
 */
namespace Telsaren.StdLib.Web;

/// <summary>Result returned by the C# browser-bridge baseline after applying an event.</summary>
public sealed record WebDispatchResult
{
    /// <summary>
    /// Parameter names match the properties so that named arguments in the factories line up.
    /// Handled defaults to null, and only Applied ever sets it.
    /// </summary>
    public WebDispatchResult(
        WebDispatchStatus Status,
        WebPatchBatch? Patches,
        WebRenderDocument? Replacement,
        WebRuntimeError? Error,
        bool? Handled = null)
    {
        this.Status = Status;
        this.Patches = Patches;
        this.Replacement = Replacement;
        this.Error = Error;
        this.Handled = Handled;
    }

    public WebDispatchStatus Status { get; init; }
    public WebPatchBatch? Patches { get; init; }
    public WebRenderDocument? Replacement { get; init; }
    public WebRuntimeError? Error { get; init; }
    public bool? Handled { get; init; }

    /// <summary>
    /// Allows positional deconstruction such as var (status, patches, replacement, error, handled)
    /// = result, in constructor order.
    /// </summary>
    public void Deconstruct(
        out WebDispatchStatus Status,
        out WebPatchBatch? Patches,
        out WebRenderDocument? Replacement,
        out WebRuntimeError? Error,
        out bool? Handled)
    {
        Status = this.Status;
        Patches = this.Patches;
        Replacement = this.Replacement;
        Error = this.Error;
        Handled = this.Handled;
    }

    /// <summary>
    /// Pairs the activation id with the patch list in one WebPatchBatch, and passes the list in
    /// unchanged.
    /// </summary>
    public static WebDispatchResult Applied(long activationId, IReadOnlyList<WebPatch> patches, bool? handled = null)
        => new(WebDispatchStatus.Applied, new WebPatchBatch(activationId, patches), Replacement: null, Error: null, handled);

    /// <summary>
    /// Has the same status as a patch result, so callers must check whether Replacement or Patches
    /// is non-null to tell the two apart.
    /// </summary>
    public static WebDispatchResult Replaced(WebRenderDocument replacement)
        => new(WebDispatchStatus.Applied, Patches: null, replacement, Error: null);

    public static WebDispatchResult StalePage()
        => new(WebDispatchStatus.StalePage, Patches: null, Replacement: null, Error: null);

    public static WebDispatchResult UnknownControl()
        => new(WebDispatchStatus.UnknownControl, Patches: null, Replacement: null, Error: null);

    public static WebDispatchResult InvalidEvent()
        => new(WebDispatchStatus.InvalidEvent, Patches: null, Replacement: null, Error: null);

    public static WebDispatchResult InvalidSequence()
        => new(WebDispatchStatus.InvalidSequence, Patches: null, Replacement: null, Error: null);

    /// <summary>
    /// The only failure factory that carries a payload.
    /// </summary>
    public static WebDispatchResult RuntimeErrorResult(WebRuntimeError error)
        => new(WebDispatchStatus.RuntimeError, Patches: null, Replacement: null, error);

    public static WebDispatchResult Cancelled()
        => new(WebDispatchStatus.Cancelled, Patches: null, Replacement: null, Error: null);
}

/// <summary>Raised internally when a detached/cancelled bridge is used after runtime disposal.</summary>
public sealed class WebRuntimeEndedException : Exception
{
    /// <summary>
    /// Takes only a message and has no inner-exception overload.
    /// </summary>
    public WebRuntimeEndedException(string message)
        : base(message)
    {
    }
}
