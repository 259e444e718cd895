/*
 * Turns a publish request into packaged output along one of two routes. When the request carries a
 * compiled application, PublishCompiledAsync checks the installed command-line host, stages a copy
 * of it with the payload assembly swapped in and its manifests rewritten, then writes an apphost
 * and bundles everything into one executable. Otherwise PublishAsync compiles the sources to
 * bytecode, stages either a prebuilt host directory or the output of a nested `dotnet publish`,
 * then renames the executable and strips debug and profiler files. Both routes then pass the
 * staging directory to the first registered IPublishTarget that accepts the RID and may add a
 * release manifest. Every temporary file and directory is created under a fresh GUID name and
 * removed in finally blocks, whether the publish succeeds, fails or is cancelled.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.NET.HostModel.AppHost;
using Microsoft.NET.HostModel.Bundle;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;
using Telsaren.StdLib;
using Telsaren.VM.Serialisation;

namespace Telsaren.Studio.Services;

/// <summary>
/// Publish orchestration built around a target-neutral build pipeline:
/// compile &rarr; serialise bytecode &rarr; stage the reusable host &rarr; embed the staged
/// payload into a platform executable and package. Only the final finaliser is
/// platform-specific.
/// </summary>
sealed class PublishService
{
    /// <summary>
    /// Platform finalisers in registration order. Both routes take the first entry whose CanHandle
    /// accepts the request's RID, so when two targets could accept the same RID, the earlier one
    /// wins.
    /// </summary>
    private readonly IReadOnlyList<IPublishTarget> _targets;

    /// <summary>Publishes a compiled application image using Studio's prebuilt CLI runtime.</summary>
    private async Task<PublishResult> PublishCompiledAsync(
        PublishRequest request,
        CancellationToken cancellation,
        IProgress<string>? progress)
    {
        // The host's deps and runtimeconfig files are renamed to this name, the apphost launches a
        // dll of this name, and AddPayloadDependency registers the same name. All three uses must
        // agree.
        var runtimeAssemblyName = "Telsaren.ApplicationPayload";
        // A blank app name falls back to TelsarenApp. The resulting name becomes the executable's
        // file name and is also passed to the finaliser and to the manifest writer.
        var assemblyName = string.IsNullOrWhiteSpace(request.BuildSettings.AppName)
            ? "TelsarenApp"
            : SanitizeAssemblyName(request.BuildSettings.AppName);

        var output = Path.GetFullPath(request.OutputDirectory);
        // A root path such as a bare drive has no parent, so it is rejected before anything is
        // created.
        var parent = Path.GetDirectoryName(output)
            ?? throw new InvalidOperationException("An application output directory is required.");
        // A leading dot plus a GUID in "N" format (32 hex digits, no hyphens) gives each run its
        // own operation directory under the output's parent.
        var operation = Path.Combine(parent, ".telsaren-compiled-build-" + Guid.NewGuid().ToString("N"));
        // Staging first holds the copied runtime tree and later only the bundled executable. The
        // bundler writes into bundle, the finaliser writes into promoted, and previous briefly
        // holds the old output during the swap.
        var staging = Path.Combine(operation, "staging");
        var bundle = Path.Combine(operation, "bundle");
        var promoted = Path.Combine(operation, "output");
        var previous = Path.Combine(operation, "previous");

        try
        {
            // Cancellation is checked before each costly phase so that a cancelled run leaves no
            // files in the output directory.
            cancellation.ThrowIfCancellationRequested();
            // The compiled path supports only command-line, non-web apps hosted by
            // Telsaren.Host.CLI. Any other combination is rejected before any files are touched.
            if (request.Target is not CompilationTargetKind.CommandLine ||
                request.WebDeploymentInput is not null ||
                BundledHostLocator.GetHostName(request.HostProjectPath) != "Telsaren.Host.CLI")
            {
                throw new InvalidDataException("C# Build and Publish require a Command Line application.");
            }

            // The RID is resolved to an OS and architecture once. Both are passed to the Bundler,
            // and the OS also sets the macOS-specific flags on the apphost and the bundle.
            var (os, architecture) = WebSingleFileBundler.ResolveTarget(request.Rid);
            var hostPath = request.HostProjectPath;
            // This prefers the CLI bundle host template and falls back to the Web host's template
            // in the sibling Telsaren.Host.Web directory.
            var hostTemplate = Path.Combine(hostPath, "Telsaren.Host.CLI.bundlehost");
            if (!File.Exists(hostTemplate))
            {
                hostTemplate = Path.Combine(
                    Path.GetDirectoryName(hostPath)!,
                    "Telsaren.Host.Web",
                    "Telsaren.Host.Web.bundlehost");
            }

            if (!File.Exists(hostTemplate) || !File.Exists(Path.Combine(hostPath, "Telsaren.Host.CLI.dll")))
            {
                throw new InvalidDataException(
                    $"The installed CLI runtime for '{request.Rid}' is missing its compiled packaging assets. " +
                    "Repair the Studio installation.");
            }

            // This runs before any copying, so a mismatched or incomplete installation fails
            // without creating staging. The returned feature set decides whether the URL parser
            // library is kept.
            var staticFeatures = ValidateCompiledDependencies(request, hostPath);

            progress?.Report("Preparing compiled runtime...");
            Directory.CreateDirectory(staging);
            // Everything after this point deletes and renames files only inside staging. The host
            // directory itself is never modified.
            PublishOutputAssembler.CopyDirectoryContents(hostPath, staging);
            RemoveUnusedUrlParser(staging, staticFeatures);
            // This step reads Telsaren.Host.CLI.deps.json under its host name, so it must run
            // before that file is renamed to the payload name below.
            RemoveStaticallyLinkedRuntimeFiles(staging, request.Rid);
            ApplicationDependencyNotices.RemoveFromRuntime(staging, null);
            // The template and the host's own executable are removed so they are not bundled. The
            // apphost created below, named after the application, takes their place.
            File.Delete(Path.Combine(staging, "Telsaren.Host.CLI.bundlehost"));
            File.Delete(Path.Combine(staging, BundledHostLocator.GetExecutableName("Telsaren.Host.CLI", request.Rid)));
            RemoveProfilerPayload(staging);
            // Debug symbols are deleted from every subdirectory, so none of them end up inside the
            // single-file bundle.
            foreach (var pdb in Directory.GetFiles(staging, "*.pdb", SearchOption.AllDirectories))
                File.Delete(pdb);

            File.WriteAllBytes(
                Path.Combine(staging, runtimeAssemblyName + ".dll"),
                request.CompiledApplication.GetAssembly());
            var depsPath = Path.Combine(staging, runtimeAssemblyName + ".deps.json");
            // The .NET host finds the deps and runtimeconfig files by the application assembly's
            // name. Renaming them to the payload name makes the runtime load
            // Telsaren.ApplicationPayload.dll with the host's dependency graph.
            File.Move(Path.Combine(staging, "Telsaren.Host.CLI.deps.json"), depsPath);
            File.Move(
                Path.Combine(staging, "Telsaren.Host.CLI.runtimeconfig.json"),
                Path.Combine(staging, runtimeAssemblyName + ".runtimeconfig.json"));
            AddPayloadDependency(depsPath);

            cancellation.ThrowIfCancellationRequested();
            var executableName = assemblyName + BuildTargetInfo.GetExecutableExtension(request.Rid);
            var executable = Path.Combine(staging, executableName);
            // Patches the template into an executable that starts the payload dll by its relative
            // name. Resources are copied from the payload assembly, and the macOS signing flag is
            // set only for OSX targets.
            HostWriter.CreateAppHost(
                hostTemplate,
                executable,
                runtimeAssemblyName + ".dll",
                false,
                Path.Combine(staging, runtimeAssemblyName + ".dll"),
                os == OSPlatform.OSX,
                false,
                null);

            // Files are sorted ordinally by relative path, so the same staging tree always
            // produces the same bundle order. Each FileSpec pairs the path on disk with its path
            // inside the bundle.
            var bundleFiles = Directory.GetFiles(staging, "*", SearchOption.AllDirectories)
                .OrderBy(path => Path.GetRelativePath(staging, path), StringComparer.Ordinal)
                .Select(path => new FileSpec(path, Path.GetRelativePath(staging, path)))
                .ToArray();
            // Native binaries are always embedded. Compression is turned on for every RID except
            // osx-arm64.
            var options = BundleOptions.BundleNativeBinaries;
            if (request.Rid != "osx-arm64")
                options |= BundleOptions.EnableCompression;

            progress?.Report("Embedding compiled application...");
            cancellation.ThrowIfCancellationRequested();
            // The Version argument is the target framework version passed to the bundler.
            // GenerateBundle returns the path of the bundled executable inside the bundle
            // directory and marks any file it did not embed as Excluded.
            var bundler = new Bundler(
                executableName,
                bundle,
                options,
                os,
                architecture,
                new Version(10, 0),
                diagnosticOutput: false,
                runtimeAssemblyName,
                os == OSPlatform.OSX);
            var bundleManifest = bundler.GenerateBundle(bundleFiles);

            var unbundled = bundleFiles
                .Where(file => file.Excluded)
                .Select(file => file.BundleRelativePath)
                .ToArray();
            // Only the hostfxr and hostpolicy libraries may remain outside the bundle. Any other
            // excluded file, or output the Bundler does not recognise as a bundle, fails the
            // publish and lists the excluded names; for example, an excluded libada.so would
            // appear in the message.
            if (unbundled.Any(name => name is not (
                    "libhostfxr.dylib" or "libhostpolicy.dylib" or
                    "libhostfxr.so" or "libhostpolicy.so" or
                    "hostfxr.dll" or "hostpolicy.dll")) ||
                !Bundler.IsBundle(bundleManifest, out _))
            {
                throw new InvalidDataException(
                    "The compiled application has unbundled runtime assets: " +
                    string.Join(", ", unbundled));
            }

            // Staging is emptied and then receives only the bundled executable under the
            // application's name, so the finaliser sees a single file.
            Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            File.Move(bundleManifest, executable);

            cancellation.ThrowIfCancellationRequested();
            // If no target accepts the RID, the InvalidDataException is caught below and reported
            // at the PublishExecutable stage.
            var target = _targets.FirstOrDefault(candidate => candidate.CanHandle(request.Rid))
                ?? throw new InvalidDataException("No publish target is registered for RID '" + request.Rid + "'.");
            Directory.CreateDirectory(promoted);
            progress?.Report("Finalizing...");
            cancellation.ThrowIfCancellationRequested();
            // The finaliser writes into promoted rather than the real output, so an existing
            // output stays untouched until every packaging step has succeeded.
            var artifacts = (await target.FinalizeAsync(
                new PublishTargetContext(
                    request,
                    assemblyName,
                    promoted,
                    staging,
                    executable),
                cancellation,
                progress)).ToList();

            // The request is copied with OutputDirectory pointing at promoted, so the manifest is
            // written next to the artifacts it describes and moves with them.
            var manifest = WriteReleaseManifestIfRequested(
                request with { OutputDirectory = promoted },
                assemblyName,
                artifacts,
                progress);
            if (manifest is not null)
                artifacts.Add(manifest);

            cancellation.ThrowIfCancellationRequested();
            // The swap moves the old output into previous and then moves promoted into place. If
            // that second move fails, previous is moved back. After a successful swap, the finally
            // block deletes the old output as part of the operation directory.
            if (Directory.Exists(output))
                Directory.Move(output, previous);

            try
            {
                Directory.Move(promoted, output);
            }
            catch
            {
                if (Directory.Exists(previous))
                    Directory.Move(previous, output);
                throw;
            }

            // Artifact paths were recorded under promoted and are rebased onto the final output.
            // For example, promoted/MyApp.zip becomes output/MyApp.zip.
            var promotedArtifacts = artifacts
                .Select(artifact => artifact with
                {
                    Path = Path.Combine(output, Path.GetRelativePath(promoted, artifact.Path))
                })
                .ToArray();

            // The first artifact is reported as the primary path. If there are no artifacts, the
            // executable's expected location in the output is used.
            return new PublishResult(
                true,
                promotedArtifacts.FirstOrDefault()?.Path ?? Path.Combine(output, executableName),
                new List<CompilationError>(),
                promotedArtifacts);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, never turned into a failure result. The finally block
            // still removes the operation directory.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or ArgumentException or
            InvalidOperationException or JsonException or BadImageFormatException or
            UnauthorizedAccessException or PublishStageException)
        {
            // A PublishStageException keeps its own stage; every other listed exception is
            // reported at the PublishExecutable stage. Exception types outside the filter
            // propagate after the finally block runs.
            var stage = exception is PublishStageException staged ? staged.Stage : PublishStage.PublishExecutable;
            return CreateFailureResult(stage, exception.Message);
        }
        finally
        {
            if (Directory.Exists(operation))
                Directory.Delete(operation, recursive: true);
        }
    }

    /// <summary>
    /// Adds Telsaren.ApplicationPayload/1.0.0 to every runtime target, together with a matching
    /// library entry, and makes it depend on the Telsaren.Host.CLI version already in the manifest.
    /// Exactly one Telsaren.Host.CLI/ library entry must exist; zero or several means the manifest
    /// is rejected as damaged.
    /// </summary>
    private static void AddPayloadDependency(string path)
    {
        // A file whose JSON is the literal null is reported as missing. A non-object root makes
        // AsObject throw instead.
        var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject()
            ?? throw new InvalidDataException("The CLI runtime dependency manifest is missing.");
        // The manifest needs a libraries object and a non-empty targets object, and every value
        // under targets must itself be an object. The loop below relies on the last condition when
        // it calls AsObject without checks.
        if (root["libraries"] is not JsonObject libraries ||
            root["targets"] is not JsonObject { Count: > 0 } targets ||
            targets.Any(target => target.Value is not JsonObject))
        {
            throw new InvalidDataException("The CLI runtime dependency manifest is damaged. Repair the Studio installation.");
        }

        var matches = libraries
            .Select(pair => pair.Key)
            .Where(name => name.StartsWith("Telsaren.Host.CLI/", StringComparison.Ordinal))
            .ToArray();
        if (matches.Length != 1)
            throw new InvalidDataException("The CLI runtime dependency manifest is damaged. Repair the Studio installation.");

        foreach (var entry in targets)
        {
            // The dependency value is the version suffix of the single host entry. For example,
            // "Telsaren.Host.CLI/2.3.0" yields "2.3.0".
            entry.Value!.AsObject()["Telsaren.ApplicationPayload/1.0.0"] = new JsonObject
            {
                ["runtime"] = new JsonObject { ["Telsaren.ApplicationPayload.dll"] = new JsonObject() },
                ["dependencies"] = new JsonObject { ["Telsaren.Host.CLI"] = matches[0].Substring("Telsaren.Host.CLI/".Length) }
            };
        }

        // The matching library entry marks the payload as a non-serviceable project. Without it,
        // the target entries added above would have no library to refer to.
        libraries["Telsaren.ApplicationPayload/1.0.0"] = new JsonObject
        {
            ["type"] = "project",
            ["serviceable"] = false,
            ["sha512"] = ""
        };
        // The manifest is rewritten in compact form over the same path, replacing the renamed host
        // manifest.
        File.WriteAllText(path, root.ToJsonString());
    }

    /// <summary>
    /// Finds the runtime pack entry for this RID at the pinned version under the manifest's
    /// runtimeTarget, deletes every file listed in its native section, and then drops that section
    /// so the manifest no longer refers to the deleted files. A missing or empty native section is
    /// treated as a mismatched installation.
    /// </summary>
    internal static void RemoveStaticallyLinkedRuntimeFiles(string staging, string rid)
    {
        var depsPath = Path.Combine(staging, "Telsaren.Host.CLI.deps.json");
        var root = JsonNode.Parse(File.ReadAllText(depsPath))?.AsObject()
            ?? throw new InvalidDataException("The CLI runtime dependency manifest is missing.");
        var runtimeTarget = root["runtimeTarget"]?["name"]?.GetValue<string>();
        var packageName = "runtimepack.Microsoft.NETCore.App.Runtime." + rid + "/10.0.11";
        var runtimePackage = root["targets"]?[runtimeTarget ?? ""]?[packageName] as JsonObject;
        if (runtimePackage?["native"] is not JsonObject native || native.Count == 0)
            throw new InvalidDataException("The installed CLI runtime does not match the pinned single-file host. Repair the Studio installation.");

        var files = native.Select(entry => entry.Key).ToArray();
        // Each key must be a bare file name, so every delete stays inside staging. The backslash
        // check also covers Unix, where GetFileName does not treat '\' as a separator. For
        // example, "runtimes/x/lib.so" or ".." is rejected.
        if (files.Any(name => name != Path.GetFileName(name) || name.Contains('\\') || name == "." || name == ".."))
            throw new InvalidDataException("The CLI runtime dependency manifest contains an invalid native asset path.");
        // File.Delete does nothing for a file that does not exist, so a listed asset that is
        // absent from the host copy does not cause a failure.
        foreach (var file in files)
            File.Delete(Path.Combine(staging, file));

        runtimePackage!.Remove("native");
        File.WriteAllText(depsPath, root.ToJsonString());
    }

    /// <summary>
    /// When URL support is not needed, the parser library is deleted under all three platform
    /// names, whatever the RID. File.Delete ignores the names that are not present.
    /// </summary>
    internal static void RemoveUnusedUrlParser(string staging, StdLibFeature features)
    {
        if (features.HasFlag(StdLibFeature.Url))
            return;

        foreach (var file in new[] { "ada.dll", "libada.dylib", "libada.so" })
            File.Delete(Path.Combine(staging, file));
    }

    /// <summary>
    /// Confirms that the installed host can run this compiled application: the required files
    /// exist, the constants in its metadata match the payload, its manifest targets the RID, and
    /// every library needed by the detected features is present. Returns the feature set found
    /// across the payload and its Workers.
    /// </summary>
    private static StdLibFeature ValidateCompiledDependencies(
        PublishRequest request,
        string host)
    {
        var payload = request.CompiledApplication!;
        foreach (var file in new[]
        {
            "Telsaren.Host.Compiled.dll", "Telsaren.CompiledRuntime.dll"
        })
        {
            if (!File.Exists(Path.Combine(host, file)))
                throw new InvalidDataException($"The installed CLI runtime is missing {file}. Repair the Studio installation.");
        }

        // The constants are read from assembly metadata without loading the assemblies.
        // object.Equals compares boxed values, so both type and value must match: an Int32
        // constant 1 matches 1 but not "1".
        var schema = ReadAssemblyLiteral(host, "Telsaren.Host.Compiled.dll", "Telsaren.Host.Compiled", "CompiledPackageContract", "Schema");
        var abi = ReadAssemblyLiteral(host, "Telsaren.CompiledRuntime.dll", "Telsaren.CompiledRuntime", "CompiledImage", "RuntimeAbi");
        var imageSchema = ReadAssemblyLiteral(host, "Telsaren.CompiledRuntime.dll", "Telsaren.CompiledRuntime", "CompiledImage", "SchemaVersion");
        if (!Equals(schema, 1) || !Equals(abi, payload.RuntimeAbi) || !Equals(imageSchema, payload.ImageSchema))
            throw new InvalidDataException("The installed CLI runtime does not match this compiled application. Repair the Studio installation.");

        foreach (var file in new[]
        {
            "Telsaren.VM.dll", "Telsaren.StdLib.dll", "Telsaren.Runtime.Loader.dll",
            "Telsaren.Runtime.Abstractions.dll", "Telsaren.Compiler.dll",
            "Telsaren.DebugProtocol.dll", "System.Private.CoreLib.dll",
            "Telsaren.Host.CLI.deps.json", "Telsaren.Host.CLI.runtimeconfig.json"
        })
        {
            if (!File.Exists(Path.Combine(host, file)))
                throw new InvalidDataException($"The installed CLI runtime is missing {file}. Repair the Studio installation.");
        }

        using (var json = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(host, "Telsaren.Host.CLI.deps.json"))))
        {
            // The runtime target name must end with "/" plus the RID. For example, a name ending
            // in "/linux-musl-x64" does not satisfy linux-x64, because the character before
            // "linux-x64" is '-'.
            if (json.RootElement.ValueKind != JsonValueKind.Object ||
                !json.RootElement.TryGetProperty("runtimeTarget", out var target) ||
                target.ValueKind != JsonValueKind.Object ||
                !target.TryGetProperty("name", out var name) ||
                name.ValueKind != JsonValueKind.String ||
                name.GetString() is null ||
                !name.GetString()!.EndsWith("/" + request.Rid, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The installed CLI runtime does not match target '{request.Rid}'. Repair the Studio installation.");
            }
        }

        var workerFunctions = new System.Collections.Generic.List<TelsarenFunction>();
        // Only resources under Workers/ whose path ends in /app.objoc count as Worker bytecode,
        // matched case-insensitively. A null resource list is treated as empty.
        foreach (var resource in request.DeployResources ?? Array.Empty<DeployResource>())
        {
            if (!resource.RelativePath.StartsWith("Workers/", StringComparison.OrdinalIgnoreCase) ||
                !resource.RelativePath.EndsWith("/app.objoc", StringComparison.OrdinalIgnoreCase))
                continue;

            // Every failure in this block is wrapped as a Serialize-stage PublishStageException
            // with the resource path, including the deliberate rejection of profile-instrumented
            // Workers. The compiled route's filter then returns it as a failure result.
            try
            {
                using var stream = new MemoryStream(resource.Data, writable: false);
                using var reader = new BinaryReader(stream);
                var function = BytecodeSerializer.Deserialize(reader).Function;
                if (Disassembler.ContainsProfilingInstrumentation(function))
                    throw new InvalidDataException("Build and Publish cannot package profile-instrumented Workers.");
                workerFunctions.Add(function);
            }
            catch (Exception exception)
            {
                throw new PublishStageException(PublishStage.Serialize, "Worker bytecode '" + resource.RelativePath + "' is invalid: " + exception.Message, exception);
            }
        }

        // Features are detected across the payload's own requirements and every Worker, plus the
        // ODBC build setting. As a result, a library used only by a Worker is still checked below.
        var dependencyFeatures = StdLibFeatureDetector.DetectGraph(
            request.CompiledApplication.Requirements,
            workerFunctions,
            request.BuildSettings.IncludeODBCSupport);

        // Each pair links a feature to the host library it needs. The SharpCompress row uses a
        // mask of two flags, and because the test below is (features & mask) != 0, either flag
        // alone requires the file.
        var requiredFeatureFiles = new (StdLibFeature Feature, string File)[]
        {
            (StdLibFeature.SQLite, "Microsoft.Data.Sqlite.dll"),
            (StdLibFeature.SQLite, "SQLitePCLRaw.core.dll"),
            (StdLibFeature.MySQL, "MySqlConnector.dll"),
            (StdLibFeature.PostgreSQL, "Npgsql.dll"),
            (StdLibFeature.SQLServer, "Microsoft.Data.SqlClient.dll"),
            (StdLibFeature.ODBC, "System.Data.Odbc.dll"),
            (StdLibFeature.Html, "AngleSharp.dll"),
            (StdLibFeature.Serial, "System.IO.Ports.dll"),
            (StdLibFeature.BZip2 | StdLibFeature.SevenZip, "SharpCompress.dll")
        };

        if (dependencyFeatures.HasFlag(StdLibFeature.Url))
        {
            // The parser file is chosen by RID prefix. For example, win-x64 needs ada.dll,
            // osx-arm64 needs libada.dylib, and any other RID such as linux-arm64 needs libada.so.
            var parserFile = request.Rid.StartsWith("win-", StringComparison.Ordinal) ? "ada.dll"
                : request.Rid.StartsWith("osx-", StringComparison.Ordinal) ? "libada.dylib" : "libada.so";
            if (!File.Exists(Path.Combine(host, parserFile)))
                throw new InvalidDataException($"The installed CLI runtime for '{request.Rid}' is missing {parserFile}. Repair the Studio installation.");
        }

        foreach (var (feature, file) in requiredFeatureFiles)
        {
            if ((dependencyFeatures & feature) != 0 &&
                !File.Exists(Path.Combine(host, file)))
            {
                throw new InvalidDataException($"The installed CLI runtime for '{request.Rid}' is missing {file}. Repair the Studio installation.");
            }
        }

        return dependencyFeatures;
    }

    /// <summary>
    /// The default constructor registers the three platform finalisers, each created with null
    /// arguments.
    /// </summary>
    public PublishService()
        : this([
            new MacPublishTarget(null, null),
            new WindowsPublishTarget(null, null, null, null),
            new LinuxPublishTarget(null, null, null)
        ])
    {
    }

    internal PublishService(IReadOnlyList<IPublishTarget> targets)
    {
        _targets = targets;
    }

    /// <summary>
    /// A request carrying a compiled application is snapshotted and sent to the compiled route.
    /// Every other request goes through the bytecode route below, which reports each failure as a
    /// PublishResult tagged with its stage and rethrows cancellation.
    /// </summary>
    public async Task<PublishResult> PublishAsync(PublishRequest request, LicensedFeatureAuthorisation authorisation, CancellationToken ct, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(authorisation);
        if (request.CompiledApplication is not null)
            return await PublishCompiledAsync(
                PublishRequestSnapshot.Capture(request),
                ct,
                progress);

        var errors = new List<CompilationError>();
        var isWebApplication = request.WebDeploymentInput is not null;
        var webPublishing = request.WebPublishing;
        // Web publishing settings are accepted only for a Web application being release-published
        // whose settings validate and whose TargetRid equals the request's RID. The failure
        // message is the validation error when there is one, otherwise a generic mismatch.
        if (webPublishing is not null &&
            (!isWebApplication || !request.IsReleasePublish ||
             webPublishing.Validate() is not null ||
             webPublishing.TargetRid != request.Rid))
        {
            return CreateFailureResult(PublishStage.Package, webPublishing.Validate()
                ?? "Web publishing settings do not match this application and target.");
        }
        if (isWebApplication &&
            !string.Equals(
                BundledHostLocator.GetHostName(request.HostProjectPath),
                "Telsaren.Host.Web",
                StringComparison.OrdinalIgnoreCase))
        {
            return CreateFailureResult(PublishStage.PublishExecutable, "A Web application must be packaged with Telsaren.Host.Web.");
        }

        progress?.Report("Compiling...");
        // Compilation uses the release options, overridden with the requested target kind and with
        // the OS derived from the RID.
        var compileResult = MultiFileCompiler.Compile(
            request.Sources,
            ct,
            builtInApiCatalog: request.BuiltInApiCatalog,
            options: CompilationOptions.ReleaseBuild with
            {
                Target = request.Target,
                TargetOS = BuildTargetInfo.GetDestinationTargetOS(request.Rid)
            },
            eventHandlerSources: request.EventHandlerSources,
            preflightDiagnostics: request.PreflightErrors);
        // Compiler errors are returned unchanged at the Compile stage. A missing function without
        // errors fails the same way, with an empty error list.
        if (compileResult.Errors.Count > 0 || compileResult.Function is null)
            return new PublishResult(false, "", compileResult.Errors, Array.Empty<PublishArtifact>(), PublishStage.Compile);
        if (Disassembler.ContainsProfilingInstrumentation(compileResult.Function))
        {
            errors.Add(new CompilationError("Build Error",
                "Build and Publish cannot package profile-instrumented bytecode.",
                "", 0, 0));
            return new PublishResult(false, "", errors, Array.Empty<PublishArtifact>(), PublishStage.Compile);
        }
        // A cancellation noticed here returns an unsuccessful result with no stage instead of
        // throwing, before any temporary file has been created.
        if (ct.IsCancellationRequested)
            return new PublishResult(false, "", errors, Array.Empty<PublishArtifact>());

        progress?.Report("Serializing bytecode...");
        // Each temporary path gets its own GUID. The finally block below deletes every one of
        // them, and each delete is wrapped so one failure cannot skip the rest.
        var tempObjoc = Path.Combine(Path.GetTempPath(), $"telsaren_build_{Guid.NewGuid():N}.objoc");
        var stagingDirectory = Path.Combine(Path.GetTempPath(), $"telsaren_publish_stage_{Guid.NewGuid():N}");
        var applicationPublishRoot = Path.Combine(Path.GetTempPath(), $"telsaren_publish_build_{Guid.NewGuid():N}");
        string? tempIcon = null;
        string? tempWindowIcon = null;
        var assemblyName = string.IsNullOrWhiteSpace(request.BuildSettings.AppName)
            ? "TelsarenApp"
            : SanitizeAssemblyName(request.BuildSettings.AppName);

        try
        {
            try
            {
                // The file is created inside this block, which ends with the writer and stream
                // disposed, so the bytecode is flushed before later steps copy the file.
                // Serialisation errors become a Serialize-stage failure.
                await using var fs = File.Create(tempObjoc);
                await using var writer = new BinaryWriter(fs);
                BytecodeSerializer.Serialize(
                    writer,
                    compileResult.Function,
                    request.BuildSettings.AppName,
                    request.BuildSettings.MajorVersion,
                    request.BuildSettings.MinorVersion,
                    request.BuildSettings.PatchVersion,
                    false,
                    ProjectIdentityMetadata.ResolveBundleIdentifier(request.Metadata, assemblyName),
                    request.Metadata.SupportedLocales);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                return CreateFailureResult(PublishStage.Serialize, exception.Message);
            }

            // Writes a 1024-pixel PNG and a runtime .ico that share one GUID base name. Icon
            // errors are reported at the PublishExecutable stage.
            if (!request.EffectiveAppIcons.IsEmpty)
            {
                try
                {
                    tempIcon = Path.Combine(Path.GetTempPath(), $"telsaren_icon_{Guid.NewGuid():N}.png");
                    await File.WriteAllBytesAsync(
                        tempIcon,
                        ApplicationIconResolver.ResolvePng(request.EffectiveAppIcons, 1024),
                        ct);
                    tempWindowIcon = Path.ChangeExtension(tempIcon, ".ico");
                    await File.WriteAllBytesAsync(tempWindowIcon, ApplicationIconResolver.CreateRuntimeIco(request.EffectiveAppIcons), ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    return CreateFailureResult(PublishStage.PublishExecutable, exception.Message);
                }
            }

            // Features from the main function are combined with those of every Worker bytecode
            // resource. A Worker that cannot be deserialised fails at the Serialize stage and
            // names its path.
            var stdlibFeatures = StdLibFeatureDetector.Detect(compileResult.Function);
            if (request.DeployResources is not null)
            {
                foreach (var resource in
                    request.DeployResources.Where(resource => resource.RelativePath.StartsWith(
                        "Workers/",
                        StringComparison.OrdinalIgnoreCase) &&
                        resource.RelativePath.EndsWith("/app.objoc", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        using var stream = new MemoryStream(resource.Data, writable: false);
                        using var reader = new BinaryReader(stream);
                        var worker = BytecodeSerializer.Deserialize(reader).Function;
                        stdlibFeatures |= StdLibFeatureDetector.Detect(worker);
                    }
                    catch (Exception exception)
                    {
                        return CreateFailureResult(PublishStage.Serialize, "Worker bytecode '" + resource.RelativePath + "' is invalid: " + exception.Message);
                    }
                }
            }
            // These build settings force features that detection may not find: ODBC brings
            // Database with it, and video support adds Video.
            if (request.BuildSettings.IncludeODBCSupport)
            {
                stdlibFeatures |= StdLibFeature.Database | StdLibFeature.ODBC;
            }
            if (request.BuildSettings.IncludeVideoSupport)
            {
                stdlibFeatures |= StdLibFeature.Video;
            }

            // A prebuilt host directory is copied directly. Any other host path is treated as a
            // project and built with a nested dotnet publish.
            var usesBundledHost = BundledHostLocator.IsBundledHostDirectory(request.HostProjectPath);
            if (usesBundledHost)
            {
                try
                {
                    progress?.Report("Preparing bundled runtime...");
                    ct.ThrowIfCancellationRequested();
                    StageBundledHostOutput(request, assemblyName, stagingDirectory, tempObjoc, tempIcon);
                    // The video payload is looked up first beside the host and then in Studio's
                    // own base directory. If neither has it, the error is reported at the
                    // PublishExecutable stage.
                    if (stdlibFeatures.HasFlag(StdLibFeature.Video))
                    {
                        VideoFeaturePayload.Stage(
                            VideoFeaturePayload.Find(request.HostProjectPath, request.Rid)
                            ?? VideoFeaturePayload.Find(System.AppContext.BaseDirectory, request.Rid)
                            ?? throw new InvalidOperationException(
                                "Studio is missing the optional video runtime for " + request.Rid +
                                ". Repair the Studio installation."),
                            stagingDirectory,
                            request.Rid);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    return CreateFailureResult(PublishStage.PublishExecutable, exception.Message);
                }
            }
            else
            {
                progress?.Report("Preparing build...");
                // Only non-Web apps are published as a single file here. Web output stays expanded
                // so PrepareWebApplicationOutput can add files, and release Web builds are bundled
                // afterwards by WebSingleFileBundler.
                var applicationSelfContained = !isWebApplication;
                // The arguments are joined with spaces into one command line. Paths go through
                // Quote so that a path containing spaces stays a single argument.
                var arguments =
                    new List<string>
                    {
                        "publish",
                        Quote(request.HostProjectPath),
                        "-r " + request.Rid,
                        "--self-contained",
                        "-p:PublishSingleFile=" + applicationSelfContained.ToString().ToLowerInvariant(),
                        "-p:TelsarenApplicationPublishBuild=true",
                        "-p:TelsarenApplicationPublishRoot=" + Quote(applicationPublishRoot),
                        "-o " + Quote(stagingDirectory),
                        "-c Release",
                        "--nologo",
                        "--disable-build-servers",
                        "-v minimal"
                    };

                // Only non-Web builds get the bytecode path as a property. Web builds get
                // app.objoc copied into staging later.
                if (!isWebApplication)
                    arguments.Add("-p:BytecodePath=" + Quote(tempObjoc));

                // Adds one -p:IncludeX=true or false property for every feature, so the host
                // project can leave out the libraries that are not used.
                arguments.AddRange(BuildStdLibFeaturePropertyArguments(stdlibFeatures, isWebApplication));
                if (tempIcon != null)
                {
                    arguments.Add("-p:AppIconPath=" + Quote(tempIcon));
                }
                if (tempWindowIcon != null)
                {
                    arguments.Add("-p:AppWindowIconPath=" + Quote(tempWindowIcon));
                }
                arguments.AddRange(ProjectIdentityMetadata.BuildMsBuildPropertyArguments(
                    request.BuildSettings,
                    request.Metadata));

                var startInfo = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = string.Join(" ", arguments),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Inherited MSBuild settings are cleared and node reuse is disabled for the child
                // process.
                PrepareNestedDotNetProcessEnvironment(startInfo);

                try
                {
                    using var process = new Process { StartInfo = startInfo };
                    var stdout = new List<string>();
                    var stderr = new List<string>();
                    var progressLock = new object();
                    // One completion source signals process exit and one signals the end of each
                    // output stream. RunContinuationsAsynchronously keeps awaiting code from
                    // running on the threads that raise the process events.
                    var processExited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var stdoutClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var stderrClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var lastExecutableStage = "Preparing build...";

                    // Skips a message that repeats the last reported stage, so the many output
                    // lines that map to one stage produce a single progress report. The lock
                    // covers only the comparison and update, and reporting happens outside it.
                    void ReportExecutableOutput(string message)
                    {
                        lock (progressLock)
                        {
                            if (string.Equals(lastExecutableStage, message, StringComparison.Ordinal))
                                return;
                            lastExecutableStage = message;
                        }

                        progress?.Report(message);
                    }

                    // Null Data marks the end of the stream. Each list is appended to only from
                    // its own handler.
                    process.OutputDataReceived += (_, e) =>
                    {
                        if (e.Data is null)
                        {
                            stdoutClosed.TrySetResult();
                            return;
                        }

                        stdout.Add(e.Data);
                        var stage = MapExecutablePublishOutputToProgressMessage(e.Data);
                        if (stage is not null)
                            ReportExecutableOutput(stage);
                    };
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (e.Data is null)
                        {
                            stderrClosed.TrySetResult();
                            return;
                        }

                        stderr.Add(e.Data);
                    };
                    // EnableRaisingEvents is set before Start so that Exited fires and can
                    // complete the exit task with the exit code.
                    process.EnableRaisingEvents = true;
                    process.Exited += (_, _) => processExited.TrySetResult(process.ExitCode);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    try
                    {
                        // First waits for exit or cancellation, then gives the output streams at
                        // most one second to finish. On timeout, reading is cancelled and whatever
                        // was collected so far is used.
                        await processExited.Task.WaitAsync(ct);
                        try
                        {
                            await Task.WhenAll(stdoutClosed.Task, stderrClosed.Task)
                                .WaitAsync(TimeSpan.FromSeconds(1));
                        }
                        catch (TimeoutException)
                        {
                            try { process.CancelOutputRead(); } catch (InvalidOperationException) { }
                            try { process.CancelErrorRead(); } catch (InvalidOperationException) { }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the whole process tree is killed, failures to kill are
                        // ignored, and the cancellation is rethrown.
                        try
                        {
                            process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                        }

                        throw;
                    }

                    // For a non-zero exit, stderr lines come before stdout lines in the message.
                    // If nothing was printed at all, the message reports only the exit code.
                    if (process.ExitCode != 0)
                    {
                        var combined = new List<string>();
                        combined.AddRange(stderr);
                        combined.AddRange(stdout);
                        var error = combined.Count > 0
                            ? string.Join(Environment.NewLine, combined)
                            : $"dotnet publish exited with code {process.ExitCode}.";
                        return CreateFailureResult(PublishStage.PublishExecutable, error);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    return CreateFailureResult(PublishStage.PublishExecutable, exception.Message);
                }
            }

            if (tempWindowIcon is not null)
                File.Copy(tempWindowIcon, Path.Combine(stagingDirectory, "app.ico"), overwrite: true);

            progress?.Report("Finalizing...");
            var executableExtension = BuildTargetInfo.GetExecutableExtension(request.Rid);
            var hostName = BundledHostLocator.GetHostName(request.HostProjectPath);
            // A bundled host uses the locator's executable name, while a project build uses the
            // host name plus the RID's extension. The file is then renamed to the application's
            // name, and an existing file with that name is deleted first because File.Move does
            // not overwrite.
            var hostExecutableName = usesBundledHost
                ? BundledHostLocator.GetExecutableName(hostName, request.Rid)
                : hostName + executableExtension;
            var targetExeName = assemblyName + executableExtension;
            var builtExePath = Path.Combine(stagingDirectory, hostExecutableName);
            var finalExePath = Path.Combine(stagingDirectory, targetExeName);

            if (File.Exists(builtExePath) && builtExePath != finalExePath)
            {
                if (File.Exists(finalExePath))
                    File.Delete(finalExePath);

                File.Move(builtExePath, finalExePath);
            }

            // Version metadata, and the icon when one is set, are embedded only into Windows
            // Desktop executables, after the rename so they land in the final file.
            if (request.Rid.StartsWith("win-", StringComparison.OrdinalIgnoreCase) &&
                BundledHostLocator.IsDesktopHostPath(request.HostProjectPath))
            {
                try
                {
                    progress?.Report("Embedding Windows application metadata...");
                    WindowsExecutableMetadataWriter.EmbedProjectMetadata(finalExePath, request.BuildSettings, request.Metadata);
                    if (!request.EffectiveAppIcons.IsEmpty)
                    {
                        progress?.Report("Embedding Windows app icon...");
                        WindowsExecutableIconWriter.EmbedProjectIcon(finalExePath, request.EffectiveAppIcons);
                    }
                }
                catch (Exception exception)
                {
                    return CreateFailureResult(PublishStage.PublishExecutable, exception.Message);
                }
            }

            // Only top-level symbol files are removed here, and any failure to delete one is
            // ignored.
            foreach (var pdb in Directory.GetFiles(stagingDirectory, "*.pdb"))
            {
                try
                {
                    File.Delete(pdb);
                }
                catch
                {
                }
            }

            RemoveProfilerPayload(stagingDirectory);
            ApplicationDependencyNotices.RemoveFromRuntime(stagingDirectory, finalExePath);
            File.Delete(Path.Combine(stagingDirectory, "Telsaren.Host.CLI.bundlehost"));

            // Web staging errors are reported at the Package stage.
            if (isWebApplication)
            {
                try
                {
                    PrepareWebApplicationOutput(request, stagingDirectory, finalExePath, tempObjoc, progress);
                }
                catch (Exception exception)
                {
                    return CreateFailureResult(PublishStage.Package, exception.Message);
                }
            }

            // For macOS Desktop apps, clearing the output is handed to the finaliser through
            // PrepareOutput. Every other case clears it now, before finalising.
            var prepareMacAppBundle = request.Rid.StartsWith("osx-", StringComparison.Ordinal)
                                      && BundledHostLocator.IsDesktopHostPath(request.HostProjectPath);
            try
            {
                if (!prepareMacAppBundle)
                    ResetOutputDirectory(request.OutputDirectory);
            }
            catch (Exception exception)
            {
                return CreateFailureResult(PublishStage.Package, exception.Message);
            }

            var target = _targets.FirstOrDefault(t => t.CanHandle(request.Rid));
            if (target == null)
                return CreateFailureResult(PublishStage.Package, $"No publish target is registered for RID `{request.Rid}`.");

            List<PublishArtifact> artifacts;
            try
            {
                var context = new PublishTargetContext(
                    request,
                    assemblyName,
                    request.OutputDirectory,
                    stagingDirectory,
                    finalExePath)
                {
                    PrepareOutput = prepareMacAppBundle
                        ? () => ResetOutputDirectory(request.OutputDirectory)
                        : null
                };
                artifacts = (await target.FinalizeAsync(context, ct, progress)).ToList();
                // A deployment kit is added to the artifacts only when the Web publishing settings
                // ask for one.
                if (webPublishing is { CreatesDeploymentKit: true })
                    artifacts.Add(WebDeploymentKit.Write(request.OutputDirectory, webPublishing));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (PublishStageException exception)
            {
                return CreateFailureResult(exception.Stage, exception.Message);
            }
            catch (Exception exception)
            {
                return CreateFailureResult(PublishStage.Package, exception.Message);
            }

            try
            {
                // The manifest is written after finalising so it can describe the finished
                // artifacts. A PublishStageException keeps its own stage; any other error is
                // reported at the Manifest stage.
                var manifest = WriteReleaseManifestIfRequested(
                    request,
                    assemblyName,
                    artifacts,
                    progress);
                if (manifest is not null)
                    artifacts.Add(manifest);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (PublishStageException exception)
            {
                return CreateFailureResult(exception.Stage, exception.Message);
            }
            catch (Exception exception)
            {
                return CreateFailureResult(PublishStage.Manifest, exception.Message);
            }

            // The first artifact is the reported primary path. With no artifacts, the expected
            // executable path in the output is used instead.
            var generatedExePath = artifacts.FirstOrDefault()?.Path ?? Path.Combine(request.OutputDirectory, targetExeName);
            return new PublishResult(true, generatedExePath, errors, artifacts, null, request.WebPublishing);
        }
        finally
        {
            if (tempWindowIcon is not null)
            {
                try
                {
                    File.Delete(tempWindowIcon);
                }
                catch
                {
                }
            }

            try
            {
                File.Delete(tempObjoc);
            }
            catch
            {
            }

            try
            {
                Directory.Delete(stagingDirectory, true);
            }
            catch
            {
            }

            try
            {
                Directory.Delete(applicationPublishRoot, true);
            }
            catch
            {
            }

            if (tempIcon is not null)
            {
                try
                {
                    File.Delete(tempIcon);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Each locator method returns the found host's directory, or null when no host is found for
    /// the RID.
    /// </summary>
    public static string? FindHostProjectPath(string? rid = null)
    {
        return BundledHostLocator.FindCliHost(rid)?.DirectoryPath;
    }

    public static string? FindDesktopHostProjectPath(string? rid = null)
    {
        return BundledHostLocator.FindDesktopHost(rid)?.DirectoryPath;
    }

    public static string? FindWebHostProjectPath(string? rid = null)
    {
        return BundledHostLocator.FindWebHost(rid)?.DirectoryPath;
    }

    /// <summary>
    /// A manifest is written only for a release publish of a non-Web app, into the request's output
    /// directory. In every other case the method returns null.
    /// </summary>
    internal static PublishArtifact? WriteReleaseManifestIfRequested(
        PublishRequest request,
        string assemblyName,
        IReadOnlyList<PublishArtifact> artifacts,
        IProgress<string>? progress = null)
    {
        if (!request.IsReleasePublish || request.WebDeploymentInput is not null)
            return null;

        progress?.Report("Writing release manifest...");
        return ReleaseManifestWriter.Write(request.OutputDirectory, request, assemblyName, artifacts);
    }

    /// <summary>
    /// Copies the prebuilt host into staging and adds the app files. A host that already contains a
    /// Video directory is rejected, because video is staged separately. Web apps get app.objoc
    /// later, and Desktop hosts also receive app.hostsettings.json.
    /// </summary>
    private static void StageBundledHostOutput(
        PublishRequest request,
        string assemblyName,
        string stagingDirectory,
        string bytecodePath,
        string? iconPath)
    {
        var hostDirectory = request.HostProjectPath;
        if (!Directory.Exists(hostDirectory))
            throw new InvalidOperationException($"Bundled host directory does not exist: {hostDirectory}");

        if (Directory.Exists(Path.Combine(hostDirectory, "Video")))
            throw new InvalidDataException(
                "The installed common Desktop host unexpectedly contains a video payload. Repair the Studio installation.");

        CopyDirectoryContents(hostDirectory, stagingDirectory);
        if (request.WebDeploymentInput is null)
            File.Copy(bytecodePath, Path.Combine(stagingDirectory, "app.objoc"), overwrite: true);
        if (iconPath != null)
        {
            File.Copy(iconPath, Path.Combine(stagingDirectory, "app.png"), overwrite: true);
        }

        if (BundledHostLocator.IsDesktopHostPath(hostDirectory))
        {
            WriteDesktopHostSettings(request, assemblyName, stagingDirectory);
        }
    }

    /// <summary>
    /// Missing hosting metadata is replaced by defaults. Any validation warning throws. A
    /// service-only project, with no default page but a request handler, is also rejected while
    /// "open browser on deployment" is switched on.
    /// </summary>
    internal static WebHostDeploymentConfiguration CreateWebHostDeploymentConfiguration(
        ProjectMetadata metadata,
        string defaultWebPage = "",
        string requestHandler = "")
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var hosting = metadata.WebHosting ?? new WebHostingMetadata();
        var warnings = WebHostingMetadata.ValidateDeployment(hosting);
        if (string.IsNullOrWhiteSpace(defaultWebPage) && !string.IsNullOrWhiteSpace(requestHandler) && hosting.OpenBrowserOnDeployment)
            warnings = warnings.Concat(["A Web project without a default WebPage publishes as a service-only application; disable \"Open browser on deployment\" in Project Settings → Web."]).ToArray();
        if (warnings.Count > 0)
            throw new InvalidOperationException("The Web hosting settings are invalid: " + string.Join("; ", warnings));
        return new WebHostDeploymentConfiguration(
            hosting.GetDeploymentListenUrl(),
            hosting.OpenBrowserOnDeployment,
            WebHostingMetadata.NormalisePublicUrl(hosting.PublicUrl));
    }

    /// <summary>
    /// Validates the deployment input, then writes the bytecode, deployment.json and webhost.json
    /// (UTF-8 without a byte order mark), the resources and the canvas image into staging, and
    /// removes unused client files. A non-release build stops with expanded files. A release build
    /// is bundled and must leave exactly one file: the executable.
    /// </summary>
    private static void PrepareWebApplicationOutput(
        PublishRequest request,
        string stagingDirectory,
        string executablePath,
        string bytecodePath,
        IProgress<string>? progress)
    {
        var deployment = request.WebDeploymentInput
            ?? throw new InvalidOperationException("The Web deployment input is missing.");
        var deploymentIssues = WebDeploymentInputSerializer.Validate(deployment);
        if (deploymentIssues.Count > 0)
            throw new InvalidOperationException(
                "The Web deployment input is invalid: " + string.Join("; ", deploymentIssues));
        var resources = (request.DeployResources ?? Array.Empty<DeployResource>()).ToArray();
        var expectedPaths = deployment.Resources
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var actualPaths = resources
            .Select(resource => resource.RelativePath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Both lists are sorted and compared case-insensitively, so order does not matter but
        // repeats do. For example, ["a","B"] matches ["b","A"], but ["a","a"] does not match
        // ["a"].
        if (!expectedPaths.SequenceEqual(actualPaths, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Web deployment resource catalogue does not match the packaged resource set.");
        var hostingConfiguration = CreateWebHostDeploymentConfiguration(
            request.Metadata,
            request.BuildSettings.DefaultWebPage,
            request.BuildSettings.WebRequestHandler);
        var deploymentJson = WebDeploymentInputSerializer.Serialize(deployment);
        var hostingJson = WebHostDeploymentConfigurationSerializer.Serialize(hostingConfiguration);

        File.Copy(bytecodePath, Path.Combine(stagingDirectory, "app.objoc"), overwrite: true);
        File.WriteAllText(
            Path.Combine(stagingDirectory, "deployment.json"),
            deploymentJson,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.WriteAllText(
            Path.Combine(stagingDirectory, "webhost.json"),
            hostingJson,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        ProjectAssetDeployment.SyncResources(stagingDirectory, resources);
        WriteWebCanvasClientImage(request, deployment, stagingDirectory);
        if (deployment.CanvasClient is null)
            PruneUnusedWebCanvasRuntime(stagingDirectory);
        // A service-only app has its browser client deleted. Every other app must have the browser
        // files and the frame replayer.
        if (string.IsNullOrWhiteSpace(deployment.DefaultPage) && deployment.HasRequestHandler)
            PruneUnusedWebBrowserClient(stagingDirectory);
        else
            ValidateExpandedWebClientAssets(stagingDirectory);

        // A non-release build removes the bundle template and leaves the files expanded in
        // staging.
        if (!request.IsReleasePublish)
        {
            progress?.Report("Preparing expanded Web build...");
            File.Delete(Path.Combine(stagingDirectory, "Telsaren.Host.Web.bundlehost"));
            return;
        }

        progress?.Report("Embedding Web application...");
        if (!File.Exists(executablePath))
            throw new InvalidOperationException("The published Web host executable is missing.");
        WebSingleFileBundler.Bundle(stagingDirectory, executablePath, request.Rid);

        // After bundling, the single remaining file must be the executable. Paths are compared
        // case-insensitively only on Windows.
        var remainingFiles = Directory.GetFiles(stagingDirectory, "*", SearchOption.AllDirectories);
        if (remainingFiles.Length != 1 ||
            !string.Equals(
                Path.GetFullPath(remainingFiles[0]),
                Path.GetFullPath(executablePath),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Web Publish did not produce exactly one deployable executable.");
        }
    }

    /// <summary>
    /// Deployment metadata and image must come together. When both are present, the verified
    /// SHA-256 hash (compared case-insensitively) and the byte length must match the manifest
    /// before the image is written to its manifest path, with '/' converted to the platform
    /// separator.
    /// </summary>
    private static void WriteWebCanvasClientImage(
        PublishRequest request,
        WebDeploymentInput deployment,
        string stagingDirectory)
    {
        if (deployment.CanvasClient is null)
        {
            if (request.WebCanvasClientImage is not null)
                throw new InvalidOperationException("A Canvas client image was supplied without deployment metadata.");
            return;
        }
        var image = request.WebCanvasClientImage
            ?? throw new InvalidOperationException("The Web Build is missing its verified Canvas client image.");
        var verified = WebCanvasClientImage.Verify(image, allowDebugInfo: false);
        if (!string.Equals(verified.Sha256, deployment.CanvasClient.Sha256, StringComparison.OrdinalIgnoreCase) ||
            verified.Length != deployment.CanvasClient.ByteLength)
        {
            throw new InvalidOperationException("The Canvas client image does not match the deployment manifest.");
        }
        var path = Path.Combine(
            stagingDirectory,
            deployment.CanvasClient.Path.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, image);
    }

    /// <summary>
    /// Checks that the three browser files exist under Client and that the frame replayer is
    /// present.
    /// </summary>
    private static void ValidateExpandedWebClientAssets(string stagingDirectory)
    {
        var client = Path.Combine(stagingDirectory, "Client");
        foreach (var file in new[] { "index.html", "client.css", "client.js" })
        {
            if (!File.Exists(Path.Combine(client, file)))
                throw new InvalidOperationException("The Web Build is missing browser asset 'Client/" + file + "'.");
        }

        var replayer = Path.Combine(client, "canvas", "runtime", "wwwroot", "replayer.js");
        if (!File.Exists(replayer))
            throw new InvalidOperationException("The Web Build is missing the server Canvas frame replayer.");
    }

    private static void PruneUnusedWebBrowserClient(string stagingDirectory)
    {
        var client = Path.Combine(stagingDirectory, "Client");
        if (Directory.Exists(client)) Directory.Delete(client, recursive: true);
    }

    /// <summary>
    /// Keeps only replayer.js and its .br and .gz copies directly inside wwwroot, and deletes every
    /// other file at any depth. Directories are visited longest path first; a child's path is
    /// always longer than its parent's, so children are removed first and a parent emptied that way
    /// is removed too.
    /// </summary>
    private static void PruneUnusedWebCanvasRuntime(string stagingDirectory)
    {
        var wwwroot = Path.Combine(stagingDirectory, "Client", "canvas", "runtime", "wwwroot");
        if (!Directory.Exists(wwwroot)) return;

        var required = new HashSet<string>(StringComparer.Ordinal)
        {
            "replayer.js", "replayer.js.br", "replayer.js.gz"
        };
        foreach (var path in Directory.EnumerateFiles(wwwroot, "*", SearchOption.AllDirectories))
        {
            if (Path.GetDirectoryName(path) != wwwroot || !required.Contains(Path.GetFileName(path)))
                File.Delete(path);
        }
        foreach (var directory in Directory.EnumerateDirectories(wwwroot, "*", SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
    }

    /// <summary>
    /// The anonymous type's property names become the JSON keys exactly as written. The settings
    /// are written as indented JSON to app.hostsettings.json in staging.
    /// </summary>
    private static void WriteDesktopHostSettings(
        PublishRequest request,
        string assemblyName,
        string stagingDirectory)
    {
        var settings = new
        {
            appName = ProjectIdentityMetadata.ResolveDisplayName(request.BuildSettings, request.Metadata, assemblyName),
            applicationIdentifier = ProjectIdentityMetadata.ResolveEffectiveApplicationIdentifier(request.BuildSettings, request.Metadata, assemblyName),
            bundleIdentifier = ProjectIdentityMetadata.ResolveEffectiveBundleIdentifier(request.BuildSettings, request.Metadata, assemblyName),
            allowMultipleInstances = request.Metadata.DesktopBehavior.AllowMultipleInstances,
            trackRecentDocuments = request.Metadata.DesktopBehavior.TrackRecentDocuments
        };

        File.WriteAllText(
            Path.Combine(stagingDirectory, "app.hostsettings.json"),
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Copies a host tree while skipping Telsaren.Profiler files and keeping Unix file modes, so
    /// executables stay runnable on macOS and Linux.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // Unix permissions are copied for the root, every subdirectory and every file, so
        // executable bits survive the copy.
        TryCopyUnixPermissions(sourceDirectory, destinationDirectory);

        foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, directory);
            var targetDirectory = Path.Combine(destinationDirectory, relative);
            Directory.CreateDirectory(targetDirectory);
            TryCopyUnixPermissions(directory, targetDirectory);
        }

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // Profiler files are skipped by a case-insensitive file-name prefix. Their directories
            // are still created.
            if (Path.GetFileName(file).StartsWith("Telsaren.Profiler", StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = Path.GetRelativePath(sourceDirectory, file);
            var target = Path.Combine(destinationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            TryCopyUnixPermissions(file, target);
        }
    }

    /// <summary>
    /// Deletes every file whose name starts with Telsaren.Profiler, in all subdirectories.
    /// </summary>
    private static void RemoveProfilerPayload(string directory)
    {
        foreach (var file in Directory.GetFiles(directory, "Telsaren.Profiler*", SearchOption.AllDirectories))
            File.Delete(file);
    }

    /// <summary>
    /// Does nothing on Windows. Elsewhere, any failure to read or set the mode is ignored, so the
    /// copy continues.
    /// </summary>
    private static void TryCopyUnixPermissions(string sourcePath, string destinationPath)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(destinationPath, File.GetUnixFileMode(sourcePath));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds an unsuccessful result with one error whose phase comes from the stage, an empty
    /// location, no artifacts and the stage recorded.
    /// </summary>
    private static PublishResult CreateFailureResult(PublishStage stage, string message)
    {
        return new PublishResult(
            false,
            "",
            new List<CompilationError>
            {
                new(stage.ToDiagnosticPhase(), message, "", 0, 0)
            },
            Array.Empty<PublishArtifact>(),
            stage);
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, "Restored /x/a.csproj" maps
    /// to "Preparing build..." and "Host -&gt; /out/Host.dll" maps to "Building application...". A
    /// line that mentions ReadyToRun and also contains " -&gt; " maps to "Optimizing
    /// application...".
    /// </summary>
    internal static string? MapExecutablePublishOutputToProgressMessage(string? outputLine)
    {
        if (string.IsNullOrWhiteSpace(outputLine))
        {
            return null;
        }

        var trimmed = outputLine.Trim();
        if (trimmed.Contains("Determining projects to restore", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("Restored ", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Restore completed", StringComparison.OrdinalIgnoreCase))
        {
            return "Preparing build...";
        }

        if (trimmed.Contains("Optimizing assemblies for size", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Trimmed assemblies size", StringComparison.OrdinalIgnoreCase))
        {
            return "Trimming application...";
        }

        if (trimmed.Contains("Generating native code", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Native code generated", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("ReadyToRun", StringComparison.OrdinalIgnoreCase))
        {
            return "Optimizing application...";
        }

        if (trimmed.Contains(" -> ", StringComparison.Ordinal) ||
            trimmed.StartsWith("Building ", StringComparison.OrdinalIgnoreCase))
        {
            return "Building application...";
        }

        return null;
    }

    /// <summary>
    /// The environment starts as a copy of the current process's variables. Every key starting with
    /// MSBuild is removed case-insensitively, including names such as MSBUILD_EXE_PATH, before node
    /// reuse is turned off.
    /// </summary>
    internal static void PrepareNestedDotNetProcessEnvironment(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        foreach (var key in startInfo.Environment.Keys
                     .Where(key => key.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            startInfo.Environment.Remove(key);
        }

        startInfo.Environment["MSBUILDDISABLENODEREUSE"] = "1";
    }

    /// <summary>
    /// Web apps always get Url support. All 22 properties are emitted, true or false. For example,
    /// a set holding only Json yields -p:IncludeJson=true and false for the other 21.
    /// </summary>
    internal static IReadOnlyList<string> BuildStdLibFeaturePropertyArguments(
        StdLibFeature features,
        bool isWebApplication = false)
    {
        if (isWebApplication)
            features |= StdLibFeature.Url;
        var args = new List<string>
        {
            BuildBooleanProperty("IncludeDatabase", features.HasFlag(StdLibFeature.Database)),
            BuildBooleanProperty("IncludeSQLite", features.HasFlag(StdLibFeature.SQLite)),
            BuildBooleanProperty("IncludeMySQL", features.HasFlag(StdLibFeature.MySQL)),
            BuildBooleanProperty("IncludePostgreSQL", features.HasFlag(StdLibFeature.PostgreSQL)),
            BuildBooleanProperty("IncludeSQLServer", features.HasFlag(StdLibFeature.SQLServer)),
            BuildBooleanProperty("IncludeODBC", features.HasFlag(StdLibFeature.ODBC)),
            BuildBooleanProperty("IncludeAudio", features.HasFlag(StdLibFeature.Audio)),
            BuildBooleanProperty("IncludeVideo", features.HasFlag(StdLibFeature.Video)),
            BuildBooleanProperty("IncludeSpeech", features.HasFlag(StdLibFeature.Speech)),
            BuildBooleanProperty("IncludeHttp", features.HasFlag(StdLibFeature.Http)),
            BuildBooleanProperty("IncludeJson", features.HasFlag(StdLibFeature.Json)),
            BuildBooleanProperty("IncludeXml", features.HasFlag(StdLibFeature.Xml)),
            BuildBooleanProperty("IncludeHtml", features.HasFlag(StdLibFeature.Html)),
            BuildBooleanProperty("IncludeUrl", features.HasFlag(StdLibFeature.Url)),
            BuildBooleanProperty("IncludeRegex", features.HasFlag(StdLibFeature.Regex)),
            BuildBooleanProperty("IncludeCrypto", features.HasFlag(StdLibFeature.Crypto)),
            BuildBooleanProperty("IncludeShell", features.HasFlag(StdLibFeature.Shell)),
            BuildBooleanProperty("IncludeSevenZip", features.HasFlag(StdLibFeature.SevenZip)),
            BuildBooleanProperty("IncludeBZip2", features.HasFlag(StdLibFeature.BZip2)),
            BuildBooleanProperty("IncludeSockets", features.HasFlag(StdLibFeature.Sockets)),
            BuildBooleanProperty("IncludeSerial", features.HasFlag(StdLibFeature.Serial)),
            BuildBooleanProperty("IncludeHtmlViewer", features.HasFlag(StdLibFeature.HtmlViewer))
        };

        return args;
    }

    private static string Quote(string value) => "\"" + value + "\"";

    private static string BuildBooleanProperty(string name, bool value)
    {
        // bool.ToString returns "True" or "False", which is lowered to the form written on the
        // command line.
        return $"-p:{name}={value.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Creates the directory if it is missing and then deletes everything inside it, keeping the
    /// directory itself.
    /// </summary>
    private static void ResetOutputDirectory(string path)
    {
        Directory.CreateDirectory(path);

        foreach (var file in Directory.GetFiles(path))
            File.Delete(file);

        foreach (var directory in Directory.GetDirectories(path))
            Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// Replaces every character that is not a letter, digit or underscore with an underscore and
    /// trims underscores from both ends. For example, "My App!" becomes "My_App". A name that ends
    /// up empty becomes TelsarenApp.
    /// </summary>
    private static string SanitizeAssemblyName(string name)
    {
        var invalid = name.ToCharArray();
        for (var i = 0; i < invalid.Length; i++)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters, so "Café 2" becomes "Café_2". A
            // name made only of symbols, such as "!!!", trims down to empty and falls back.
            if (!char.IsLetterOrDigit(invalid[i]) && invalid[i] != '_')
                invalid[i] = '_';
        }

        var result = new string(invalid).Trim('_');
        return string.IsNullOrWhiteSpace(result) ? "TelsarenApp" : result;
    }

    /// <summary>
    /// Reads a field's constant straight from assembly metadata without loading the assembly. It
    /// uses the first type with the given namespace and name and the first field with that name
    /// that has a constant. Only Int32 and String constants are decoded; any other type, or no
    /// match, returns null.
    /// </summary>
    private static object? ReadAssemblyLiteral(string host, string file, string ns, string typeName, string fieldName)
    {
        using var stream = File.OpenRead(Path.Combine(host, file));
        using var peReader = new System.Reflection.PortableExecutable.PEReader(stream);
        var reader = peReader.GetMetadataReader();
        foreach (var typeHandle in reader.TypeDefinitions)
        {
            var type = reader.GetTypeDefinition(typeHandle);
            if (reader.GetString(type.Namespace) != ns || reader.GetString(type.Name) != typeName) continue;
            foreach (var fieldHandle in type.GetFields())
            {
                var field = reader.GetFieldDefinition(fieldHandle);
                if (reader.GetString(field.Name) != fieldName || field.GetDefaultValue().IsNil) continue;
                var constant = reader.GetConstant(field.GetDefaultValue());
                var blob = reader.GetBlobReader(constant.Value);
                return constant.TypeCode switch
                {
                    System.Reflection.Metadata.ConstantTypeCode.Int32 => blob.ReadInt32(),
                    System.Reflection.Metadata.ConstantTypeCode.String => blob.ReadUTF16(blob.RemainingBytes),
                    _ => null
                };
            }
        }
        return null;
    }
}
