/*
 * Runs a Telsaren async sub that connects a WebSocket to a local HttpListener, sends a text,
 * prints the echoed reply and then closes. The server accepts one upgrade and echoes the first
 * message. It then waits for the client's close frame before closing its own output, so the
 * script's CloseAsync completes and "closed" is printed after the echo.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace Telsaren.StdLib.Tests;

public sealed class WebSocketJobTests
{
    [Fact]
    public void WebSocketEchoesThroughALocalServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[256];
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // Only the received count is echoed, so the unused tail of the 256-byte buffer is
            // never sent.
            await socket.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Text, true, CancellationToken.None);
            // This receive takes the client's close frame; only after it does the server answer
            // with its own close.
            await socket.ReceiveAsync(buffer, CancellationToken.None);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        });
        Assert.Equal("echo me\nclosed", StdLibProgramme.Output($"""
            Async Sub Exchange()
              Var socket As New WebSocket()
              Await socket.ConnectAsync("ws://127.0.0.1:{port}/")
              Await socket.SendAsync("echo me")
              Print(Await socket.ReceiveAsync())
              Await socket.CloseAsync()
              Print("closed")
            End Sub
            Exchange()
            """));
        Assert.True(server.Wait(TimeSpan.FromSeconds(10)));
    }
}
