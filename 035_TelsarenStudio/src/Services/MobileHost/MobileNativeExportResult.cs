/*
 * Carries a native export outcome: the artifact paths and deployment marker on success, otherwise
 * a failure code and message or a cancellation flag.
 */
using Telsaren.Studio.Models.MobileDesigner;
namespace Telsaren.Studio.Services.MobileHost;
/// <summary>Secret-free result of the native Xcode export primitive.</summary>
internal sealed record MobileNativeExportResult(
    bool Succeeded,
    bool Cancelled,
    string? AppBundlePath,
    string? ArchivePath,
    string? IpaPath,
    string? SymbolsPath,
    MobileDeploymentMarker? Marker,
    string? FailureCode,
    string? FailureMessage)
{
    /// <summary>
    /// Succeeded stays false and every path and the marker stay null; WasCancelled sets Cancelled
    /// instead and leaves the code and message null.
    /// </summary>
    internal static MobileNativeExportResult Failed(string code, string message) =>
        new(false, false, null, null, null, null, null, code, message);
    internal static MobileNativeExportResult WasCancelled() =>
        new(false, true, null, null, null, null, null, null, null);
}
