// Runs the licence server stand-in on its own: `dotnet run --project stubs/LicenceServerStandIn -- [port]`.
// The Studio's LicensingOrigin setting (its project file) points at http://127.0.0.1:47305/.
using LicenceServerStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var requested) ? requested : 47305;
using var server = LicenceServer.Start(port);
Console.WriteLine($"Licence server stand-in (refuses every request) listening on {server.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
