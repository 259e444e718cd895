// Stand-in for the Studio's release feed, which cannot be reached here:
// `dotnet run --project stubs/UpdateFeedStandIn -- <feed.json> [port]` answers every request on
// http://127.0.0.1:port/ (47306 unless given, where the Studio's TelsarenStudioUpdateFeedUrl setting
// points) with the JSON of the given file, read again for each request so it can be edited meanwhile.
using System.Net;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: UpdateFeedStandIn <feed.json> [port]");
    return 2;
}
var feedFile = Path.GetFullPath(args[0]);
var port = args.Length > 1 && int.TryParse(args[1], out var requested) ? requested : 47306;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Update feed stand-in serving {feedFile} on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    var body = await File.ReadAllBytesAsync(feedFile);
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
