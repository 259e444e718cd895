// Stand-in for the licence service, which cannot be reached here. It speaks both wire formats the
// Studio's licence clients use (the JSON licence API under v1/licences and v1/recovery, and the
// form-encoded v1/licenses API) on 127.0.0.1 and ALWAYS refuses: no key is known to it, so every
// activation, validation, release and recovery request is answered with a refusal in the shape
// that API gives. It grants nothing and signs nothing.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LicenceServerStandIn;

public sealed class LicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    private LicenceServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>http://127.0.0.1:port/, the origin the LicensingOrigin setting points at.</summary>
    public string BaseUrl { get; }

    /// <summary>The path of every request received, newest last.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>Starts on the given port, or on a free one when it is 0.</summary>
    public static LicenceServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new LicenceServer(port);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => Refuse(context));
        }
    }

    private void Refuse(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        lock (Requests)
            Requests.Add(path);
        var (status, body) = path switch
        {
            // The form-encoded API: its result flag false and an error text.
            "/v1/licenses/activate" => (HttpStatusCode.BadRequest, new JsonObject { ["activated"] = false, ["error"] = "license_key not found." }),
            "/v1/licenses/validate" => (HttpStatusCode.NotFound, new JsonObject { ["valid"] = false, ["error"] = "license_key not found." }),
            "/v1/licenses/deactivate" => (HttpStatusCode.NotFound, new JsonObject { ["deactivated"] = false, ["error"] = "license_key not found." }),
            // The JSON API answers with an error code: no licence is known for any key or email.
            _ when path.StartsWith("/v1/licences/", StringComparison.Ordinal) || path.StartsWith("/v1/recovery/", StringComparison.Ordinal)
                => (HttpStatusCode.Forbidden, new JsonObject { ["error"] = "invalid_licence" }),
            _ => (HttpStatusCode.NotFound, new JsonObject { ["error"] = "not_found" }),
        };
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        var response = context.Response;
        try
        {
            response.StatusCode = (int)status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        finally
        {
            response.Close();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
