namespace Telsaren.Studio.Services;

/// <summary>
/// The host-neutral outcome of attempting to apply a structural fix.
/// </summary>
/// <param name="Success">Whether the complete repair was applied.</param>
/// <param name="Error">A concrete reason the fix could not be applied.</param>
public sealed record DiagnosticFixApplicationResult(bool Success, string? Error)
{
    /// <summary>The successful result.</summary>
    public static readonly DiagnosticFixApplicationResult Applied = new(true, "");

    /// <summary>
    /// Rejections carry their reason, while Applied uses an empty string rather than null for
    /// Error.
    /// </summary>
    public static DiagnosticFixApplicationResult Rejected(string error) => new(false, error);
}
