/*
 * Bundles a success flag with the activation instances, plus an optional deactivated instance id
 * or error text.
 */
namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// Result of listing licence activations.
/// </summary>
public sealed record LicenseActivationsResult(
    bool Success,
    IReadOnlyList<LicenseActivationInstance> Activations,
    string? DeactivatedInstanceId = null,
    string? Error = null)
{
    /// <summary>
    /// Failures carry an empty activation list rather than null, so callers can enumerate
    /// Activations without checking Success first.
    /// </summary>
    public static LicenseActivationsResult Failed(string error) => new(false, Array.Empty<LicenseActivationInstance>(), null, error);
}
