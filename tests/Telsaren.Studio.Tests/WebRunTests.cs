/*
 * Runs a new Web project through the Studio's run path and checks how the web host starts and
 * stops. CreatePayload compiles a new Web project with one label placed on its page and bundles
 * everything WebRunCoordinator needs. The coordinator starts a host process and reports it through
 * onProcessStarted. RecordingBrowserLauncher captures the launch URL in place of opening a
 * browser. The first test fetches that URL and then cancels the run; the third uses a host that
 * never becomes ready; both then poll HostEndedAsync until the recorded process is gone. The
 * second test only inspects the compiled page source.
 */
using System.Diagnostics;
using System.Net;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

public sealed class WebRunTests
{
    private sealed class RecordingBrowserLauncher : IWebBrowserLauncher
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        /// TryLaunch, and the task lets the test race the launch against the whole run.
        /// </summary>
        public readonly TaskCompletionSource<string> Url = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string LastBrowserDisplayName => "test";
        public string? LastLaunchNotice => null;

        public bool TryLaunch(string url, out string? error)
        {
            error = null;
            // TrySetResult keeps the first URL and ignores any later launch instead of throwing.
            Url.TrySetResult(url);
            return true;
        }
    }

    [Fact]
    public async Task AWebProjectRunsInTheWebHostAndItsLaunchUrlServesThePage()
    {
        var ct = TestContext.Current.CancellationToken;
        var payload = CreatePayload(ct);

        var browser = new RecordingBrowserLauncher();
        // Filled in by the onProcessStarted callback so HostEndedAsync can later look the host up
        // by id.
        int hostId = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited: the run only ends when stop is cancelled or it fails, so its task is raced
        // against the launch below.
        var run = new WebRunCoordinator(browserLauncher: browser, onProcessStarted: process => hostId = process.Id)
            .RunAsync(payload, new RemoteDebugSession(), null, null, stop.Token);

        // If the run task wins, the coordinator ended before any launch, and the next line turns
        // its errors into the failure message; WaitAsync caps the wait at 90 seconds.
        var launched = await Task.WhenAny(browser.Url.Task, run).WaitAsync(TimeSpan.FromSeconds(90), ct);
        Assert.True(launched == browser.Url.Task, launched == run ? string.Join("\n", run.Result.Errors.Select(e => e.Message)) : "");
        using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
        {
            // The launch task has already completed, as the assertion above checks, so reading
            // Result does not block.
            var response = await client.GetAsync(browser.Url.Task.Result, ct);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<html", await response.Content.ReadAsStringAsync(ct), StringComparison.OrdinalIgnoreCase);
        }

        // Cancelling stop is what ends the run, so the result must report WasCancelled rather than
        // errors.
        await stop.CancelAsync();
        var result = await run.WaitAsync(TimeSpan.FromSeconds(30), ct);
        Assert.True(result.WasCancelled);
        Assert.True(await HostEndedAsync(hostId, ct));
    }

    // A page with its own constructor calls the layout initialiser first in it, and keeps the layout code after its class line.
    [Fact]
    public void APagesOwnConstructorCallsTheLayoutInitialiserAndTheLayoutCodeFollowsTheClassLine()
    {
        var solution = SolutionFactory.CreateNew("WebRun", ProjectType.Web);
        var project = solution.Projects[0];
        var page = project.Sources.First(source => source.Kind == SourceKind.WebPage);
        // AddControl returns the page code and layout with a label added; End Class is then
        // replaced so that the page gains a constructor of its own just before it.
        var edit = WebLayoutModelEditor.AddControl(page.Code, page.Layout!, "Label");
        (page.Code, page.Layout) = (edit.After.PageCode.Replace("End Class", "Constructor()\nVar ready As Integer = 1\nEnd Constructor\nEnd Class"), edit.After.LayoutXml);

        // The page is found among the compilation sources by the "Var ready" line that only its
        // constructor contains.
        var code = solution.GetCompilationSourcesWithMap(project).Sources.Single(source => source.Source.Contains("Var ready")).Source;

        Assert.StartsWith("Class Page1 Inherits WebPage\nProperty Label1 As Label", code);
        // The generated initialiser call is inserted as the first statement of the user's
        // constructor, ahead of its own code.
        Assert.Contains("Constructor()\n__TelsarenStudioInitialiseWebLayout()\nVar ready As Integer = 1\nEnd Constructor\nEnd Class", code);
        Assert.Empty(solution.CompileProject(project, CompilationTarget.Run, targetOS: BuildTargetInfo.GetLocalTargetOS()).Errors);
    }

    private sealed class SilentHostPlanFactory : IWebHostPlanFactory
    {
        /// <summary>
        /// sleep keeps a process alive for a minute without ever reporting readiness, so the
        /// one-second readiness timeout given below is what ends the run.
        /// </summary>
        public WebHostLaunchPlan Create(WebHostLaunchInput input) => new(new ProcessStartInfo("sleep", "60"));
    }

    [Fact]
    public async Task AHostThatNeverReportsReadinessIsReportedAndStopped()
    {
        var ct = TestContext.Current.CancellationToken;
        int hostId = 0;
        var result = await new WebRunCoordinator(planFactory: new SilentHostPlanFactory(), readinessTimeout: TimeSpan.FromSeconds(1),
                onProcessStarted: process => hostId = process.Id)
            .RunAsync(CreatePayload(ct), null, null, null, ct).WaitAsync(TimeSpan.FromSeconds(30), ct);

        Assert.False(result.WasCancelled);
        // The test token is never cancelled, so the run ends with exactly one error, the readiness
        // timeout, rather than as cancelled.
        Assert.Contains("Timed out", Assert.Single(result.Errors).Message);
        Assert.True(await HostEndedAsync(hostId, ct));
    }

    /// <summary>A killed host can take a moment to leave the process table.</summary>
    private static async Task<bool> HostEndedAsync(int hostId, CancellationToken ct)
    {
        // Polls at most 100 times, 100 ms apart (about ten seconds), stopping as soon as no
        // process has that id; the final check gives the answer either way.
        for (var attempt = 0; attempt < 100 && Process.GetProcesses().Any(process => process.Id == hostId); attempt++)
            await Task.Delay(100, ct);
        return !Process.GetProcesses().Any(process => process.Id == hostId);
    }

    /// <summary>A new Web project prepared as the Studio's Run prepares it (MainWindowViewModel.RunDebug).</summary>
    private static WebRunPayload CreatePayload(CancellationToken ct)
    {
        var solution = SolutionFactory.CreateNew("WebRun", ProjectType.Web);
        var project = solution.Projects[0];
        // The starter page is empty: a label is placed on it as the designer places one.
        var page = project.Sources.First(source => source.Kind == SourceKind.WebPage);
        var edit = WebLayoutModelEditor.AddControl(page.Code, page.Layout!, "Label");
        (page.Code, page.Layout) = (edit.After.PageCode, edit.After.LayoutXml);
        // Any compile errors are joined into the assertion message so a failing payload shows why.
        var compiled = solution.CompileProject(project, CompilationTarget.Run, targetOS: BuildTargetInfo.GetLocalTargetOS());
        Assert.True(compiled.Errors.Count == 0, string.Join("\n", compiled.Errors.Select(e => e.Message)));
        var compilation = solution.GetCompilationSourcesWithMap(project);
        // TryBuild can return null, in which case the payload gets a null deployment through
        // installation?.Deployment.
        var installation = WebInstallationDeploymentBuilder.TryBuild(project);
        return new WebRunPayload(compiled.Function!, project, project.BuildSettings, project.Metadata,
            compilation.WebLayoutManifest, ProjectAssetDeployment.CollectResources(solution, project, installation),
            WebCanvasClientCompiler.Compile(solution, project, true, ct),
            ProjectAssetDeployment.CollectWebImageAssets(solution, project), installation?.Deployment);
    }
}
