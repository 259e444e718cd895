/*
 * Finds a bundled host executable by host name and runtime identifier (RID), and classifies
 * existing host directories and paths. FindHost walks two resource roots: the base directory, then
 * its sibling "../Resources". Under each root it tries a "Hosts/<rid>/<name>" directory before a
 * flat "Hosts/<name>" directory, and returns the first one that holds the executable. The
 * executable name gets ".exe" when the RID starts with "win-", or on Windows when no RID is given.
 * The Find*Host wrappers only pin the host name and use AppContext.BaseDirectory as the base.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class BundledHostLocator
{
  private const string HostsDirectoryName = "Hosts";
  private const string DesktopHostName = "Telsaren.Host.Desktop";

  internal static BundledHost? FindDesktopHost(string? rid = null)
  {
    return FindHost(DesktopHostName, AppContext.BaseDirectory, rid);
  }

  internal static BundledHost? FindCliHost(string? rid = null)
  {
    return FindHost("Telsaren.Host.CLI", AppContext.BaseDirectory, rid);
  }

  internal static BundledHost? FindWebHost(string? rid = null)
  {
    return FindHost("Telsaren.Host.Web", AppContext.BaseDirectory, rid);
  }

  internal static BundledHost? FindMobilePreviewHost(string? rid = null)
  {
    return FindHost("Telsaren.Host.Mobile.Preview", AppContext.BaseDirectory, rid);
  }

  /// <summary>
  /// Returns null for a blank name or base directory, or when nothing matches. For
  /// "Telsaren.Host.CLI", rid "win-x64" and base "/app", it first tries
  /// "/app/Hosts/win-x64/Telsaren.Host.CLI/Telsaren.Host.CLI.exe", then
  /// "/app/Hosts/Telsaren.Host.CLI/Telsaren.Host.CLI.exe", then the same two paths under
  /// "/Resources".
  /// </summary>
  internal static BundledHost? FindHost(string hostName, string baseDirectory, string? rid = null)
  {
    if (string.IsNullOrWhiteSpace(hostName) ||
        string.IsNullOrWhiteSpace(baseDirectory))
    {
      return null;
    }

    var normalizedRid = NormalizeRid(rid);

    foreach (var resourcesRoot in EnumerateResourceRoots(baseDirectory))
    {
      foreach (var hostDirectory in EnumerateCandidateHostDirectories(resourcesRoot, hostName, normalizedRid))
      {
        // The normalized RID picks the suffix here, so the flat directory is also expected to hold
        // the target's executable form.
        var hostPath = Path.Combine(hostDirectory, GetExecutableName(hostName, normalizedRid));

        if (File.Exists(hostPath))
        {
          return new BundledHost(hostDirectory, hostPath);
        }
      }
    }

    return null;
  }

  /// <summary>
  /// First tries the name implied by a RID inferred from the parent folder, or the current OS when
  /// none is inferred. It then accepts either the bare name or the ".exe" name.
  /// </summary>
  internal static bool IsBundledHostDirectory(string path)
  {
    if (!Directory.Exists(path))
    {
      return false;
    }

    var hostName = GetHostName(path);
    var inferredRid = TryInferRidFromPath(path);

    if (File.Exists(Path.Combine(path, GetExecutableName(hostName, inferredRid))))
    {
      return true;
    }

    return File.Exists(Path.Combine(path, hostName)) ||
        File.Exists(Path.Combine(path, $"{hostName}.exe"));
  }

  internal static bool IsDesktopHostPath(string path)
  {
    return IsDesktopHostName(GetHostName(path));
  }

  /// <summary>
  /// Trailing separators are trimmed so a directory path yields its last segment. At most one
  /// ".csproj" or ".exe" suffix is removed, ignoring case, so "src/Telsaren.Host.Web/" gives
  /// "Telsaren.Host.Web".
  /// </summary>
  internal static string GetHostName(string hostPath)
  {
    var name = Path.GetFileName(hostPath.TrimEnd(
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar));

    if (name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
    {
      return name[..^".csproj".Length];
    }

    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
    {
      return name[..^".exe".Length];
    }

    return name;
  }

  internal static string GetExecutableName(string hostName, string? rid = null)
  {
    // A null RID falls back to the running OS, while a RID such as "linux-x64" always gives the
    // bare name.
    var isWindows = rid?.StartsWith("win-", StringComparison.OrdinalIgnoreCase) ?? OperatingSystem.IsWindows();
    return isWindows ? $"{hostName}.exe" : hostName;
  }

  private static bool IsDesktopHostName(string hostName)
  {
    return string.Equals(
        hostName,
        DesktopHostName,
        StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// FindHost never passes a null RID onward, so its file names follow the RID, not the OS check.
  /// </summary>
  private static string NormalizeRid(string? rid)
  {
    return string.IsNullOrWhiteSpace(rid)
        ? BuildTargetInfo.GetCurrentPlatformRid()
        : rid;
  }

  private static IEnumerable<string> EnumerateCandidateHostDirectories(string resourcesRoot, string hostName, string rid)
  {
    var hostsRoot = Path.Combine(resourcesRoot, HostsDirectoryName);
    yield return Path.Combine(hostsRoot, rid, hostName);
    yield return Path.Combine(hostsRoot, hostName);
  }

  /// <summary>
  /// Returns the parent folder's name only when some entry in BuildTargetInfo.AllTargets has that
  /// Rid, ignoring case; otherwise it returns null.
  /// </summary>
  private static string? TryInferRidFromPath(string path)
  {
    var normalizedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    var parentName = Path.GetFileName(Path.GetDirectoryName(normalizedPath));

    return BuildTargetInfo
        .AllTargets
        .Any(target => string.Equals(target.Rid, parentName, StringComparison.OrdinalIgnoreCase))
        ? parentName
        : null;
  }

  private static IEnumerable<string> EnumerateResourceRoots(string baseDirectory)
  {
    yield return baseDirectory;

    var applicationBundleResources = Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources"));

    // The second root is skipped only when the resolved path equals the base directory string
    // exactly, so the same root is not searched twice.
    if (!string.Equals(applicationBundleResources, baseDirectory, StringComparison.Ordinal))
    {
      yield return applicationBundleResources;
    }
  }
}
