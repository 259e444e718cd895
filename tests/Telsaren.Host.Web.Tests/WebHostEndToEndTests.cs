/*
 * Compiles a small app to a bytecode file, then tests the web host in two ways. CompileApp runs
 * lexer, parser, type checker, emitter and serializer in turn, and fails the test at the first
 * stage that reports errors. The first test writes that file and a deployment JSON into a temp
 * folder and starts the host assembly under dotnet on a free loopback port. It waits for the
 * host's "listening on" line, then drives it over HTTP and a session WebSocket, matching controls
 * by the fixed ids the deployment assigns. The second test runs the request service in this
 * process with an output sink that blocks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Host.Web.Tests;

/// <summary>
/// Starts the web host as its own process on 127.0.0.1 with a small compiled app (a label, a text
/// field and a button whose handler writes a greeting into the label), then checks what a browser
/// sees: the page and the client script load, the page arrives over the session socket, and a
/// button press reaches the app and its answer comes back as a patch. The request service, run in
/// this process, and its scheduler are also stopped while a handler's turn is stuck.
/// </summary>
public sealed class WebHostEndToEndTests
{
    /// <summary>
    /// The handler joins "Hello, " with the field's text, so once a TextChanged event has set the
    /// field to "Ada", the label patch the first test waits for carries "Hello, Ada".
    /// </summary>
    private const string AppSource = """
        Class App Inherits WebApplication
        End Class

        Class Page1 Inherits WebPage
          Property Label1 As Label
          Property TextField1 As TextField
          Property Button1 As Button

          Constructor()
            Label1 = New Label()
            TextField1 = New TextField()
            Button1 = New Button()
            Button1.Text = "Greet"
            Label1.Text = "Type a name and press Greet"
            AddHandler Button1.Pressed, AddressOf Button1_Pressed
          End Constructor

          Sub Button1_Pressed()
            Label1.Text = "Hello, " + TextField1.Text
          End Sub
        End Class
        """;

    /// <summary>
    /// The deployment assigns these ids to the controls. The socket messages use them as controlId
    /// to address the field and the button, and to pick out the label's patch operations.
    /// </summary>
    private const string LabelId = "11111111-1111-4111-8111-111111111111";
    private const string FieldId = "22222222-2222-4222-8222-222222222222";
    private const string ButtonId = "33333333-3333-4333-8333-333333333333";

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and treats {{...}} as interpolation. The
    /// control names match AppSource's properties, and the label, field and button get rows 0, 1
    /// and 2.
    /// </summary>
    private static string Deployment => $$"""
        {
          "version": 16,
          "defaultPage": "Page1",
          "appearance": { "themeMode": "Light", "accentColour": "#2563EB" },
          "pages": [ {
            "sourceId": "6f1c9a1e-3b7d-4c55-9a57-0d3c2e1f4a01",
            "name": "Page1",
            "title": "Greeter",
            "controls": [
              { "id": "{{LabelId}}", "type": "Label", "name": "Label1", "placements": {{Placements(0)}} },
              { "id": "{{FieldId}}", "type": "TextField", "name": "TextField1", "placements": {{Placements(1)}} },
              { "id": "{{ButtonId}}", "type": "Button", "name": "Button1", "placements": {{Placements(2)}} }
            ]
          } ],
          "resources": []
        }
        """;

    /// <summary>
    /// One entry per breakpoint, all in the given row and starting at column 0, with spans of 4, 8
    /// and 12 for Compact, Medium and Wide.
    /// </summary>
    private static string Placements(int row)
        => $$"""[ { "breakpoint": "Compact", "row": {{row}}, "column": 0, "columnSpan": 4 }, { "breakpoint": "Medium", "row": {{row}}, "column": 0, "columnSpan": 8 }, { "breakpoint": "Wide", "row": {{row}}, "column": 0, "columnSpan": 12 } ]""";

    private static void CompileApp(string path, string source = AppSource)
    {
        // The same catalog goes to the lexer, the type checker and the emitter, so all three
        // stages see the same built-in API.
        var catalog = Telsaren.StdLib.StdLibMetadata.WebCatalog;
        var lexer = new Lexer(source, "app.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors, string.Join("\n", parser.Errors));
        var checkedProgram = new TypeChecker(catalog).Check(statements);
        Assert.False(checkedProgram.HasErrors, string.Join("\n", checkedProgram.Errors));
        var emitter = new BytecodeEmitter(checkedProgram, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors));
        // The using declaration closes the file when the method returns, so the bytecode is
        // complete before the host is started on it.
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        BytecodeSerializer.Serialize(writer, function, "Greeter", 1, 0, 0, includeDebugInfo: true);
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port. The listener is disposed on return, which frees the
    /// port for the host's --urls.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public async Task APageLoadsAndAButtonPressComesBackAsAPatch()
    {
        // The host runs with this folder as its working directory. It holds app.objoc,
        // deployment.json and an empty resources folder.
        var directory = Directory.CreateTempSubdirectory("telsaren-web-e2e-").FullName;
        var resources = Directory.CreateDirectory(Path.Combine(directory, "resources")).FullName;
        CompileApp(Path.Combine(directory, "app.objoc"));
        File.WriteAllText(Path.Combine(directory, "deployment.json"), Deployment);
        var baseUrl = $"http://127.0.0.1:{FreePort()}";

        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directory,
        };
        // ArgumentList passes each argument on its own, so temp paths containing spaces need no
        // quoting.
        foreach (var argument in new[]
                 {
                     typeof(Program).Assembly.Location,
                     "--bytecode", Path.Combine(directory, "app.objoc"),
                     "--deployment", Path.Combine(directory, "deployment.json"),
                     "--resources", resources,
                     "--urls", baseUrl,
                 })
            start.ArgumentList.Add(argument);
        using var host = Process.Start(start)!;
        var errors = new StringBuilder();
        // Standard error is read on another thread, hence the lock. The collected text is added to
        // the failure message if the host does not start.
        host.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        host.BeginErrorReadLine();
        try
        {
            // The first stdout line must arrive within 60 seconds and contain "listening on". A
            // null line, as when the host exits first, also fails the assertion.
            var listening = await host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(listening?.Contains("listening on") == true, listening + "\n" + errors);

            using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
            var page = await http.GetStringAsync("/");
            Assert.Contains("/client.js", page);
            var script = await http.GetAsync("/client.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);

            using var socket = new ClientWebSocket();
            // The Origin header is the host's own base URL. The socket URL's v=43 matches the
            // protocolVersion sent in the connect message.
            socket.Options.SetRequestHeader("Origin", baseUrl);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await socket.ConnectAsync(new Uri(baseUrl.Replace("http:", "ws:") + "/ws?v=43"), timeout.Token);
            await SendAsync(socket, new { message = "connect", protocolVersion = 43, queryString = "" }, timeout.Token);

            using var hello = await ReceiveAsync(socket, timeout.Token);
            Assert.Equal("hello", hello.RootElement.GetProperty("message").GetString());
            Assert.Equal("Page1", hello.RootElement.GetProperty("pageName").GetString());
            var label = hello.RootElement.GetProperty("controls").EnumerateArray()
                .Single(control => control.GetProperty("name").GetString() == "Label1");
            Assert.Equal("Type a name and press Greet",
                label.GetProperty("properties").GetProperty("Text").GetProperty("value").GetString());
            // Both event messages below echo this activation id.
            var activation = hello.RootElement.GetProperty("activationId").GetInt64();

            // TextChanged is sent before Pressed, with client sequences 1 and 2, so the field
            // already holds "Ada" when the button handler reads it.
            await SendAsync(socket, new
            {
                message = "event", activationId = activation, controlId = FieldId, eventName = "TextChanged",
                clientSequence = 1, payload = new { Text = new { kind = "String", value = "Ada" } },
            }, timeout.Token);
            await SendAsync(socket, new
            {
                message = "event", activationId = activation, controlId = ButtonId, eventName = "Pressed",
                clientSequence = 2, payload = new { },
            }, timeout.Token);

            // Messages are read until the button's eventResult arrives. Each patch before that
            // overwrites greeting with the label's latest Text, other messages are ignored, and a
            // runtimeError fails the test. If no eventResult comes, the 60-second token cancels
            // the receive.
            string? greeting = null;
            var buttonResult = false;
            while (!buttonResult)
            {
                using var message = await ReceiveAsync(socket, timeout.Token);
                var root = message.RootElement;
                switch (root.GetProperty("message").GetString())
                {
                    case "patch":
                        foreach (var operation in root.GetProperty("operations").EnumerateArray())
                            if (operation.GetProperty("controlId").GetString() == LabelId
                                && operation.GetProperty("property").GetString() == "Text")
                                greeting = operation.GetProperty("value").GetProperty("value").GetString();
                        break;
                    case "eventResult" when root.GetProperty("controlId").GetString() == ButtonId:
                        buttonResult = true;
                        break;
                    case "runtimeError":
                        Assert.Fail(root.GetRawText());
                        break;
                }
            }
            Assert.Equal("Hello, Ada", greeting);
        }
        finally
        {
            // This runs even when an assertion fails, so the host and any child processes end with
            // the test.
            if (!host.HasExited) host.Kill(entireProcessTree: true);
            await host.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task DisposingTheRequestServiceAndSchedulerEndsWhileAHandlerIsBlocked()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telsaren-web-stuck-").FullName, "app.objoc");
        CompileApp(path, """
            Class Api Inherits WebRequestHandler
              Event RequestReceived(request As WebRequest) As WebResponse
                Print("request")
                Return Nothing
              End Event
            End Class
            """);
        // The one-minute turn limit is longer than each 30-second wait below.
        var scheduler = new WebVmScheduler(maximumTurnDuration: TimeSpan.FromMinutes(1));
        // blocked completes once the handler's output write enters the sink. release keeps that
        // write waiting until the finally block sets it.
        var release = new ManualResetEventSlim();
        var blocked = new TaskCompletionSource();
        // The handler's output write blocks, as on a stalled output pipe, so its turn is stuck.
        var service = WebRequestService.TryCreate(WebApplicationImage.Load(path),
            new WebDeploymentInput(16, "", new WebDeploymentAppearance("Light", "#2563EB"), [], [],
                RequestHandler: new WebRequestHandlerDeployment("Api", IsolateCount: 1)),
            scheduler, outputSink: _ => { blocked.TrySetResult(); release.Wait(); })!;
        // Not awaited: the request cannot finish while the sink is blocked.
        _ = service.HandleAsync(
            new WebRequestData("GET", "/", "", [], [], [], [], "", "127.0.0.1", false, default), CancellationToken.None);
        // Ensures the handler's turn is stuck inside the sink before the disposals start.
        await blocked.Task.WaitAsync(TimeSpan.FromSeconds(30));
        try
        {
            // The service is disposed before the scheduler, and each disposal must complete within
            // 30 seconds while the handler is still blocked.
            await service.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
            await scheduler.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Set in finally so the blocked thread returns even when a disposal timed out.
            release.Set();
        }
    }

    /// <summary>
    /// The anonymous object is serialized with default options, so its property names go out
    /// exactly as written, in one text frame marked as the end of the message.
    /// </summary>
    private static Task SendAsync(ClientWebSocket socket, object message, CancellationToken token)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Frames are appended until EndOfMessage, so a message larger than the 64 KiB read buffer is
    /// still parsed whole. A Close frame throws instead of returning, and the caller disposes the
    /// returned document.
    /// </summary>
    private static async Task<JsonDocument> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new InvalidOperationException("The host closed the session socket.");
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonDocument.Parse(message.ToArray());
        }
    }
}
