using System.Security.Cryptography;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Uploads;

/// <summary>
/// One browser file upload, from its request to its terminal state: who asked for it, how far it
/// has come, and the private file and running SHA-256 that receive its bytes.
/// </summary>
internal sealed class WebFileUploadRecord
{
    public required string UploadId { get; init; }
    public required long ActivationId { get; init; }
    public required Guid ControlId { get; init; }
    public required TelsarenInstance Uploader { get; init; }
    public required string FileName { get; init; }
    public string ContentType { get; init; } = "";
    public required long TotalBytes { get; init; }
    public required string ExpectedSha256 { get; init; }
    public WebFileUploadStateValue State { get; set; } = WebFileUploadStateValue.Pending;
    public WebFileUploadErrorValue ErrorCode { get; set; } = WebFileUploadErrorValue.None;
    public string ErrorMessage { get; set; } = "";
    public long BytesReceived { get; set; }
    public long LastNotifiedBytes { get; set; }
    public string? TemporaryPath { get; set; }
    public FileStream? Stream { get; set; }
    public IncrementalHash? Hash { get; set; }
    public Value? UploadValue { get; set; }
    public bool Admitted { get; set; }
    public bool CancelRequested { get; set; }
    public bool StorageReserved { get; set; }
    public bool EventValuesRetained { get; set; }
    public bool FinishedEventFired { get; set; }
}

/// <summary>A FileUploader control's upload state: the upload it is running, if any.</summary>
internal sealed class WebFileUploaderControlState
{
    public WebFileUploadRecord? Active { get; set; }
}

/// <summary>The host's upload limits; the browser is told them and every upload is held to them.</summary>
public sealed record WebUploadLimits
{
    public long MaximumFileSizeBytes { get; init; } = 100L * 1024 * 1024;
    public long MaximumSelectionBytes { get; init; } = 500L * 1024 * 1024;
    public int MaximumFileCount { get; init; } = 20;
    public int MaximumConcurrentTransfers { get; init; } = 3;

    public bool IsValid => MaximumFileSizeBytes > 0 && MaximumSelectionBytes >= MaximumFileSizeBytes
        && MaximumFileCount > 0 && MaximumConcurrentTransfers > 0;
}

/// <summary>
/// A session's private upload directory under the temporary folder (or a given root). Files are
/// created with fresh random names and the whole directory goes when the session ends.
/// </summary>
internal sealed class WebSessionUploadStorage : IDisposable
{
    private readonly string _directory;

    public WebSessionUploadStorage(Guid sessionId, string? storageRoot = null)
    {
        _directory = Path.Combine(storageRoot ?? Path.Combine(Path.GetTempPath(), "TelsarenWebUploads"),
            sessionId.ToString("N"));
    }

    /// <summary>A new unused path in the session's directory, named after its purpose.</summary>
    public string CreatePrivatePath(string purpose)
    {
        if (!OperatingSystem.IsWindows())
            Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        else
            Directory.CreateDirectory(_directory);
        return Path.Combine(_directory, purpose + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
    }

    public void DeleteFile(string path)
    {
        // Only files inside this session's directory are ever deleted.
        if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(_directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
