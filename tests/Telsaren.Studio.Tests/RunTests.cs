/*
 * Compiles two in-memory source files, one calling a function declared in the other, and runs the
 * result through RunService as a command-line project while collecting its standard output and
 * error text.
 */
using System.Text;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

public sealed class RunTests
{
    [Fact]
    public async Task ACommandLineProjectOfSeveralFilesRunsInTheCommandLineHostWithItsOutputReturned()
    {
        var ct = TestContext.Current.CancellationToken;
        // This VM is used only to supply the built-in API catalog for compilation.
        var vm = new Telsaren.VM.VM();
        // The expected output is traced as Square(6) + 6 = 36 + 6 = 42, which the last assertion
        // looks for, and the call crosses from main.tel into geometry.tel.
        var compiled = MultiFileCompiler.Compile(
            [("geometry.tel", "Module Geometry\n  Function Square(n As Integer) As Integer\n    Return n * n\n  End Function\nEnd Module\n"),
             ("main.tel", "Print(Geometry.Square(6) + 6)\n")],
            ct, builtInApiCatalog: vm.SourceCompilationCatalog);
        Assert.Empty(compiled.Errors);

        var output = new StringBuilder();
        var errors = new StringBuilder();
        var result = await new RunService().RunAsync(
            compiled.Function!, new StudioDebugger(),
            text => { lock (output) output.Append(text); },
            text => { lock (errors) errors.Append(text); },
            onInput: null, new BuildSettings { AppName = "RunTest" }, ct, ProjectType.CommandLine,
            remoteSession: null, onConnected: null, appIconData: null, new ProjectMetadata(), [], progress: null,
            webLayoutManifest: null, webProject: null, canvasClient: null, webImageAssets: null,
            onWebAppLaunchUrlChanged: null, onOperatingSystemMessage: null, mobileRequest: null,
            simulatorRequest: null, webDeployment: null);

        // The failure message joins the run's error messages with the collected error output, so a
        // failing run shows why it failed.
        Assert.True(result.Errors.Count == 0, string.Join("\n", result.Errors.Select(e => e.Message)) + errors);
        Assert.False(result.WasCancelled);
        Assert.Contains("42", output.ToString());
    }
}
