/*
 * Records for a preview asset manifest listing each file's path, length and SHA-256, and for the
 * outcome of locating a bundled host.
 */
namespace Telsaren.Studio.Services;
internal sealed record MobilePreviewAssetManifest
{
 public int SchemaVersion{get;init;}public required string StudioVersion{get;init;}public required string Rid{get;init;}public required List<MobilePreviewAssetFile> Files{get;init;}
}
internal sealed record MobilePreviewAssetFile{public required string Path{get;init;}public long Length{get;init;}public required string Sha256{get;init;}}
internal sealed record MobilePreviewAssetResult(BundledHost? Host,string Fingerprint,string? DiagnosticCode,string Message,string DetectedStudioVersion="",string DetectedRid="")
{internal bool IsReady=>Host is not null&&DiagnosticCode is null;}
