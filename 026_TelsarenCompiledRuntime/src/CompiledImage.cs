/*
 * Packs a generated assembly and its JSON source map into a zip archive next to a JSON manifest
 * that records each component's name, byte length and SHA-256 digest, and unpacks such an archive
 * again. Create builds the manifest from the bytes, Serialize writes the three entries with a
 * fixed timestamp, and Read checks entry sizes, schema, ABI, entry count and digests before it
 * builds an image. Create and Read both end in Validate, which compares the assembly name read
 * from PE metadata with the manifest. RegisterInto then loads the assembly into a load context the
 * caller supplies and calls a static Register method on the entry type.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Telsaren.WorkerProtocol;

namespace Telsaren.CompiledRuntime;

/// <summary>
/// ReadComponent rebuilds this record from the bytes it read and compares it by record equality, so
/// the name, the length and the lowercase hex digest must all match.
/// </summary>
public sealed record CompiledImageComponent(string Name, int Length, string Sha256);
public sealed record CompiledImageSource(string NodeId, string File, int Line, int Column, string GeneratedDocument);

/// <summary>
/// A compiled application image (app.objoci): a zip archive holding the manifest, the generated
/// assembly and its source map. Reading checks the schema, the runtime ABI and every component's
/// length and SHA-256 digest before any code of the image can be loaded.
/// </summary>
public sealed class CompiledImage
{
    public const string RuntimeAbi = "telsaren-compiled-c09-37";
    public const int SchemaVersion = 2;
    public const string ManifestEntry = "manifest.json";
    public const string AssemblyComponent = "application.dll";
    public const string SourcesComponent = "sources.json";
    public const string EntryTypeName = "Telsaren.Generated.Programme";
    /// <summary>
    /// Limits the whole packed image and each component entry to 256 MiB, while Read limits the
    /// manifest entry to 1 MiB.
    /// </summary>
    private const int MaximumComponentBytes = 256 * 1024 * 1024;
    /// <summary>
    /// The zip DOS timestamp cannot store a date before 1980, so this is the earliest value that
    /// every entry can carry unchanged.
    /// </summary>
    private static readonly DateTimeOffset EntryTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly byte[] _assembly;

    private CompiledImage(CompiledImageManifest manifest, byte[] assembly, ImmutableArray<CompiledImageSource> sources)
    {
        Manifest = manifest;
        _assembly = assembly;
        Sources = sources;
    }

    public CompiledImageManifest Manifest { get; }
    public ImmutableArray<CompiledImageSource> Sources { get; }
    public ReadOnlyMemory<byte> AssemblyImage => _assembly;

    /// <summary>
    /// Builds an image from a generated assembly; the component list is computed from the bytes.
    /// </summary>
    public static CompiledImage Create(string compilerVersion, string referenceVersion, string inputIdentity,
        string entryId, byte[] assembly, ImmutableArray<CompiledImageSource> sources,
        Compiler.CompiledLibraryRequirements libraryRequirements, CompiledInstrumentation instrumentation)
    {
        // A default (uninitialised) sources array is written as an empty JSON array, so Read later
        // gets an empty array and not null.
        byte[] sourceBytes = JsonSerializer.SerializeToUtf8Bytes(sources.IsDefault ? [] : sources.ToArray(), CompiledImageJsonContext.Default.CompiledImageSourceArray);
        // The source map digest is taken over these serialised bytes, and Read checks it against
        // the sources entry exactly as stored.
        var manifest = new CompiledImageManifest(SchemaVersion, RuntimeAbi, compilerVersion, referenceVersion, inputIdentity,
            ReadAssemblyName(assembly), entryId, [Component(AssemblyComponent, assembly), Component(SourcesComponent, sourceBytes)])
        {
            LibraryRequirements = libraryRequirements,
            Instrumentation = instrumentation
        };
        var image = new CompiledImage(manifest, assembly, sources.IsDefault ? [] : sources);
        // Fails at once if the assembly has no readable metadata or the entry id is empty, so an
        // unusable image is never returned.
        image.Validate();
        return image;
    }

    public static CompiledImage Read(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // This checks only the compressed size of the archive, and ReadEntry checks the
        // uncompressed size of each entry.
        if (image.Length > MaximumComponentBytes) throw new InvalidDataException("The compiled image exceeds its size limit.");
        using var archive = new ZipArchive(new MemoryStream(image, false), ZipArchiveMode.Read);
        var manifest = JsonSerializer.Deserialize(ReadEntry(archive, ManifestEntry, 1024 * 1024), CompiledImageJsonContext.Default.CompiledImageManifest)
            ?? throw new InvalidDataException("The compiled image manifest is missing.");
        if (manifest.Schema != SchemaVersion || manifest.RuntimeAbi != RuntimeAbi)
            throw new InvalidDataException("The compiled image was built for another runtime ABI or image schema.");
        // The archive must hold the manifest plus exactly one entry per declared component, so two
        // components require exactly three entries, and an extra entry is rejected.
        if (manifest.Components.IsDefault || archive.Entries.Count != manifest.Components.Length + 1)
            throw new InvalidDataException("The compiled image inventory differs from its contents.");
        // Both components are checked against their digests here, so assembly bytes reach no load
        // context unless they match the manifest.
        byte[] assembly = ReadComponent(archive, manifest, AssemblyComponent);
        byte[] sourceBytes = ReadComponent(archive, manifest, SourcesComponent);
        var sources = JsonSerializer.Deserialize(sourceBytes, CompiledImageJsonContext.Default.CompiledImageSourceArray)
            ?? throw new InvalidDataException("The compiled image source map is missing.");
        // Validate also checks the entry id, whether the instrumentation value is defined, and the
        // assembly name taken from metadata.
        var result = new CompiledImage(manifest, assembly, [.. sources]);
        result.Validate();
        return result;
    }

    public byte[] Serialize()
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposing writes
        // the central directory, so ToArray must run after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entries carry a fixed timestamp so the same image always serialises to the same bytes.
            Write(archive, ManifestEntry, JsonSerializer.SerializeToUtf8Bytes(Manifest, CompiledImageJsonContext.Default.CompiledImageManifest));
            Write(archive, AssemblyComponent, _assembly);
            Write(archive, SourcesComponent, JsonSerializer.SerializeToUtf8Bytes(Sources.ToArray(), CompiledImageJsonContext.Default.CompiledImageSourceArray));
        }
        return output.ToArray();
    }

    /// <summary>
    /// A packaged application runs without a debugger or profiler, so only an image without
    /// instrumentation may be embedded in an executable.
    /// </summary>
    public void ValidateForPackaging()
    {
        // Runs the same checks as Read before the stricter packaging rules.
        Validate();
        if (Manifest.Instrumentation != CompiledInstrumentation.None)
            throw new InvalidDataException("Only an image without debug or profile instrumentation can be packaged.");
        Manifest.LibraryRequirements.Validate();
    }

    /// <summary>
    /// Loads the generated assembly into the given context and runs its registration against the
    /// execution, which then holds the image's classes, methods and globals.
    /// </summary>
    public void RegisterInto(CompiledExecution execution, System.Runtime.Loader.AssemblyLoadContext loadContext)
    {
        ArgumentNullException.ThrowIfNull(execution);
        ArgumentNullException.ThrowIfNull(loadContext);
        // The assembly is loaded from a read-only stream over the image's own bytes.
        var assembly = loadContext.LoadFromStream(new MemoryStream(_assembly, false));
        // GetMethod with a type list finds only a public method named Register with exactly one
        // CompiledExecution parameter, and it is invoked with a null target, so it must be static.
        var register = assembly.GetType(EntryTypeName, throwOnError: false)?.GetMethod("Register", [typeof(CompiledExecution)])
            ?? throw new InvalidDataException("The compiled image has no registration entry.");
        // The manifest is set before Register runs, so registration code can already read it.
        execution.ImageManifest = Manifest;
        try { register.Invoke(null, [execution]); }
        catch (System.Reflection.TargetInvocationException error) when (error.InnerException is not null)
        {
            // Rethrows the generated code's own exception with its original stack trace instead of
            // the reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error.InnerException);
        }
    }

    private void Validate()
    {
        if (Manifest.Schema != SchemaVersion || Manifest.RuntimeAbi != RuntimeAbi)
            throw new InvalidDataException("The compiled image was built for another runtime ABI or image schema.");
        // Enum.IsDefined rejects an instrumentation number from the JSON that names no member of
        // the enum.
        if (string.IsNullOrEmpty(Manifest.EntryId) || !Enum.IsDefined(Manifest.Instrumentation))
            throw new InvalidDataException("The compiled image manifest is invalid.");
        if (ReadAssemblyName(_assembly) != Manifest.AssemblyName)
            throw new InvalidDataException("The compiled image assembly does not match its manifest.");
    }

    private static string ReadAssemblyName(byte[] assembly)
    {
        try
        {
            using var reader = new PEReader(ImmutableArray.Create(assembly));
            // A PE file without CLI metadata, such as a native binary, has no assembly name to
            // compare.
            if (!reader.HasMetadata) throw new InvalidDataException("The compiled image assembly has no metadata.");
            var metadata = reader.GetMetadataReader();
            // Only the simple name is compared, not the version, culture or public key.
            return metadata.GetString(metadata.GetAssemblyDefinition().Name);
        }
        catch (BadImageFormatException error)
        {
            // Turns damage into InvalidDataException, the same exception type as every other
            // failure here.
            throw new InvalidDataException("The compiled image assembly is damaged.", error);
        }
    }

    private static CompiledImageComponent Component(string name, byte[] data) =>
        new(name, data.Length, Convert.ToHexStringLower(SHA256.HashData(data)));

    private static byte[] ReadComponent(ZipArchive archive, CompiledImageManifest manifest, string name)
    {
        // A component name listed twice in the manifest makes SingleOrDefault throw instead of
        // picking one.
        var declared = manifest.Components.SingleOrDefault(component => component.Name == name)
            ?? throw new InvalidDataException("The compiled image component " + name + " is missing.");
        byte[] data = ReadEntry(archive, name, MaximumComponentBytes);
        if (Component(name, data) != declared)
            throw new InvalidDataException("The compiled image component " + name + " does not match its digest.");
        return data;
    }

    private static byte[] ReadEntry(ZipArchive archive, string name, int limit)
    {
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException("The compiled image entry " + name + " is missing.");
        // entry.Length is the uncompressed size declared in the archive header, and it is checked
        // before any bytes are inflated.
        if (entry.Length > limit) throw new InvalidDataException("The compiled image entry " + name + " exceeds its size limit.");
        using var stream = entry.Open();
        using var output = new MemoryStream();
        stream.CopyTo(output);
        // Compares the bytes actually inflated with the size the header declared.
        if (output.Length != entry.Length) throw new InvalidDataException("The compiled image entry " + name + " is truncated.");
        return output.ToArray();
    }

    private static void Write(ZipArchive archive, string name, byte[] data)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        // Gives every entry the same timestamp, so an image with the same contents always produces
        // the same archive bytes.
        entry.LastWriteTime = EntryTime;
        using var stream = entry.Open();
        stream.Write(data);
    }
}
