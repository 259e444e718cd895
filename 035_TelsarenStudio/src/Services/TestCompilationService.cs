/*
 * Compiles one project's test build into an immutable snapshot without starting a VM. Compile
 * checks the solution and project, gathers the test-target sources with their source map, hashes
 * them into a digest, and builds a discovery context and an API catalog. It then runs analysis
 * followed by bytecode emission and packs the results, the solution revision and the digest into
 * the snapshot. The snapshot counts as succeeded only when a function and a manifest exist and
 * there are no errors. The digest covers each source's name, newline-normalised text and
 * provenance, so equal inputs give equal digests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Testing;
using Telsaren.VM;
using CompilationOptions = Telsaren.Compiler.CompilationOptions;

namespace Telsaren.Studio.Services;

/// <summary>
/// One immutable test-target compilation.
/// </summary>
public sealed record TestCompilationSnapshot(
    TelsarenSolution Solution,
    TelsarenProject Project,
    long SolutionRevision,
    string SourceSnapshotDigest,
    TelsarenFunction? Function,
    TestManifest? Manifest,
    IReadOnlyList<CompilationError> Errors,
    IReadOnlyList<CompilationError> Warnings,
    TypeCheckResult? TypeCheckResult,
    CompilationSources CompilationSources)
{
    /// <summary>Checked programme produced by the analysis.</summary>
    public Compiler.CheckedProgramme? Programme { get; init; }

    /// <summary>Whether a complete test bytecode image and manifest exist.</summary>
    public bool Succeeded => Function != null && Manifest != null && Errors.Count == 0;
}

/// <summary>Creates a generated root-test compilation snapshot for one project.</summary>
public sealed class TestCompilationService
{
    /// <summary>Compiles and validates tests without starting a VM.</summary>
    /// <exception cref="ArgumentNullException">Solution or project is null.</exception>
    /// <exception cref="ArgumentException">Project does not belong to Solution.</exception>
    /// <exception cref="NotSupportedException">Mobile project.</exception>
    /// <exception cref="OperationCanceledException">Compilation was cancelled.</exception>
    public TestCompilationSnapshot Compile(
        TelsarenSolution solution,
        TelsarenProject project,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        // The membership check also guarantees that IndexOf below returns a real position rather
        // than -1.
        if (!solution.Projects.Contains(project))
            throw new ArgumentException("The project does not belong to the supplied solution.", nameof(project));
        // Mobile projects are rejected before any sources are gathered or compiled.
        if (project.Type == ProjectType.Mobile)
            throw new NotSupportedException($"Mobile project '{project.Name}' does not have a V1 test runtime.");

        var sources = solution.GetCompilationSourcesWithMap(project, CompilationTarget.Test);
        // The digest is taken from the same sources that are passed to analysis, so it identifies
        // exactly this compilation's input.
        string digest = ComputeSourceSnapshotDigest(sources);
        // Discovery sources are keyed by file name, ignoring case; a Test build scope maps to the
        // test scope and any other scope maps to production.
        var discoverySources = sources.SourceMap.ToDictionary(
            pair => pair.Key,
            pair => new TestDiscoverySource(
                pair.Value.SourceId,
                pair.Value.SourceKey,
                pair.Value.BuildScope == SourceBuildScope.Test
                    ? TestSourceScope.Test
                    : TestSourceScope.Production,
                pair.Value.DisplayPath,
                pair.Value.PackagePath),
            StringComparer.OrdinalIgnoreCase);
        // Project types other than Desktop, Web and Worker are reported to discovery as Console.
        var context = new TestDiscoveryContext(
            solution.Id,
            solution.Name,
            project.Id,
            project.Name,
            project.Type switch
            {
                ProjectType.Desktop => TestProjectKind.Desktop,
                ProjectType.Web => TestProjectKind.Web,
                ProjectType.Worker => TestProjectKind.Worker,
                _ => TestProjectKind.Console,
            },
            solution.Projects.IndexOf(project),
            digest,
            discoverySources);

        var catalog = CreateCatalog(solution, project);
        // The test-build options are copied with the target kind and the local target OS
        // substituted for this project.
        var analysis = MultiFileCompiler.Analyze(
            sources.Sources,
            cancellationToken,
            sources.RawSourceByFile,
            sources.NestedSegments,
            catalog,
            CompilationOptions.TestBuild with
            {
                Target = project.Type.ToCompilationTargetKind(),
                TargetOS = BuildTargetInfo.GetLocalTargetOS(),
            },
            testDiscoveryContext: context,
            eventHandlerSources: sources.EventHandlerSources,
            webLayoutDiagnostics: sources.WebLayoutDiagnostics);
        var compilation = MultiFileCompiler.EmitBytecode(analysis, cancellationToken);

        // Null warnings become an empty list so consumers never see null. The analysed programme
        // is attached even when emission reports errors.
        return new TestCompilationSnapshot(
            solution,
            project,
            solution.SolutionRevision,
            digest,
            compilation.Function,
            compilation.TestManifest,
            compilation.Errors,
            compilation.Warnings ?? new List<CompilationError>(),
            compilation.TypeCheckResult,
            sources)
        { Programme = analysis.Programme };
    }

    /// <summary>Builds the testing API catalog and composes the project's plugins into it.</summary>
    internal static IBuiltInApiCatalog CreateCatalog(TelsarenSolution solution, TelsarenProject project)
    {
        // Worker projects get the worker catalog. Other project types get the general catalog,
        // with worker-project entries registered through the callback.
        var host = project.Type == ProjectType.Worker
            ? Telsaren.Testing.TestingApiCatalog.CreateWorker()
            : Telsaren.Testing.TestingApiCatalog.Create(registry =>
              {
                  WorkerProjectCatalog.Register(registry, solution, project);
              });
        var allPlugins = solution.PluginState.GetProjectArchives(solution, project)
            .Select(archive => archive.Api)
            .ToArray();
        IBuiltInApiCatalog catalog = host;
        // With no plugin archives, composition is skipped and the host catalog is returned
        // unchanged.
        if (allPlugins.Length > 0)
        {
            var binding = PluginApiCatalog.Compose(
                host,
                SolutionPluginState.HostFor(project.Type),
                allPlugins);
            // A failed composition throws, with all diagnostics joined by "; ".
            if (!binding.Success)
                throw new InvalidOperationException(string.Join("; ", binding.Diagnostics));
            catalog = binding.Catalog;
        }
        return catalog;
    }

    /// <summary>
    /// Computes a deterministic digest of one generated test compilation.
    /// </summary>
    public static string ComputeSourceSnapshotDigest(CompilationSources sources)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Entries are hashed in enumeration order, so the same files in a different order give a
        // different digest.
        foreach ((string filename, string text) in sources.Sources)
        {
            Append(hash, filename);
            // The NUL separator keeps the name/text boundary unambiguous; for example, name "a"
            // with text "bc" hashes differently from name "ab" with text "c".
            Append(hash, "\0");
            // CRLF is normalised first, so "x\r\ny" and "x\ny" contribute identical bytes.
            Append(hash, text.Replace("\r\n", "\n", StringComparison.Ordinal));
            Append(hash, "\0");
            // A file without a source-map entry contributes only its name and text.
            if (sources.SourceMap.TryGetValue(filename, out var info))
            {
                // Provenance is part of the digest, so a change of source id, scope or
                // project yields a fresh snapshot.
                Append(hash, info.SourceId);
                Append(hash, info.BuildScope.ToString());
                Append(hash, info.ProjectId);
            }
            // The trailing newline closes each entry, so provenance fields cannot run into the
            // next file's name.
            Append(hash, "\n");
        }

        // SHA-256 yields 32 bytes, which become a 64-character lowercase hex string.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Appends UTF-8 encoded text.</summary>
    static void Append(IncrementalHash hash, string text)
        => hash.AppendData(Encoding.UTF8.GetBytes(text));
}
