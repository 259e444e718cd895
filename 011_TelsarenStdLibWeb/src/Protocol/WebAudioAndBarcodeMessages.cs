/*
 * Immutable records hold audio player state and barcode scan prompts, along with the audio reports
 * and scan results that derive from WebClientMessage and so count as client messages.
 */
namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// ResourceRevision is the only optional field and defaults to 0 when a caller omits it; every
/// other field must be given.
/// </summary>
public sealed record WebAudioPlayerState(
    string Id,
    long Revision,
    string ResourceName,
    string Url,
    string Action,
    double Position,
    double Volume,
    bool Loop,
    long PlayRevision,
    long SeekRevision,
    long ResourceRevision = 0);

public sealed record WebAudioPlayersMessage(long ActivationId, IReadOnlyList<WebAudioPlayerState> Players);

public sealed record WebAudioReportRequest(long ActivationId, string PlayerId, long Revision, long Sequence, string Kind, double Position, double Duration, string? Error) : WebClientMessage;

public sealed record WebBarcodeScanShowMessage(string ScanId, long ActivationId, string Format, string PreferredCameraId);

public sealed record WebBarcodeScanResultRequest(string ScanId, long ActivationId, string Status, string? Text, string? Format, string? CameraId) : WebClientMessage;
