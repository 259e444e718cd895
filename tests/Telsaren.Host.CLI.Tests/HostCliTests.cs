/*
 * Runs the command-line host as a separate `dotnet` process and checks its exit code, standard
 * output and standard error for bytecode files, compiled images and plug-in runtimes. Helpers
 * compile Telsaren source in-process: they lex, parse and type-check it against the standard
 * library catalogue (or a catalogue composed with a plug-in API), then either emit and serialize
 * VM bytecode or build a compiled image through the C# backend. Every file a test writes lives in
 * one temporary directory per test instance, deleted on dispose. The plug-in test also builds a
 * real plug-in assembly with Roslyn and writes the runtime manifest that points the host at it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Text;
using Telsaren.Compiler;
using Telsaren.Compiler.CSharp;
using Telsaren.CompiledRuntime;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Host.CLI.Tests;

public sealed class HostCliTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory. Compiled
    /// files, reference links and caches never collide across tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-cli-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void BytecodeProgrammeReadsItsInputAndPrintsItsResult()
    {
        string bytecode = Path.Combine(_directory, "app.objoc");
        File.WriteAllBytes(bytecode, CompileToBytecode("""
            Var name As String = Input()
            Print("Hello, " + name + "!")
            """));

        // The input line ends in a newline, and RunHost closes standard input after it, so
        // `Input()` returns "telsaren".
        var (exitCode, output, error) = RunHost("telsaren\n", "--bytecode", bytecode);

        Assert.Equal("", error);
        Assert.Equal(0, exitCode);
        Assert.Equal("Hello, telsaren!", output.Trim());
    }

    [Fact]
    public void MissingBytecodeFileEndsWithTheHostsMessage()
    {
        string missing = Path.Combine(_directory, "missing.objoc");

        var (exitCode, output, error) = RunHost("", "--bytecode", missing);

        Assert.Equal(1, exitCode);
        Assert.Equal("", output);
        // The error stream is trimmed because the host ends its message with a line break.
        // Standard output must stay completely empty.
        Assert.Equal($"Fatal: bytecode file not found: {missing}", error.Trim());
    }

    [Fact]
    public void PluginRuntimeWithoutManifestPathIsFatal()
    {
        string bytecode = Path.Combine(_directory, "app.objoc");
        File.WriteAllBytes(bytecode, CompileToBytecode("Print(\"unreached\")"));

        // The flag is the last argument, so no manifest path follows it.
        var (exitCode, output, error) = RunHost("", "--bytecode", bytecode, "--plugin-runtime");

        Assert.Equal(1, exitCode);
        Assert.Equal("", output);
        Assert.Equal("Fatal: --plugin-runtime requires a manifest path.", error.Trim());
    }

    [Fact]
    public void PluginDiagnosticsReportWhyAMissingManifestFailed()
    {
        string bytecode = Path.Combine(_directory, "app.objoc");
        File.WriteAllBytes(bytecode, CompileToBytecode("Print(\"unreached\")"));
        // The manifest path is never written, so plug-in setup always fails here. The test
        // compares the default message with the one produced under `--plugin-diagnostics`.
        string manifest = Path.Combine(_directory, "app.runtime.json");

        var (shortExit, shortOutput, shortError) = RunHost("", "--bytecode", bytecode, "--plugin-runtime", manifest);
        var (detailExit, _, detailError) = RunHost("", "--bytecode", bytecode, "--plugin-runtime", manifest, "--plugin-diagnostics");

        Assert.Equal(1, shortExit);
        Assert.Equal("", shortOutput);
        Assert.StartsWith("Fatal: Plugin runtime setup failed (", shortError);
        Assert.Equal(1, detailExit);
        Assert.StartsWith("Fatal: ", detailError);
        // The detailed message must differ from the short one, so the extra flag really adds
        // detail.
        Assert.NotEqual(shortError, detailError);
    }

    [Fact]
    public void AProgrammeCallsIntoThePluginItsManifestNames()
    {
        // Declares one shared method Hello on Sample.Greeter, returning String and available to
        // the command-line host. The staged plug-in must export the same shape.
        var api = ApiMetadata.FromJson("""
            {"schema":"telsaren-api/1.0","packageId":"sample.greeter","version":"1.0.0","namespace":"Sample",
             "types":[{"name":"Sample.Greeter","members":[{"name":"Hello","kind":"method","parameters":[],"returnTypeName":"String","isShared":true,"hosts":["commandLine"]}]}],
             "enums":[]}
            """);
        // Composition adds the plug-in API to the standard library catalogue for the command-line
        // host. Any diagnostics are printed if it fails.
        var binding = PluginApiCatalog.Compose(Catalog(), PluginHosts.CommandLine, [api]);
        Assert.True(binding.Success, string.Join("; ", binding.Diagnostics));
        string bytecode = Path.Combine(_directory, "app.objoc");
        // The programme must be compiled against the composed catalogue, since the standard one
        // has no Sample.Greeter.
        File.WriteAllBytes(bytecode, CompileToBytecode("Print(Sample.Greeter.Hello())", binding.Catalog));

        var (exitCode, output, error) = RunHost("", "--bytecode", bytecode, "--plugin-runtime", StagePlugin(api), "--plugin-diagnostics");

        Assert.Equal("", error);
        Assert.Equal(0, exitCode);
        Assert.Equal("Hello from the plugin", output.Trim());
    }

    [Fact]
    public void CompiledImagePrintsWhatTheVmPrints()
    {
        // The loop adds 1 + 2 + 3 + 4, so the second printed line is 10.
        const string source = """
            Var total As Integer = 0
            For i As Integer = 1 To 4
              total = total + i
            Next
            Var name As String = Input()
            Print("Hello, " + name + "!")
            Print(total)
            """;
        string bytecode = Path.Combine(_directory, "app.objoc");
        File.WriteAllBytes(bytecode, CompileToBytecode(source));
        string image = Path.Combine(_directory, "app.objoci");
        File.WriteAllBytes(image, CompileToImage(source).Serialize());

        // The same source and input run once as bytecode under the VM and once as a compiled
        // image.
        var underVm = RunHost("telsaren\n", "--bytecode", bytecode);
        var compiled = RunHost("telsaren\n", "--compiled-image", image);

        Assert.Equal("", underVm.Error);
        Assert.Equal(0, underVm.ExitCode);
        Assert.Equal("Hello, telsaren!\n10", underVm.Output.Trim().ReplaceLineEndings("\n"));
        // Comparing whole tuples makes the compiled image match the VM in exit code, output and
        // error alike.
        Assert.Equal(underVm, compiled);
    }

    [Fact]
    public void ImagesOfOneProgrammeKeepTheirOwnInstrumentation()
    {
        const string source = "Print(\"traced\")";

        var release = CompileToImage(source);
        var debug = CompileToImage(source, CompiledInstrumentation.Debug);

        Assert.Equal(CompiledInstrumentation.None, release.Manifest.Instrumentation);
        Assert.Equal(CompiledInstrumentation.Debug, debug.Manifest.Instrumentation);
        // Images built from the same source with different instrumentation have different input
        // identities.
        Assert.NotEqual(release.Manifest.InputIdentity, debug.Manifest.InputIdentity);
        // An image built with Debug instrumentation is refused for packaging.
        Assert.Throws<InvalidDataException>(debug.ValidateForPackaging);
    }

    /// <summary>
    /// Builds a compiled image through the C# backend, against the assemblies this process runs on.
    /// The cache folder is shared by every build of one test.
    /// </summary>
    private CompiledImage CompileToImage(string source, CompiledInstrumentation instrumentation = CompiledInstrumentation.None)
    {
        var (statements, typeChecked) = Check(source);
        var programme = CheckedProgramme.Capture(statements, typeChecked, Telsaren.Compiler.CompilationOptions.ReleaseBuild, new Dictionary<string, string> { ["main.tls"] = source });
        // CompilerAssets.Load is given this folder. It is filled with symbolic links to every
        // assembly in the runtime's TRUSTED_PLATFORM_ASSEMBLIES list, so the backend compiles
        // against exactly what this process runs on.
        string references = Directory.CreateDirectory(Path.Combine(_directory, "CompilerReferences")).FullName;
        // Links that already exist as a file or a directory are skipped, so a second build in the
        // same test reuses the folder instead of failing on a duplicate link.
        foreach (string path in ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator))
            if (!File.Exists(Path.Combine(references, Path.GetFileName(path))) && !Directory.Exists(Path.Combine(references, Path.GetFileName(path))))
                File.CreateSymbolicLink(Path.Combine(references, Path.GetFileName(path)), path);
        var compiler = new CSharpCompiler(CompilerAssets.Load(references), Path.Combine(_directory, "cache"), Path.Combine(_directory, "diagnostics"));
        // Compile diagnostics are joined into the failure message, and a successful result is
        // taken to carry an image.
        var result = compiler.Build(programme, new CompiledBuildOptions(true, instrumentation));
        Assert.True(result.Success, string.Join("\n", result.Diagnostics.Select(diagnostic => diagnostic.Message)));
        return result.Image!;
    }

    /// <summary>
    /// Compiles a programme the way the VM does for source, then writes it as a .objoc file's bytes.
    /// </summary>
    private static byte[] CompileToBytecode(string source, IBuiltInApiCatalog? catalog = null)
    {
        var (statements, typeChecked) = Check(source, catalog);
        // Emission uses the given catalogue, or a fresh standard one when none is passed, matching
        // the one Check used.
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog ?? Catalog());
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors);
        using var stream = new MemoryStream();
        // The writer leaves the memory stream open and is disposed first, so its buffered bytes
        // are flushed before ToArray reads them.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, function, "InputApp", 1, 0, 0, false);
        return stream.ToArray();
    }

    private static IBuiltInApiCatalog Catalog()
    {
        // Each call builds a new VM, registers the standard library and runs any source
        // compilation setup it installed, then returns that VM's catalogue.
        var vm = new VM.VM();
        StdLibRegistry.Register(vm);
        vm.SourceCompilationSetup?.Invoke();
        return vm.SourceCompilationCatalog;
    }

    private static (List<Statement> Statements, TypeCheckResult TypeChecked) Check(string source, IBuiltInApiCatalog? catalog = null)
    {
        // The same catalogue drives lexing and type checking, so built-in names are known to both.
        catalog ??= Catalog();
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors);
        var typeChecked = new TypeChecker(catalog).Check(statements);
        // Lexer, parser and type checker must each finish without errors. Otherwise the test fails
        // here, with the type errors in the message, rather than later in the host.
        Assert.False(typeChecked.HasErrors, string.Join("\n", typeChecked.Errors));
        return (statements, typeChecked);
    }

    /// <summary>
    /// Compiles a plug-in that exports what <paramref name="api"/> declares, stages it under Plugins/ and
    /// writes the app.runtime.json that names it, as a published app carries them.
    /// </summary>
    private string StagePlugin(ApiMetadata api)
    {
        // The plug-in marks itself with TelsarenPlugin for namespace Sample. Its Register method
        // exports Sample.Greeter and binds the shared Hello method to a fixed string result, which
        // the test then expects on standard output.
        const string source = """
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
        // The assembly is staged under Plugins/sample.greeter/1.0.0, the package id and version
        // that both the manifest and the API metadata name.
        string directory = Directory.CreateDirectory(Path.Combine(_directory, "Plugins", "sample.greeter", "1.0.0")).FullName;
        // The plug-in is compiled against every assembly this process runs on, which gives it
        // Telsaren.Runtime.Abstractions for its attribute and registrar.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        string assembly = Path.Combine(directory, "Sample.Greeter.dll");
        var emitted = CSharpCompilation.Create("Sample.Greeter", [CSharpSyntaxTree.ParseText(source)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(assembly);
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
        string manifest = Path.Combine(_directory, PluginStagedPaths.ManifestFileName);
        // The manifest names the package by id and version, with the SHA-256 of the same API
        // metadata the programme was compiled against. Its asset entry gives the staged path and
        // the lower-case hex SHA-256 of the emitted DLL's bytes, with the runtime identifier of
        // this machine.
        File.WriteAllText(manifest, JsonSerializer.Serialize(new
        {
            schema = "telsaren-app-runtime/1.0",
            sdkVersion = "1.1.0",
            rid = RuntimeInformation.RuntimeIdentifier,
            packages = new[] { new { packageId = "sample.greeter", version = "1.0.0", apiSha256 = api.ComputeApiSha256(), entryAssembly = "Sample.Greeter.dll", entryType = "Sample.Entry", dependencies = Array.Empty<string>() } },
            assets = new[] { new { packageId = "sample.greeter", stagedPath = PluginStagedPaths.Asset("sample.greeter", "1.0.0", "Sample.Greeter.dll"), sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(assembly))), role = StagedAssetRoles.Managed } }
        }));
        return manifest;
    }

    private static (int ExitCode, string Output, string Error) RunHost(string input, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The host DLL is taken from the test's own output folder and started through `dotnet`.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Telsaren.Host.CLI.dll"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input after the given text lets the programme see end of input instead
        // of waiting for more.
        process.StandardInput.Close();
        // Both output streams are drained asynchronously before waiting for exit. This keeps the
        // child from blocking on a full pipe while the test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The host must exit within 60 seconds, or the test fails before reading the exit code.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result, error.Result);
    }
}
