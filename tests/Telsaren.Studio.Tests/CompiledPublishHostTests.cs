using System.Diagnostics;
using System.Reflection;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

/// <summary>
/// C# Build and Publish of a command-line app from behind the licence check: PublishAsync takes a
/// LicensedFeatureAuthorisation only a licensed state gives, so the test calls the step behind it,
/// the compiled publish, with the command-line host the build lays out beside the Studio.
/// </summary>
public sealed class CompiledPublishHostTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-publish-host-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task TheCompiledPublishFindsTheBundleHostBesideTheCommandLineHostTheBuildLaysOut()
    {
        var ct = TestContext.Current.CancellationToken;
        var solution = SolutionFactory.CreateNew("Greeter");
        var project = solution.Projects[0];
        project.Metadata.RuntimeBackend = "csharp";
        string rid = project.BuildSettings.TargetRids.Single();
        var compilation = solution.GetCompilationSourcesWithMap(project);
        // The host the Studio's Build and Publish hand on (ResolvePublishHostProjectPath).
        var host = BundledHostLocator.FindCliHost(rid);
        Assert.NotNull(host);
        var request = new PublishRequest(
            compilation.Sources, project.BuildSettings, project.Metadata, Path.Combine(_directory, "out", rid),
            host.DirectoryPath, rid,
            DeployResources: ProjectAssetDeployment.CollectResources(solution, project, null),
            IsReleasePublish: true,
            EventHandlerSources: compilation.EventHandlerSources,
            BuiltInApiCatalog: compilation.BuiltInApiCatalog,
            PreflightErrors: compilation.WebLayoutDiagnostics,
            Target: project.Type.ToCompilationTargetKind());
        var prepared = CompiledPublishCompiler.Prepare(request, ct);
        var publishCompiled = typeof(PublishService).GetMethod("PublishCompiledAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var result = await (Task<PublishResult>)publishCompiled.Invoke(new PublishService(), [prepared, ct, null])!;

        Assert.True(File.Exists(Path.Combine(prepared.HostProjectPath, CompiledPublishArtifact.HostTemplateName)));
        Assert.True(result.Success, string.Join("\n", result.Errors.Select(error => error.Message)));
        // The published app is one executable that runs on its own.
        var start = new ProcessStartInfo(result.PrimaryArtifactPath!) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal("", error.Result);
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("Hello, world!", output.Result.Trim());
    }
}
