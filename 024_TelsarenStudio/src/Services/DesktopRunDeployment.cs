using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Telsaren.DesktopHosting;

namespace Telsaren.Studio.Services;

/// <summary>
/// A disposable Desktop deployment for Run.  Directory ownership is named by
/// an exclusively opened sibling marker, so startup reclamation does not
/// depend on racing the directory's creation and sharing rule.
/// </summary>
internal sealed class DesktopRunDeployment : IDisposable
{
    internal const string DirectoryPrefix = "telsaren_run_";
    internal const string OwnershipFileSuffix = ".desktop-owner";

    /// <summary>Runs on macOS stay in discoverable Application Support; other
    /// platforms use the temp directory.</summary>
    internal static string DefaultRoot =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(StudioPaths.AppDataDirectory, "Desktop Runs")
            : Path.GetTempPath();

    private DesktopRunDeployment(string directoryPath, FileStream ownership)
    {
        DirectoryPath = directoryPath;
        _ownership = ownership;
    }

    internal string DirectoryPath { get; }
    private readonly FileStream _ownership;
    private bool _hostMayBeRunning;

    /// <summary>Creates a directory and its ownership marker under
    /// <paramref name="tempRoot"/>.  The marker is exclusive, so one deployment
    /// cannot be confused with another after directory-name reuse.</summary>
    internal static DesktopRunDeployment Create(string tempRoot)
    {
        Directory.CreateDirectory(tempRoot);
        var directoryPath = Path.Combine(tempRoot, DirectoryPrefix + Guid.NewGuid().ToString("N"));
        // The marker is created before the directory, so a crash between the two leaves a marker
        // that ReclaimOwnershipFile can find. CreateNew fails if the name already exists, and
        // FileShare.None shuts out readers while this handle is open.
        var ownership = new FileStream(OwnershipPath(directoryPath),
            FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var deployment = new DesktopRunDeployment(directoryPath, ownership);
        try
        {
            Directory.CreateDirectory(directoryPath);
            return deployment;
        }
        catch
        {
            // No host is recorded yet, so disposing deletes any partial directory and releases the
            // marker.
            deployment.Dispose();
            throw;
        }
    }

    /// <summary>Records the started host so shutdown knows whether deletion is safe yet.</summary>
    internal void RecordHost(Process process)
    {
        // This is set before the start time is read, so a failed read still leaves Dispose keeping
        // the directory.
        _hostMayBeRunning = true;
        long startedAt;
        try
        {
            // UTC ticks must match the conversion in IsHostAlive, which compares them to detect
            // PID reuse.
            startedAt = process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception ex) when ((ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            && process.HasExited)
        {
            // The host can outrun its launcher's bookkeeping.  If it is already
            // gone, shutdown may clean up immediately instead of pretending a
            // running host needs conservative protection forever.
            return;
        }

        // leaveOpen keeps the marker handle and its exclusive lock alive. The record is 12 bytes,
        // a 4-byte PID then 8-byte ticks, matching the length check in HasLiveOwner.
        using var writer = new BinaryWriter(_ownership, Encoding.UTF8, leaveOpen: true);
        writer.Write((int)process.Id);
        writer.Write(startedAt);
    }

    /// <summary>Marks the deployment safe for the next Desktop Run to reclaim.</summary>
    internal void ConfirmHostExit() => _hostMayBeRunning = false;

    /// <summary>
    /// Owned Windows development notifications carry lifetime in their
    /// ActivationType, protocol and store registration.  If an abnormally
    /// exiting Studio still owns the deployment, leave that registration for
    /// its next startup instead of racing with the just-started host.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // While a host may still run, the directory and its registration are left for a later
            // startup to reclaim.
            if (!_hostMayBeRunning)
            {
                RemoveNotifications(DirectoryPath);
                Directory.Delete(DirectoryPath, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        finally
        {
            // The marker is always closed, even when deletion fails, so the next startup can open
            // and inspect it.
            _ownership.Dispose();
        }

        // The marker is removed only once the directory is gone; a leftover directory keeps its
        // marker.
        if (!_hostMayBeRunning && !Directory.Exists(DirectoryPath))
        {
            try
            {
                File.Delete(OwnershipPath(DirectoryPath));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Reclaims one deployment after its exclusive ownership marker is gone.
    /// Live, or impossible-to-inspect, markers keep the deployment.
    /// </summary>
    internal static void ReclaimDirectory(string directoryPath)
    {
        var ownershipPath = OwnershipPath(directoryPath);
        if (HasLiveOwner(ownershipPath))
            return;
        // A primary crash lost its notification-cleanup process identity, but
        // the directory path still identifies the only possible development
        // AUMID.  Remove that registration before deleting the directory.
        RemoveNotifications(directoryPath);
        // The directory is deleted before the marker, so an interrupted reclaim still leaves the
        // marker for a retry.
        Directory.Delete(directoryPath, recursive: true);
        File.Delete(ownershipPath);
    }

    /// <summary>
    /// Reclaims an interrupted startup when creation stopped after the
    /// exclusive marker but before the directory itself existed.
    /// </summary>
    internal static void ReclaimOwnershipFile(string ownershipPath)
    {
        // This strips the suffix, so "…/telsaren_run_abc.desktop-owner" becomes
        // "…/telsaren_run_abc".
        var directoryPath = ownershipPath[..^OwnershipFileSuffix.Length];
        // An existing directory is left for ReclaimDirectory, which handles the pair.
        if (Directory.Exists(directoryPath) || HasLiveOwner(ownershipPath))
            return;

        RemoveNotifications(directoryPath);
        File.Delete(ownershipPath);
    }

    private static void RemoveNotifications(string directoryPath)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var applicationId =
            WindowsNotificationIdentity.DevelopmentId(directoryPath);
        // A null identity means there is no development registration to remove.
        if (applicationId is not null)
            WindowsNotificationIdentity.RemoveDevelopmentRegistration(applicationId);
    }

    private static string OwnershipPath(string directoryPath) =>
        directoryPath + OwnershipFileSuffix;

    /// <summary>
    /// While Studio owns the deployment, FileShare.None denies the reader.
    /// PID plus the process start time is enough to reject PID reuse after a
    /// crash; uncertainty must never delete the bundle under a live host.
    /// </summary>
    private static bool HasLiveOwner(string ownershipPath)
    {
        try
        {
            // While the owning Studio holds its handle, this open throws IOException to the caller
            // instead of reporting no owner.
            using var ownershipReader = new FileStream(ownershipPath,
                FileMode.Open, FileAccess.Read, FileShare.None);
            // Only a complete record names a host; an empty marker from a run that never recorded
            // one counts as unowned.
            if (ownershipReader.Length != sizeof(int) + sizeof(long))
                return false;

            using var reader = new BinaryReader(ownershipReader);
            return IsHostAlive(reader.ReadInt32(), reader.ReadInt64());
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    private static bool IsHostAlive(int pid, long startedAt)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // No process has this PID.
            return false;
        }

        using (process)
        {
            try
            {
                // Matching start ticks tell the recorded host apart from a later process that
                // reused its PID.
                return !process.HasExited &&
                       process.StartTime.ToUniversalTime().Ticks == startedAt;
            }
            catch (Exception ex) when ((ex is InvalidOperationException
                or System.ComponentModel.Win32Exception) && process.HasExited)
            {
                return false;
            }
        }
    }
}
