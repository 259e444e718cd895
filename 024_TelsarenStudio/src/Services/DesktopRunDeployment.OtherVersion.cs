using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Owns the <c>telsaren_run_&lt;id&gt;</c> directory of a desktop <c>telsaren run</c>, from
/// <see cref="Create"/> until <see cref="Dispose"/>. It also owns the run's liveness: an
/// exclusive handle on a sibling ownership file, into which the launched host's
/// <see cref="Process.Id"/> and <see cref="Process.StartTime"/> are written. A deployment whose
/// ownership file is not held open and whose recorded host is no longer alive may be reclaimed
/// by another invocation.
/// </summary>
internal sealed class DesktopRunDeployment : IDisposable
{
    /// <summary>The prefix that names both deployments and liveness files.</summary>
    internal const string DirectoryPrefix = "telsaren_run_";

    /// <summary>The suffix that turns a deployment directory's path into that deployment's liveness file.</summary>
    internal const string OwnershipFileSuffix = ".desktop-owner";

    private readonly FileStream _ownership;
    private bool _hostMayBeRunning;

    private DesktopRunDeployment(string directoryPath, FileStream ownership)
    {
        DirectoryPath = directoryPath;
        _ownership = ownership;
    }

    /// <summary>The directory on disk: <c>&lt;tempRoot&gt;/telsaren_run_&lt;id&gt;</c>.</summary>
    internal string DirectoryPath { get; }

    /// <summary>
    /// Opens the ownership file before the directory exists, so a racing reclaimer can never see
    /// the directory bare; and releases the handle if the directory cannot be created, so a failed
    /// open leaves nothing behind.
    /// </summary>
    internal static DesktopRunDeployment Create(string tempRoot)
    {
        Directory.CreateDirectory(tempRoot);
        string path = Path.Combine(tempRoot, $"{DirectoryPrefix}{Guid.NewGuid():N}");
        // CreateNew throws if the file already exists, so two runs can never share one ownership
        // file.
        var ownership = new FileStream(
            OwnershipPath(path), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var deployment = new DesktopRunDeployment(path, ownership);
        try
        {
            Directory.CreateDirectory(path);
            return deployment;
        }
        catch
        {
            deployment.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Records the launched host in the ownership file. From here on this instance no longer
    /// deletes the deployment on dispose, since the host may still be using it.
    /// </summary>
    internal void RecordHost(Process process)
    {
        // Set before the start time is read, so even an early return keeps Dispose from deleting a
        // directory the host may have touched.
        _hostMayBeRunning = true;
        long startedAt;
        // StartTime can throw once the process is gone; the filter rethrows when the process is
        // still running, so only a genuine early exit leaves the file empty.
        try { startedAt = process.StartTime.ToUniversalTime().Ticks; }
        catch (Exception ex) when ((ex is InvalidOperationException or Win32Exception) && process.HasExited)
        {
            // The process ended before its identity could be observed; nothing is recorded.
            return;
        }
        // leaveOpen keeps the ownership handle alive after the writer is disposed, so the
        // exclusive lock lasts until Dispose.
        using var writer = new BinaryWriter(_ownership, Encoding.UTF8, leaveOpen: true);
        writer.Write(process.Id);
        writer.Write(startedAt);
    }

    /// <summary>Marks process cleanup as observed, making explicit deletion safe.</summary>
    internal void ConfirmHostExit() => _hostMayBeRunning = false;

    /// <summary>
    /// Best effort: a failed delete is swallowed, never rethrown, and the ownership handle is
    /// released either way so that a later <see cref="ReclaimDirectory"/> can remove what is left.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (!_hostMayBeRunning)
                Directory.Delete(DirectoryPath, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally
        {
            // Releasing the handle lets the sweep's exclusive open succeed.
            _ownership.Dispose(); // free this run to the sweep whether or not the directory went
        }

        // Only once the host is gone and the directory with it.
        if (!_hostMayBeRunning && !Directory.Exists(DirectoryPath))
        {
            try { File.Delete(OwnershipPath(DirectoryPath)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Removes a deployment and its liveness file when no live owner holds it.
    /// </summary>
    internal static void ReclaimDirectory(string directoryPath)
    {
        string ownershipPath = OwnershipPath(directoryPath);
        if (HasLiveOwner(ownershipPath))
            return;
        // The directory goes first so that a failure here leaves the ownership file for a later
        // sweep to find.
        Directory.Delete(directoryPath, recursive: true);
        File.Delete(ownershipPath);
    }

    /// <summary>
    /// Removes an orphaned liveness file whose deployment directory no longer exists.
    /// </summary>
    internal static void ReclaimOwnershipFile(string ownershipPath)
    {
        // Strips the suffix to recover the deployment path, e.g. "x/telsaren_run_ab.desktop-owner"
        // becomes "x/telsaren_run_ab".
        string deploymentPath = ownershipPath[..^OwnershipFileSuffix.Length];
        if (!Directory.Exists(deploymentPath) && !HasLiveOwner(ownershipPath))
            File.Delete(ownershipPath);
    }

    private static string OwnershipPath(string directoryPath) => directoryPath + OwnershipFileSuffix;

    private static bool HasLiveOwner(string ownershipPath)
    {
        try
        {
            // FileShare.None fails with IOException while a live deployment still holds its
            // handle, so a held file is never treated as free.
            using var ownership = new FileStream(
                ownershipPath, FileMode.Open, FileAccess.Read, FileShare.None);
            // The record is a four-byte pid followed by an eight-byte tick count, so any other
            // length means no host was recorded and the file counts as unowned.
            if (ownership.Length != sizeof(int) + sizeof(long))
                return false;

            using var reader = new BinaryReader(ownership);
            return IsHostAlive(reader.ReadInt32(), reader.ReadInt64());
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The start time is part of identity because OS pids are reused.
    /// </summary>
    private static bool IsHostAlive(int pid, long startedAt)
    {
        Process process;
        // GetProcessById throws ArgumentException when no process has that pid.
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return false; }

        using (process)
        {
            try
            {
                // Ticks are compared in UTC, matching how RecordHost wrote them, so a reused pid
                // with a different start time reads as dead.
                return !process.HasExited &&
                    process.StartTime.ToUniversalTime().Ticks == startedAt;
            }
            catch (Exception ex) when ((ex is InvalidOperationException or Win32Exception) &&
                process.HasExited)
            {
                return false;
            }
        }
    }
}
