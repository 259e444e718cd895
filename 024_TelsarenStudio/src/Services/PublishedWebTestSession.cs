/*
 * Starts a published web app's executable as a child process on a chosen port and exposes the
 * addresses where it can be reached. StartAsync picks the port, passes the bind URL, browser flags
 * and a login store path as arguments, and points the app's folders at the data directory through
 * an environment variable. WaitForLocalRoutesAsync then polls the loopback address until the app
 * answers, fails or times out. Dispose kills the process tree and clears the URLs, and StartAsync
 * calls it first, so one session runs at most one process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Runs a published web app from the publish results so the user can try it in a browser. The
/// app's special folders live in a test data directory, so the test never touches real data.
/// After Dispose the same session can be started again.
/// </summary>
internal sealed class PublishedWebTestSession : IDisposable
{
    /// <summary>
    /// The TimeoutException message in WaitForLocalRoutesAsync states 30 seconds, so it must change
    /// with this value.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(30);

    private Process? _process;

    /// <summary>
    /// False both before any start and once the app has exited on its own.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };

    public string? BrowserUrl { get; private set; }

    /// <summary>
    /// The addresses other devices on the local network can use; empty unless network access was
    /// allowed.
    /// </summary>
    public IReadOnlyList<string> NetworkUrls { get; private set; } = [];

    public Task StartAsync(
        PublishArtifact executable,
        string dataDirectory,
        CancellationToken cancellationToken,
        bool allowNetworkAccess,
        WebHostingMetadata? hosting)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Kills any process from an earlier start and clears its URLs before a new one is
        // launched.
        Dispose();
        Directory.CreateDirectory(dataDirectory);

        // The port is probed on the same address the app will bind, so a port free only on
        // loopback is not chosen for a network-wide bind.
        var port = ChoosePort(hosting, allowNetworkAccess);
        var bindAddress = allowNetworkAccess ? IPAddress.Any : IPAddress.Loopback;
        var startInfo = new ProcessStartInfo(executable.Path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executable.Path) ?? dataDirectory,
        };
        startInfo.ArgumentList.Add("--urls");
        startInfo.ArgumentList.Add($"http://{bindAddress}:{port}");
        startInfo.ArgumentList.Add("--no-open-browser");
        startInfo.ArgumentList.Add("--no-public-url");
        startInfo.ArgumentList.Add("--remembered-login-store");
        startInfo.ArgumentList.Add(Path.Combine(dataDirectory, "RememberedLogins"));
        // Made absolute because the child's working directory is the executable's folder, where a
        // relative path would resolve differently.
        startInfo.Environment["TELSAREN_TEST_FOLDER_ROOT"] = Path.GetFullPath(dataDirectory);

        _process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Could not start {Path.GetFileName(executable.Path)}.");
        // Always the loopback address, even when bound to all interfaces, because the wildcard
        // address cannot be opened in a browser.
        BrowserUrl = $"http://{IPAddress.Loopback}:{port}/";
        NetworkUrls = allowNetworkAccess ? LocalNetworkUrls(port) : [];
        // Launching is synchronous; readiness is checked separately by WaitForLocalRoutesAsync.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes once the app answers on its local address; any HTTP status counts as an answer.
    /// </summary>
    public async Task WaitForLocalRoutesAsync(CancellationToken cancellationToken)
    {
        var url = BrowserUrl ?? throw new InvalidOperationException("The test has not been started.");
        // A short per-request timeout keeps one hung request from using up the whole startup
        // deadline.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow + StartupTimeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRunning)
                throw new InvalidOperationException($"The app exited with code {_process?.ExitCode}.");
            try
            {
                using var response = await client.GetAsync(url, cancellationToken);
                // Any response ends the wait, including error statuses such as 404 or 500.
                return;
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }

            // Checked after each failed attempt, so the last attempt can start just before the
            // deadline and end up to 2 seconds after it.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The app did not answer within 30 seconds.");
            await Task.Delay(250, cancellationToken);
        }
    }

    public void Dispose()
    {
        // State is cleared before the kill, so the properties show a stopped session even while
        // the old process is still ending.
        var process = _process;
        _process = null;
        BrowserUrl = null;
        NetworkUrls = [];
        if (process is null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process ended between the check and the kill.
        }
        process.Dispose();
    }

    /// <summary>
    /// The project's deployment port when it is free, otherwise any free port.
    /// </summary>
    private static int ChoosePort(WebHostingMetadata? hosting, bool allowNetworkAccess)
    {
        var address = allowNetworkAccess ? IPAddress.Any : IPAddress.Loopback;
        // The configured port is used only when valid and bindable right now.
        if (hosting is not null && WebHostingMetadata.IsValidPort(hosting.DeploymentPort) && IsFree(address, hosting.DeploymentPort))
            return hosting.DeploymentPort;

        // Port 0 makes the operating system assign a free port; the listener is stopped at once so
        // the app can bind that port itself.
        var listener = new TcpListener(address, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private static bool IsFree(IPAddress address, int port)
    {
        try
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// One URL per IPv4 address of each active non-loopback adapter; duplicate addresses yield a
    /// single URL.
    /// </summary>
    private static IReadOnlyList<string> LocalNetworkUrls(int port) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(unicast => $"http://{unicast.Address}:{port}/")
            .Distinct()
            .ToList();
}
