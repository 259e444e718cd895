/*
 * Compiles a small plug-in from source, stages it in a temp directory as a runtime manifest
 * describes it, and checks how PluginHostLoader accepts or refuses it. Stage writes the assembly
 * under Plugins/sample.greeter/1.0.0 and hashes it. It then writes the manifest listing the
 * package and its one managed asset with that digest and the requested runtime identifier. Tests
 * load the staging as written, or first alter it by appending to the assembly or naming another
 * identifier, before calling TryPrepare; it returns a graph, or null with diagnostics.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;

namespace Telsaren.Runtime.Loader.Tests;

public sealed class PluginHostLoaderTests : IDisposable
{
    /// <summary>
    /// The assembly attribute names the plug-in's namespace; Register, on the type the manifest's
    /// entryType names, exports one type and a shared method that sets a fixed string result.
    /// </summary>
    private const string PluginSource = """
        using Telsaren.Runtime.Abstractions;
        [assembly: TelsarenPlugin(Namespace = "Sample")]
        namespace Sample
        {
            public static class Entry
            {
                public static void Register(IPackageRegistrar registrar)
                {
                    registrar.ExportType("Sample.Greeter", "Greets.", null);
                    registrar.RegisterSharedMethod("Sample.Greeter", "Hello", "Hello", invocation => invocation.SetStringResult("Hello from the plugin"));
                }
            }
        }
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("telsaren-plugins-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void TheManifestsPackageIsLoadedAndRegistersItsTypes()
    {
        string manifest = Stage(RuntimeInformation.RuntimeIdentifier);

        var graph = PluginHostLoader.TryPrepare(manifest, out var result);

        // The prepared graph holds the one staged package with its id, version and registered type
        // names; TryLoad then loads it into a fresh VM.
        Assert.True(result.Success, result.DiagnosticMessage);
        var package = Assert.Single(graph!.Packages);
        Assert.Equal("sample.greeter", package.PackageId);
        Assert.Equal("1.0.0", package.Version);
        Assert.Contains("Sample.Greeter", package.RegisteredTypeNames);
        Assert.True(PluginHostLoader.TryLoad(new VM.VM(), manifest, out var loaded), loaded.DiagnosticMessage);
    }

    [Fact]
    public void AStagedAssemblyThatDiffersFromItsDigestIsRefused()
    {
        string manifest = Stage(RuntimeInformation.RuntimeIdentifier);
        // Appending one space changes the file after its digest was written into the manifest.
        File.AppendAllText(Path.Combine(_root, "Plugins", "sample.greeter", "1.0.0", "Sample.Greeter.dll"), " ");

        Assert.Null(PluginHostLoader.TryPrepare(manifest, out var result));
        Assert.Contains(result.Diagnostics, diagnostic => diagnostic.Code == "OBP9004");
    }

    [Fact]
    public void APayloadForAnotherRuntimeIdentifierIsRefused()
    {
        // The manifest names a runtime identifier that differs from the running one.
        string manifest = Stage("other-rid");

        Assert.Null(PluginHostLoader.TryPrepare(manifest, out var result));
        Assert.Contains(result.Diagnostics, diagnostic => diagnostic.Code == "OBP9002");
        // The rid refusal also carries a fatal message with this fixed prefix.
        Assert.StartsWith("Plugin runtime setup failed (", result.FatalMessage);
    }

    /// <summary>
    /// Compiles the sample plug-in, stages it under Plugins/ and writes app.runtime.json naming it.
    /// </summary>
    private string Stage(string rid)
    {
        string directory = Directory.CreateDirectory(Path.Combine(_root, "Plugins", "sample.greeter", "1.0.0")).FullName;
        // Every assembly the test host runs with is referenced, so the plug-in compiles against
        // the same Telsaren.Runtime.Abstractions the loader uses.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("Sample.Greeter", [CSharpSyntaxTree.ParseText(PluginSource)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        string assembly = Path.Combine(directory, "Sample.Greeter.dll");
        var emitted = compilation.Emit(assembly);
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
        // The digest is lower-case hex of the emitted file's bytes, the form written into the
        // asset's sha256.
        string digest = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(assembly)));
        // The manifest goes at the root under PluginStagedPaths.ManifestFileName, and the asset's
        // stagedPath is built from the same package, version and file name as the directory above.
        string manifest = Path.Combine(_root, PluginStagedPaths.ManifestFileName);
        File.WriteAllText(manifest, JsonSerializer.Serialize(new
        {
            schema = "telsaren-app-runtime/1.0",
            sdkVersion = "1.1.0",
            rid,
            packages = new[] { new { packageId = "sample.greeter", version = "1.0.0", apiSha256 = new string('0', 64), entryAssembly = "Sample.Greeter.dll", entryType = "Sample.Entry", dependencies = Array.Empty<string>() } },
            assets = new[] { new { packageId = "sample.greeter", stagedPath = PluginStagedPaths.Asset("sample.greeter", "1.0.0", "Sample.Greeter.dll"), sha256 = digest, role = StagedAssetRoles.Managed } }
        }));
        return manifest;
    }
}
