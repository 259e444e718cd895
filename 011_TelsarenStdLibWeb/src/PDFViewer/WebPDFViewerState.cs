/*
 * Holds uploaded PDF bytes in memory for the session and tracks each viewer's load state.
 * WebPdfDocumentStore guards its dictionary and running byte total with one lock. CanAdmit checks
 * the size limits, Publish adds a document with a random id and SHA-256 hash after dropping the
 * control's earlier ones, and TryServe returns bytes only to the owning control. WebPdfViewerData
 * carries the per-viewer fields and, together with the control's properties, turns them into a
 * snapshot.
 */
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web.PDFViewer;

public sealed class WebPdfDocument
{
    public required string DocumentId { get; init; }
    public required byte[] Bytes { get; init; }
    public required string FileName { get; init; }
    public required string Sha256 { get; init; }
    public required Guid ControlId { get; init; }
    public required long Generation { get; init; }

    /// <summary>
    /// Built fresh on each read from the stored fields; ByteLength is the array length.
    /// </summary>
    public WebPdfDocumentDescriptor Descriptor =>
        new(DocumentId, FileName, Bytes.Length, Sha256);
}

public sealed class WebPdfDocumentStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, WebPdfDocument> _documents = new(StringComparer.Ordinal);
    private readonly System.Security.Cryptography.RandomNumberGenerator _random =
        System.Security.Cryptography.RandomNumberGenerator.Create();
    /// <summary>
    /// Sum of Bytes.Length over the stored documents, updated under _gate by Publish, revocation
    /// and Clear.
    /// </summary>
    private long _residentBytes;

    public int Count { get { lock (_gate) return _documents.Count; } }
    public long ResidentBytes { get { lock (_gate) return _residentBytes; } }

    /// <summary>
    /// Documents already held by the same control count as reclaimable, since Publish drops them.
    /// Example: 60 MiB resident, 10 MiB of it from this control, plus 14 MiB new gives 64 MiB. That
    /// equals MaximumSessionDocumentBytes and is admitted. The rejection text names the limit that
    /// was hit.
    /// </summary>
    public bool CanAdmit(Guid controlId, long byteLength, out string rejection)
    {
        rejection = "";
        if (byteLength <= 0) { rejection = "empty"; return false; }
        if (byteLength > WebPdfViewerProtocol.MaximumDocumentBytes) { rejection = "document"; return false; }
        lock (_gate)
        {
            var reclaimable = _documents.Values.Where(document => document.ControlId == controlId)
                .Sum(document => (long)document.Bytes.Length);
            if (_residentBytes - reclaimable + byteLength >
                WebPdfViewerProtocol.MaximumSessionDocumentBytes) { rejection = "session"; return false; }
        }
        return true;
    }

    public WebPdfDocument Publish(Guid controlId, long generation, string fileName, byte[] bytes)
    {
        // The hash is computed before taking the lock, as 64 lowercase hex characters.
        var document = new WebPdfDocument
        {
            DocumentId = NewDocumentId(),
            Bytes = bytes, FileName = fileName,
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
            ControlId = controlId, Generation = generation
        };
        lock (_gate)
        {
            // Dropping the control's older documents first leaves only the new document stored for
            // this control.
            RevokeControlLocked(controlId);
            _documents[document.DocumentId] = document;
            _residentBytes += bytes.Length;
        }
        return document;
    }

    public void RevokeForControl(Guid controlId) { lock (_gate) RevokeControlLocked(controlId); }

    /// <summary>
    /// Unlike TryServeAny, an id held by a different control is reported as not found.
    /// </summary>
    public bool TryServe(string? documentId, Guid controlId, out WebPdfDocument? document)
    {
        lock (_gate)
        {
            if (_documents.TryGetValue(documentId ?? "", out var candidate) && candidate.ControlId == controlId)
            { document = candidate; return true; }
        }
        document = null;
        return false;
    }

    public bool TryServeAny(string? documentId, out WebPdfDocument? document)
    {
        lock (_gate)
        {
            if (_documents.TryGetValue(documentId ?? "", out var candidate)) { document = candidate; return true; }
        }
        document = null;
        return false;
    }

    public void Clear() { lock (_gate) { _documents.Clear(); _residentBytes = 0; } }

    private void RevokeControlLocked(Guid controlId)
    {
        // The ids are copied to an array first because removing from a Dictionary while
        // enumerating its values throws.
        foreach (var id in _documents.Values.Where(d => d.ControlId == controlId).Select(d => d.DocumentId).ToArray())
        {
            _residentBytes -= _documents[id].Bytes.Length;
            _documents.Remove(id);
        }
    }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex id; a collision with a stored id draws
    /// again.
    /// </summary>
    private string NewDocumentId()
    {
        for (;;)
        {
            var bytes = new byte[16];
            _random.GetBytes(bytes);
            var id = Convert.ToHexString(bytes).ToLowerInvariant();
            lock (_gate) if (!_documents.ContainsKey(id)) return id;
        }
    }
}

internal sealed class WebPdfViewerData
{
    public Guid DocumentOwnerId { get; } = Guid.NewGuid();
    public long Generation;
    public string DocumentName = "";
    public WebPdfLoadPhase Phase;
    public WebPdfDocumentDescriptor? Document;
    public bool Resolving;
    public Timer? Deadline;

    /// <summary>
    /// checked makes the narrowing casts throw OverflowException when a long property exceeds
    /// Int32. The Loading and Loaded flags are derived from Phase; the rest are read from the
    /// control's properties.
    /// </summary>
    public WebPdfViewerStateSnapshot CreateSnapshot(WebControlState state) => checked(new WebPdfViewerStateSnapshot(
        state.Id, Generation, Document, Phase == WebPdfLoadPhase.Loading,
        Phase == WebPdfLoadPhase.Loaded, (int)state.GetProperty("PageCount").IntegerValue,
        (int)state.GetProperty("PageIndex").IntegerValue, state.GetProperty("EffectiveZoom").DoubleValue,
        (int)state.GetProperty("ErrorCode").IntegerValue, state.GetProperty("ErrorMessage").StringValue,
        state.GetProperty("ResourceName").StringValue, state.GetProperty("ShowToolbar").BooleanValue,
        state.GetProperty("ShowDownloadButton").BooleanValue, state.GetProperty("Zoom").DoubleValue,
        (int)state.GetProperty("ZoomMode").IntegerValue));
}
