using System.Net;
using System.Net.Sockets;
using System.Text;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

// The update check as App starts it (a StudioUpdateSession over an UpdateCheckService), its feed
// setting pointed at a local HttpListener serving the release feed's JSON.
public sealed class UpdateCheckJobTests
{
    [Fact]
    public async Task AManualCheckReportsTheFeedsNewerVersion()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serving = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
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
