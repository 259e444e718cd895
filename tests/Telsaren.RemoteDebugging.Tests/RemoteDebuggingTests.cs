/*
 * Exercises the remote debugging server: command-line arguments turned into server options, and a
 * live server that takes deployment envelopes over TCP. StartServerAsync writes a small Python
 * host script into a per-test temp directory. It starts RemoteDebuggerServer with that directory
 * as the deployment root and waits for the Ready event to learn the bound endpoint. Each server
 * test connects a TcpClient, writes one envelope with DeploymentProtocol and reads the response.
 * It then cancels the shared token and awaits the server task, so the server has stopped before
 * Dispose deletes the directory.
 */
using System.Net;
using System.Net.Sockets;
using Telsaren.DebugProtocol;
using Telsaren.RemoteDebugging;

namespace Telsaren.RemoteDebugging.Tests;

public class RemoteServerArgumentsTests
{
    [Fact]
    public void ArgumentsBecomeServerOptions()
    {
        // The name " Lab " is expected back as "Lab", port 0 is accepted as the lowest value, and
        // --no-discovery turns Advertise off.
        Assert.True(RemoteServerArguments.TryParse(["--headless", "--port", "0", "--bind", "::1", "--name", " Lab ", "--no-discovery"], false, out var arguments, out var error));
        Assert.Null(error);

        var options = arguments.ToServerOptions("1.0.0");

        Assert.Equal((0, IPAddress.IPv6Loopback, "Lab", false), (options.Port, options.BindAddress, options.Name, options.Advertise));
        // With only --headless and no --bind, the bind address falls back to IPv4 loopback; a
        // failed parse yields null and so fails the comparison.
        Assert.Equal(IPAddress.Loopback, RemoteServerArguments.TryParse(["--headless"], false, out var headless, out _) ? headless.ToServerOptions("1").BindAddress : null);
    }

    /// <summary>
    /// Each row pairs an argument list and the agent flag with the exact error text; "--port
    /// --name" shows an option is not taken as the previous option's value, and --headless is
    /// refused when agent is true.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--port", "65536" }, false, "--port must be an integer from 0 to 65535.")]
    [InlineData(new[] { "--port", "--name" }, false, "--port requires a value.")]
    [InlineData(new[] { "--bind", "localhost" }, false, "--bind must be an IPv4 or IPv6 address.")]
    [InlineData(new[] { "--name" }, false, "--name requires a value.")]
    [InlineData(new[] { "--help", "--help" }, false, "Option '--help' was specified more than once.")]
    [InlineData(new[] { "--headless" }, true, "Unknown option '--headless'. Use --help for usage.")]
    [InlineData(new[] { "--host-path", "/opt/hosts" }, false, "Unknown option '--host-path'. Use --help for usage.")]
    [InlineData(new[] { "--web-urls", "http://127.0.0.1:8080" }, false, "Specify --web-urls and --web-public-url together: a valid HTTP(S) listen address and an HTTPS public root origin (HTTP loopback is allowed for tunnels).")]
    public void BadArgumentsEndWithTheirOwnMessage(string[] args, bool agent, string message)
    {
        Assert.False(RemoteServerArguments.TryParse(args, agent, out _, out var error));
        Assert.Equal(message, error);
    }
}

public sealed class RemoteDebuggerServerTests : IDisposable
{
    /// <summary>
    /// One temp directory per test instance holds the host script and also serves as the server's
    /// deployment root; Dispose removes it with everything inside.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("telsaren-remote-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Starts the server with a host that writes the deployed image's text back as program output
    /// over its debug connection, then ends with exit code 7.
    /// </summary>
    private async Task<(Task Server, IPEndPoint Endpoint, List<string> Log)> StartServerAsync(CancellationToken ct, Func<DeployAppType, string, bool, RemoteHostCommand?>? resolve = null)
    {
        var script = Path.Combine(_root, "host.py");
        // The script takes the endpoint from the argument after --debug-tcp and splits host and
        // port at the last colon, so an IPv6 host keeps its colons. It frames each JSON message
        // with a four-byte big-endian length. Its output text is the content of the file given as
        // first argument, followed by every argument after the endpoint.
        await File.WriteAllTextAsync(script, """
            import json, socket, struct, sys
            host, port = sys.argv[sys.argv.index("--debug-tcp") + 1].rsplit(":", 1)
            connection = socket.create_connection((host, int(port)))
            def send(message):
                payload = json.dumps(message).encode()
                connection.sendall(struct.pack(">i", len(payload)) + payload)
            image = open(sys.argv[1]).read()
            send({"type": "output", "text": image + " " + " ".join(sys.argv[sys.argv.index("--debug-tcp") + 2:]), "isError": False})
            send({"type": "terminated", "exitCode": 7})
            connection.close()
            """, ct);
        var log = new List<string>();
        // Port 0 lets the system choose a port, so the real endpoint is only known when Ready
        // completes this source.
        var ready = new TaskCompletionSource<IPEndPoint>();
        // Without a resolver, every app type runs python3 with the script and the deployed image
        // path as arguments.
        var server = new RemoteDebuggerServer(
            new RemoteServerOptions { Port = 0, DeploymentRoot = _root, HostConnectionTimeout = TimeSpan.FromSeconds(20) },
            resolve ?? ((_, image, _) => new RemoteHostCommand("python3", "", false, [script, image])));
        // LogMessage can be raised off the test thread, so additions to the shared list are
        // locked.
        server.LogMessage += message => { lock (log) log.Add(message); };
        server.Ready += endpoint => ready.TrySetResult(endpoint);
        var run = server.RunAsync(ct);
        // RunAsync starts before the wait so Ready can fire; the wait fails after ten seconds or
        // on cancellation.
        return (run, await ready.Task.WaitAsync(TimeSpan.FromSeconds(10), ct), log);
    }

    [Fact]
    public async Task CommandLineAppSentOverTheConnectionRunsAndReportsItsOutput()
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        var (server, endpoint, _) = await StartServerAsync(stop.Token);
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint, stop.Token);
        var stream = client.GetStream();

        await DeploymentProtocol.WriteEnvelopeAsync(stream, new DeploymentEnvelope
        {
            AppType = DeployAppType.CommandLine,
            AppName = "Hello",
            Bytecode = "hello-bytecode"u8.ToArray(),
            Resources = [new DeployResource { RelativePath = "data/input.txt", Data = [1] }],
            CommandLineArgs = "one \"two words\"",
        }, stop.Token);
        var response = await DeploymentProtocol.ReadResponseAsync(stream, stop.Token);

        // The server's error text becomes the failure message if deployment was refused.
        Assert.True(response.Success, response.Error);
        var output = Assert.IsType<OutputEvent>(DebugProtocolSerializer.ReadMessage(stream));
        // Traced: the image file holds "hello-bytecode", and the quoted "two words" arrives as a
        // single argument, so joining gives "hello-bytecode one two words".
        Assert.Equal("hello-bytecode one two words", output.Text);
        // Exit code 7 is the one the script sends in its terminated message.
        Assert.Equal(7, Assert.IsType<TerminatedEvent>(DebugProtocolSerializer.ReadMessage(stream)).ExitCode);
        // Cancelling stops the listener; awaiting the task makes sure it has finished before the
        // directory is deleted.
        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task DeploymentWithoutAHostIsRefusedAndTheServerKeepsListening()
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        // A resolver returning null means there is no host for any app type.
        var (server, endpoint, _) = await StartServerAsync(stop.Token, (_, _, _) => null);

        // Two connections in turn to the same server show that a refused deployment leaves the
        // listener running.
        foreach (var type in new[] { DeployAppType.Desktop, DeployAppType.Web })
        {
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint, stop.Token);
            await DeploymentProtocol.WriteEnvelopeAsync(client.GetStream(), new DeploymentEnvelope { AppType = type }, stop.Token);
            var response = await DeploymentProtocol.ReadResponseAsync(client.GetStream(), stop.Token);

            Assert.False(response.Success);
            Assert.False(string.IsNullOrEmpty(response.Error));
        }

        stop.Cancel();
        await server;
        // Refused deployments leave no directory behind; host.py is a file, so it is not counted.
        Assert.Empty(Directory.GetDirectories(_root));
    }

    [Fact]
    public async Task ResourceLeavingTheDeploymentDirectoryIsRefused()
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        var (server, endpoint, _) = await StartServerAsync(stop.Token);
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint, stop.Token);

        // Only the resource is set, and its path climbs one level above any deployment directory.
        await DeploymentProtocol.WriteEnvelopeAsync(client.GetStream(), new DeploymentEnvelope
        {
            Resources = [new DeployResource { RelativePath = "../outside.txt", Data = [1] }],
        }, stop.Token);
        var response = await DeploymentProtocol.ReadResponseAsync(client.GetStream(), stop.Token);

        Assert.False(response.Success);
        Assert.Contains("../outside.txt", response.Error);
        // The refused file must not have been written into the root either.
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        stop.Cancel();
        await server;
    }
}
