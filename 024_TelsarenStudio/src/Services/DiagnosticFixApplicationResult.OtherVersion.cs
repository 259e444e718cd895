namespace Telsaren.Studio.Services;

/// <summary>
/// Outcome of applying diagnostic fixes.
/// </summary>
public sealed record DiagnosticFixApplicationResult(bool Success, string Error)
{
    /// <remarks>The applied outcome needs no message of its own.</remarks>
    public static readonly DiagnosticFixApplicationResult Applied = new(true, "");

    /// <summary>
    /// Rejected outcomes always carry a message explaining the failure.
    /// </summary>
    public static DiagnosticFixApplicationResult Rejected(string error) => new(false, error);
}
