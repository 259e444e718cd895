/*
 * Two job-level tests against real local endpoints. The update test reserves a free loopback port,
 * serves one JSON feed response from an HttpListener on it, and checks that a manual check reports
 * and keeps the newer version. The pairing test pairs an agent in a temporary store and starts the
 * gateway on a Unix domain socket. It then handshakes with the paired token and again with an
 * altered token, expecting acceptance first and then an authentication failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Telsaren.Studio.Automation.ExternalAgents;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.Services.ExternalAgents;

namespace Telsaren.Studio.Tests;

// The update check as App starts it (a StudioUpdateSession over an UpdateCheckService), its feed
// setting pointed at a local HttpListener serving the release feed's JSON.
public sealed class UpdateCheckJobTests
{
    [Fact]
    public async Task AManualCheckReportsTheFeedsNewerVersion()
    {
        // Port 0 lets the system choose a free port. The port is read and the listener stopped so
        // that HttpListener can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Serves exactly one request and returns its path, so the first assertion proves that the
        // session fetched the configured feed path.
        var serving = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            // The message assertion depends on 999.1.0 being treated as newer than the running
            // Studio.
            var body = Encoding.UTF8.GetBytes("""{"available":true,"version":"999.1.0","build":7}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var feed = new UpdateConfiguration { FeedUrl = new Uri($"http://127.0.0.1:{port}/releases/stable.json") };
        var session = new StudioUpdateSession(new UpdateCheckService(feed));
        AvailableUpdate? shown = null;

        // No licence service: the session shows the dialog without licence details.
        var message = await session.CheckManuallyAsync(null!, (update, _) =>
        {
            shown = update;
            return Task.FromResult(UpdateDialogResult.Later);
        });

        Assert.Equal("/releases/stable.json", await serving);
        Assert.Equal("Update available: Telsaren Studio 999.1.0", message);
        Assert.Equal("999.1.0", shown?.Version);
        Assert.Equal("999.1.0", session.AvailableUpdate?.Version);
    }
}

// External-agent pairing as a paired agent meets it: the window's ExternalAgentGatewayServer on its
// own socket, the agent's first message a handshake with the client id and token it was paired with.
public sealed class ExternalAgentPairingJobTests
{
    [Fact]
    public async Task ThePairedTokenIsAcceptedAndAWrongOneRefused()
    {
        var root = Directory.CreateTempSubdirectory("telsaren-agents-").FullName;
        var paths = new ExternalAgentPaths(Path.Combine(root, "data"), Path.Combine(root, "run"));
        var store = new ExternalAgentPairingStore(paths);
        // Pairing yields the client id and the token that the handshake presents.
        var pairing = await store.PairAsync("Test agent");
        var instanceId = Guid.NewGuid().ToString("D");
        // The gateway shares the pairing's store and paths, and the handshake repeats its instance
        // id.
        await using var gateway = new ExternalAgentGatewayServer(store, paths,
            new StudioAutomationService(null!), instanceId, "1.0.0", "solution-1", "Solution");
        await gateway.StartAsync();

        async Task<JsonElement> HandshakeAsync(string token)
        {
            // Each handshake opens its own connection, so the refused attempt is independent of
            // the accepted one.
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(gateway.EndpointAddress!));
            // With ownsSocket false, the socket's own using declaration disposes it.
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            await ExternalAgentGatewayMessageSerializer.WriteAsync(stream, new ExternalAgentGatewayHandshake(
                "handshake", 1, "1.0", "1.2", "1.0.0", pairing.Client.ClientId, token, instanceId));
            using var reply = await ExternalAgentGatewayMessageSerializer.ReadAsync(stream);
            // Clone copies the element out of the JsonDocument, which is disposed when this
            // function returns.
            return reply!.RootElement.Clone();
        }

        var accepted = await HandshakeAsync(pairing.Token);
        // A single appended character must be enough for the gateway to refuse the token.
        var refused = await HandshakeAsync(pairing.Token + "x");

        Assert.True(accepted.GetProperty("accepted").GetBoolean());
        Assert.False(refused.GetProperty("accepted").GetBoolean());
        Assert.Equal(ExternalAgentErrorCodes.AuthenticationFailed, refused.GetProperty("code").GetString());
    }
}
