/*
 * Admits or refuses a browser's request to start uploading one file. Checks run from cheapest to
 * costliest. First the request must name a FileUploader control of the current activation and
 * carry well-formed fields. Then it must fit the per-file, per-selection and file-count limits.
 * Only then is _uploadSync taken to check identifier reuse and concurrent transfers, and to
 * reserve storage. An admitted upload reserves its bytes against the host-wide total and the
 * session total, and gets a private file opened for exclusive writing plus an incremental SHA-256
 * hash. It is then entered in _uploadsById, and the caller receives either the record or a refusal
 * outcome, never both.
 */
using System.Security.Cryptography;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.Uploads;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    /// <summary>Largest total of upload bytes that all sessions of this host hold at once.</summary>
    private const long MaximumSharedUploadStorageBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Checks a browser's request to upload one file against the page, the FileUploader and the
    /// upload limits, and on success records the upload with its private file and running hash.
    /// A refusal comes back as the admission message to send; an admitted record is Pending until
    /// the FileUploader's UploadRequested handler has run.
    /// </summary>
    private PreparedAdmission PrepareAdmissionOnVmThread(WebUploadBeginRequest request)
    {
        // Every refusal pairs a null record with an outcome that echoes the request's activation
        // and upload identifiers, so the browser can match the refusal to the upload it asked for.
        PreparedAdmission Refuse(string code, string message) => new(null!, new WebUploadBeginOutcome(true,
            new WebUploadAdmissionMessage(request.ActivationId, request.UploadId, code, code, message)));

        // A request sent before the page changed carries an old ActivationId and is refused here.
        // The control must also still exist, be a FileUploader and have a live instance.
        if (_current is null || _current.ActivationId != request.ActivationId
            || !_current.ById.TryGetValue(request.ControlId, out var state) || !state.IsFileUploader
            || state.Instance is not { } uploader)
            return Refuse(WebUploadRejection.Interrupted, "The upload's page or control is no longer active.");
        // A zero-byte file passes because only negative sizes are refused. SelectionTotalBytes
        // must be at least TotalBytes because the file is part of its selection. The digest must
        // be exactly 64 lowercase hex characters, so an uppercase digest is refused.
        if (!WebProtocolSerializer.IsUploadIdentifier(request.UploadId) || request.TotalBytes < 0
            || request.SelectionFileCount < 1 || request.SelectionTotalBytes < request.TotalBytes
            || request.Sha256.Length != 64 || !request.Sha256.All(char.IsAsciiHexDigitLower))
            return Refuse(WebUploadRejection.InvalidFile, "The upload request is invalid.");
        // The limit comparisons are strict, so a file exactly at MaximumFileSizeBytes is accepted.
        if (request.TotalBytes > _uploadLimits.MaximumFileSizeBytes)
            return Refuse(WebUploadRejection.FileTooLarge, "The file is larger than this host accepts.");
        if (request.SelectionTotalBytes > _uploadLimits.MaximumSelectionBytes)
            return Refuse(WebUploadRejection.TotalTooLarge, "The selected files are larger together than this host accepts.");
        if (request.SelectionFileCount > _uploadLimits.MaximumFileCount)
            return Refuse(WebUploadRejection.TooManyFiles, "More files were selected than this host accepts.");

        // Holding the lock makes the identifier check, the transfer count and the reservation one
        // step, so two concurrent admissions cannot both take the last slot.
        lock (_uploadSync)
        {
            // A reused identifier is refused rather than replacing the existing record. After
            // disposal every request is refused the same way.
            if (_uploadsDisposed || _uploadsById.ContainsKey(request.UploadId))
                return Refuse(WebUploadRejection.Interrupted, "The upload identifier is already in use.");
            // Pending records count as in progress, so an admitted upload holds a slot before its
            // first byte. With a limit of 4 and three uploading plus one pending, a fifth is
            // refused.
            if (_uploadsById.Values.Count(record => record.State is WebFileUploadStateValue.Pending or WebFileUploadStateValue.Uploading)
                >= _uploadLimits.MaximumConcurrentTransfers)
                return Refuse(WebUploadRejection.HostLimitExceeded, "Too many uploads are in progress.");
            // TotalBytes is reserved against the 4 GiB host-wide cap. Any later failure in this
            // method must give the reservation back, as the catch below does.
            if (!TryReserveUploadStorage(request.TotalBytes, MaximumSharedUploadStorageBytes))
                return Refuse(WebUploadRejection.StorageUnavailable, "The host has no room for the upload.");
            WebFileUploadRecord record;
            try
            {
                // CreatePrivatePath runs inside the try, so an IOException it throws also releases
                // the reservation.
                var path = _uploadStorage!.CreatePrivatePath("upload");
                // FileMode.CreateNew fails instead of reusing an existing file, and FileShare.None
                // keeps any other handle off the file while it is written.
                record = new WebFileUploadRecord
                {
                    UploadId = request.UploadId,
                    ActivationId = request.ActivationId,
                    ControlId = request.ControlId,
                    Uploader = uploader,
                    FileName = SanitiseUploadFileName(request.FileName),
                    ContentType = request.ContentType,
                    TotalBytes = request.TotalBytes,
                    ExpectedSha256 = request.Sha256,
                    TemporaryPath = path,
                    Stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None),
                    Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                    StorageReserved = true,
                };
            }
            catch (IOException)
            {
                // This gives back the shared reservation taken above. The session total has not
                // been raised yet, so nothing else needs undoing.
                System.Threading.Interlocked.Add(ref SharedStorageUploadBytes, -request.TotalBytes);
                return Refuse(WebUploadRejection.StorageUnavailable, "The host could not store the upload.");
            }
            // The session total grows only once the file exists, so a failed admission never
            // counts against it.
            _sessionUploadBytes += request.TotalBytes;
            _uploadsById.Add(request.UploadId, record);
            return new PreparedAdmission(record, null!);
        }
    }
}
