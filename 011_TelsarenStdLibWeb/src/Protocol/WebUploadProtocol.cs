/*
 * Records for a chunked file-upload exchange: three requests derived from WebClientMessage begin,
 * complete or cancel an upload, and two replies carry an admission outcome and a byte-count
 * acknowledgement. All messages share ActivationId and UploadId, which tie replies to their
 * request.
 */
using System;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Carries both selection-wide totals and this file's size, hash and chunk size.
/// </summary>
public sealed record WebUploadBeginRequest(long ActivationId, Guid ControlId, string UploadId, string SelectionId, int SelectionFileCount, long SelectionTotalBytes, string FileName, string ContentType, long TotalBytes, string Sha256, int ChunkSize) : WebClientMessage;

public sealed record WebUploadCompleteRequest(long ActivationId, Guid ControlId, string UploadId) : WebClientMessage;

public sealed record WebUploadCancelRequest(long ActivationId, Guid ControlId, string UploadId) : WebClientMessage;

/// <summary>
/// Outcome is meant to be one of the WebUploadRejection strings; ErrorCode and ErrorMessage default
/// to null.
/// </summary>
public sealed record WebUploadAdmissionMessage(long ActivationId, string UploadId, string Outcome, string? ErrorCode = null, string? ErrorMessage = null);

public static class WebUploadRejection
{
    public const string Accepted = "accepted";
    public const string Cancelled = "cancelled";
    public const string FileTooLarge = "FileTooLarge";
    public const string TotalTooLarge = "TotalTooLarge";
    public const string TooManyFiles = "TooManyFiles";
    public const string FileTypeNotAccepted = "FileTypeNotAccepted";
    public const string HostLimitExceeded = "HostLimitExceeded";
    public const string StorageUnavailable = "StorageUnavailable";
    public const string Interrupted = "Interrupted";
    public const string InvalidFile = "InvalidFile";
    public const string Unknown = "Unknown";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Accepted" fails while "accepted" passes.
    /// </summary>
    public static bool IsValid(string outcome) => outcome is Accepted or Cancelled or FileTooLarge or TooManyFiles or TotalTooLarge or FileTypeNotAccepted or HostLimitExceeded or StorageUnavailable or Interrupted or InvalidFile or Unknown;
}

public sealed record WebUploadAckMessage(long ActivationId, string UploadId, long BytesReceived, bool Continue);
