/*
 * Holds one test's state: its identity, phase, captured output, warnings and a temporary folder
 * created on first request. Capture keeps all output within one UTF-8 byte budget, trims the chunk
 * that crosses it at a character boundary, and adds a single truncation marker, after which later
 * text is dropped. GetOrCreateTemporaryFolder creates a uniquely named folder under the root once
 * and returns it on every later call. Dispose deletes that folder unless KeepTemporaryFiles is set
 * or deletion fails; in either case RetainedTemporaryPath records it, and a failure also adds a
 * warning. Requesting the folder after Dispose throws ObjectDisposedException.
 */
namespace Telsaren.Testing;

public sealed class TestExecutionContext : IDisposable
{
    public const int DefaultMaximumOutputBytes = 1_048_576;

    private readonly string _temporaryRoot;
    private readonly int _maximumOutputBytes;
    private string? _temporaryFolder;
    private bool _disposed;
    private int _capturedOutputBytes;
    private bool _outputTruncated;

    public TestExecutionContext(
        string stableId,
        string displayName,
        string? temporaryRoot = null,
        bool keepTemporaryFiles = false,
        int maximumOutputBytes = DefaultMaximumOutputBytes)
    {
        StableId = stableId;
        DisplayName = displayName;
        KeepTemporaryFiles = keepTemporaryFiles;
        // A negative limit is clamped to 0, so every non-empty capture then yields only the
        // truncation marker.
        _maximumOutputBytes = Math.Max(0, maximumOutputBytes);
        _temporaryRoot = temporaryRoot ?? Path.Combine(Path.GetTempPath(), "Telsaren", "Tests");
    }

    public string StableId { get; }
    public string DisplayName { get; }
    public bool KeepTemporaryFiles { get; }
    public TestExecutionPhase Phase { get; set; }
    public List<TestOutputChunk> Output { get; } = [];
    public List<TestWarning> Warnings { get; } = [];
    public string? RetainedTemporaryPath { get; private set; }
    public bool OutputTruncated => _outputTruncated;

    public string GetOrCreateTemporaryFolder()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The same folder is returned for the whole test, so files written in one phase are
        // visible in later phases.
        if (_temporaryFolder is not null)
        {
            return _temporaryFolder;
        }
        Directory.CreateDirectory(_temporaryRoot);
        _temporaryFolder = Path.Combine(
            _temporaryRoot,
            $"{Sanitise(StableId, 40)}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_temporaryFolder);
        // Restricting permissions is best effort and never fails folder creation.
        TryRestrictPermissions(_temporaryFolder);
        return _temporaryFolder;
    }

    public void Log(string text) => Capture(TestOutputKind.Log, text);

    public void Capture(TestOutputKind kind, string text)
    {
        // Empty or null text is ignored before any budget check, so it can neither add a chunk nor
        // trigger the marker.
        if (_outputTruncated || string.IsNullOrEmpty(text))
        {
            return;
        }
        int remaining = _maximumOutputBytes - _capturedOutputBytes;
        if (remaining <= 0)
        {
            AddTruncationChunk(kind);
            return;
        }
        // The budget counts UTF-8 bytes, not characters, so multibyte text uses it up faster.
        int textBytes = System.Text.Encoding.UTF8.GetByteCount(text);
        if (textBytes <= remaining)
        {
            Output.Add(new TestOutputChunk(kind, text, DateTimeOffset.UtcNow, false));
            _capturedOutputBytes += textBytes;
            return;
        }
        // The capacity is in characters while remaining is in bytes, so taking the smaller value
        // gives a safe upper bound.
        var retained = new System.Text.StringBuilder(Math.Min(text.Length, remaining));
        int retainedBytes = 0;
        // Walking whole runes keeps a multibyte sequence or surrogate pair from being split. With
        // 3 bytes remaining and "aé€", 'a' (1) and 'é' (2) fit, '€' (3) does not, and "aé" is
        // kept.
        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            int seqLen = rune.Utf8SequenceLength;
            if (retainedBytes + seqLen > remaining)
            {
                break;
            }
            retained.Append(rune.ToString());
            retainedBytes += seqLen;
        }
        // If even the first rune does not fit, no partial chunk is added and only the marker
        // follows.
        if (retained.Length > 0)
        {
            Output.Add(new TestOutputChunk(kind, retained.ToString(), DateTimeOffset.UtcNow, false));
        }
        _capturedOutputBytes += retainedBytes;
        AddTruncationChunk(kind);
    }

    private void AddTruncationChunk(TestOutputKind kind)
    {
        if (_outputTruncated)
        {
            return;
        }
        // The flag is set before the marker is added, and the marker's own bytes are not counted
        // against the budget.
        _outputTruncated = true;
        Output.Add(new TestOutputChunk(
            kind,
            $"\n[output truncated after {FormatByteLimit(_maximumOutputBytes)}]\n",
            DateTimeOffset.UtcNow,
            true));
    }

    private static string FormatByteLimit(int bytes)
    {
        // Examples: 2097152 gives "2 MiB", 3072 gives "3 KiB", 1500 gives "1500 bytes", and 0
        // gives "0 bytes".
        if (bytes >= DefaultMaximumOutputBytes && bytes % DefaultMaximumOutputBytes == 0)
        {
            return $"{bytes / DefaultMaximumOutputBytes} MiB";
        }
        if (bytes >= 1024 && bytes % 1024 == 0)
        {
            return $"{bytes / 1024} KiB";
        }
        return $"{bytes} bytes";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second Dispose does nothing even when the first deletion
        // failed.
        _disposed = true;
        if (_temporaryFolder is null || !Directory.Exists(_temporaryFolder))
        {
            return;
        }
        if (KeepTemporaryFiles)
        {
            RetainedTemporaryPath = _temporaryFolder;
            return;
        }
        try
        {
            Directory.Delete(_temporaryFolder, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that could not be deleted is reported through RetainedTemporaryPath and a
            // warning, not rethrown.
            RetainedTemporaryPath = _temporaryFolder;
            Warnings.Add(new TestWarning(
                $"The temporary test folder could not be removed: {error.Message}",
                _temporaryFolder));
        }
    }

    private static string Sanitise(string value, int maximumLength)
    {
        HashSet<char> invalid = [.. Path.GetInvalidFileNameChars()];
        // Each invalid character becomes '_' one for one, so the length does not change before the
        // cut.
        string sanitized = new([.. value.Select(ch => invalid.Contains(ch) ? '_' : ch)]);
        return sanitized.Length <= maximumLength ? sanitized : sanitized[..maximumLength];
    }

    private static void TryRestrictPermissions(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // This limits the folder to owner read, write and execute only.
            File.SetUnixFileMode(
                directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception error) when (error is PlatformNotSupportedException or
                                       UnauthorizedAccessException or
                                       IOException)
        {
            // Permission hardening remains defence in depth after successful creation.
        }
    }
}
