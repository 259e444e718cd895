/*
 * Compiles each Worker project that an application build references and packages the output as
 * deploy resources under Workers/<key>/: serialised bytecode, project assets and any plugin
 * payload. A Workers/manifest.json listing each Worker is added only when at least one Worker
 * descriptor was produced and no error was recorded. Problems are collected as CompilationError
 * values rather than thrown, and a Worker that fails a check is skipped with continue. The
 * resources and errors lists are shared with StageWorkerPluginGraph, which appends to both.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Loader;
using Telsaren.Studio.Models;
using Telsaren.VM;
using Telsaren.VM.Serialisation;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.Services;

/// <summary>
/// Produces the Worker payloads for every Worker project referenced by an application build,
/// in the order the build settings list them. The Worker manifest is only written when the
/// build produced no errors.
/// </summary>
public static class WorkerDeploymentBuilder
{
    /// <summary>
    /// Resources are returned even when Errors is non-empty, so a caller must check Success before
    /// deploying them. Warnings never affect Success.
    /// </summary>
    public sealed record BuildResult(
        IReadOnlyList<DeployResource> Resources,
        IReadOnlyList<CompilationError> Errors,
        IReadOnlyList<CompilationError> Warnings)
    {
        public bool Success => Errors.Count == 0;
    }

    /// <summary>
    /// Checks run in a fixed order for each referenced ID: existence, project type, stable ID,
    /// unique name, then unique catalogue identifier. Only after these does compilation start.
    /// Cancellation is checked once per referenced ID.
    /// </summary>
    public static BuildResult Build(
        TelsarenSolution solution,
        TelsarenProject applicationProject,
        bool includeDebugInfo,
        CancellationToken cancellationToken,
        CompilationInstrumentation instrumentation = default,
        IReadOnlyList<WorkerPluginGraph>? pluginGraphs = null,
        Func<IBuiltInApiCatalog, IBuiltInApiCatalog>? composeWorkerCatalogue = null,
        string? targetRid = null,
        CompilationTargetOS? targetOS = null)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(applicationProject);

        var resources = new List<DeployResource>();
        var errors = new List<CompilationError>();
        var warnings = new List<CompilationError>();
        var descriptors = new List<WorkerDescriptor>();
        // Blank or repeated project IDs are dropped without an error. For example, listing "abc"
        // and "ABC" compiles that Worker once.
        var referencedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds Worker names, case-insensitively, so two referenced Workers named "Alpha" and
        // "alpha" make the second one an error.
        var catalogueIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each derived catalogue identifier to the first Worker name that claimed it. A clash
        // between distinct names can then report both names.
        var identifierOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An explicit targetOS wins. Otherwise the OS is derived from targetRid, which may itself
        // be null.
        var targetKind = targetOS
            ?? BuildTargetInfo.GetDestinationTargetOS(targetRid);

        // This returns early, so a misconfigured application reports only this one error and
        // compiles no Workers.
        if (applicationProject.BuildSettings.WorkerProjectIds.Count > 0
            && applicationProject.Type is not (ProjectType.CommandLine or ProjectType.Desktop))
        {
            errors.Add(ConfigurationError(applicationProject.Name,
                "Only command-line and desktop projects may reference Worker projects."));
            return new BuildResult(resources, errors, warnings);
        }

        foreach (var projectId in applicationProject.BuildSettings.WorkerProjectIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(projectId) || !referencedIds.Add(projectId)) continue;

            // The ID match ignores case, and the first matching project is taken.
            var worker = solution.Projects.FirstOrDefault(project =>
                project.Id.Equals(projectId, StringComparison.OrdinalIgnoreCase));
            if (worker is null)
            {
                errors.Add(ConfigurationError(applicationProject.Name,
                    $"Referenced Worker project ID '{projectId}' does not exist in this solution."));
                continue;
            }
            if (worker.Type != ProjectType.Worker)
            {
                errors.Add(ConfigurationError(applicationProject.Name,
                    $"Referenced project '{worker.Name}' is not a Worker project."));
                continue;
            }
            if (string.IsNullOrWhiteSpace(worker.Id))
            {
                errors.Add(ConfigurationError(applicationProject.Name,
                    $"Worker project '{worker.Name}' does not have a stable project ID."));
                continue;
            }
            if (!catalogueIdentifiers.Add(worker.Name))
            {
                errors.Add(ConfigurationError(applicationProject.Name,
                    $"Referenced Worker project names must be unique. More than one is named '{worker.Name}'."));
                continue;
            }

            // Distinct names that passed the name check can still map to the same identifier.
            // identifierOwners catches that case.
            string catalogueIdentifier = WorkerProjectCatalog.CreateIdentifier(worker.Name);
            if (identifierOwners.TryGetValue(catalogueIdentifier, out string? previousWorker))
            {
                errors.Add(ConfigurationError(applicationProject.Name,
                    $"Worker projects '{previousWorker}' and '{worker.Name}' both use the catalogue identifier " +
                    $"'Workers.{catalogueIdentifier}'. Rename one of the Worker projects."));
                continue;
            }
            identifierOwners[catalogueIdentifier] = worker.Name;

            var workerSource = solution.GetCompilationSourcesWithMap(worker, CompilationTarget.Application);
            IBuiltInApiCatalog workerCatalogue = workerSource.BuiltInApiCatalog;
            // Lets the caller substitute or wrap the Worker's built-in API catalogue before
            // compilation.
            if (composeWorkerCatalogue is not null)
                workerCatalogue = composeWorkerCatalogue(workerCatalogue);

            // Starts from the Debug or Release preset, then overrides only Target and TargetOS.
            var compilation = MultiFileCompiler.Compile(
                workerSource.Sources,
                cancellationToken,
                workerSource.RawSourceByFile,
                workerSource.NestedSegments,
                instrumentation,
                workerCatalogue,
                (includeDebugInfo ? CompilationOptions.DebugBuild : CompilationOptions.ReleaseBuild) with
                {
                    Target = worker.Type.ToCompilationTargetKind(),
                    TargetOS = targetKind
                },
                eventHandlerSources: workerSource.EventHandlerSources,
                webLayoutDiagnostics: workerSource.WebLayoutDiagnostics);

            // Diagnostics are rewritten by WithTarget so that file references point into this
            // Worker project. Warnings may be null, so an empty list stands in.
            errors.AddRange(compilation.Errors.Select(error => WithTarget(error, worker)));
            warnings.AddRange((compilation.Warnings ?? []).Select(warning => WithTarget(warning, worker)));
            // When no function is produced, the Worker contributes no resources and no descriptor.
            // Its diagnostics were already recorded above.
            if (compilation.Function is null) continue;

            // Qualifies the function's source maps with the Worker ID so that they refer to this
            // project's files.
            CompilationSourceMapper.QualifyFunctionSourceMaps(compilation.Function, worker.Id);

            // The key comes from the project ID, not the name, so renaming a Worker keeps its
            // deploy folder.
            string workerKey = CreateWorkerKey(worker.Id);
            string rootPath = $"Workers/{workerKey}";
            string workerPath = $"{rootPath}/app.objoc";
            // These bytes are written as the resource and are also hashed for the descriptor
            // below.
            byte[] workerBytes = SerialiseWorker(worker, compilation.Function, includeDebugInfo);
            resources.Add(new DeployResource { RelativePath = workerPath, Data = workerBytes });

            // Asset data is copied into a new array and placed under the Worker's root folder.
            foreach (var asset in ProjectAssetDeployment.CollectResources(solution, worker))
            {
                resources.Add(new DeployResource
                {
                    RelativePath = $"{rootPath}/{asset.RelativePath}",
                    Data = asset.Data.ToArray(),
                    IsExecutable = asset.IsExecutable
                });
            }

            string? runtimeManifestPath = null;
            // A supplied plugin graph takes precedence over plugin references recorded in the
            // solution. Either path leaves runtimeManifestPath null when there are no plugins.
            var pluginGraph = pluginGraphs?.FirstOrDefault(graph =>
                graph.ProjectId.Equals(worker.Id, StringComparison.OrdinalIgnoreCase));
            if (pluginGraph is not null)
            {
                string? staged = StageWorkerPluginGraph(
                    pluginGraph, workerKey, resources, errors);
                // Null means staging failed and detailed errors were already appended. This adds a
                // summary naming the Worker. Resources already added for this Worker stay in the
                // list, but it gets no descriptor.
                if (staged is null)
                {
                    errors.Add(ConfigurationError(applicationProject.Name,
                        $"Worker project '{worker.Name}' has an invalid plugin graph; the deployment was not produced."));
                    continue;
                }
                runtimeManifestPath = staged;
            }
            else if (solution.PluginState.HasProjectReferences(solution, worker))
            {
                // Any exception from plugin resource building becomes an error. Resources added
                // before the throw remain in the list.
                try
                {
                    foreach (var pluginResource in PluginDeploymentBuilder.BuildResources(
                                 solution, worker, targetRid))
                    {
                        resources.Add(new DeployResource
                        {
                            RelativePath = $"{rootPath}/{pluginResource.RelativePath}",
                            Data = pluginResource.Data,
                            IsExecutable = pluginResource.IsExecutable
                        });
                    }
                    // Set only after every plugin resource has been added, so a failed staging
                    // never reports a manifest path.
                    runtimeManifestPath = $"{rootPath}/app.runtime.json";
                }
                catch (Exception ex)
                {
                    errors.Add(ConfigurationError("Worker Plugins",
                        $"Worker project '{worker.Name}' plugin payload staging failed: {ex.Message}"));
                    continue;
                }
            }

            // The hash is the lowercase hex SHA-256 of the serialised bytecode exactly as
            // deployed.
            descriptors.Add(new WorkerDescriptor(
                worker.Id,
                worker.Name,
                catalogueIdentifier,
                workerPath,
                rootPath,
                Convert.ToHexStringLower(SHA256.HashData(workerBytes)),
                runtimeManifestPath));
        }

        // An error from any Worker, or from the early configuration check, suppresses the manifest
        // for all Workers.
        if (errors.Count == 0 && descriptors.Count > 0)
        {
            var manifest = new WorkerManifest { Workers = descriptors };
            resources.Add(new DeployResource
            {
                RelativePath = "Workers/manifest.json",
                Data = JsonSerializer.SerializeToUtf8Bytes(manifest, WorkerProtocolJsonContext.Default.WorkerManifest)
            });
        }

        return new BuildResult(resources, errors, warnings);
    }

    /// <summary>
    /// Builds the plugin runtime into a unique temporary directory and copies every produced file
    /// into resources under Workers/&lt;workerKey&gt;/. It returns the runtime manifest path, or
    /// null after appending errors. The staging directory is deleted in every outcome.
    /// </summary>
    private static string? StageWorkerPluginGraph(
        WorkerPluginGraph pluginGraph,
        string workerKey,
        List<DeployResource> resources,
        List<CompilationError> errors)
    {
        // The GUID suffix keeps concurrent builds of the same Worker from sharing a staging
        // folder.
        string stagingRoot = Path.Combine(
            Path.GetTempPath(), $"telsaren-worker-plugins-{workerKey}-{Guid.NewGuid():N}");
        try
        {
            var build = PluginAppRuntimeBuilder.Build(new PluginAppRuntimeBuildInput
            {
                ArchivePaths = pluginGraph.ArchivePaths,
                RootPackageId = pluginGraph.RootPackageId,
                RootVersion = pluginGraph.RootVersion,
                TargetHost = "worker",
                OutputDirectory = stagingRoot
            });
            // A missing ManifestPath counts as failure even when Success is true.
            if (!build.Success || build.ManifestPath is null)
            {
                errors.AddRange(build.Diagnostics.Select(diagnostic => ConfigurationError(
                    "Worker Plugins", $"Plugin payload staging failed: {diagnostic}")));
                return null;
            }
            // An ordinal sort makes resource order deterministic whatever order the file system
            // enumerates in.
            foreach (string file in Directory.EnumerateFiles(stagingRoot, "*", SearchOption.AllDirectories)
                         .OrderBy(path => path, StringComparer.Ordinal))
            {
                resources.Add(new DeployResource
                {
                    RelativePath = $"Workers/{workerKey}/{Path.GetRelativePath(stagingRoot, file)
                        .Replace('\\', '/')}",
                    Data = File.ReadAllBytes(file)
                });
            }
            return $"Workers/{workerKey}/app.runtime.json";
        }
        catch (Exception ex)
        {
            errors.Add(ConfigurationError("Worker Plugins", $"Plugin payload staging failed: {ex.Message}"));
            return null;
        }
        finally
        {
            try { Directory.Delete(stagingRoot, recursive: true); }
            catch { /* best-effort cleanup of the staging tree. */ }
        }
    }

    /// <summary>
    /// The writer is disposed, which flushes it, before ToArray reads the stream. leaveOpen keeps
    /// the stream usable after that disposal.
    /// </summary>
    private static byte[] SerialiseWorker(TelsarenProject worker, TelsarenFunction function, bool includeDebugInfo)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            BytecodeSerializer.Serialize(
                writer,
                function,
                worker.Name,
                worker.BuildSettings.MajorVersion,
                worker.BuildSettings.MinorVersion,
                worker.BuildSettings.PatchVersion,
                includeDebugInfo,
                bundleIdentifier: "",
                supportedLocales: worker.Metadata.SupportedLocales);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Takes the first 12 bytes of the SHA-256 of the UTF-8 project ID, giving 24 lowercase hex
    /// characters. The hash is case-sensitive, so "ABC" and "abc" give different keys.
    /// </summary>
    private static string CreateWorkerKey(string projectId)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(projectId));
        return Convert.ToHexStringLower(digest.AsSpan(0, 12));
    }

    /// <summary>
    /// Rewrites every file reference in a diagnostic to project-qualified form: the file, the span,
    /// related spans and each fix edit. It also labels the diagnostic "Worker: &lt;name&gt;".
    /// Offsets, lengths and text are kept unchanged.
    /// </summary>
    private static CompilationError WithTarget(CompilationError error, TelsarenProject worker) => error with
    {
        File = QualifySourceFile(error.File, worker),
        Span = QualifySpan(error.Span, worker),
        RelatedSpans = [.. error.RelatedSpans.Select(related =>
            new DiagnosticRelatedSpan(QualifySpan(related.Span, worker), related.Note))],
        Fixes = [.. error.Fixes.Select(fix => new DiagnosticFix(fix.Id, fix.Title, fix.Safety,
            [.. fix.Edits.Select(edit => new DiagnosticSourceEdit(
                QualifySourceFile(edit.File, worker), edit.StartOffset, edit.Length, edit.ReplacementText,
                edit.ExpectedText, edit.DocumentVersion))]))],
        Target = $"Worker: {worker.Name}"
    };

    /// <summary>
    /// Blank, generated and already-qualified keys pass through unchanged, so applying this twice
    /// has no further effect. Any other key is qualified with the Worker ID.
    /// </summary>
    private static string QualifySourceFile(string sourceKey, TelsarenProject worker) =>
        string.IsNullOrWhiteSpace(sourceKey)
        || CompilationSourceMapper.IsGeneratedSourceFile(sourceKey)
        || CompilationSourceMapper.TryParseQualifiedProjectSource(
            sourceKey, out _, out _)
            ? sourceKey
            : CompilationSourceMapper.QualifyProjectSource(worker.Id, sourceKey);

    /// <summary>
    /// Only the file names are qualified. Lines, columns and offsets are copied unchanged.
    /// </summary>
    private static SourceSpan QualifySpan(SourceSpan span, TelsarenProject worker) => new(
        new SourceLocation(
            QualifySourceFile(span.Start.File, worker),
            span.Start.Line, span.Start.Column),
        new SourceLocation(
            QualifySourceFile(span.End.File, worker),
            span.End.Line, span.End.Column),
        span.StartOffset, span.EndOffset);

    /// <summary>
    /// Has no source position, just an empty string and two zeros. Target is the given name, which
    /// some calls set to the label "Worker Plugins" instead of a project name.
    /// </summary>
    private static CompilationError ConfigurationError(string projectName, string message) =>
        new("Worker Configuration", message, "", 0, 0) { Target = projectName };
}
