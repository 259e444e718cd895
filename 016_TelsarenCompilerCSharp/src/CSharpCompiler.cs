/*
 * Compiles a checked programme in a fixed phase order and reports each phase to an optional
 * progress sink. Build returns either an image with no diagnostics or a null image with
 * diagnostics. The cache key hashes everything that shapes the output, so a change to any of it
 * yields a new file name rather than invalidating an old one. CompilerAssets loads the reference
 * assemblies once, and its Identity feeds that key. EmbedResources uses the same references to
 * build a separate executable.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

/// <summary>
/// Builds a checked programme into a compiled image: lowering, C# emission, a cache keyed by the
/// generated text and the reference set, compilation with Roslyn, and verification of the image.
/// </summary>
public sealed class CSharpCompiler(CompilerAssets assets, string cacheDirectory, string diagnosticsDirectory)
{
    /// <summary>
    /// Part of every cache key; changing this string orphans all existing cache entries.
    /// </summary>
    public const string CompilerVersion = "telsaren-csharp-1";

    public CompiledBuildResult Build(CheckedProgramme programme, CompiledBuildOptions options, CancellationToken cancellation = default, IProgress<CompiledBuildPhase>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(programme);
        progress?.Report(CompiledBuildPhase.Lowering);
        // A lowering failure returns before emission, with the lowerer's diagnostics converted to
        // build diagnostics.
        BoundLoweringResult lowered = BoundLowerer.Lower(programme, cancellation);
        if (!lowered.Success)
            return new(null, lowered.Diagnostics.Select(diagnostic => new CompiledBuildDiagnostic(diagnostic.Code, diagnostic.Message, diagnostic.Source.Location)).ToImmutableArray());
        progress?.Report(CompiledBuildPhase.Emission);
        GeneratedSource source = CSharpEmitter.Emit(lowered.Programme, cancellation, options.Instrumentation, options.Optimize);
        // The inputs are joined with newlines, with the booleans formatted as text and a null
        // catalog as "". The SHA-256 digest becomes 64 lowercase hex characters.
        string identity = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", CompilerVersion, assets.Identity, options.Optimize, options.Instrumentation, source.MethodCatalogJson ?? "", source.Text))));
        string cachePath = Path.Combine(cacheDirectory, identity + ".objoci");
        progress?.Report(CompiledBuildPhase.CacheRead);
        // A cache hit skips the Compilation, Verification and CacheWrite phases and reports
        // Complete directly.
        if (ReadCache(cachePath, identity) is { } cached)
        {
            progress?.Report(CompiledBuildPhase.Complete);
            return new(cached, []);
        }
        progress?.Report(CompiledBuildPhase.Compilation);
        // The first 16 hex characters of the identity, so the same input always yields the same
        // assembly name.
        string assemblyName = "Telsaren.Generated." + identity[..16];
        // With no catalog from the emitter, an empty catalog is serialised and embedded, while the
        // identity above hashed "" for the same case.
        byte[] catalog = Encoding.UTF8.GetBytes(source.MethodCatalogJson ?? RuntimeMetadataCatalog.Empty.Serialize());
        // The single tree is named generated.cs, and error lines in it are later looked up in the
        // emitter's LineMap.
        var compilation = assets.CreateCompilation(assemblyName, OutputKind.DynamicallyLinkedLibrary, options.Optimize, [CSharpSyntaxTree.ParseText(source.Text, CompilerAssets.ParseOptions, "generated.cs", Encoding.UTF8, cancellation)]);
        using var assembly = new MemoryStream();
        // The catalog becomes a manifest resource; the factory returns a fresh stream over the
        // same bytes each time it is read.
        var emitted = compilation.Emit(assembly, manifestResources: [new ResourceDescription(CompiledExecution.MethodCatalogResourceName, () => new MemoryStream(catalog), true)], cancellationToken: cancellation);
        // Failed compiles are never cached, so the next build compiles again.
        if (!emitted.Success)
            return new(null, ReportCompilerErrors(source, emitted.Diagnostics));
        progress?.Report(CompiledBuildPhase.Verification);
        // Each source point ties a Telsaren node and its file, line and column to generated.cs.
        CompiledImage image = CompiledImage.Create(CompilerVersion, assets.Identity, identity, lowered.Programme.EntryId, assembly.ToArray(),
            source.SourcePoints.Select(point => new CompiledImageSource(point.NodeId, point.Location.File, point.Location.Line, point.Location.Column, "generated.cs")).ToImmutableArray(),
            source.LibraryRequirements, options.Instrumentation);
        progress?.Report(CompiledBuildPhase.CacheWrite);
        // A cache write that fails is silently ignored and the build still returns its image.
        WriteCache(cachePath, image);
        progress?.Report(CompiledBuildPhase.Complete);
        return new(image, []);
    }

    /// <summary>
    /// A damaged or foreign cache entry is ignored and rebuilt, never reported.
    /// </summary>
    private static CompiledImage? ReadCache(string path, string identity)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Exceptions outside the four filtered types still propagate to Build.
            var image = CompiledImage.Read(File.ReadAllBytes(path));
            // An entry whose manifest names another identity is treated as a miss and rebuilt.
            return image.Manifest.InputIdentity == identity ? image : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    private static void WriteCache(string path, CompiledImage image)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name keeps concurrent builds of the same input from writing into
            // one file. The final name appears only after the bytes are fully written.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, image.Serialize());
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Errors in generated C# are backend defects: each is mapped back to the Telsaren line that
    /// produced it, and the generated text with all its errors is kept in the diagnostics folder.
    /// </summary>
    private ImmutableArray<CompiledBuildDiagnostic> ReportCompilerErrors(GeneratedSource source, ImmutableArray<Diagnostic> diagnostics)
    {
        // Keyed by generated-file line number, 1-based.
        var lines = source.LineMap.ToDictionary(line => line.Line, line => line.Source);
        // Warnings are dropped; only errors are reported and kept.
        var errors = diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).ToArray();
        try
        {
            Directory.CreateDirectory(diagnosticsDirectory);
            // The dump holds the generated text with every error inside a trailing block comment;
            // its name carries the UTC time to the second.
            File.WriteAllText(Path.Combine(diagnosticsDirectory, "generated-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".cs"),
                source.Text + "\n/*\n" + string.Join("\n", errors.Select(error => error.ToString())) + "\n*/\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return errors.Select(error => new CompiledBuildDiagnostic(error.Id,
            "The C# backend could not compile this programme: " + error.GetMessage(),
            lines.GetValueOrDefault(error.Location.GetLineSpan().StartLinePosition.Line + 1)?.Location ?? SourceLocation.None)).ToImmutableArray();
    }
}

/// <summary>
/// The reference assemblies that generated C# compiles against, loaded once from a folder
/// (CompilerReferences beside the Studio), with an identity over their names and contents.
/// </summary>
public sealed class CompilerAssets
{
    /// <summary>
    /// Shared by Build and EmbedResources, so both parse with the latest language version.
    /// </summary>
    internal static readonly CSharpParseOptions ParseOptions = new(LanguageVersion.Latest);

    private readonly ImmutableArray<MetadataReference> _references;

    private CompilerAssets(ImmutableArray<MetadataReference> references, string identity)
    {
        _references = references;
        Identity = identity;
    }

    public string Identity { get; }

    public static CompilerAssets Load(string directory)
    {
        // Sorting by file name with the ordinal comparer makes the identity independent of the
        // order the directory lists its files.
        string[] files = Directory.GetFiles(directory, "*.dll").OrderBy(file => Path.GetFileName(file), StringComparer.Ordinal).ToArray();
        // An empty folder is an error here rather than a compile that fails later.
        if (files.Length == 0) throw new InvalidDataException("The C# compiler reference folder holds no assemblies.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var references = ImmutableArray.CreateBuilder<MetadataReference>(files.Length);
        foreach (string file in files)
        {
            byte[] image = File.ReadAllBytes(file);
            // Each file adds its name and a newline, then its content hash. For a.dll and b.dll
            // the hash covers "a.dll\n", SHA-256(a), "b.dll\n", SHA-256(b), so renaming a file
            // changes the identity.
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file) + "\n"));
            hash.AppendData(SHA256.HashData(image));
            // The reference is built from the bytes read above; filePath only labels it.
            references.Add(MetadataReference.CreateFromImage(image, filePath: file));
        }
        return new(references.MoveToImmutable(), Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Deterministic output means identical inputs produce identical bytes. Nullable analysis is
    /// off, so generated code gets no nullable warnings.
    /// </summary>
    internal CSharpCompilation CreateCompilation(string assemblyName, OutputKind kind, bool optimize, IEnumerable<SyntaxTree> trees) =>
        CSharpCompilation.Create(assemblyName, trees, _references, new CSharpCompilationOptions(kind,
            optimizationLevel: optimize ? OptimizationLevel.Release : OptimizationLevel.Debug, deterministic: true,
            nullableContextOptions: NullableContextOptions.Disable));

    /// <summary>
    /// Compiles a small executable that carries the given resources, with the attribute and entry
    /// sources as its only code.
    /// </summary>
    public byte[] EmbedResources(string assemblyName, IReadOnlyDictionary<string, byte[]> resources, CancellationToken cancellation, string attributeSource, string entrySource)
    {
        // Always compiled as an optimised console application from exactly the two given sources.
        var compilation = CreateCompilation(assemblyName, OutputKind.ConsoleApplication, true,
            [CSharpSyntaxTree.ParseText(attributeSource, ParseOptions, cancellationToken: cancellation), CSharpSyntaxTree.ParseText(entrySource, ParseOptions, cancellationToken: cancellation)]);
        using var output = new MemoryStream();
        // Each resource is served from a read-only stream over its byte array.
        var emitted = compilation.Emit(output,
            manifestResources: resources.Select(resource => new ResourceDescription(resource.Key, () => new MemoryStream(resource.Value, false), true)),
            cancellationToken: cancellation);
        // Unlike Build, a failure here throws, with every error message joined by "; ".
        if (!emitted.Success)
            throw new InvalidOperationException("The application payload could not be compiled: " +
                string.Join("; ", emitted.Diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).Select(diagnostic => diagnostic.GetMessage())));
        return output.ToArray();
    }
}
