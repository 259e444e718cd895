/*
 * Checks that URLConnection sends a request with a custom header to a real HTTP server and hands
 * back its status and body. A one-shot HttpListener on a free loopback port replies with the
 * method, the path and the X-Test header, and the programme prints the status code and the
 * content.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Telsaren.StdLib.Tests;

public sealed class URLConnectionJobTests
{
    [Fact]
    public void SendSyncFetchesFromALocalServerWithTheRequestHeader()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once so HttpListener can
        // take that port.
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
            var reply = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.Headers["X-Test"]}");
            context.Response.ContentType = "text/plain";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        });
        Assert.Equal("200\nGET /hello yes", StdLibProgramme.Output($"""
            Var connection As New URLConnection()
            connection.RequestHeader("X-Test", "yes")
            Var response As HTTPResponse = connection.SendSync("GET", "http://127.0.0.1:{port}/hello")
            Print(response.StatusCode)
            Print(response.Content)
            """));
        // Waiting on the server task surfaces any failure inside it, and the 10-second bound keeps
        // a stuck listener from hanging the test.
        Assert.True(server.Wait(TimeSpan.FromSeconds(10)));
    }
}
