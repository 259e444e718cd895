using System.Diagnostics;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

/// <summary>
/// C# Build and Publish of a command-line app, from behind the licence check. The publish runner
/// (PublishService.PublishAsync) needs a LicensedFeatureAuthorisation that only a licensed state
/// gives, so the job stops at the step before it: Prepare's payload run through the CLI host.
/// </summary>
public sealed class CompiledPublishTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-compiled-publish-").FullName;

    public CompiledPublishTests()
    {
        // The Studio compiles generated C# against CompilerReferences beside it; here, the
        // assemblies this process runs on.
        string references = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "CompilerReferences")).FullName;
        foreach (string path in ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator))
            if (!File.Exists(Path.Combine(references, Path.GetFileName(path))))
                File.CreateSymbolicLink(Path.Combine(references, Path.GetFileName(path)), path);
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void ANewCommandLineAppBuiltWithTheCSharpBackendPrintsHelloWorld()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        project.Metadata.RuntimeBackend = "csharp";
        Assert.Equal(OperationBackend.CSharp, new RunService().ResolveBackend(project).Backend);
        string rid = project.BuildSettings.TargetRids.Single();
        var compilation = solution.GetCompilationSourcesWithMap(project);

        var request = Request(solution, project, compilation, rid);
        // The installed CLI host the request names: here, the host built beside these tests.
        string host = Directory.CreateDirectory(request.HostProjectPath).FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            File.CreateSymbolicLink(Path.Combine(host, Path.GetFileName(file)), file);

        var prepared = CompiledPublishCompiler.Prepare(request, TestContext.Current.CancellationToken);

        // The payload assembly is staged as PublishService stages it: beside the host's files,
        // under the host's runtime configuration.
        File.WriteAllBytes(Path.Combine(host, CompiledPublishArtifact.AssemblyFileName), prepared.CompiledApplication!.GetAssembly());
        File.Copy(Path.Combine(host, "Telsaren.Host.CLI.runtimeconfig.json"),
            Path.Combine(host, CompiledPublishArtifact.AssemblyName + ".runtimeconfig.json"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(host, CompiledPublishArtifact.AssemblyFileName));
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        var error = process.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
        Assert.True(process.WaitForExit(60_000));

        Assert.Equal("", error.Result);
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("Hello, world!", output.Result.Trim());
    }

    [Fact]
    public void PrepareRefusesOtherAppsAndReportsCompileErrorsWithTheirPlace()
    {
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        string rid = project.BuildSettings.TargetRids.Single();
        var request = Request(solution, project, solution.GetCompilationSourcesWithMap(project), rid);
        var ct = TestContext.Current.CancellationToken;

        Assert.Throws<InvalidOperationException>(() => CompiledPublishCompiler.Prepare(request with { Target = Telsaren.Compiler.CompilationTargetKind.Desktop }, ct));
        Assert.Throws<InvalidOperationException>(() => CompiledPublishCompiler.Prepare(request with { HostProjectPath = Path.Combine(_directory, "Telsaren.Host.Desktop") }, ct));

        project.Sources[0].Code = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\nPrint(missingName)\nEnd Event\nEnd Class";
        var compilation = solution.GetCompilationSourcesWithMap(project);
        var failure = Assert.Throws<CompiledOperationException>(() => CompiledPublishCompiler.Prepare(Request(solution, project, compilation, rid), ct));
        Assert.Contains(failure.Errors, error => error.File == compilation.Sources[0].FileName && error.Line > 0);
    }

    /// <summary>The request BuildOrPublish makes for one target of a command-line project.</summary>
    private PublishRequest Request(TelsarenSolution solution, TelsarenProject project, CompilationSources compilation, string rid) => new(
        compilation.Sources,
        project.BuildSettings,
        project.Metadata,
        Path.Combine(_directory, "out", rid),
        Path.Combine(_directory, "Hosts", rid, "Telsaren.Host.CLI"),
        rid,
        DeployResources: ProjectAssetDeployment.CollectResources(solution, project, null),
        IsReleasePublish: true,
        EventHandlerSources: compilation.EventHandlerSources,
        BuiltInApiCatalog: compilation.BuiltInApiCatalog,
        PreflightErrors: compilation.WebLayoutDiagnostics,
        Target: project.Type.ToCompilationTargetKind());
}
