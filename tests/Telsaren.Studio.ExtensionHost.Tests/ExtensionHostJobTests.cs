/*
 * Drives the Extension Host process end to end. The test binds a Unix socket, starts the host,
 * writes the bootstrap as one JSON line to its standard input, accepts the connection and checks
 * the nonce in the host's handshake. It then sends an execute request for a script on disk and
 * answers each operation request until a message carrying a status arrives as the script's result.
 * A second test checks that command-line arguments make the host exit with code 2.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Automation.Protocol;

namespace Telsaren.Studio.ExtensionHost.Tests;

/// <summary>
/// Starts the Extension Host as the Studio launches it: "dotnet Telsaren.Studio.ExtensionHost.dll",
/// the launch bootstrap on standard input, and the automation protocol over a Unix socket this side
/// owns, answering the script's operations the way Studio does.
/// </summary>
public sealed class ExtensionHostJobTests
{
    [Fact]
    public async Task IdeScriptFromDiskCallsAnAutomationOperationAndGetsItsResult()
    {
        var folder = Directory.CreateTempSubdirectory("telsaren-ide-script-");
        var scriptPath = Path.Combine(folder.FullName, "Announce.tel");
        File.WriteAllText(scriptPath, "Studio.AppendOutput(\"Running in Studio \" + Studio.ProductVersion)\n");
        var endpoint = Path.Combine(folder.FullName, "automation.sock");
        // The socket is bound and listening before the host starts, so the host's connection has
        // somewhere to land.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(endpoint));
        listener.Listen(1);

        using var host = StartHost();
        var bootstrap = new ExtensionHostLaunchBootstrap(1, "unix-domain-socket", endpoint, "example.announce", "nonce-1", "1.0", "1.0");
        // WriteLineAsync ends the bootstrap with a newline, and the flush pushes it through the
        // redirected pipe.
        await host.StandardInput.WriteLineAsync(JsonSerializer.Serialize(bootstrap, AutomationJson.Options));
        await host.StandardInput.FlushAsync();
        // One 60-second budget covers the accept, every read and the wait for exit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var connection = await listener.AcceptAsync(timeout.Token);
        await using var stream = new NetworkStream(connection);

        // The host speaks first, and its handshake must echo the nonce from the bootstrap before
        // the handshake result is sent.
        using (var handshake = await ExtensionHostMessageSerializer.ReadAsync(stream, timeout.Token))
            Assert.Equal("nonce-1", handshake!.RootElement.GetProperty("nonce").GetString());
        await ExtensionHostMessageSerializer.WriteAsync(stream, new ExtensionHostHandshakeResult(1, true, "", "", "1.0"), timeout.Token);
        var invocationId = Guid.NewGuid().ToString("D");
        // The script text is sent along with its path, with every capability granted in ordinal
        // order and a deadline one minute ahead.
        await ExtensionHostMessageSerializer.WriteAsync(stream, new ExtensionHostExecuteRequest(
            1, invocationId, scriptPath, File.ReadAllText(scriptPath),
            AutomationCapabilities.All.Order(StringComparer.Ordinal).ToImmutableArray(),
            DateTimeOffset.UtcNow.AddMinutes(1)), timeout.Token);

        var operations = new List<string>();
        var appended = new List<string>();
        JsonElement result;
        while (true)
        {
            using var message = await ExtensionHostMessageSerializer.ReadAsync(stream, timeout.Token);
            var root = message!.RootElement;
            // Messages without an operationId are not operation requests; one with a status is the
            // final result, and any other is skipped.
            if (!root.TryGetProperty("operationId", out var operation))
            {
                // Clone keeps the element usable after the message document is disposed at the end
                // of this iteration.
                if (root.TryGetProperty("status", out _)) { result = root.Clone(); break; }
                continue;
            }
            var requestId = root.GetProperty("requestId").GetString()!;
            operations.Add(operation.GetString()!);
            // Operations other than these two are recorded but get no reply.
            switch (operation.GetString())
            {
                case "studio.get-info":
                    // The script joins this product version into its output text, which the
                    // assertion on appended checks.
                    await Reply(stream, requestId, new StudioGetInfoResult("Telsaren Studio", "9.4.1", "1.2", "1.0", 1));
                    break;
                case "output.append":
                    appended.Add(root.GetProperty("parameters").GetProperty("text").GetString()!);
                    // Replies with the length of the appended text; "Running in Studio 9.4.1"
                    // gives 23.
                    await Reply(stream, requestId, new OutputAppendResult(appended[^1].Length));
                    break;
            }
        }
        // The host must exit on its own after sending the result, and its exit code is checked
        // below.
        await host.WaitForExitAsync(timeout.Token);

        Assert.Equal(["studio.get-info", "output.append"], operations);
        Assert.Equal(["Running in Studio 9.4.1"], appended);
        Assert.Equal("success", result.GetProperty("status").GetString());
        Assert.Equal(invocationId, result.GetProperty("invocationId").GetString());
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public async Task ArgumentsAreRefusedWithCodeTwo()
    {
        using var host = StartHost("--script", "Announce.tel");
        // Reading standard error to the end before waiting for exit keeps the host from blocking
        // on a full pipe.
        var message = await host.StandardError.ReadToEndAsync();
        await host.WaitForExitAsync();
        Assert.Equal(2, host.ExitCode);
        Assert.Equal("The Extension Host does not accept command-line arguments.", message.Trim());
    }

    /// <summary>
    /// Wraps a result in a success envelope tied to the request id, leaving the remaining fields
    /// empty or null.
    /// </summary>
    private static ValueTask Reply<T>(Stream stream, string requestId, T result) =>
        ExtensionHostMessageSerializer.WriteAsync(stream, new AutomationResponseEnvelope<T>(1, requestId, "success", "", "", result, null, null));

    /// <summary>
    /// Runs the host dll from the test's output directory through dotnet with all three standard
    /// streams redirected; each argument is added separately, so it stays a single argument.
    /// </summary>
    private static Process StartHost(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Telsaren.Studio.ExtensionHost.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }
}
