/*
 * Runs compiled Telsaren command-line applications and unpacks their embedded resources.
 * ValidateDeployment checks a deployment envelope against this host's target before parsing its
 * image. Run and RunEmbedded pass control to one owner thread, which reads the image, builds a
 * CompiledExecution from the standard library, the plugins and the image, runs the entry, and then
 * tears all of it down. EmbeddedApplicationPayload extracts a zip archive only after matching each
 * entry against a SHA-256 inventory and size caps. PrivatePayloadDirectory gives each payload a
 * fresh directory under a per-user temp parent, paired with a lease file so that later instances
 * can reclaim leftovers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Loader;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Objvm = Telsaren.VM;

namespace Telsaren.Host.Compiled;

public static partial class CompiledCliHost
{
    /// <summary>
    /// Reports the same runtime identifier, ABI string and image schema 2 that ValidateDeployment
    /// demands, so an image built for these capabilities passes its target checks on this host.
    /// </summary>
    public static DeploymentCapabilities Capabilities(string sdkVersion) => new(
        RuntimeInformation.RuntimeIdentifier,
        sdkVersion,
        "telsaren-compiled-c09-37",
        2);

    /// <summary>
    /// Throws InvalidDataException at the first failed check: envelope fields first, then image
    /// parsing, then instrumentation, then metadata, so an unparsable image is reported before bad
    /// metadata.
    /// </summary>
    public static CompiledImage ValidateDeployment(DeploymentEnvelope envelope)
    {
        var compiled = envelope.Compiled ?? throw new InvalidDataException("The compiled deployment image is missing.");
        // Compiled deployments must be command-line apps carrying no bytecode, and must match this host's
        // ABI string, image schema 2 and runtime identifier exactly.
        if (
            envelope.AppType != DeployAppType.CommandLine ||
            envelope.Bytecode.Length != 0 ||
            compiled.RuntimeAbi != "telsaren-compiled-c09-37" ||
            compiled.ImageSchema != 2 ||
            compiled.TargetRid != RuntimeInformation.RuntimeIdentifier)
        {
            throw new InvalidDataException("The compiled deployment target or runtime ABI is incompatible.");
        }

        var image = CompiledImage.Read(compiled.Image);
        // Profile mode needs a profile-instrumented image and every other mode needs an
        // uninstrumented one, so neither kind of image can run under the other mode.
        var expectedInstrumentation = envelope.ExecutionMode == DeploymentExecutionMode.Profile
            ? CompiledInstrumentation.Profile
            : CompiledInstrumentation.None;
        if (image.Manifest.Instrumentation != expectedInstrumentation)
        {
            throw new InvalidDataException("The compiled image instrumentation does not match the requested operation.");
        }

        ValidateMetadata(compiled.Metadata);
        return image;
    }

    /// <summary>
    /// Only an exact element matches; an argument such as "--compiled-image=app" does not count.
    /// </summary>
    public static bool IsInvocation(IReadOnlyList<string> arguments) => arguments.Contains("--compiled-image");

    /// <summary>
    /// Takes the image path from the arguments and may attach a profile session; RunEmbedded takes
    /// streams instead and always passes a null profile factory.
    /// </summary>
    public static int Run(List<string> arguments, string runtimeVersion, Func<IProfileSession?>? profileFactory = null)
        => RunCore(arguments, runtimeVersion, profileFactory, null, null, null);

    public static int RunEmbedded(List<string> arguments, string runtimeVersion, Stream image, Stream? metadata = null, string? resourceRoot = null)
        => RunCore(arguments, runtimeVersion, null, image, metadata, resourceRoot);

    /// <summary>
    /// Runs everything on a dedicated thread with an 8 MiB stack and blocks on Join. Any exception
    /// escaping RunOnOwner is caught there and printed as a host failure report with exit code 1;
    /// otherwise the owner's result is returned.
    /// </summary>
    private static int RunCore(List<string> arguments, string runtimeVersion, Func<IProfileSession?>? profileFactory, Stream? embeddedImage, Stream? embeddedMetadata, string? resourceRoot = null)
    {
        // Stays 1 if the owner thread faults before it assigns a result.
        var result = 1;
        Exception? failure = null;
        var owner = new Thread(() =>
        {
            try { result = RunOnOwner(arguments, runtimeVersion, profileFactory, embeddedImage, embeddedMetadata, resourceRoot); }
            catch (Exception error) { failure = error; }
        }, 8 * 1024 * 1024) { Name = "Compiled application execution" };
        owner.Start();
        owner.Join();
        if (failure is not null)
        {
            Console.Error.WriteLine(CompiledFailureReport.ForHost(failure).UserText);
            return 1;
        }

        return result;
    }

    /// <summary>
    /// Runs on the owner thread: reads the image (embedded, or the file after --compiled-image),
    /// registers the standard library, the plugins of the runtime manifest and the image into one
    /// execution, then runs the application entry with the remaining arguments.
    /// </summary>
    private static int RunOnOwner(List<string> arguments, string runtimeVersion, Func<IProfileSession?>? profileFactory, Stream? embeddedImage, Stream? embeddedMetadata, string? resourceRoot)
    {
        byte[] imageBytes;
        // Embedded images are buffered whole, up to MaximumImageBytes.
        if (embeddedImage is not null) imageBytes = ReadEmbedded(embeddedImage, MaximumImageBytes);
        else
        {
            int index = arguments.IndexOf("--compiled-image");
            // The flag needs a following value; for ["--compiled-image"], index is 0 and Count is
            // 1, so 1 >= 1 fails with a message.
            if (index + 1 >= arguments.Count)
            {
                Console.Error.WriteLine("Fatal: --compiled-image requires an image path.");
                return 1;
            }
            string path = arguments[index + 1];
            if (!File.Exists(path))
            {
                Console.Error.WriteLine($"Fatal: compiled image not found: {path}");
                return 1;
            }
            imageBytes = File.ReadAllBytes(path);
            // A run stages the app's resources (and its Workers) beside the image.
            resourceRoot ??= Path.GetDirectoryName(Path.GetFullPath(path));
            // The value is removed before the flag so the flag's index still points at it; ["a",
            // "--compiled-image", "p", "b"] becomes ["a", "b"], which is what the application
            // receives.
            arguments.RemoveAt(index + 1);
            arguments.RemoveAt(index);
        }
        var image = CompiledImage.Read(imageBytes);
        CompiledApplicationMetadata? metadata = null;
        if (embeddedMetadata is not null)
        {
            // Metadata is capped at 1 MiB, and a JSON null counts as invalid, just as missing
            // fields do.
            metadata = JsonSerializer.Deserialize(ReadEmbedded(embeddedMetadata, 1024 * 1024), CompiledDeploymentJsonContext.Default.CompiledApplicationMetadata)
                ?? throw new InvalidDataException("Application metadata is invalid.");
            ValidateMetadata(metadata);
        }

        string? pluginManifestPath = null;
        // This is parsed after the image flag is gone and uses the same removal order. With no
        // flag, app.runtime.json in the resource root is used only if that file exists.
        int pluginIndex = arguments.IndexOf("--plugin-runtime");
        if (pluginIndex >= 0)
        {
            if (pluginIndex + 1 >= arguments.Count)
            {
                Console.Error.WriteLine("Fatal: --plugin-runtime requires a manifest path.");
                return 1;
            }
            pluginManifestPath = arguments[pluginIndex + 1];
            arguments.RemoveAt(pluginIndex + 1);
            arguments.RemoveAt(pluginIndex);
        }
        else if (resourceRoot is not null && File.Exists(Path.Combine(resourceRoot, "app.runtime.json")))
            pluginManifestPath = Path.Combine(resourceRoot, "app.runtime.json");

        // The image's assemblies load into a collectible context so the finally block can unload
        // them when the run ends.
        var loadContext = new System.Runtime.Loader.AssemblyLoadContext("Telsaren compiled application", isCollectible: true);
        // Console streams back the execution; end of input reaches the application as an empty
        // string.
        var execution = new CompiledExecution
        {
            OnOutput = Console.Write,
            OnErrorOutput = Console.Error.Write,
            OnInput = () => Console.ReadLine() ?? "",
            TelsarenVersion = runtimeVersion,
            ResourceRootDirectory = resourceRoot ?? AppContext.BaseDirectory,
            LocalisationProvider = Telsaren.StdLib.LocalisationResourceProvider.FromDirectory(resourceRoot ?? AppContext.BaseDirectory)
        };
        PluginExecutionRegistration? plugins = null;
        try
        {
            if (metadata is not null)
            {
                execution.AppName = metadata.AppName;
                execution.AppMajorVersion = metadata.MajorVersion;
                execution.AppMinorVersion = metadata.MinorVersion;
                execution.AppPatchVersion = metadata.PatchVersion;
                execution.AppBundleIdentifier = metadata.BundleIdentifier;
                execution.AppSupportedLocaleIdentifiers = metadata.SupportedLocales;
            }
            // A profile sink is attached only when the factory exists and returns a non-null
            // session.
            if (profileFactory?.Invoke() is { } profile) execution.ProfileSink = profile;
            // Registration order is: standard library natives, worker configuration, plugins, and
            // finally the image.
            Telsaren.StdLib.SharedNativeGroups.Register(execution);
            execution.WorkerRuntimeConfiguration = Telsaren.StdLib.WorkerHostRuntime.CreateRuntimeConfiguration(
                resourceRoot ?? AppContext.BaseDirectory, message => Console.Error.WriteLine(message));
            if (pluginManifestPath is not null)
            {
                // loadResult is overwritten by whichever step ran last, so the fatal message comes
                // from preparation when it returns null and from registration otherwise.
                var graph = PluginHostLoader.TryPrepare(pluginManifestPath, out var loadResult);
                plugins = graph is null ? null : PluginHostLoader.TryRegister(execution, graph, out loadResult);
                if (plugins is null)
                {
                    Console.Error.WriteLine($"Fatal: {loadResult.FatalMessage}");
                    return 1;
                }
            }
            image.RegisterInto(execution, loadContext);
            try
            {
                // Application RuntimeErrors are described by the execution itself. Any other
                // exception goes to the thread's catch in RunCore after the finally block below
                // has run.
                return execution.ExecuteApplication(image.Manifest.EntryId, arguments);
            }
            catch (RuntimeError error)
            {
                Console.Error.WriteLine(execution.DescribeFailure(error).UserText);
                return 1;
            }
        }
        finally
        {
            // Runs on every exit, including the early plugin failure return: plugins first, then
            // the execution, then the load context is unloaded.
            plugins?.Dispose();
            execution.Dispose();
            loadContext.Unload();
        }
    }

    /// <summary>
    /// 256 MiB cap, applied only to embedded images.
    /// </summary>
    private const int MaximumImageBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Copies the stream in 16 KiB chunks and throws once the total would pass the limit; exactly
    /// limit bytes is accepted.
    /// </summary>
    private static byte[] ReadEmbedded(Stream stream, int limit)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException("The embedded application resource exceeds its size limit.");
            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Only checks for nulls: an empty name, an empty bundle identifier or an empty locale list all
    /// pass.
    /// </summary>
    private static void ValidateMetadata(CompiledApplicationMetadata metadata)
    {
        if (metadata.AppName is null || metadata.BundleIdentifier is null || metadata.SupportedLocales is null || metadata.SupportedLocales.Any(locale => locale is null))
        {
            throw new InvalidDataException("Application metadata is invalid.");
        }
    }
}

/// <summary>
/// Owns one private directory holding the extracted payload; Root points at it, and Dispose deletes
/// it.
/// </summary>
public sealed class EmbeddedApplicationPayload : IDisposable
{
    public const string ResourceName = "app.payload.zip";
    public const string ManifestName = "payload.manifest.json";
    /// <summary>
    /// The entry cap includes the inventory manifest. The total cap bounds both the buffered
    /// archive and the sum of declared entry sizes.
    /// </summary>
    private const int MaximumEntries = 2048;
    private const long MaximumEntryBytes = 64L * 1024 * 1024, MaximumTotalBytes = 128L * 1024 * 1024;
    public string Root => _directory.Root;
    private readonly PrivatePayloadDirectory _directory = new();
    /// <summary>
    /// Instances come only from Open, which disposes them itself on any failure.
    /// </summary>
    private EmbeddedApplicationPayload() { }

    public static EmbeddedApplicationPayload Open(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var payload = new EmbeddedApplicationPayload();
        try
        {
            // The whole archive is buffered in memory under the total cap before ZipArchive reads
            // it.
            using var archiveBytes = Read(input, MaximumTotalBytes);
            using var archive = new ZipArchive(archiveBytes, ZipArchiveMode.Read);
            if (archive.Entries.Count is < 1 or > MaximumEntries) throw new InvalidDataException("Invalid embedded application payload inventory.");
            // Names are compared case-insensitively, so "A.txt" and "a.txt" count as duplicates.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                if (!SafePath(entry.FullName) || !paths.Add(entry.FullName)) throw new InvalidDataException("Invalid or duplicate embedded application payload path.");
            }
            using var manifestStream = archive.GetEntry(ManifestName)?.Open() ?? throw new InvalidDataException("The embedded application payload inventory is missing.");
            using var manifestBytes = Read(manifestStream, 1024 * 1024);
            using var manifestDocument = JsonDocument.Parse(manifestBytes);
            if (manifestDocument.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Invalid embedded application payload inventory.");
            }

            var digests = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var inventoryProperty in manifestDocument.RootElement.EnumerateObject())
            {
                // Each inventory entry needs a valid path that is not the manifest itself
                // (ignoring case), a string of exactly 64 lowercase hex characters, and a name not
                // already seen; a repeated JSON property fails at TryAdd.
                if (!SafePath(inventoryProperty.Name) ||
                    inventoryProperty.Name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                    inventoryProperty.Value.ValueKind != JsonValueKind.String ||
                    inventoryProperty.Value.GetString() is not { Length: 64 } digest ||
                    digest.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) ||
                    !digests.TryAdd(inventoryProperty.Name, digest))
                {
                    throw new InvalidDataException("Invalid embedded application payload digest inventory.");
                }
            }
            // Archive names are unique and the inventory has one entry fewer than the archive.
            // Because each non-manifest entry must be found below, the two name sets must match
            // exactly.
            if (digests.Count != archive.Entries.Count - 1)
            {
                throw new InvalidDataException("The embedded application payload inventory differs from its contents.");
            }

            long total = 0;
            foreach (var entry in archive.Entries.Where(entry => entry.FullName != ManifestName))
            {
                // Declared sizes are checked before anything is read; total grows inside the
                // condition, so the running sum is checked for each entry in turn.
                if (!digests.TryGetValue(entry.FullName, out var digest) ||
                    entry.Length > MaximumEntryBytes ||
                    entry.Length < 0 ||
                    (total += entry.Length) > MaximumTotalBytes)
                {
                    throw new InvalidDataException("The embedded application payload exceeds its inventory or size limit.");
                }
                using var source = entry.Open();
                // At most the declared length is read, so an entry that inflates past it throws in
                // Read. One that yields fewer bytes fails the length comparison.
                using var data = Read(source, Math.Min(entry.Length, MaximumEntryBytes));
                if (
                    data.Length != entry.Length ||
                    Convert.ToHexStringLower(SHA256.HashData(data.GetBuffer().AsSpan(0, checked((int)data.Length)))) != digest)
                        throw new InvalidDataException("The embedded application payload does not match its digest.");
                // SafePath rejects empty, "." and ".." segments, a leading slash, backslashes and
                // colons, so the combined path keeps Root as its prefix.
                var destination = Path.Combine(payload.Root, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // CreateNew throws if the file already exists, so no entry can overwrite another.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                data.Position = 0;
                data.CopyTo(output);
                if (!OperatingSystem.IsWindows())
                {
                    // Files get user read and write. User execute is added when the Unix mode in
                    // the top 16 bits of ExternalAttributes shares any bit with the mask 73.
                    File.SetUnixFileMode(destination, UnixFileMode.UserRead | UnixFileMode.UserWrite | ((entry.ExternalAttributes >> 16 & 73) != 0 ? UnixFileMode.UserExecute : 0));
                }
            }
            return payload;
        }
        catch
        {
            // A failure removes whatever was already extracted before the exception is rethrown.
            payload.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A path must be 1 to 1024 characters with no backslash, colon or NUL. Every '/'-separated
    /// segment must be non-empty, not "." or "..", must not end in a dot or space, and must contain
    /// none of &lt;&gt;"|?*. "dir/file.txt" passes; "dir//x" and "dir/" fail on an empty segment.
    /// </summary>
    private static bool SafePath(string path) =>
        path.Length is > 0 and <= 1024 &&
        !path.Contains('\\') &&
        !path.Contains(':') &&
        !path.Contains('\0') &&
        path.Split('/').All(segment =>
            segment is not "" and not "." and not ".." &&
            !segment.EndsWith('.') &&
            !segment.EndsWith(' ') &&
            segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) < 0);

    /// <summary>
    /// Returns a stream rewound to position 0 that the caller must dispose; on failure it is
    /// disposed here.
    /// </summary>
    private static MemoryStream Read(Stream input, long limit)
    {
        var output = new MemoryStream();
        try
        {
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = input.Read(buffer)) != 0)
            {
                if (output.Length + read > limit) throw new InvalidDataException("The embedded application payload exceeds its size limit.");
                output.Write(buffer, 0, read);
            }
            output.Position = 0;
            return output;
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    public void Dispose() => _directory.Dispose();
}

/// <summary>
/// A fresh directory under a per-user parent, held by an open lease file for as long as the
/// instance lives.
/// </summary>
internal sealed class PrivatePayloadDirectory : IDisposable
{
    internal string Root { get; }
    private readonly FileStream _lease;
    private readonly string _leasePath;
    private bool _disposed;
    internal PrivatePayloadDirectory()
    {
        // The first 16 hex characters of SHA-256 over the user name and profile path name this
        // user's parent directory, so different accounts use different parents.
        var identity = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "\n" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))).Substring(0, 16);
        var parent = Path.Combine(Path.GetTempPath(), "telsaren-compiled-payloads-" + identity);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(parent);
        else Directory.CreateDirectory(parent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // An existing directory keeps its old mode, so the parent is rejected if it is a link or
        // if it grants any group or other permission bit.
        if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The private application payload directory must not be a link.");
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(parent) & (
            UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
        {
            throw new InvalidDataException("The private application payload directory has unsafe permissions.");
        }
        // Reclaim runs before this instance creates its own lease.
        Reclaim(parent);
        // Root is a 32-hex-digit name with a sibling "<name>.lease"; Reclaim matches only this
        // shape. The lease stays open with FileShare.None until Dispose.
        Root = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        _leasePath = Root + ".lease";
        _lease = new FileStream(_leasePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        try
        {
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(Root);
            else Directory.CreateDirectory(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch
        {
            // If the directory cannot be created, the lease is closed and deleted so Reclaim never
            // finds it.
            _lease.Dispose();
            File.Delete(_leasePath);
            throw;
        }
    }
    /// <summary>
    /// Looks at up to 64 leases per call. A lease that cannot be opened exclusively throws an
    /// IOException and is skipped. Otherwise the matching directory is deleted (unless it is a
    /// link), the handle is closed, and the lease file is removed. I/O and access errors are
    /// ignored so that leftovers never block construction.
    /// </summary>
    private static void Reclaim(string parent)
    {
        foreach (var lease in Directory.EnumerateFiles(parent, "*.lease").Take(64))
        {
            var nameText = Path.GetFileNameWithoutExtension(lease);
            if (nameText.Length != 32 || nameText.Any(character => !char.IsAsciiHexDigit(character))) continue;
            try
            {
                if ((File.GetAttributes(lease) & FileAttributes.ReparsePoint) != 0) continue;
                using (var handle = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var stale = Path.Combine(parent, nameText);
                    if (Directory.Exists(stale))
                    {
                        if ((File.GetAttributes(stale) & FileAttributes.ReparsePoint) != 0) continue;
                        Directory.Delete(stale, true);
                    }
                }
                File.Delete(lease);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Safe to call twice. The lease file is deleted only if Root is really gone, so a directory
    /// that could not be deleted keeps its lease and is left for a later Reclaim.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true); }
        finally
        {
            _lease.Dispose();
            if (!Directory.Exists(Root)) File.Delete(_leasePath);
        }
    }
}

public static class CompiledPackageContract
{
    /// <summary>
    /// Package contract schema number, separate from the image schema 2 that ValidateDeployment
    /// requires.
    /// </summary>
    public const int Schema = 1;
}
