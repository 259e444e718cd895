/*
 * Runs a profile-instrumented build of a project on a remote debugger and collects its profile
 * report. ProfileAsync turns away mobile and web projects. It then either probes the remote
 * runtime and compiles a native artifact for it, or compiles and serializes bytecode. Next it
 * opens a TCP connection, checks capabilities, sends a deployment envelope and, on success, hands
 * the same stream to a RemoteDebugSession. The outcome arrives through session events that
 * complete a TaskCompletionSource, and _activeRemoteSession refers to that session only while the
 * run lasts. Most failures come back as a ProfileRunResult carrying a "Remote Profile Error"
 * rather than as an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.CompiledRuntime;
using Telsaren.Profiler;
using Telsaren.VM;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;

namespace Telsaren.Studio.Services;

internal sealed partial class RunService
{
    /// <summary>
    /// Returns a ProfileRunResult built from errors, a cancelled flag and the report, in that
    /// order. A cancellation seen through the token gives empty errors, true and no report.
    /// </summary>
    public async Task<ProfileRunResult> ProfileAsync(
        List<(string source, string filePath)> sources,
        Action<string>? onOutput,
        Action<string>? onErrorOutput,
        CancellationToken ct,
        LicensedFeatureAuthorisation authorisation,
        ProjectType projectType,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        IReadOnlyList<CompilationError>? preflightErrors = null,
        IProgress<string>? progress = null,
        BuildSettings? buildSettings = null,
        ProjectMetadata? metadata = null,
        IReadOnlyList<DeployResource>? deployResources = null,
        string? remoteHost = null,
        int remotePort = DebugTransport.DefaultPort,
        DeploymentCapabilities? expectedPluginCapabilities = null,
        OperationBackend? backend = null)
    {
        ArgumentNullException.ThrowIfNull(authorisation);

        if (projectType == ProjectType.Mobile)
            return new ProfileRunResult(UnsupportedMobileRunResult().Errors, false, null);
        if (projectType == ProjectType.Web)
            return UnsupportedWebProfileResult("Remote Profile Error");
        CompiledOperationArtifact? compiledArtifact = null;
        byte[] serialized = [];
        // A backend passed to this call overrides the service-wide Backend property.
        if ((backend ?? Backend) == OperationBackend.Native)
        {
            if (projectType != ProjectType.CommandLine)
                return new ProfileRunResult([new CompilationError("Remote Profile Error",
                    "C# execution currently supports Command Line projects only.", "", 0, 0)], false, null);
            try
            {
                // From here the method works on a copy of the caller's list.
                sources = sources.ToList();
                var nativeInputs = new CompiledOperationInputs(buildSettings, metadata, deployResources);
                // Ask the remote debugger which runtime it hosts BEFORE compiling
                // (mirrors the debug path): compile + package for exactly that
                // target and fail closed if it drifted meanwhile.
                var nativeCaps = await ProbeRemoteCompiledCapabilitiesAsync(remoteHost!, remotePort, ct);
                // If the caller staged plugin resources against a remote runtime, a different RID
                // or SDK version now throws. The general catch below reports that as a profile
                // error.
                if (expectedPluginCapabilities is not null &&
                    (expectedPluginCapabilities.Rid != nativeCaps.Rid ||
                     expectedPluginCapabilities.SdkVersion != nativeCaps.SdkVersion))
                    throw new InvalidOperationException("The remote endpoint changed after staging plugin resources.");
                compiledArtifact = await CompileOperationAsync(
                    sources, projectType,
                    CompiledInstrumentation.Profiler,
                    buildSettings, metadata, deployResources, ct, nestedSegments, eventHandlerSources,
                    builtInApiCatalog, preflightErrors, nativeCaps.Rid, nativeInputs);
                // Replacing the expected capabilities with the probed ones means the capability
                // check before deployment always runs on the native path. The packaged resources
                // then replace the caller's list.
                expectedPluginCapabilities = nativeCaps;
                deployResources = compiledArtifact.Resources;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], true, null);
            }
            catch (CompiledOperationException error)
            {
                return new ProfileRunResult(error.Errors, false, null);
            }
            catch (Exception ex)
            {
                return new ProfileRunResult(
                    [new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)],
                    false, null);
            }
        }
        else
        {
            try
            {
                // The probe runs only when the caller supplied no capabilities. Its result chooses
                // the target OS for compilation and drives the capability check before deployment.
                expectedPluginCapabilities ??= await TryProbeRemoteTargetCapabilitiesAsync(
                    remoteHost!, remotePort, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], true, null);
            }
            catch (Exception ex)
            {
                return new ProfileRunResult(
                    [new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)],
                    false, null);
            }
            progress?.Report("Compiling profile-instrumented project...");
            MultiFileCompiler.CompileResult preflight;
            try
            {
                preflight = await CompileAsync(
                    sources, ct, nestedSegments: nestedSegments,
                    instrumentation: Telsaren.VM.CompilationInstrumentation.Profiler,
                    builtInApiCatalog: builtInApiCatalog,
                    eventHandlerSources: eventHandlerSources,
                    preflightErrors: preflightErrors,
                    targetKind: projectType.ToCompilationTargetKind(),
                    targetOS: BuildTargetInfo.GetRemoteTargetOS(expectedPluginCapabilities)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], true, null);
            }
            // Both a missing function and any reported error stop the run here. The cancelled flag
            // reflects the token at that moment.
            if (preflight.Function is null || preflight.Errors.Count > 0)
                return new ProfileRunResult(preflight.Errors, ct.IsCancellationRequested, null);
            try
            {
                serialized = await SerializeBytecodeAsync(
                    preflight.Function, buildSettings, metadata, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], true, null);
            }
        }
        progress?.Report($"Connecting to {remoteHost}:{remotePort}...");
        TcpClient client;
        try
        {
            client = new TcpClient();
            // NoDelay is set once the socket is connected, so small protocol messages are sent
            // without batching.
            await client.ConnectAsync(remoteHost!, remotePort, ct);
            client.NoDelay = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ProfileRunResult([], true, null);
        }
        catch (Exception ex)
        {
            return new ProfileRunResult(
                [new CompilationError("Remote Profile Error",
                    $"Could not connect to remote debugger at {remoteHost}:{remotePort}: {ex.Message}", "", 0, 0)],
                false, null);
        }
        RemoteDebugSession? session = null;
        try
        {
            var stream = client.GetStream();
            progress?.Report("Deploying profile session...");
            DeploymentResponse response;
            try
            {
                // Verification happens only when capabilities are known. compiledArtifact is null
                // here on the bytecode path.
                if (expectedPluginCapabilities is not null)
                    await VerifyOperationCapabilitiesAsync(
                        stream, expectedPluginCapabilities, compiledArtifact, ct).ConfigureAwait(false);
                var envelope = compiledArtifact?.Envelope ?? new DeploymentEnvelope
                {
                    AppType = projectType == ProjectType.Desktop
                        ? DeployAppType.Desktop
                        : DeployAppType.CommandLine,
                    ExecutionMode = DeploymentExecutionMode.Bytecode,
                    AppName = buildSettings?.AppName ?? "",
                    Bytecode = serialized,
                    Resources = deployResources?.ToList() ?? [],
                    CommandLineArgs = buildSettings?.CommandLineArgs
                };
                // The final argument tells the writer whether a capability exchange came before
                // this envelope.
                await DeploymentProtocol.WriteEnvelopeAsync(
                    stream, envelope, ct, expectedPluginCapabilities is not null);
                response = await DeploymentProtocol.ReadResponseAsync(stream, ct);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException)
            {
                client.Dispose();
                return new ProfileRunResult(
                    [new CompilationError("Remote Profile Error",
                        "The Remote Debugger must be updated to support profiling.", "", 0, 0)],
                    false, null);
            }
            if (!response.Success)
            {
                client.Dispose();
                return new ProfileRunResult(
                    [new CompilationError("Remote Profile Error",
                        response.Error ?? "The remote profile deployment failed.", "", 0, 0)],
                    false, null);
            }
            // Debug traffic carries on over the already-handshaken stream and client instead of
            // opening a new connection.
            var debugTransport = new PreConnectedTransport(stream, $"remote:{remoteHost}:{remotePort}", client);
            session = new RemoteDebugSession(debugTransport);
            try
            {
                // The active session is published for the rest of the service, and the outer
                // finally clears it on every exit.
                _activeRemoteSession = session;
                var profileReport = (ProfileReport?)null;
                var resultTcs = new TaskCompletionSource<ProfileRunResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Only stores the report; it is returned later when Terminated fires. Malformed
                // JSON or a null result yields an empty ProfileReport instead of an exception.
                void OnProfileCompleted(string reportJson)
                {
                    try { profileReport = JsonSerializer.Deserialize<ProfileReport>(
                        reportJson, DeployProtocol.Json) ?? new(); }
                    catch { profileReport = new(); }
                    onOutput?.Invoke("Profile complete.\n");
                }
                // Handlers are attached before the connection wait, so events raised as soon as
                // the session connects are not missed.
                session.ProfileCompleted += OnProfileCompleted;
                session.OutputReceived += OnOutputReceived;
                session.Terminated += OnTerminated;
                await session.WaitForConnectionAsync(ct);
                progress?.Report("Profiling remotely...");
                // Cancellation and termination race to complete the same source. Because both use
                // TrySetResult, whichever comes first wins and the other is ignored.
                using var registration = ct.Register(() => resultTcs.TrySetResult(new ProfileRunResult([],
                    WasCancelled: true, null)));
                // The local functions declared after this return are still in scope for the
                // subscriptions above.
                return await resultTcs.Task.ConfigureAwait(false);

                void OnOutputReceived(string text, bool error)
                {
                    if (error) onErrorOutput?.Invoke(text);
                    else onOutput?.Invoke(text);
                }
                // A termination reason of exactly "cancelled" marks the run as cancelled, and the
                // exit code is not used. profileReport is still null if no ProfileCompleted event
                // came before termination.
                void OnTerminated(int exit, string reason) =>
                    resultTcs.TrySetResult(new ProfileRunResult([],
                        reason == "cancelled", profileReport));
            }
            finally
            {
                // Runs on every exit from the session block, including cancellation and
                // exceptions, while the event handlers are still attached.
                session.Dispose();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This catch and the one below can also see exceptions raised after the session was
            // created. They dispose the client here as well.
            client.Dispose();
            return new ProfileRunResult([], true, null);
        }
        catch (Exception ex)
        {
            client.Dispose();
            return new ProfileRunResult(
                [new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)],
                false, null);
        }
        finally
        {
            // Cleared even when the run failed before any session was assigned.
            _activeRemoteSession = null;
        }
    }
}
