/*
 * Deploys a program to a remote agent over TCP and runs it under a remote debug session, streaming
 * its output. RunAsync serializes bytecode unless a precompiled artifact supplies the envelope. It
 * then connects, checks that the endpoint's capabilities still match what was prepared, writes the
 * deployment envelope and reads the agent's reply. The same stream then becomes the debug
 * transport. The session is exposed through _activeRemoteSession and onSessionCreated. The run
 * ends when Terminated or cancellation settles a completion source.
 */
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Telsaren.VM;
using Telsaren.WorkerProtocol;

namespace Telsaren.Studio.Services;

/// <summary>
/// Runs a compiled Telsaren program with streaming output.
/// </summary>
internal sealed partial class RunService
{
    /// <summary>
    /// Signature for a step that builds a macOS bundle around a bundled host; it returns success
    /// and hands back the bundle path, the executable path or an error message through out
    /// parameters.
    /// </summary>
    internal delegate bool MacBundledHostRunBundlePreparer(
        BundledHost bundledHost,
        BuildSettings buildSettings,
        ProjectMetadata? metadata,
        byte[]? appIconData,
        out string? bundlePath,
        out string? bundledExecutablePath,
        out string? errorMessage);

    /// <summary>
    /// Returns a RunResult with compilation-style errors for failures once connecting starts, or a
    /// cancelled result; the caller's output callbacks receive the streamed stdout and stderr text.
    /// </summary>
    private async Task<RunResult> RunAsync(
        ProjectType projectType,
        TelsarenFunction? function,
        TelsarenProject project,
        CompiledOperationArtifact? artifact,
        BuildSettings buildSettings,
        string? remoteHost,
        int remotePort,
        string? webDeploymentJson,
        ProjectMetadata? metadata,
        byte[]? appIconData,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        CancellationToken ct,
        IProgress<string>? progress = null,
        DeploymentCapabilities? expectedPluginCapabilities = null,
        WebDeploymentCapabilities? expectedWebCapabilities = null,
        IReadOnlyList<DeployResource>? deployResources = null,
        Action<RemoteDebugSession>? onSessionCreated = null,
        Action? onConnected = null,
        Action<string?>? onWebAppLaunchUrlChanged = null,
        bool openWebBrowser = false)
    {
        // Mobile projects return before any serialization or connection.
        if (projectType == ProjectType.Mobile)
            return UnsupportedMobileRunResult();
        var isRemoteWebRun = projectType == ProjectType.Web;

        // A Web run builds its own envelope carrying webDeploymentJson, so it needs that JSON and
        // must not come with a precompiled artifact.
        if (isRemoteWebRun &&
            (string.IsNullOrEmpty(webDeploymentJson) || artifact is not null))
        {
            return WebRunCoordinator.ErrorResult(
                "Remote Web debugging requires the Web deployment input and VM bytecode.");
        }

        progress?.Report("Serializing bytecode...");

        byte[] bytecode;
        try
        {
            // With an artifact, bytecode stays empty because the artifact's own envelope is sent;
            // without one, function must be non-null.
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
            return new RunResult([], cancelled: true);
        }

        progress?.Report($"Connecting to {remoteHost}:{remotePort}...");
        using TcpClient remoteClient = new();
        try
        {
            await remoteClient.ConnectAsync(remoteHost, remotePort, ct);
            // Disabling Nagle's algorithm lets the small protocol frames go out without batching
            // delay.
            remoteClient.NoDelay = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new RunResult([], cancelled: true);
        }
        catch (Exception ex)
        {
            // Connection failures name the host and port in the error message.
            return new RunResult([new CompilationError("Remote Error", $"Could not connect to remote agent at {remoteHost}:{remotePort}: {ex.Message}", "", 0, 0)], false);
        }

        try
        {
            var stream = remoteClient.GetStream();
            if (isRemoteWebRun)
            {
                // Capabilities are probed only when the caller supplied none. The negotiated set
                // must then equal them exactly, or the endpoint changed since preparation.
                expectedWebCapabilities ??= await ProbeRemoteWebCapabilitiesAsync(
                    remoteHost,
                    remotePort,
                    ct);
                var actualWebCapabilities = await NegotiateRemoteWebAsync(
                    stream,
                    requireSigned: false,
                    ct);
                if (actualWebCapabilities != expectedWebCapabilities)
                    throw new InvalidOperationException(
                        "The remote Web endpoint changed after preparation. Run again.");
                // For Web runs, staged plugin resources are checked against the runtime part of
                // the negotiated Web capabilities.
                if (expectedPluginCapabilities is not null &&
                    actualWebCapabilities.Runtime != expectedPluginCapabilities)
                    throw new InvalidOperationException(
                        "The remote endpoint changed after staging plugin resources. Run again.");
            }
            else if (expectedPluginCapabilities is not null)
                await VerifyOperationCapabilitiesAsync(stream, expectedPluginCapabilities, artifact, ct)
                    .ConfigureAwait(false);

            progress?.Report("Deploying app...");

            // App type is Web for Web runs, Plugin for plugin projects and Ovm otherwise; Web runs
            // send no command-line arguments.
            var envelope = artifact?.Envelope ?? new DeploymentEnvelope
            {
                AppType = isRemoteWebRun
                    ? DeployAppType.Web
                    : projectType == ProjectType.Plugin
                        ? DeployAppType.Plugin
                        : DeployAppType.Ovm,
                AppName = buildSettings?.AppName ?? "",
                Bytecode = bytecode,
                Resources = deployResources?.ToList() ?? [],
                CommandLineArgs = isRemoteWebRun ? null : buildSettings?.CommandLineArgs,
                WebDeploymentJson = webDeploymentJson
            };
            // A signed envelope is demanded only when plugin capabilities were expected.
            await DeploymentProtocol.WriteEnvelopeAsync(
                stream,
                envelope,
                ct,
                requireSigned: expectedPluginCapabilities is not null);

            progress?.Report("Waiting for remote debugger...");
            // Web runs read the Web response form, which carries the LaunchUrl checked below.
            var response = isRemoteWebRun
                ? await DeploymentProtocol.ReadWebResponseAsync(stream, ct)
                : await DeploymentProtocol.ReadResponseAsync(stream, ct);
            if (!response.Success)
            {
                remoteClient.Dispose();
                return new RunResult([new CompilationError("Remote Error", $"Remote agent deployment failed: {response.Error}", "", 0, 0)], false);
            }

            // expectedWebCapabilities is non-null here because it was filled in above for every
            // Web run.
            if (isRemoteWebRun &&
                !IsValidRemoteWebLaunchUrl(response.LaunchUrl, expectedWebCapabilities!.PublicOrigin))
                throw new InvalidDataException("The remote Web endpoint returned an invalid launch URL.");

            // The deployment stream and its TcpClient are handed on, so debugging continues on the
            // same connection.
            var transport = new PreConnectedTransport(
                stream,
                $"remote:{remoteHost}:{remotePort}",
                remoteClient);

            using var debugSession = new RemoteDebugSession(transport);
            _activeRemoteSession = debugSession;
            onSessionCreated?.Invoke(debugSession);
            // Asynchronous continuations keep the code after the await from running inline on
            // whichever thread raises Terminated or cancels.
            TaskCompletionSource<RunResult> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

            // Cancelling ct cancels the completion source, so the await below throws
            // OperationCanceledException and yields a cancelled result.
            using var cancellationRegistration = ct.Register(() => tcs.TrySetCanceled());
            // Termination publishes Web app diagnostics and then completes the run with the
            // reported exit code.
            debugSession.Terminated += (_, output) =>
            {
                PublishRunWebAppDiagnostics();
                tcs.TrySetResult(new RunResult([], exitCode: output));
            };
            debugSession.OutputReceived += (text, isError) =>
            {
                if (isError) onErrorOutput(text);
                else onOutput(text);
            };

            // Connected is reported, and the browser is opened, only after the debug session has
            // connected.
            await debugSession.WaitForConnectionAsync(ct);
            onConnected?.Invoke();
            if (isRemoteWebRun && response.LaunchUrl is not null)
            {
                onWebAppLaunchUrlChanged?.Invoke(response.LaunchUrl);
                // A browser launch failure throws and becomes an error result through the catch
                // below.
                if (openWebBrowser &&
                    !_webBrowserLauncher.TryLaunch(response.LaunchUrl, out var launchError))
                {
                    throw new InvalidOperationException(launchError ??
                        "Could not open the configured Web browser.");
                }
                if (openWebBrowser &&
                    !string.IsNullOrWhiteSpace(_webBrowserLauncher.LastLaunchNotice))
                {
                    progress?.Report(_webBrowserLauncher.LastLaunchNotice);
                }
            }

            var result = await tcs.Task;
            _activeRemoteSession = null;
            return result;
        }
        catch (OperationCanceledException)
        {
            remoteClient.Dispose();
            return new RunResult([], cancelled: true);
        }
        catch (Exception ex)
        {
            remoteClient.Dispose();
            return new RunResult([new CompilationError("Remote Error", ex.Message, "", 0, 0)], false);
        }
        finally
        {
            // The nested finally disposes the client even if the launch-URL callback throws; Web
            // runs clear the published launch URL.
            _activeRemoteSession = null;
            try
            {
                if (isRemoteWebRun)
                    onWebAppLaunchUrlChanged?.Invoke(null);
            }
            finally
            {
                remoteClient.Dispose();
            }
        }
    }
}
