/*
 * Declares a message record holding one canvas picture's identifiers, revisions, size, scale, MIME
 * type, SHA-256 hash and raw bytes.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// BaseHandle, BaseSha256 and BodySha256 default to null and PatchX and PatchY to zero, so callers
/// may leave them out.
/// </summary>
public sealed record WebCanvasPictureResourceMessage(
    long ActivationId,
    Guid ControlId,
    long ClientGeneration,
    long FrameRevision,
    int Handle,
    double Width,
    double Height,
    double ScaleFactor,
    string MimeType,
    string Sha256,
    byte[] Data,
    int? BaseHandle = null,
    string? BaseSha256 = null,
    int PatchX = 0,
    int PatchY = 0,
    string? BodySha256 = null);
