namespace Telsaren.Studio.Services.MobileHost;

internal sealed partial record MobileSetupActionResult
{
    /// <summary>A setup action refused before any tool ran; the message is its output.</summary>
    internal static MobileSetupActionResult FailureResult(string message) =>
        new(false, -1, message, false, false, message);
}
