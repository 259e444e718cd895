/*
 * Prepares a Command Line publish request for the C# backend by checking the sources, building a
 * compiled image, and embedding that image, app metadata and any deploy resources into a generated
 * executable artifact. The request is first frozen into a snapshot, and every later step reads
 * from that snapshot. Deploy resources are packed into a size-limited zip with a checksum
 * manifest. Assembly attributes and a small entry point are produced as C# source for the
 * embedding step.
 */
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;
using Telsaren.Compiler.CSharp;
using Telsaren.DebugProtocol;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;

namespace Telsaren.Studio.Services;

internal static class CompiledPublishCompiler
{
    internal static PublishRequest Prepare(PublishRequest request, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A project-file host path is swapped for the bundled CLI host directory for the RID when
        // one is found, and otherwise stays as given.
        if (Path.GetExtension(request.HostProjectPath).Equals(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            BundledHost? host = BundledHostLocator.FindCliHost(request.Rid);
            if (host is not null) request = request with { HostProjectPath = host.DirectoryPath };
        }
        // The check runs after that swap, so the request must target Command Line, must carry no
        // web deployment input, and must resolve to the Telsaren.Host.CLI host.
        if (request.Target is not Telsaren.Compiler.CompilationTargetKind.CommandLine || request.WebDeploymentInput is not null || BundledHostLocator.GetHostName(request.HostProjectPath) != "Telsaren.Host.CLI")
            throw new InvalidOperationException("C# Build and Publish require a Command Line application.");
        PublishRequest frozen = PublishRequestSnapshot.Capture(request);
        // Analysis uses release options with the target OS taken from the RID, and preflight
        // errors are passed in so they are reported along with the others.
        var analysis = MultiFileCompiler.Analyze(frozen.Sources, cancellation,
            options: CompilationOptions.ReleaseBuild with { Target = frozen.Target, TargetOS = BuildTargetInfo.GetDestinationTargetOS(frozen.Rid) }, builtInApiCatalog: frozen.BuiltInApiCatalog,
            eventHandlerSources: frozen.EventHandlerSources, preflightDiagnostics: frozen.PreflightErrors);
        // Errors are rejected even when a programme was produced.
        if (analysis.Programme is null || analysis.Errors.Count != 0) throw new CompiledOperationException(analysis.Errors.ToList());
        CompiledImage image = CompiledOperationCompiler.Build(analysis.Programme, CompiledInstrumentation.None, cancellation);
        image.ValidateForPackaging();
        Dictionary<string, byte[]> resources = new(StringComparer.Ordinal)
        {
            ["app.objoci"] = image.Serialize(),
            ["app.compiled-metadata.json"] = JsonSerializer.SerializeToUtf8Bytes(new CompiledApplicationMetadata(frozen.BuildSettings.AppName, frozen.BuildSettings.MajorVersion,
                frozen.BuildSettings.MinorVersion, frozen.BuildSettings.PatchVersion,
                ProjectIdentityMetadata.ResolveBundleIdentifier(frozen.Metadata, string.IsNullOrWhiteSpace(frozen.BuildSettings.AppName) ? "TelsarenApp" : frozen.BuildSettings.AppName),
                frozen.Metadata.SupportedLocales.ToArray()), CompiledDeploymentJsonContext.Default.CompiledApplicationMetadata)
        };
        // The payload zip is added only when deploy resources exist, so null or empty lists add no
        // entry.
        if (frozen.DeployResources is { Count: > 0 }) resources.Add("app.payload.zip", Pack(frozen.DeployResources, cancellation));
        string version = ProjectIdentityMetadata.ResolveVersion(frozen.BuildSettings);
        Dictionary<string, string> attributes = new()
        {
            ["AssemblyTitle"] = ProjectIdentityMetadata.ResolveDisplayName(frozen.BuildSettings, frozen.Metadata, "TelsarenApp"),
            ["AssemblyProduct"] = ProjectIdentityMetadata.ResolveDisplayName(frozen.BuildSettings, frozen.Metadata, "TelsarenApp"),
            ["AssemblyCompany"] = ProjectIdentityMetadata.ResolvePublisherName(frozen.Metadata) ?? "",
            ["AssemblyCopyright"] = ProjectIdentityMetadata.ResolveCopyright(frozen.Metadata) ?? "",
            ["AssemblyVersion"] = version + ".0", ["AssemblyFileVersion"] = version + ".0",
            ["AssemblyInformationalVersion"] = version
        };
        string attributeSource = string.Join("\n", attributes.Select(pair => $$"""[assembly: System.Reflection.{{pair.Key}}Attribute({{Literal(pair.Value)}})]"""));
        byte[] artifact = CompiledOperationCompiler.Assets.EmbedResources("Telsaren.ApplicationPayload", resources,
            cancellation, attributeSource, EntrySource);
        // The frozen snapshot, not the caller's request, is returned with the artifact and the
        // manifest's library requirements, ABI and schema.
        return frozen with { CompiledApplication = new(artifact, image.Manifest.LibraryRequirements, image.Manifest.RuntimeAbi, image.Manifest.Schema) };
    }
    /// <summary>
    /// The generated Main loads the CLI host by name and invokes its entry point. It waits on any
    /// returned Task and uses a Task&lt;int&gt; result or an int result as the exit code, otherwise
    /// 0. Any exception prints one line to stderr and returns 1.
    /// </summary>
    private const string EntrySource = """
internal static class ApplicationEntry
{
    public static int Main(string[] args)
    {
        try
        {
            var host = System.Reflection.Assembly.Load("Telsaren.Host.CLI");
            var outcome = host.EntryPoint!.Invoke(null, new object[] { args });
            if (outcome is System.Threading.Tasks.Task task)
            {
                task.GetAwaiter().GetResult();
                return task is System.Threading.Tasks.Task<int> result ? result.Result : 0;
            }
            return outcome is int exitCode ? exitCode : 0;
        }
        catch
        {
            System.Console.Error.WriteLine("The application host could not start.");
            return 1;
        }
    }
}
""";
    private static byte[] Pack(IReadOnlyList<DeployResource> resources, CancellationToken cancellation)
    {
        // Limits: fewer than 2048 entries, paths up to 1024 characters, 64 MiB per file and 128
        // MiB in total.
        if (resources.Count >= 2048) throw new InvalidDataException("The embedded application payload has too many entries.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        long totalPayloadSize = 0;
        using MemoryStream stream = new();
        // leaveOpen keeps the stream usable once the archive is disposed, and disposing the
        // archive is what writes the zip directory before the length check.
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, true))
        {
            Dictionary<string, string> checksums = new(StringComparer.Ordinal);
            // Sorting by path with ordinal comparison makes the entry order independent of input
            // order.
            foreach (DeployResource resource in resources.OrderBy(static resource => resource.RelativePath, StringComparer.Ordinal))
            {
                cancellation.ThrowIfCancellationRequested();
                string path = ProjectResourcePathHelper.NormalizeRelativePath(resource.RelativePath);
                // Any path segment that ends in a dot or a space is rejected.
                bool unsafeComponent = path.Split('/').Any(part => part.EndsWith('.') || part.EndsWith(' '));
                // Duplicates are compared without case, so A.txt and a.txt collide, and the
                // manifest name is reserved in any casing.
                if (path.Length > 1024 || unsafeComponent || path.Equals("payload.manifest.json", StringComparison.OrdinalIgnoreCase) || !seen.Add(path))
                    throw new InvalidDataException("The embedded payload path is invalid, reserved or duplicated: " + path);
                // The per-file check runs first, and the running total grows only when it passes;
                // three 50 MiB files reach 150 MiB on the third and throw.
                if (resource.Data.Length > 64 * 1024 * 1024 || (totalPayloadSize += resource.Data.Length) > 128L * 1024 * 1024) throw new InvalidDataException("The embedded application payload exceeds its size limit.");
                checksums.Add(path, Convert.ToHexStringLower(SHA256.HashData(resource.Data)));
                Write(path, resource.Data, resource.IsExecutable);
            }
            // The manifest maps each path to the lowercase hex SHA-256 of its content and is
            // written last.
            Write("payload.manifest.json", JsonSerializer.SerializeToUtf8Bytes(checksums), false);

            void Write(string path, byte[] content, bool executable)
            {
                ZipArchiveEntry entry = archive.CreateEntry(path, CompressionLevel.Optimal);
                entry.LastWriteTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // Unix permissions go in the upper 16 bits of the external attributes: owner read
                // and write, plus owner execute when the resource is flagged executable.
                entry.ExternalAttributes = (executable ? 0x8000 | (int)(UnixFileMode.UserExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite) : 0x8000 | (int)(UnixFileMode.UserRead | UnixFileMode.UserWrite)) << 16;
                using Stream entryStream = entry.Open(); entryStream.Write(content);
            }
        }
        // The compressed size is checked as well, since the 128 MiB limit above applies only to
        // uncompressed data.
        if (stream.Length > 128L * 1024 * 1024) throw new InvalidDataException("The compressed application payload exceeds its size limit.");
        return stream.ToArray();
    }
    /// <summary>
    /// Produces a quoted, escaped C# string literal, so a"b becomes "a\"b".
    /// </summary>
    internal static string Literal(string text) => Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(text, true);
}
