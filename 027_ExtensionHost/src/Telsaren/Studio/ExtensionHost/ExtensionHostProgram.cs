/*
 * Runs one extension invocation and reports its outcome as a process exit code. The first
 * standard-input line holds the launch bootstrap, which names the transport endpoint. Over that
 * transport a handshake is exchanged, an execute request is read and validated, and the runner's
 * result is written back. Later standard-input lines are watched for a cancel command, which
 * cancels the token handed to the runner.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Protocol;

namespace Telsaren.Studio.ExtensionHost;

internal static class ExtensionHostProgram
{
    /// <summary>
    /// Limit on the bootstrap line length in characters, 16 × 1024 = 16384; an empty line or a
    /// longer one is rejected.
    /// </summary>
    private const int MaximumBootstrapCharacters = 16 * 1024;

    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Length != 0)
        {
            Console.Error.WriteLine("The Extension Host does not accept command-line arguments.");
            return 2;
        }

        try
        {
            // The bootstrap must be read before the control monitor starts, because both read
            // standard input and the monitor would otherwise take the first line as a control
            // message.
            ExtensionHostLaunchBootstrap bootstrap = await ReadBootstrapAsync();
            await using ExtensionHostTransportClient transport = await ExtensionHostTransportClient.ConnectAsync(
                bootstrap);
            Stream stream = transport.Stream;

            await ExtensionHostMessageSerializer.WriteAsync(
                stream,
                new ExtensionHostHandshake(
                    1,
                    bootstrap.ExtensionId,
                    bootstrap.Nonce,
                    bootstrap.MinimumAutomationApiVersion,
                    bootstrap.TargetAutomationApiVersion,
                    typeof(ExtensionHostProgram).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
            using JsonDocument? handshakeDocument = await ExtensionHostMessageSerializer.ReadAsync(stream);
            // A null document leaves the result null, which gets the same rejection as an
            // unaccepted or wrong-version answer.
            var handshakeResult = handshakeDocument?.RootElement.Deserialize<ExtensionHostHandshakeResult>(
                AutomationJson.Options);
            if (handshakeResult is null
                || handshakeResult.ProtocolVersion != 1
                || !handshakeResult.Accepted)
            {
                return 3;
            }

            using JsonDocument? executeDocument = await ExtensionHostMessageSerializer.ReadAsync(stream);
            var executeRequest = executeDocument?.RootElement.Deserialize<ExtensionHostExecuteRequest>(
                AutomationJson.Options);
            // The null-conditional comparison makes a null request unequal to 1, so later member
            // accesses run only on a non-null request. A default GrantedCapabilities array is
            // rejected because it cannot be enumerated.
            if (executeRequest?.ProtocolVersion != 1
                || string.IsNullOrWhiteSpace(executeRequest.InvocationId)
                || executeRequest.GrantedCapabilities.IsDefault)
            {
                return 4;
            }

            var grantedCapabilities = executeRequest.GrantedCapabilities.ToImmutableHashSet(StringComparer.Ordinal);
            // A set smaller than the array means duplicates: ["a", "a"] gives a count of 1 against
            // a length of 2. Every capability must also appear in AutomationCapabilities.All.
            if (grantedCapabilities.Count != executeRequest.GrantedCapabilities.Length
                || grantedCapabilities.Any(capability => !AutomationCapabilities.All.Contains(capability)))
            {
                return 4;
            }

            ExtensionHostClient client = new(
                stream,
                bootstrap.ExtensionId,
                executeRequest.GrantedCapabilities,
                executeRequest.DeadlineUtc);
            using var executionCancellation = new CancellationTokenSource();
            // The monitor runs alongside the runner and shares its cancellation source, so a
            // cancel command on standard input cancels the token passed to
            // TelsarenExtensionRunner.Run.
            Task monitor = Task.Run(() => MonitorControlAsync(executionCancellation));
            Task<ExtensionHostExecuteResult> execution = Task.Run(
                () => TelsarenExtensionRunner.Run(
                    executeRequest,
                    client,
                    bootstrap.IdeScriptDebug,
                    executionCancellation.Token));
            ExtensionHostExecuteResult result = await execution;
            await ExtensionHostMessageSerializer.WriteAsync(stream, result);
            return 0;
        }
        catch (ExtensionHostProtocolException exception)
        {
            Console.Error.WriteLine("Extension Host protocol failure: " + exception.Code + ".");
            return 5;
        }
        catch (Exception)
        {
            Console.Error.WriteLine("The Extension Host could not complete its invocation.");
            return 1;
        }
    }

    /// <summary>
    /// Reads control lines until standard input closes or a version-1 cancel command arrives. Lines
    /// that are not valid JSON are skipped, and cancellation exceptions are swallowed only when
    /// this source was cancelled.
    /// </summary>
    private static async Task MonitorControlAsync(CancellationTokenSource executionCancellation)
    {
        try
        {
            while (!executionCancellation.IsCancellationRequested)
            {
                string? line = await Console.In.ReadLineAsync(executionCancellation.Token);
                if (line is null)
                {
                    return;
                }

                ExtensionHostControlMessage? message;
                try
                {
                    message = JsonSerializer.Deserialize<ExtensionHostControlMessage>(line, AutomationJson.Options);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (message?.ProtocolVersion == 1
                    && message.Command == "cancel")
                {
                    executionCancellation.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested)
        {
        }
    }

    private static async Task<ExtensionHostLaunchBootstrap> ReadBootstrapAsync()
    {
        string line = await Console.In.ReadLineAsync()
            ?? throw new InvalidDataException("Extension Host bootstrap data is missing.");
        if (line.Length == 0 || line.Length > MaximumBootstrapCharacters)
        {
            throw new InvalidDataException("Extension Host bootstrap data has an invalid size.");
        }

        ExtensionHostLaunchBootstrap bootstrap = JsonSerializer.Deserialize<ExtensionHostLaunchBootstrap>(
                line,
                AutomationJson.Options)
            ?? throw new InvalidDataException("Extension Host bootstrap data is invalid.");
        if (bootstrap.ProtocolVersion != 1
            || string.IsNullOrWhiteSpace(bootstrap.Endpoint)
            || string.IsNullOrWhiteSpace(bootstrap.ExtensionId)
            || string.IsNullOrWhiteSpace(bootstrap.Nonce))
        {
            throw new InvalidDataException("Extension Host bootstrap data is incomplete.");
        }
        return bootstrap;
    }
}
