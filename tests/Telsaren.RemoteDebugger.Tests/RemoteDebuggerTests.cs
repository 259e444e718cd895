/*
 * Tests the Remote Debugger process. It is launched under xvfb-run on a port the system chooses,
 * and the test reads that port from its "Ready on" line. The test connects over TCP, sends a
 * compiled command-line app with DeploymentProtocol and checks the reply. It then uses the same
 * stream for debug-protocol messages, collecting output until the app terminates. Other tests
 * check that an out-of-range port ends with exit code 2 and a usage message, and which embedded
 * host each app type gets.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.StdLib;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.RemoteDebugger.Tests;

/// <summary>
/// Starts the Remote Debugger as a user does (its window under Xvfb) and deploys to it over its
/// connection on localhost, as the Studio does.
/// </summary>
public sealed class RemoteDebuggerTests
{
    private static string DebuggerPath => Path.Combine(AppContext.BaseDirectory, "Telsaren.RemoteDebugger.dll");

    [Fact]
    public async Task CommandLineAppDeployedOverItsConnectionRunsAndReportsItsOutput()
    {
        var start = new ProcessStartInfo("xvfb-run")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The -a option lets xvfb-run choose a free display. Port 0 leaves the listening port to
        // the system, which is why the ready line has to be parsed.
        foreach (var argument in new[] { "-a", "dotnet", DebuggerPath, "--bind", "127.0.0.1", "--port", "0", "--no-discovery" })
            start.ArgumentList.Add(argument);
        using var debugger = Process.Start(start)!;
        try
        {
            int port = await ReadReadyPortAsync(debugger);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            var stream = client.GetStream();
            // One 60-second limit covers the deployment, its reply and the whole run.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            await DeploymentProtocol.WriteEnvelopeAsync(stream, new DeploymentEnvelope
            {
                AppType = DeployAppType.CommandLine,
                AppName = "RemoteHello",
                Bytecode = CompileToBytecode("""Print("Hello from " + "the remote app")"""),
            }, timeout.Token);
            // The deployment reply is read before any debug message is written to the stream.
            var response = await DeploymentProtocol.ReadResponseAsync(stream, timeout.Token);
            Assert.True(response.Success, response.Error);

            // The app waits for the debugger's first breakpoints and watchpoints before it runs.
            DebugProtocolSerializer.WriteMessage(stream, new SetBreakpointsCommand());
            DebugProtocolSerializer.WriteMessage(stream, new SetWatchpointsCommand());
            var output = new StringBuilder();
            // ReadMessage blocks, so the loop runs on a worker task and WaitAsync stops the wait
            // at the timeout. Output events are collected, other messages are skipped, and the
            // loop ends at the first TerminatedEvent.
            var terminated = await Task.Run(() =>
            {
                while (true)
                {
                    switch (DebugProtocolSerializer.ReadMessage(stream))
                    {
                        case OutputEvent text: output.Append(text.Text); break;
                        case TerminatedEvent end: return end;
                    }
                }
            }, timeout.Token).WaitAsync(timeout.Token);

            Assert.Equal(0, terminated.ExitCode);
            Assert.Equal("Hello from the remote app", output.ToString().Trim());
        }
        finally
        {
            // The whole process tree is killed because xvfb-run starts the debugger as a child
            // process.
            debugger.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void BadArgumentsEndWithTheDebuggersMessage()
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // 70000 is above the highest port, 65535.
        foreach (var argument in new[] { DebuggerPath, "--port", "70000" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained. This keeps
        // either pipe from filling up and stalling the process before it exits.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));

        Assert.Equal(2, process.ExitCode);
        Assert.StartsWith("--port must be an integer from 0 to 65535.", error.Result);
        Assert.Contains("Usage:", error.Result);
    }

    [Fact]
    public void DeployedAppsRunUnderTheHostTheirTypeNeeds()
    {
        var desktop = EmbeddedHostResolver.Resolve(DeployAppType.Desktop, "/tmp/app.objoc", compiled: false);
        var commandLine = EmbeddedHostResolver.Resolve(DeployAppType.CommandLine, "/tmp/app.objoc", compiled: false);

        Assert.Contains("--host-desktop --bytecode \"/tmp/app.objoc\"", desktop!.Arguments);
        Assert.Contains("--host-cli --bytecode \"/tmp/app.objoc\"", commandLine!.Arguments);
        // A compiled web app has no embedded host, so the result is null.
        Assert.Null(EmbeddedHostResolver.Resolve(DeployAppType.Web, "/tmp/app.objoci", compiled: true));
    }

    private static async Task<int> ReadReadyPortAsync(Process debugger)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        // Reads lines for up to 90 seconds until one ends in "Ready on ...:<digits>". If output
        // closes first, the exception includes whatever the process wrote to standard error.
        while (await debugger.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            var ready = Regex.Match(line, @"^Ready on .*:(\d+)$");
            if (ready.Success) return int.Parse(ready.Groups[1].Value);
        }
        throw new InvalidOperationException("The Remote Debugger ended before it was ready: " + await debugger.StandardError.ReadToEndAsync());
    }

    /// <summary>
    /// Compiles source into serialized bytecode. A VM is set up only to provide the
    /// standard-library catalog, lexer and type-checker errors fail the test, and the function is
    /// written under the app name RemoteHello.
    /// </summary>
    private static byte[] CompileToBytecode(string source)
    {
        var catalogVm = new VM.VM();
        StdLibRegistry.Register(catalogVm);
        catalogVm.SourceCompilationSetup?.Invoke();
        var catalog = catalogVm.SourceCompilationCatalog;
        var lexer = new Lexer(source, "main.tls", builtInApiCatalog: catalog);
        var tokens = lexer.Tokenize();
        Assert.False(lexer.HasErrors);
        var statements = new Parser(tokens).Parse();
        var typeChecked = new TypeChecker(catalog).Check(statements);
        Assert.False(typeChecked.HasErrors);
        var emitter = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, catalog);
        var function = emitter.Compile(statements);
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the writer is disposed, which flushes its
        // content before ToArray.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            BytecodeSerializer.Serialize(writer, function, "RemoteHello", 1, 0, 0, false);
        return stream.ToArray();
    }
}
