/*
 * Starts the web host on a free loopback port with a compiled app and a deployment file, then acts
 * as the browser. It fetches the canvas runtime's dotnet.js loader, takes the worker assembly's
 * name from it and fetches that as well. Next it opens the session socket, sends connect, reads
 * the activation id from the first reply and reports Canvas1 ready at 300 by 150. It then reads
 * messages until a canvasFrame arrives and inspects the decoded bytes. The host process is killed
 * in the finally block whatever the outcome.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Host.Web.Tests;

/// <summary>
/// A page with a Canvas whose Paint handler draws a square and a circle of the size typed into a
/// field: the host serves the canvas worker's runtime beside its client, and once the browser
/// reports the Canvas ready the painted frame comes back over the session socket.
/// </summary>
public sealed class CanvasRuntimeTests
{
    /// <summary>
    /// Size starts at 40 and the button is never pressed, so the frame paints the square at 10,10
    /// with side 40 (right edge 50) and the circle at x = 20 + 40 = 60.
    /// </summary>
    private const string AppSource = """
        Class App Inherits WebApplication
        End Class

        Class Page1 Inherits WebPage
          Property TextField1 As TextField
          Property Button1 As Button
          Property Canvas1 As Canvas
          Property Size As Integer

          Constructor()
            TextField1 = New TextField()
            Button1 = New Button()
            Button1.Text = "Draw"
            Canvas1 = New Canvas()
            Size = 40
            AddHandler Button1.Pressed, AddressOf Button1_Pressed
            AddHandler Canvas1.Paint, AddressOf Canvas1_Paint
          End Constructor

          Sub Button1_Pressed()
            Size = Integer.Parse(TextField1.Text)
            Canvas1.Refresh()
          End Sub

          Sub Canvas1_Paint(g As Graphics)
            g.DrawingColour = Colour.Red
            g.FillRectangle(10, 10, Size, Size)
            g.DrawingColour = Colour.Blue
            g.FillOval(20 + Size, 10, Size, Size)
          End Sub
        End Class
        """;

    /// <summary>
    /// Used both for the Canvas control in the deployment and as controlId in canvasReady, so the
    /// ready report names that canvas.
    /// </summary>
    private const string CanvasId = "44444444-4444-4444-8444-444444444444";

    /// <summary>
    /// Puts a control in the given row at column 0 for each breakpoint, spanning 4, 8 and 12
    /// columns for Compact, Medium and Wide.
    /// </summary>
    private static string Placements(int row)
        => $$"""[ { "breakpoint": "Compact", "row": {{row}}, "column": 0, "columnSpan": 4 }, { "breakpoint": "Medium", "row": {{row}}, "column": 0, "columnSpan": 8 }, { "breakpoint": "Wide", "row": {{row}}, "column": 0, "columnSpan": 12 } ]""";

    /// <summary>
    /// Control names match the Page1 properties, one per row from 0 to 2.
    /// </summary>
    private static string Deployment => $$"""
        {
          "version": 16,
          "defaultPage": "Page1",
          "appearance": { "themeMode": "Light", "accentColour": "#2563EB" },
          "pages": [ {
            "sourceId": "6f1c9a1e-3b7d-4c55-9a57-0d3c2e1f4a02",
            "name": "Page1",
            "title": "Shapes",
            "controls": [
              { "id": "22222222-2222-4222-8222-222222222222", "type": "TextField", "name": "TextField1", "placements": {{Placements(0)}} },
              { "id": "33333333-3333-4333-8333-333333333333", "type": "Button", "name": "Button1", "placements": {{Placements(1)}} },
              { "id": "{{CanvasId}}", "type": "Canvas", "name": "Canvas1", "placements": {{Placements(2)}} }
            ]
          } ],
          "resources": []
        }
        """;

    /// <summary>
    /// Asserts after each stage so a failure shows that stage's errors; the bytecode is written
    /// with debug info.
    /// </summary>
    private static void CompileApp(string path)
    {
        var catalog = Telsaren.StdLib.StdLibMetadata.WebCatalog;
        var lexer = new Lexer(AppSource, "app.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        var parser = new Parser(tokens);
        var statements = parser.Parse();
        Assert.False(parser.HasErrors, string.Join("\n", parser.Errors));
        var checkedProgram = new TypeChecker(catalog).Check(statements);
        Assert.False(checkedProgram.HasErrors, string.Join("\n", checkedProgram.Errors));
        var emitter = new BytecodeEmitter(checkedProgram, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        Assert.False(emitter.HasErrors, string.Join("\n", emitter.Errors));
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        BytecodeSerializer.Serialize(writer, function, "Shapes", 1, 0, 0, includeDebugInfo: true);
    }

    [Fact]
    public async Task TheCanvasRuntimeIsServedAndAPaintedFrameReachesTheBrowser()
    {
        var directory = Directory.CreateTempSubdirectory("telsaren-canvas-").FullName;
        var resources = Directory.CreateDirectory(Path.Combine(directory, "resources")).FullName;
        CompileApp(Path.Combine(directory, "app.objoc"));
        File.WriteAllText(Path.Combine(directory, "deployment.json"), Deployment);
        int port;
        // Port 0 lets the OS choose a free port; the listener stops at the end of the block,
        // leaving the port for the host to bind.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var baseUrl = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory };
        foreach (var argument in new[] { typeof(Program).Assembly.Location, "--bytecode", Path.Combine(directory, "app.objoc"),
                     "--deployment", Path.Combine(directory, "deployment.json"), "--resources", resources, "--urls", baseUrl })
            start.ArgumentList.Add(argument);
        using var host = Process.Start(start)!;
        var errors = new StringBuilder();
        // Error lines arrive on another thread, hence the lock; the collected text is attached to
        // the startup assertion's message.
        host.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        host.BeginErrorReadLine();
        try
        {
            // No request is sent until the host's first output line mentions "listening on", which
            // must come within 60 seconds.
            var listening = await host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(listening?.Contains("listening on") == true, listening + "\n" + errors);
            using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };

            // The runtime 019 builds: its loader, and the worker assembly the loader's boot list names.
            var loader = await http.GetAsync("/Client/canvas/runtime/dotnet.js");
            Assert.Equal(HttpStatusCode.OK, loader.StatusCode);
            Assert.StartsWith("text/javascript", loader.Content.Headers.ContentType?.ToString());
            // The worker name has a segment of lowercase letters and digits before .wasm, so it is
            // read from the loader rather than fixed in the test.
            var worker = System.Text.RegularExpressions.Regex.Match(await loader.Content.ReadAsStringAsync(),
                @"Telsaren\.WebCanvas\.Worker\.[a-z0-9]+\.wasm").Value;
            Assert.NotEqual("", worker);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/Client/canvas/runtime/" + worker)).StatusCode);

            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Origin", baseUrl);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The v=43 query and the protocolVersion in connect both carry 43.
            await socket.ConnectAsync(new Uri(baseUrl.Replace("http:", "ws:") + "/ws?v=43"), timeout.Token);
            await SendAsync(socket, new { message = "connect", protocolVersion = 43, queryString = "" }, timeout.Token);
            long activation;
            // The activation id arrives as a number and is sent back as a string, as are
            // clientGeneration and metricsRevision.
            using (var hello = await ReceiveAsync(socket, timeout.Token))
                activation = hello.RootElement.GetProperty("activationId").GetInt64();
            await SendAsync(socket, new
            {
                message = "canvasReady", activationId = activation.ToString(), controlId = CanvasId, clientGeneration = "1",
                metricsRevision = "1", width = 300, height = 150, scaleFactor = 1,
            }, timeout.Token);

            byte[]? frame = null;
            // Any other message is skipped; a runtimeError fails at once, and the 60-second token
            // ends the wait if no frame ever comes.
            while (frame is null)
            {
                using var message = await ReceiveAsync(socket, timeout.Token);
                Assert.NotEqual("runtimeError", message.RootElement.GetProperty("message").GetString());
                if (message.RootElement.GetProperty("message").GetString() == "canvasFrame")
                    frame = Convert.FromBase64String(message.RootElement.GetProperty("data").GetString()!);
            }
            // "TWCF", then the commands: among them FillRectangle (28) and FillOval (32).
            Assert.Equal("TWCF"u8.ToArray(), frame[..4]);
            Assert.Contains((byte)28, frame);
            Assert.Contains((byte)32, frame);
        }
        finally
        {
            // Kills the host and its child processes if still running, then waits for it to exit
            // before the test returns.
            if (!host.HasExited) host.Kill(entireProcessTree: true);
            await host.WaitForExitAsync();
        }
    }

    private static Task SendAsync(ClientWebSocket socket, object message, CancellationToken token)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Joins a fragmented text message into one JsonDocument that the caller disposes; a Close
    /// frame throws rather than return partial data.
    /// </summary>
    private static async Task<JsonDocument> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        // 64 KiB per read; a longer message takes several reads, appended in order.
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
