/*
 * Compiles a page whose constructor builds and rearranges TreeViewNode children, then starts the
 * web host on a free loopback port and reads the label text from the hello reply to connect. All
 * the work happens in the constructor, so no event is sent. The expected text records the child
 * order before and after the parent joins TreeView1, and whether the icon was kept. The host is
 * killed in finally.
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
/// A page builds a tree of nodes in its constructor and writes what it built into a label: nodes
/// keep the text and icon they are made with, and adding a node that is already a child moves it
/// to the end, both before and after its parent joins a TreeView.
/// </summary>
public sealed class TreeViewNodeTests
{
    /// <summary>
    /// Trace: AddNode("Apple") gives [Apple]; adding pear gives [Apple, Pear]; adding apple again
    /// moves it to the end, [Pear, Apple], saved as detached. After TreeView1.AddNode(fruit),
    /// adding pear again gives [Apple, Pear].
    /// </summary>
    private const string AppSource = """
        Class App Inherits WebApplication
        End Class

        Class Page1 Inherits WebPage
          Property Label1 As Label
          Property TreeView1 As TreeView

          Constructor()
            Label1 = New Label()
            TreeView1 = New TreeView()
            Var fruit As New TreeViewNode("Fruit")
            Var apple As TreeViewNode = fruit.AddNode("Apple")
            Var pear As New TreeViewNode("Pear", New Picture(4, 4))
            fruit.AddNode(pear)
            fruit.AddNode(apple)
            Var detached As String = fruit.ChildAt(0).Text + " " + fruit.ChildAt(1).Text
            TreeView1.AddNode(fruit)
            fruit.AddNode(pear)
            Label1.Text = $"{fruit.Text}: {detached}, {fruit.ChildAt(0).Text} {fruit.ChildAt(1).Text}, {pear.Icon = Nothing}"
          End Constructor
        End Class
        """;

    private static string Placements(int row)
        => $$"""[ { "breakpoint": "Compact", "row": {{row}}, "column": 0, "columnSpan": 4 }, { "breakpoint": "Medium", "row": {{row}}, "column": 0, "columnSpan": 8 }, { "breakpoint": "Wide", "row": {{row}}, "column": 0, "columnSpan": 12 } ]""";

    /// <summary>
    /// Only Label1 is listed among the controls, and it is the only control whose properties the
    /// test reads from hello.
    /// </summary>
    private static string Deployment => $$"""
        {
          "version": 16,
          "defaultPage": "Page1",
          "appearance": { "themeMode": "Light", "accentColour": "#2563EB" },
          "pages": [ {
            "sourceId": "6f1c9a1e-3b7d-4c55-9a57-0d3c2e1f4a03",
            "name": "Page1",
            "title": "Tree",
            "controls": [ { "id": "11111111-1111-4111-8111-111111111111", "type": "Label", "name": "Label1", "placements": {{Placements(0)}} } ]
          } ],
          "resources": []
        }
        """;

    [Fact]
    public async Task NodesKeepTheirTextAndIconAndAddingAChildAgainMovesItToTheEnd()
    {
        var directory = Directory.CreateTempSubdirectory("telsaren-tree-").FullName;
        var resources = Directory.CreateDirectory(Path.Combine(directory, "resources")).FullName;
        var catalog = Telsaren.StdLib.StdLibMetadata.WebCatalog;
        // Lexer and parser errors are not asserted here; only the type checker's errors are.
        var statements = new Parser(new Lexer(AppSource, "app.tls", builtInApiCatalog: catalog).Tokenize()).Parse();
        var checkedProgram = new TypeChecker(catalog).Check(statements);
        Assert.False(checkedProgram.HasErrors, string.Join("\n", checkedProgram.Errors));
        var function = new BytecodeEmitter(checkedProgram, CompilationInstrumentation.None, catalog).Compile(statements);
        using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "app.objoc")), Encoding.UTF8))
            BytecodeSerializer.Serialize(writer, function, "Tree", 1, 0, 0, includeDebugInfo: true);
        File.WriteAllText(Path.Combine(directory, "deployment.json"), Deployment);
        int port;
        // Port 0 lets the OS choose; stopping the listener leaves the port for the host.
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
        host.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        host.BeginErrorReadLine();
        try
        {
            // Nothing is sent until the host's first output line mentions "listening on" within 60
            // seconds.
            var listening = await host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(listening?.Contains("listening on") == true, listening + "\n" + errors);
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Origin", baseUrl);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await socket.ConnectAsync(new Uri(baseUrl.Replace("http:", "ws:") + "/ws?v=43"), timeout.Token);
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { message = "connect", protocolVersion = 43, queryString = "" }),
                WebSocketMessageType.Text, true, timeout.Token);
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            // Keeps reading until EndOfMessage, so a reply split over several frames is parsed
            // whole.
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            using var hello = JsonDocument.Parse(message.ToArray());
            // The raw reply and the collected standard error go into the failure message, so an
            // unexpected first message shows what the host sent.
            Assert.True(hello.RootElement.GetProperty("message").GetString() == "hello", hello.RootElement.GetRawText() + "\n" + errors);
            var label = hello.RootElement.GetProperty("controls").EnumerateArray()
                .Single(control => control.GetProperty("name").GetString() == "Label1");
            // "Pear Apple" is the order before attaching and "Apple Pear" after; False means pear
            // kept the 4 by 4 Picture it was made with.
            Assert.Equal("Fruit: Pear Apple, Apple Pear, False",
                label.GetProperty("properties").GetProperty("Text").GetProperty("value").GetString());
        }
        finally
        {
            // Kills the host and its children if still running, then waits for the exit.
            if (!host.HasExited) host.Kill(entireProcessTree: true);
            await host.WaitForExitAsync();
        }
    }
}
