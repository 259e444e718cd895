using System.Diagnostics.CodeAnalysis;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// A scoped, single-owner handle to a bridge-owned extension object. The token
/// is not exposed to application code; disposal invalidates the token and runs
/// the release callback once.
/// </summary>
public sealed class TelsarenObject : IDisposable
{
    private object _token;
    private Action _release;
    internal TelsarenObject(object token, Action release)
    {
        _token = token;
        _release = release;
    }
    internal object Token => Volatile.Read(ref _token);
    public void Dispose()
    {
        // The token is cleared before release runs, so nothing can read it during or after
        // release.
        Interlocked.Exchange(ref _token, null);
        // Exchanging with null makes release run once even under concurrent or finalizer disposal.
        Interlocked.Exchange(ref _release, null)?.Invoke();
        GC.SuppressFinalize(this);
    }
    ~TelsarenObject()
    {
        try { Dispose(); } catch { }
    }
}

/// <summary>
/// A scoped callable invocation surface; disposal also disposes the root
/// object when one is held.
/// </summary>
public sealed class TelsarenCallable : IDisposable
{
    private Func<object[], object> _invoke;
    private TelsarenObject _root;
    internal TelsarenCallable(TelsarenObject root, Func<object[], object> invoke) { _root = root; _invoke = invoke; }
    public object Invoke(params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var invoke = Volatile.Read(ref _invoke) ?? throw new ObjectDisposedException(nameof(TelsarenCallable));
        return invoke(arguments);
    }
    public void Dispose()
    {
        Interlocked.Exchange(ref _invoke, null);
        // The root object is disposed along with the callable, so it must not be shared elsewhere.
        Interlocked.Exchange(ref _root, null)?.Dispose();
        GC.SuppressFinalize(this);
    }
    ~TelsarenCallable()
    {
        try { Dispose(); } catch { }
    }
}

public sealed class PluginCallException(string message) : Exception(message);
public readonly record struct TelsarenColour(byte Alpha, byte Red, byte Green, byte Blue)
{
    public TelsarenColour(byte red, byte green, byte blue) : this(255, red, green, blue) { }
    /// <summary>Packed 0xAARRGGBB value, avoiding framework colour types.</summary>
    public long ToArgb() => (uint)((Alpha << 24) | (Red << 16) | (Green << 8) | Blue);
    public static TelsarenColour FromArgb(long argb)
    {
        // Only the low 32 bits are used; any higher bits are dropped.
        uint value = (uint)(argb & 0xFFFFFFFF);
        return new TelsarenColour((byte)(value >> 24 & 0xFF), (byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF));
    }
}

/// <summary>
/// Stable .NET names matching the Telsaren embedding contract. Versions are
/// strict SemVer strings.
/// </summary>
public static class TelsarenRuntimeVersions
{
    public const string SdkVersion = "1.1.0";
    public const string PackageManifestSchemaVersion = "1.0";
    public const string ApiMetadataSchemaVersion = "1.0";
    public const string RuntimeDescriptorSchemaVersion = "1.0";
    public const string SolutionLockSchemaVersion = "1.0";
    public const string AppRuntimeSchemaVersion = "1.0";
    public const string PackageManifestSchema = $"telsaren-package/{PackageManifestSchemaVersion}";
    public const string ApiMetadataSchema = $"telsaren-api/{ApiMetadataSchemaVersion}";
    public const string RuntimeDescriptorSchema = $"telsaren-runtime/{RuntimeDescriptorSchemaVersion}";
    public const string SolutionLockSchema = $"telsaren-lock/{SolutionLockSchemaVersion}";
    public const string AppRuntimeSchema = $"telsaren-app-runtime/{AppRuntimeSchemaVersion}";
    public const string PackageArchiveExtension = ".objopackage";

    /// <summary>
    /// Applies SemVer x.y.z precedence, lets a stable implementation support a
    /// prerelease requirement with the same numeric core, and rejects versions
    /// that are malformed or too new to prove support.
    /// </summary>
    public static bool IsSdkSupported(string requiredSdkVersion)
    {
        if (string.IsNullOrEmpty(requiredSdkVersion)) return false;
        if (!SemanticVersion.TryParse(requiredSdkVersion, out var required, out _)) return false;
        // SdkVersion is a valid constant, so this parse is taken to succeed and its result is not
        // checked.
        SemanticVersion.TryParse(SdkVersion, out var current, out _);
        // Any older requirement is supported and any newer one is not, compared major first, then
        // minor, then patch.
        if (current.Major != required.Major) return required.Major < current.Major;
        if (current.Minor != required.Minor) return required.Minor < current.Minor;
        if (current.Patch != required.Patch) return required.Patch < current.Patch;
        bool requiredPrerelease = required.Prerelease.Length != 0;
        bool currentPrerelease = current.Prerelease.Length != 0;
        // With equal cores, a prerelease requirement is met by either kind of SDK, but a stable
        // requirement needs a stable SDK. Prerelease identifiers are not compared.
        return requiredPrerelease || !currentPrerelease;
    }
}

public static class PluginHosts
{
    public const string Desktop = "desktop";
    public const string CommandLine = "commandLine";
    public const string Web = "web";
    public const string Worker = "worker";
    public static bool IsKnown(string value) => value is Desktop or CommandLine or Web or Worker;
    public static readonly IReadOnlyList<string> All = [Desktop, CommandLine, Web, Worker];
}
