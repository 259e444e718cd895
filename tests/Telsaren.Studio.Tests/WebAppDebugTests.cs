/*
 * Debugs a Web app through the same socket a page in the browser uses. The test gives a new Web
 * project a Button whose Pressed handler prints twice, sets a breakpoint on the first Print, and
 * starts Run without awaiting it. It captures the launch URL through a recording launcher, loads
 * the page with HttpClient to collect its cookies, and opens the WebSocket with them. A connect
 * message returns the page's controls and activation id, from which a Pressed event for Button1 is
 * sent. The test then steps, continues and stops, waiting on view-model state between each step.
 */
using System.Net;
using System.Net.WebSockets;
using Avalonia.Headless.XUnit;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

public sealed class WebAppDebugTests
{
    // Run of a Web app, in the web host the Studio starts: the browser's press of the page's Button
    // pauses its Pressed handler at a breakpoint with its variable, Step Over reaches the next line,
    // and each line the handler prints shows once in the output.
    [AvaloniaFact]
    public async Task AWebPagesHandlerPausesAtABreakpointStepsAndPrintsEachLineOnce()
    {
        var ct = TestContext.Current.CancellationToken;
        var solution = SolutionFactory.CreateNew("WebPrintsOnce", ProjectType.Web);
        var project = solution.Projects[0];
        // Run opens no browser itself; the page is opened below through Open Web App and the
        // recording launcher.
        project.Metadata.WebHosting.OpenBrowserOnRun = false;
        var page = project.Sources.First(source => source.Kind == SourceKind.WebPage);
        var tab = new ItemTabViewModel(page, new UndoManager());
        tab.SetProject(project);
        Assert.True(tab.WebDesigner!.AddControl("Button") && tab.WebDesigner.AddControlEventHandler("Button1", "Pressed"));
        page.Code = page.Code.Replace("Sub Button1_Pressed()\n",
            "Sub Button1_Pressed()\nVar word As String = \"pressed\"\nPrint(word + \" once\")\nPrint(\"second line\")\n");
        var line = Array.IndexOf(page.Code.Split('\n'), "Print(word + \" once\")") + 1;
        var vm = new MainWindowViewModel();
        var output = new List<string>();
        vm.WriteTerminalOutput += output.Add;
        await vm.LoadSolutionForOpeningAsync(solution, CancellationToken.None);
        vm.ToggleBreakpoint(page.Name, line);

        // Not awaited: the run lasts until Stop, so its task is kept and checked for completion at
        // the end.
        var run = vm.RunCommand.ExecuteAsync(null);
        await BottomPanelJobTests.WaitForAsync(() => vm.CanOpenWebApp, "the Web app to be ready");
        var browser = new WebPageRunTests.RecordingBrowserLauncher();
        // Set once the app is ready and before Open Web App, so the launch URL goes to the
        // recorder.
        vm.WebBrowserLauncher = browser;
        vm.OpenWebAppCommand.Execute(null);
        var launchUrl = new Uri(await browser.Url.Task);
        var origin = launchUrl.GetLeftPart(UriPartial.Authority);
        var cookies = new CookieContainer();
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
        // This request fills the cookie container; the socket reuses those cookies and sends the
        // matching Origin header.
        await http.GetStringAsync(launchUrl, ct);
        using var socket = new ClientWebSocket();
        socket.Options.Cookies = cookies;
        socket.Options.SetRequestHeader("Origin", origin);
        await socket.ConnectAsync(new Uri(origin.Replace("http:", "ws:") + "/ws?v=43"), ct);
        await WebPageRunTests.SendAsync(socket, new { message = "connect", protocolVersion = 43, queryString = "" }, ct);
        using var hello = await WebPageRunTests.ReceiveAsync(socket, ct);
        var button = hello.RootElement.GetProperty("controls").EnumerateArray()
            .Single(control => control.GetProperty("name").GetString() == "Button1");
        await WebPageRunTests.SendAsync(socket, new
        {
            message = "event", activationId = hello.RootElement.GetProperty("activationId").GetInt64(),
            controlId = button.GetProperty("id").GetString(), eventName = "Pressed", clientSequence = 1, payload = new { },
        }, ct);

        // Locals must be filled as well as IsPaused before the assertions below read them; this
        // wait is allowed 60 seconds.
        await BottomPanelJobTests.WaitForAsync(() => vm.IsPaused && vm.Locals.Count > 0, "the pause at the breakpoint", 60);
        Assert.Equal(line, vm.CurrentPausedLine);
        Assert.Equal("\"pressed\"", vm.Locals.Single(local => local.Name == "word").Value);
        vm.StepOverCommand.Execute(null);
        await BottomPanelJobTests.WaitForAsync(() => vm.IsPaused && vm.CurrentPausedLine == line + 1, "Step Over to reach the next line");
        vm.ContinueExecutionCommand.Execute(null);
        await BottomPanelJobTests.WaitForAsync(() => string.Concat(output).Contains("second line"), "the handler's last line");
        vm.StopCommand.Execute(null);
        await BottomPanelJobTests.WaitForAsync(() => run.IsCompleted, "Stop to end the run", 30);

        // Output arrives in pieces, so they are joined before splitting into lines; each printed
        // line must appear exactly once.
        var lines = string.Concat(output).Split('\n');
        Assert.Single(lines, printed => printed == "pressed once");
        Assert.Single(lines, printed => printed == "second line");
    }
}
