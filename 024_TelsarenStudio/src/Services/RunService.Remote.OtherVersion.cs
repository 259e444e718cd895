/*
 * Runs a built Telsaren program on a remote agent and debugs it over a single TCP connection. It
 * serializes bytecode unless a compiled artifact supplies the envelope. It then connects, checks
 * capabilities for Web or plugin deployments, writes a deployment envelope and reads the agent's
 * response. On success the same stream becomes the transport for a RemoteDebugSession, which is
 * kept in the shared _activeRemoteSession field while the run lasts. The result comes from a
 * TaskCompletionSource that session termination completes and the token cancels. After connecting,
 * failures become a RunResult holding one Remote Error instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Testing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// Orchestrates the compile → serialize → execute pipeline for Telsaren projects.
/// </summary>
internal sealed partial class RunService
{
    /// <summary>
    /// Runs the project build on a remote debug agent.
    /// Serializes bytecode, ships it to the remote agent over TCP,
    /// and uses the resulting stream for the debug transport.
    /// </summary>
    public async Task<RunResult> RunRemoteAsync(
        TelsarenFunction? function,
        ProjectType projectType,
        string? webDeploymentJson,
        CompiledOperationArtifact? artifact,
        BuildSettings? buildSettings,
        ProjectMetadata metadata,
        string? targetStem,
        IProgress<string>? progress,
        CancellationToken ct,
        string remoteHost,
        int remotePort,
        WebDeploymentCapabilities? expectedWebCapabilities,
        DeploymentCapabilities? expectedPluginCapabilities,
        IReadOnlyList<DeployResource>? deployResources,
        Action<RemoteDebugSession>? onSessionCreated,
        Action? onConnected,
        Action<string?>? onWebAppLaunchUrlChanged = null,
        bool openWebBrowser = false,
        Action<string>? onErrorOutput = null,
        Action<string>? onOutput = null)
    {
        // Mobile projects stop here, before any bytecode is produced or any socket is opened.
        if (projectType == ProjectType.MobileApplication)
        {
            return UnsupportedMobileRunResult();
        }

        var isWebProject = projectType == ProjectType.WebApplication;
        // A Web run needs the deployment JSON and must not come with an artifact, because it runs
        // as VM bytecode that is serialized below.
        if (isWebProject && (string.IsNullOrEmpty(webDeploymentJson) || artifact is not null))
        {
            return WebRunCoordinator.ErrorResult(
                "Remote Web debugging requires the Web deployment input and VM bytecode.");
        }
        progress?.Report("Serializing bytecode...");

        // Serialize bytecode
        byte[] bytecode;
        try
        {
            // With an artifact the bytecode stays empty, because the artifact's Envelope is sent
            // instead. Otherwise function must be non-null or an ArgumentNullException is thrown,
            // and it is not caught here because the catch only accepts cancellation.
            bytecode = artifact is not null
                ? []
                : await SerializeBytecodeAsync(
                    function ?? throw new ArgumentNullException(nameof(function)),
                    buildSettings,
                    metadata,
                    ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation through ct is reported as a cancelled run; other serialization
            // failures propagate to the caller.
            return new RunResult([], WasCancelled: true);
        }

        progress?.Report($"Connecting to {remoteHost}:{remotePort}...");

        // Connect and deploy over a single physical socket.
        var client = new TcpClient();
        try
        {
            try
            {
                await client.ConnectAsync(remoteHost, remotePort, ct);
                // NoDelay turns off Nagle batching, so small protocol messages go out without
                // waiting to be combined.
                client.NoDelay = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new RunResult([], WasCancelled: true);
            }
            catch (Exception ex)
            {
                // Connection failures other than cancellation become a Remote Error result naming
                // the host and port, instead of throwing.
                return new RunResult(
                    [new CompilationError("Remote Error",
                        $"Could not connect to remote agent at {remoteHost}:{remotePort}: {ex.Message}",
                        "", 0, 0)],
                    false);
            }

            try
            {
                var stream = client.GetStream();

                // Verify the remote Web capability contract before deploying.
                if (isWebProject)
                {
                    // When the caller gave no expected capabilities, they are probed now against
                    // the same host and port. They are then compared with what this stream
                    // negotiates, and any difference stops the run.
                    expectedWebCapabilities ??=
                        await ProbeRemoteWebCapabilitiesAsync(
                            remoteHost, remotePort, ct);
                    var preparedCapabilities =
                        await NegotiateRemoteWebAsync(
                            stream, requireClientCertificate: false, ct);
                    if (preparedCapabilities != expectedWebCapabilities)
                        throw new InvalidOperationException(
                            "The remote Web endpoint changed after preparation. Run again.");
                    // The runtime part of the Web capabilities must also match the plugin
                    // capabilities that were expected when resources were staged.
                    if (expectedPluginCapabilities is not null &&
                        preparedCapabilities.Runtime != expectedPluginCapabilities)
                    {
                        throw new InvalidOperationException(
                            "The remote endpoint changed after staging plugin resources. Run again.");
                    }
                }
                else if (expectedPluginCapabilities is not null)
                {
                    // Non-Web deployments with staged plugin resources verify capabilities on this
                    // stream before anything is deployed.
                    await VerifyOperationCapabilitiesAsync(
                        stream, expectedPluginCapabilities, artifact, ct)
                        .ConfigureAwait(false);
                }

                progress?.Report("Deploying app...");
                // An artifact's own envelope is used unchanged. Otherwise one is built: Web maps
                // to Web, WindowsApplication to Window, and every other type to CLI, with a
                // missing AppName sent as an empty string.
                var envelope = artifact?.Envelope ?? new DeploymentEnvelope
                {
                    AppType = isWebProject ? DeployAppType.Web
                        : projectType == ProjectType.WindowsApplication
                        ? DeployAppType.Window
                        : DeployAppType.CLI,
                    AppName = buildSettings?.AppName ?? "",
                    Bytecode = bytecode,
                    Resources = deployResources?.ToList() ?? [],
                    // Web arguments are request-scoped and belong in request
                    // env. Keep process argv strictly CLI-only.
                    CommandLineArgs = isWebProject ? null : buildSettings?.CommandLineArgs,
                    WebDeploymentJson = webDeploymentJson,
                };
                // Capabilities are written with the envelope only when plugin capabilities are
                // expected.
                await DeploymentProtocol.WriteEnvelopeAsync(
                    stream, envelope, ct,
                    includeCapabilities: expectedPluginCapabilities is not null);
                progress?.Report("Waiting for remote debugger...");
                // Web deployments read a response that carries a launch URL; other project types
                // read the plain deployment response.
                var response = isWebProject
                    ? await DeploymentProtocol.ReadWebResponseAsync(stream, ct)
                    : await DeploymentProtocol.ReadResponseAsync(stream, ct);

                if (!response.Success)
                {
                    client.Dispose();
                    return new RunResult(
                        [new CompilationError("Remote Error", $"Remote agent deployment failed: {response.Error}", "", 0, 0)],
                        false);
                }
                // The launch URL must be valid for the public origin of the expected Web
                // capabilities before it is handed to any callback.
                if (isWebProject && !IsValidRemoteWebLaunchUrl(
                        response.LaunchUrl,
                        expectedWebCapabilities!.PublicOrigin))
                    throw new InvalidDataException(
                        "The remote Web endpoint returned an invalid launch URL.");

                // DAP reads and writes over this same full-duplex stream.
                var transport = new PreConnectedTransport(
                    stream, $"remote:{remoteHost}:{remotePort}", client);
                using var debugSession = new RemoteDebugSession(transport);

                // Publishing the session in the shared field lets other members reach it while it
                // runs; the finally block below clears it on every exit.
                _activeRemoteSession = debugSession;
                onSessionCreated?.Invoke(debugSession);

                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the thread that raises Terminated or triggers cancellation.
                var tcs = new TaskCompletionSource<RunResult>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Cancelling ct cancels the task, so the await below throws
                // OperationCanceledException and the run ends as cancelled.
                using var registration = ct.Register(() => tcs.TrySetCanceled());

                // Termination completes the run with an empty result. TrySetResult does nothing if
                // cancellation has already completed the task.
                debugSession.Terminated += (_, _) =>
                {
                    _activeRemoteSession = null;
                    tcs.TrySetResult(RunResult.Empty);
                };

                // Output is sent to the callback that matches its error flag; when that callback
                // is null, the output is dropped.
                debugSession.OutputReceived += (output, isError) =>
                {
                    if (isError)
                        onErrorOutput?.Invoke(output);
                    else
                        onOutput?.Invoke(output);
                };

                // The connected callback and the launch URL are held back until the debugger has
                // connected.
                await debugSession.WaitForConnectionAsync(ct);
                onConnected?.Invoke();
                if (isWebProject && response.LaunchUrl is not null)
                {
                    onWebAppLaunchUrlChanged?.Invoke(response.LaunchUrl);
                    // A failed browser launch throws, and the general catch below turns it into a
                    // Remote Error result.
                    if (openWebBrowser &&
                        !_webBrowserLauncher.TryLaunch(response.LaunchUrl, out var launchError))
                        throw new InvalidOperationException(
                            launchError ?? "Could not open the configured Web browser.");
                    if (openWebBrowser &&
                        !string.IsNullOrWhiteSpace(_webBrowserLauncher.LastLaunchNotice))
                        progress?.Report(_webBrowserLauncher.LastLaunchNotice);
                }

                // Wait for remote session to complete
                var result = await tcs.Task;

                _activeRemoteSession = null;

                return result;
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException here, including the one from the cancelled task,
                // counts as a cancelled run.
                client.Dispose();
                return new RunResult([], WasCancelled: true);
            }
            catch (Exception ex)
            {
                // Capability mismatches, deployment protocol errors, invalid launch URLs and
                // browser failures all surface as one Remote Error holding the exception message.
                client.Dispose();
                return new RunResult(
                    [new CompilationError("Remote Error", ex.Message, "", 0, 0)],
                    false);
            }
            finally
            {
                _activeRemoteSession = null;
                // On every exit, Web runs report a null launch URL so the caller drops the one
                // reported earlier.
                if (isWebProject)
                    onWebAppLaunchUrlChanged?.Invoke(null);
            }
        }
        finally
        {
            // Disposing here covers every return after the client is created, including connect
            // failures and cancellation.
            client.Dispose();
        }
    }
}
