/*
 * Checks two lifetimes in the web library. Disposing a tag field hands the values its tags hold to
 * the release callback it was built with. A script's view of an application WebSocket exposes a
 * cancellation token that follows the token the host passed in.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.TagField;
using Telsaren.VM;

namespace Telsaren.Host.Web.Tests;

/// <summary>
/// What the web library holds for a script and when it lets go: a tag field's tag values, and
/// the token that tells a script its application WebSocket connection has ended.
/// </summary>
public sealed class WebValueLifetimeTests
{
    [Fact]
    public void DisposingATagFieldReleasesTheValuesItsTagsHold()
    {
        var released = new List<Value>();
        // The second callback collects released values into the list; the first is a no-op in this
        // test.
        var data = new WebTagFieldData(_ => { }, released.Add);
        data.SetTagData(data.Add("a"), Value.Int(7));

        data.Dispose();

        Assert.Contains(Value.Int(7), released);
    }

    [Fact]
    public async Task AConnectionsCancellationTokenIsCancelledWhenTheConnectionEnds()
    {
        // Port 0 makes the OS pick a free loopback port. The connected TCP pair only supplies a
        // stream for the WebSocket.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var server = await listener.AcceptTcpClientAsync();
        using var lifetime = new CancellationTokenSource();
        var socket = new WebApplicationSocket(
            WebSocket.CreateFromStream(server.GetStream(), isServer: true, subProtocol: null, keepAliveInterval: Timeout.InfiniteTimeSpan),
            "user", lifetime.Token);
        var vm = new VM.VM();
        StdLibRegistry.Register(vm, StdLibProfile.Web);
        WebApplicationSocketRuntime.Register(vm);

        // CreateValue wraps the socket as a script value, and the token is read through the VM as
        // a script would read it, not from the C# object.
        var token = vm.ReadPropertyForHost(WebApplicationSocketRuntime.CreateValue(vm, socket), "CancellationToken");
        Assert.False(vm.ReadPropertyForHost(token, "IsCancellationRequested").AsBool);
        // Cancelling the host's source must show through the script's token, so the two stay
        // linked rather than the state being taken once at creation.
        lifetime.Cancel();
        Assert.True(vm.ReadPropertyForHost(token, "IsCancellationRequested").AsBool);
        await socket.DisposeAsync();
    }
}
