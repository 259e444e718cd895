/*
 * Builds the on-disk snapshot a test run hands to the Test Host. Capture takes the inputs from a
 * successful compilation: it serialises the bytecode in memory and fixes the manifest, the
 * application identity and the project type. CreateAsync then writes those bytes into a new
 * temporary folder that only the user can access. It records the SHA-256 of each file as it
 * writes, and adds an optional compiled image with its runtime ABI. Disposing the bundle deletes
 * the folder, and a bundle whose creation fails is disposed before the error is rethrown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.TestProtocol;
using Telsaren.Testing;
using Telsaren.VM.Serialisation;

namespace Telsaren.Studio.Services;

/// <summary>
/// The inputs of a test snapshot, taken from a compilation at one moment: the bytecode image, the
/// test manifest and the application identity. A build that runs afterwards cannot change them.
/// </summary>
internal sealed record CapturedTestSnapshotInputs(
    byte[] Bytecode, TestManifest Manifest, TestApplicationMetadata Application, string ProjectType)
{
    /// <summary>
    /// This method refuses a failed compilation. After a successful one it relies on the compiled
    /// function and the manifest being non-null.
    /// </summary>
    internal static CapturedTestSnapshotInputs Capture(TestCompilationSnapshot compilation)
    {
        if (!compilation.Succeeded)
            throw new InvalidOperationException("The tests did not compile; there is no snapshot to run.");
        var project = compilation.Project;
        var settings = project.BuildSettings;
        // A blank AppName falls back to the project name, and the chosen name feeds both the
        // bytecode header and the application metadata.
        var name = string.IsNullOrWhiteSpace(settings.AppName) ? project.Name : settings.AppName;
        var bundleIdentifier = ProjectIdentityMetadata.ResolveEffectiveBundleIdentifier(settings, project.Metadata, name);
        var locales = project.Metadata.SupportedLocales.ToArray();
        // The bytecode is serialised into memory here, so later builds cannot alter the bytes this
        // snapshot holds.
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes))
        {
            BytecodeSerializer.Serialize(writer, compilation.Function!, name, settings.MajorVersion, settings.MinorVersion,
                settings.PatchVersion, true, bundleIdentifier, locales);
        }
        return new CapturedTestSnapshotInputs(bytes.ToArray(), compilation.Manifest!,
            new TestApplicationMetadata(name, settings.MajorVersion, settings.MinorVersion, settings.PatchVersion,
                bundleIdentifier, locales),
            compilation.Manifest!.ProjectType.ToString());
    }
}

/// <summary>
/// A test run's files in a private temporary folder: the bytecode image, the test manifest, an
/// optional compiled image and the resource root. The Test Host checks each file against its digest.
/// Disposing deletes the folder.
/// </summary>
public sealed class TestSnapshotBundle : IAsyncDisposable
{
    /// <summary>
    /// The manifest is written with camel-case web naming and with enum values as their names
    /// rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private TestSnapshotBundle(string directory, TestManifest manifest, TestApplicationMetadata application, string projectType)
    {
        Directory = directory;
        Manifest = manifest;
        Application = application;
        ProjectType = projectType;
    }

    public string Directory { get; }
    public TestManifest Manifest { get; }
    public TestApplicationMetadata Application { get; }
    public string ProjectType { get; }
    public string BytecodePath => Path.Combine(Directory, "app.objoc");
    /// <summary>
    /// The digests stay empty until CreateAsync writes each file.
    /// </summary>
    public string BytecodeSha256 { get; private set; } = "";
    public string ManifestPath => Path.Combine(Directory, "tests.json");
    public string ManifestSha256 { get; private set; } = "";
    public string ResourceRoot => Path.Combine(Directory, "Resources");
    public TestCompiledImagePayload? CompiledImage { get; private set; }

    public static Task<TestSnapshotBundle> CreateAsync(TestCompilationSnapshot compilation, CancellationToken cancellationToken = default) =>
        CreateAsync(CapturedTestSnapshotInputs.Capture(compilation), null, null, cancellationToken);

    internal static Task<TestSnapshotBundle> CreateAsync(TestCompilationSnapshot compilation, byte[] compiledImage,
        string runtimeAbi, CapturedTestSnapshotInputs captured, CancellationToken cancellationToken = default) =>
        CreateAsync(captured, compiledImage, runtimeAbi, cancellationToken);

    private static async Task<TestSnapshotBundle> CreateAsync(CapturedTestSnapshotInputs inputs, byte[]? compiledImage,
        string? runtimeAbi, CancellationToken cancellationToken)
    {
        // Each bundle gets a new GUID-named folder under the shared telsaren-tests temporary
        // directory.
        var directory = Path.Combine(Path.GetTempPath(), "telsaren-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        // Outside Windows the folder is limited to the owner's read, write and execute permissions
        // before any file is written into it.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var bundle = new TestSnapshotBundle(directory, inputs.Manifest, inputs.Application, inputs.ProjectType);
        try
        {
            System.IO.Directory.CreateDirectory(bundle.ResourceRoot);
            bundle.BytecodeSha256 = await WriteAsync(bundle.BytecodePath, inputs.Bytecode, cancellationToken);
            bundle.ManifestSha256 = await WriteAsync(bundle.ManifestPath,
                JsonSerializer.SerializeToUtf8Bytes(inputs.Manifest, ManifestOptions), cancellationToken);
            // The compiled image is optional; a missing runtime ABI is stored as an empty string.
            if (compiledImage is not null)
            {
                var path = Path.Combine(directory, "app.compiled");
                bundle.CompiledImage = new TestCompiledImagePayload(path,
                    await WriteAsync(path, compiledImage, cancellationToken), runtimeAbi ?? "");
            }
            return bundle;
        }
        catch
        {
            // A failed write deletes the partly written folder, and the original exception is then
            // rethrown.
            await bundle.DisposeAsync();
            throw;
        }
    }

    private static async Task<string> WriteAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        // The digest is computed from the in-memory bytes that were written, as 64 upper-case hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Deletion happens synchronously, and calling it again after the folder is gone does nothing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file the Test Host still holds is left for the system's temporary-file cleanup.
        }
        return ValueTask.CompletedTask;
    }
}
