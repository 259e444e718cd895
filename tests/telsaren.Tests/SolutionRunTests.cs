/*
 * Runs command-line and web solutions in two ways and compares them. StudioRunAsync repeats the
 * Studio's compile, staging and RunService call in process, and TelsarenRunAsync calls the CLI's
 * run command in process with the console swapped. Solution and Save build a solution and write it
 * into the per-test folder, PackCounterPlugin compiles and packs a small C# plug-in, and
 * AddPluginAsync installs it and adds it to the project. The plug-in tests point the Studio's
 * app-data path into that folder while they run and clear it afterwards; the web test starts the
 * CLI as a child process instead.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

// The tests swap Console.Out and Console.Error (as TelsarenCliTests does), so no two run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telsaren.Tests;

/// <summary>
/// A solution run the way the Studio's Run runs it (its RunService, after the same compile and
/// staging) and through `telsaren run`: the C# backend, a referenced plug-in, a Web project and a
/// runtime error's place.
/// </summary>
public sealed class SolutionRunTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it together with every saved solution, the compiled plug-in and the app-data folder
    /// inside it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-run-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task ACSharpBackendSolutionPrintsWhatTheVmPrintsInTheStudiosRunAndTelsarenRun()
    {
        // The program prints HELLO and then 42, which is 12 parsed plus 30, formatted with the
        // pattern 0.
        var solution = Solution("Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Var s As String = \"hello\"\nPrint(s.Uppercase())\nVar total As Integer = Integer.Parse(\"12\") + 30\n" +
            "Print(total.ToString(\"0\"))\nEnd Event\nEnd Class");
        var project = solution.Projects[0];
        // This run happens before RuntimeBackend is set; its output is the reference that both
        // later runs must match exactly, untrimmed.
        var onVm = await StudioRunAsync(solution, project);
        project.Metadata.RuntimeBackend = "csharp";

        var compiled = await StudioRunAsync(solution, project);
        // Save comes after the backend change, so the saved file carries csharp and the CLI
        // reports the C# backend on standard error.
        var cli = await TelsarenRunAsync(Save(solution));

        Assert.Equal("HELLO\n42", onVm.Trim().ReplaceLineEndings("\n"));
        Assert.Equal(onVm, compiled);
        Assert.True(cli.Exit == 0, cli.Error);
        Assert.Equal(onVm, cli.Output);
        Assert.Contains("Runtime backend: C#", cli.Error);
    }

    [Fact]
    public async Task ASolutionReferencingAPluginCallsTwoOfItsMethodsInTheStudiosRunAndTelsarenRun()
    {
        var solution = Solution("Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Print(Sample.Counter.Hello())\nPrint(Sample.Counter.Count(\"four\"))\nEnd Event\nEnd Class");
        var project = solution.Projects[0];
        // The override is static state; it is set before the plug-in is installed and cleared in
        // the finally so later tests see the normal location.
        StudioPaths.AppDataOverride = Path.Combine(_directory, "AppData");
        (string Output, (int Exit, string Output, string Error) Cli) runs;
        try
        {
            await AddPluginAsync(solution, PackCounterPlugin());

            runs = (await StudioRunAsync(solution, project), await TelsarenRunAsync(Save(solution)));
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
        }
        var (studio, cli) = runs;

        // Hello returns a fixed string and Count returns the length of its argument, 4 for four.
        Assert.Equal("Hello from the plugin\n4", studio.Trim().ReplaceLineEndings("\n"));
        Assert.True(cli.Exit == 0, cli.Error);
        Assert.Equal(studio, cli.Output);
    }

    [Fact]
    public async Task APluginThatRegistersAMethodUnderAnotherSignatureThanItsApiIsReportedWhenItLoads()
    {
        var solution = Solution("Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Print(Sample.Counter.Count(\"four\"))\nEnd Event\nEnd Class");
        solution.Projects[0].BuildSettings.CommandLineArgs = "--plugin-diagnostics";
        StudioPaths.AppDataOverride = Path.Combine(_directory, "AppData");
        (int Exit, string Output, string Error) cli;
        try
        {
            // Passing Count makes the registration use the signature Count while the API declares
            // Count(String), so the two disagree.
            await AddPluginAsync(solution, PackCounterPlugin("Count"));

            cli = await TelsarenRunAsync(Save(solution));
        }
        finally
        {
            StudioPaths.AppDataOverride = null;
        }

        // The run must fail with OBP9006 naming the API's signature, and must not get as far as
        // the error about a missing shared method.
        Assert.Equal(1, cli.Exit);
        Assert.Contains("OBP9006", cli.Error);
        Assert.Contains("'Sample.Counter.Count(String)'", cli.Error);
        Assert.DoesNotContain("has no shared method", cli.Error);
    }

    [Fact]
    public async Task TelsarenRunStartsAWebProjectInTheWebHost()
    {
        var solution = SolutionFactory.CreateNew("Site", ProjectType.Web);
        // No browser is opened on run, so the test reaches the server only over HTTP.
        solution.Projects[0].Metadata.WebHosting = new WebHostingMetadata { OpenBrowserOnRun = false };
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "telsaren.dll"), "run", Save(solution) })
            start.ArgumentList.Add(argument);
        using var telsaren = Process.Start(start)!;
        try
        {
            // Standard error is drained in the background so the child cannot block on it; its
            // text becomes the failure message if standard output closes before the address line.
            var errors = telsaren.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
            // Caps the wait for the address line at two minutes; the token cancels the pending
            // line read.
            using var waiting = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            string? line;
            // Skips output lines until the one announcing the address; null means standard output
            // closed first.
            while ((line = await telsaren.StandardOutput.ReadLineAsync(waiting.Token)) is not null
                && !line.StartsWith("The web app is running at ", StringComparison.Ordinal))
            {
            }
            if (line is null)
                Assert.Fail(await errors);
            // Redirects are not followed, so the status checked is that of the first answer.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

            var answer = await client.GetAsync(line["The web app is running at ".Length..], TestContext.Current.CancellationToken);

            Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
            Assert.False(telsaren.HasExited);
        }
        finally
        {
            // The web host keeps running, so it and its child processes are killed however the
            // test ends.
            telsaren.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task ARuntimeErrorUnderTelsarenRunNamesItsSourceAndLine()
    {
        // a is declared with no elements, so a[3] fails on the fifth line of App, after before has
        // been printed.
        var solution = Solution("Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\n" +
            "Var a() As Integer\nPrint(\"before\")\nPrint(a[3])\nEnd Event\nEnd Class");

        var (exit, output, error) = await TelsarenRunAsync(Save(solution));

        Assert.Equal(1, exit);
        Assert.Contains("before", output);
        // Both streams are searched together, so the location counts wherever it is printed.
        Assert.Contains("App:5:", output + error);
        Assert.DoesNotContain("<unknown>", output + error);
    }

    /// <summary>The package installed in the Studio's Plugin Library, then added to the solution's project from it.</summary>
    private static async Task AddPluginAsync(TelsarenSolution solution, byte[] package)
    {
        // The package id and version passed here must match the manifest PackCounterPlugin writes,
        // sample.counter 1.0.0.
        var library = new PluginLibraryService();
        await library.InstallAsync(package, null, TestContext.Current.CancellationToken);
        await library.AddToProjectAsync(solution, solution.Projects[0], PackageId.Parse("sample.counter"), SemanticVersion.Parse("1.0.0"), TestContext.Current.CancellationToken);
    }

    private static TelsarenSolution Solution(string appCode)
    {
        var solution = SolutionFactory.CreateNew("Calc");
        solution.Projects[0].Sources[0].Code = appCode;
        return solution;
    }

    private string Save(TelsarenSolution solution)
    {
        // A fresh GUID folder for each save keeps several saves in one test from overwriting each
        // other; the file is named after the solution.
        var path = Path.Combine(_directory, Guid.NewGuid().ToString("N"), solution.Name + ".telsaren");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SolutionWriter.Save(solution, path);
        return path;
    }

    /// <summary>
    /// What the Studio's Run does for a command-line project (MainWindowViewModel.RunDebug): the
    /// project's compile, its assets and plug-ins staged, then RunService on the project's backend.
    /// </summary>
    private static async Task<string> StudioRunAsync(TelsarenSolution solution, TelsarenProject project)
    {
        var ct = TestContext.Current.CancellationToken;
        // Compile errors fail here with their messages, before anything is staged or run.
        var compiled = solution.CompileProject(project, CompilationTarget.Run);
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(e => e.Message)));
        // The project's asset resources and the resources built from its plug-ins are passed to
        // either backend.
        var resources = ProjectAssetDeployment.CollectResources(solution, project, null);
        resources.AddRange(PluginDeploymentBuilder.BuildResources(solution, project));
        var output = new StringBuilder();
        var errors = new StringBuilder();
        // The lock serialises appends in case output and error callbacks come from more than one
        // thread.
        Action<string> onOutput = text => { lock (output) output.Append(text); };
        Action<string> onError = text => { lock (errors) errors.Append(text); };
        var runService = new RunService();
        RunResult result;
        if (runService.ResolveBackend(project).Backend == OperationBackend.CSharp)
        {
            // On the C# backend the programme is built into an image with no instrumentation, then
            // bound to the project's build settings, metadata and resources before running.
            var image = CompiledOperationCompiler.Build(compiled.Programme!, Telsaren.CompiledRuntime.CompiledInstrumentation.None, ct);
            var artifact = new CompiledOperationInputs(project.BuildSettings, project.Metadata, resources).Bind(image, null);
            result = await runService.RunAsync(artifact, onOutput, onError, ct, null, null, null);
        }
        else
            result = await runService.RunAsync(compiled.Function!, new StudioDebugger(), onOutput, onError, null,
                project.BuildSettings, ct, project.Type, null, null, null, project.Metadata, resources, null,
                null, null, null, null, null, null, null, null, null);
        // Runtime errors fail the test with their messages followed by the collected error text;
        // only standard output is returned.
        Assert.True(result.Errors.Count == 0, string.Join("\n", result.Errors.Select(e => e.Message)) + errors);
        return output.ToString();
    }

    private static async Task<(int Exit, string Output, string Error)> TelsarenRunAsync(string path)
    {
        // Console.Out and Console.Error are swapped for the whole CLI run and restored in the
        // finally; the captured text is read inside the try, before the restore, and is returned
        // even for a non-zero exit.
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exit = await TelsarenCli.RunAsync(["run", path]);
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// A plug-in package made with PackagePacker: Sample.Counter's shared Hello() and Count(text),
    /// compiled from C# as the command-line host's tests compile theirs.
    /// </summary>
    private byte[] PackCounterPlugin(string countSignature = "Count(String)")
    {
        // Entry.Register exports Sample.Counter and registers Hello and Count; the COUNT
        // placeholder in the Count registration is replaced with countSignature, whose default
        // matches the Count(String) that the API declares.
        var source = """
            using Telsaren.Runtime.Abstractions;
            [assembly: TelsarenPlugin(Namespace = "Sample")]
            namespace Sample
            {
                public static class Entry
                {
                    public static void Register(IPackageRegistrar registrar)
                    {
                        registrar.ExportType("Sample.Counter", "Counts.", null);
                        registrar.RegisterSharedMethod("Sample.Counter", "Hello", "Hello", invocation => invocation.SetStringResult("Hello from the plugin"));
                        registrar.RegisterSharedMethod("Sample.Counter", "Count", "COUNT", invocation => invocation.SetIntegerResult(invocation.GetString(0).Length));
                    }
                }
            }
            """.Replace("COUNT", countSignature);
        // References every assembly in the test host's trusted platform list, which covers the
        // runtime and the test's own dependencies, so Telsaren.Runtime.Abstractions resolves.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        var assembly = Path.Combine(_directory, "Sample.Counter.dll");
        // The library is emitted to disk because the payload is packed from that file and the
        // private assembly's hash is taken from the same bytes.
        var emitted = CSharpCompilation.Create("Sample.Counter", [CSharpSyntaxTree.ParseText(source)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(assembly);
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));

        var id = PackageId.Parse("sample.counter");
        var version = SemanticVersion.Parse("1.0.0");
        // The API declares both methods as shared for the commandLine host: Hello with no
        // parameters, returning String, and Count taking String text and returning Integer.
        var api = ApiMetadata.FromJson("""
            {"schema":"telsaren-api/1.0","packageId":"sample.counter","version":"1.0.0","namespace":"Sample",
             "types":[{"name":"Sample.Counter","members":[
               {"name":"Hello","kind":"method","parameters":[],"returnTypeName":"String","isShared":true,"hosts":["commandLine"]},
               {"name":"Count","kind":"method","parameters":[{"name":"text","typeName":"String"}],"returnTypeName":"Integer","isShared":true,"hosts":["commandLine"]}]}],
             "enums":[]}
            """);
        // One path serves as the entry assembly, the private assembly's path and the payload's
        // place in the package.
        const string payloadPath = "runtimes/any/managed/Sample.Counter.dll";
        return PackagePacker.Pack(new PackagePackInput
        {
            Manifest = new PackageManifest { PackageId = id, Version = version, Name = "Counter", Namespace = "Sample", Hosts = ["commandLine"] },
            Api = api,
            Runtime = new RuntimeDescriptor
            {
                PackageId = id,
                Version = version,
                ApiSha256 = Hashing.Sha256Hex(api.ToCanonicalJson()),
                Managed = new RuntimeManagedEntry
                {
                    EntryAssembly = payloadPath,
                    EntryType = "Sample.Entry",
                    PrivateAssemblies = [new RuntimeAssembly { Path = payloadPath, Sha256 = Hashing.Sha256Hex(File.ReadAllBytes(assembly)) }],
                },
            },
            Payload = [new PackagePayloadSource(payloadPath, PayloadRoles.Managed, assembly)],
        }).Bytes;
    }
}
