/*
 * Runs one served application from startup to shutdown. It loads the image, deployment input and
 * optional plugin graph, returning 1 on any load failure. It then builds the shared VM scheduler,
 * the session registry and the request service, and configures a slim ASP.NET Core app routed by
 * WebRequestRouter. Once listening, it reports its address, may open a browser, and waits on the
 * shutdown token. Sessions are then shut down gracefully before the server stops, and the using
 * declarations dispose the remaining objects in reverse order.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM.Debugging;

namespace Telsaren.Host.Web;

/// <summary>
/// Serves one compiled web application: loads its bytecode and deployment input, starts the
/// ASP.NET Core server on the requested URLs with the <see cref="WebRequestRouter"/>'s routes, and
/// runs until shutdown is requested.
/// </summary>
public sealed class WebHostService(WebHostOptions options)
{
    /// <summary>0 after an orderly shutdown; 1 when the application or its deployment cannot be served.</summary>
    public async Task<int> RunAsync(CancellationToken shutdown)
    {
        WebApplicationImage image;
        WebDeploymentInput deployment;
        PluginHostGraph? plugins = null;
        // Only loading is guarded: file access and data errors become exit code 1, and any other
        // exception propagates.
        try
        {
            image = WebApplicationImage.Load(options.BytecodePath);
            if (!WebDeploymentInputSerializer.TryDeserialize(
                    File.ReadAllText(options.DeploymentPath), out var parsed, out var error))
            {
                Console.Error.WriteLine("Fatal: " + error);
                return 1;
            }
            // The null-forgiving operator relies on TryDeserialize setting parsed whenever it
            // returns true.
            deployment = parsed!;
            if (options.PluginRuntimePath is { } manifest)
            {
                // A null graph is fatal, and its diagnostics are joined with "; " into one line.
                plugins = PluginHostLoader.TryPrepare(manifest, out var pluginResult);
                if (plugins is null)
                {
                    Console.Error.WriteLine("Fatal: " + string.Join("; ", pluginResult.Diagnostics));
                    return 1;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Console.Error.WriteLine("Fatal: " + exception.Message);
            return 1;
        }

        // The Studio's debugger (--debug-tcp) is connected before the app is served.
        using var debugger = options.DebugTcp is { } debugTcp
            ? new RemoteDebugger(TcpClientTransport.FromConnectionInfo(debugTcp), 5000, true, null)
            : null;
        // One scheduler runs every session's VM and is shared with the request service.
        await using var scheduler = new WebVmScheduler();
        var blockingOperations = new WebBlockingOperationScheduler();
        // Service-only means no default page and a request handler. In that case no session
        // registry is built, and the router gets no client asset provider.
        var serviceOnly = string.IsNullOrWhiteSpace(deployment.DefaultPage) && deployment.HasRequestHandler;
        // Each session gets its own WebHostedSession, but all share the image, deployment,
        // scheduler, blocking-operation scheduler and the single debugger, which is null without
        // --debug-tcp.
        await using var sessions = serviceOnly
            ? null
            : new WebSessionRegistry(
                // A session's VM runs under the Studio's debugger, which pauses it and forwards its output.
                (identifier, requestEnd, queryString) => new WebHostedSession(
                    identifier, requestEnd, queryString, image, deployment, scheduler, options.ResourceRoot, blockingOperations)
                    { Vm = { Debugger = debugger } },
                options.IsIdeRun ? WebSessionRegistryOptions.IdeDefault : WebSessionRegistryOptions.DeploymentDefault);
        await using var requestService = WebRequestService.TryCreate(
            image, deployment, scheduler, blockingOperations, debugController: debugger, pluginGraph: plugins,
            outputSink: text => Console.Out.Write(text), errorSink: text => Console.Error.WriteLine(text));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(options.Urls);
        // Kestrel rejects request bodies larger than MaximumHandlerBodyBytes.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = options.MaximumHandlerBodyBytes);
        await using var app = builder.Build();
        // Logging providers are cleared, so a request that fails with an unhandled exception is
        // reported here, on the host's private error stream, before it propagates.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Console.Error.WriteLine($"Request {context.Request.Path} failed: {exception}");
                // A bare throw keeps the original stack trace and leaves the failed request to the
                // server's normal handling.
                throw;
            }
        });
        // WebSockets middleware is registered before the router maps its endpoints, so socket
        // routes can accept upgrade requests.
        app.UseWebSockets();
        // In service-only mode, the asset provider and session registry passed here are null.
        // DebugSingleSession follows IsIdeRun.
        var router = new WebRequestRouter(
            serviceOnly ? null! : new WebClientAssetProvider(),
            new WebResourceCatalog(options.ResourceRoot, deployment.Resources),
            options,
            sessions!,
            shutdown,
            deployment: deployment,
            requestService: requestService)
        {
            DebugSingleSession = options.IsIdeRun,
            PrivateErrorSink = message => Console.Error.WriteLine(message),
        };
        router.Map(app);

        try
        {
            // Cancellation during startup counts as an orderly exit with 0. An IOException, such
            // as an address already in use, returns 1.
            await app.StartAsync(shutdown).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (IOException exception)
        {
            Console.Error.WriteLine("Fatal: " + exception.Message);
            return 1;
        }

        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses
            .FirstOrDefault() ?? options.Urls;
        var effectiveUrl = options.PublicUrl?.GetLeftPart(UriPartial.Authority) ?? url;
        // With a readiness nonce, a machine-readable record replaces the human-readable line on
        // standard output.
        if (options.ReadinessNonce is { } nonce)
            WebReadinessRecord.Create(nonce, effectiveUrl, options.Mode).Write(Console.Out);
        else
            Console.WriteLine($"Telsaren.Host.Web listening on {effectiveUrl}");
        if (options.OpenBrowser)
        {
            // Failing to open a browser is logged but does not stop the host.
            try { Process.Start(new ProcessStartInfo(effectiveUrl) { UseShellExecute = true }); }
            catch (Exception exception) { Console.Error.WriteLine("Could not open a browser: " + exception.Message); }
        }

        try
        {
            // Cancellation is the expected way out of this wait.
            await Task.Delay(Timeout.Infinite, shutdown).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // Sessions end first, while the server can still carry their shutdown messages. The server
        // is then stopped with no token, because the shutdown token is already cancelled and would
        // cut the stop short.
        if (sessions is not null)
            await sessions.ShutdownAsync(forced: false).ConfigureAwait(false);
        await app.StopAsync(CancellationToken.None).ConfigureAwait(false);
        return 0;
    }
}
