namespace Telsaren.Studio.Services;

/// <summary>
/// The native mobile runtime files read for a deployment, by path, or the diagnostic code and
/// message that say why they could not be used (then Files is empty).
/// </summary>
internal sealed record MobileNativeAssetSnapshot(
    IReadOnlyDictionary<string, byte[]> Files,
    string? DiagnosticCode,
    string Message)
{
    public bool IsValid => DiagnosticCode is null;
}
