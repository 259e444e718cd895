// Runs the provider stand-in on its own: `dotnet run --project stubs/LlmProviderStandIn -- [port]`.
// Point a provider's endpoint setting at the printed URL.
using LlmProviderStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var requested) ? requested : 0;
using var standIn = ProviderStandIn.Start(port);
Console.WriteLine($"Provider stand-in listening on {standIn.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
