/*
 * Runs a remote profiling session: it builds the project with profile instrumentation, connects to
 * a remote endpoint over TCP, deploys the build, and waits for a profile report. The C# backend
 * probes the remote capabilities first and compiles a CompiledOperationArtifact for the remote
 * Rid; other backends compile with MultiFileCompiler and serialize bytecode. Both paths share one
 * connection, where capabilities are verified, an envelope is written and a response read. The
 * stream is then wrapped in a RemoteDebugSession whose events complete a TaskCompletionSource.
 * Most failures come back as a ProfileRunResult carrying one CompilationError, and a cancelled
 * token yields WasCancelled, while _activeRemoteSession holds the session during the wait.
 */
using System.Net.Sockets;
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

internal sealed partial class RunService
{
    public async Task<ProfileRunResult> StartProfileSessionAsync(
        List<(string FilePath, string Source)> sources,
        ProjectType projectType,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        string remoteHost,
        int remotePort,
        Action<string> onOutput,
        Action<string> onErrorOutput,
        IProgress<string>? progress,
        LicensedFeatureAuthorisation authorisation,
        CancellationToken ct,
        DeploymentCapabilities? expectedPluginCapabilities,
        IReadOnlyList<DeployResource>? deployResources = null,
        IReadOnlyDictionary<string, List<NestedSourceSegment>>? nestedSegments = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null,
        IBuiltInApiCatalog? builtInApiCatalog = null,
        IReadOnlyList<CompilationError>? preflightErrors = null,
        OperationBackend? backend = null)
    {
        // A null authorisation throws instead of being reported through the result.
        ArgumentNullException.ThrowIfNull(authorisation);
        // Mobile projects reuse the errors from the shared unsupported-mobile result, and web
        // projects get a result dedicated to profiling.
        if (projectType == ProjectType.MobileApp)
            return new ProfileRunResult(UnsupportedMobileRunResult().Errors);
        if (projectType == ProjectType.WebApp)
            return UnsupportedWebProfileResult("Remote Profile Error");
        // These stay null and empty unless their branch fills them, and the envelope later comes
        // from the artifact when there is one, otherwise from the bytecode.
        CompiledOperationArtifact? artifact = null;
        var bytecode = Array.Empty<byte>();
        // A backend passed to this call takes precedence over the service-wide Backend.
        if ((backend ?? Backend) == OperationBackend.CSharp)
        {
            if (projectType != ProjectType.CommandLine)
                return new ProfileRunResult([
                    new CompilationError(
                        "Remote Profile Error",
                        "C# execution currently supports Command Line projects only.",
                        "",
                        0,
                        0)]);
            try
            {
                // The copy gives the compile a list that later changes to the caller's list cannot
                // affect.
                sources = sources.ToList();
                var inputs = new CompiledOperationInputs(buildSettings, metadata, deployResources);
                var capabilities = await ProbeRemoteCompiledCapabilitiesAsync(remoteHost, remotePort, ct);
                // Staged plugin resources must match the probed Rid and SdkVersion, and a mismatch
                // throws here, which the general catch below turns into an error result.
                if (expectedPluginCapabilities != null && (
                    expectedPluginCapabilities.Rid != capabilities.Rid ||
                    expectedPluginCapabilities.SdkVersion != capabilities.SdkVersion))
                    throw new InvalidOperationException("The remote endpoint changed after staging plugin resources.");
                artifact = await CompileOperationAsync(
                        sources, projectType, CompiledInstrumentation.Profile, buildSettings, metadata, deployResources, ct, nestedSegments, eventHandlerSources,
                        builtInApiCatalog, preflightErrors, capabilities.Rid, inputs);
                // Storing the probed capabilities makes the later verification and the V3 envelope
                // apply to this path as well.
                expectedPluginCapabilities = capabilities;
                deployResources = artifact.Resources;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], WasCancelled: true);
            }
            catch (CompiledOperationException ex)
            {
                // The compiler exception carries its own error list, which is returned unchanged.
                return new ProfileRunResult(ex.Errors);
            }
            catch (Exception ex)
            {
                return new ProfileRunResult([
                    new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)]);
            }
        }
        else
        {
            try
            {
                // A probe runs only when the caller supplied no capabilities, and if the value
                // stays null, verification is skipped and the envelope is written without V3.
                if (expectedPluginCapabilities == null)
                    expectedPluginCapabilities = await TryProbeRemoteTargetCapabilitiesAsync(
                            remoteHost, remotePort, ct)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], WasCancelled: true);
            }
            catch (Exception ex)
            {
                return new ProfileRunResult([
                    new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)]);
            }
            progress?.Report("Compiling profile-instrumented project...");
            MultiFileCompiler.CompileResult result;
            try
            {
                // The target OS is taken from the remote capabilities, which may still be null at
                // this point.
                result = await CompileAsync(
                        sources, ct, null, nestedSegments, CompilationInstrumentation.Profile,
                        builtInApiCatalog, eventHandlerSources, preflightErrors,
                        projectType.ToCompilationTargetKind(),
                        targetOS: BuildTargetInfo.GetRemoteTargetOS(expectedPluginCapabilities))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], WasCancelled: true);
            }
            // A missing function or any compile error stops the run, and the result records
            // whether cancellation had been requested by then.
            if (result.Function == null || result.Errors.Count > 0)
                return new ProfileRunResult(result.Errors, ct.IsCancellationRequested);
            try
            {
                bytecode = await SerializeBytecodeAsync(result.Function, buildSettings, metadata, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new ProfileRunResult([], WasCancelled: true);
            }
        }
        progress?.Report($"Connecting to {remoteHost}:{remotePort}...");

        TcpClient client;
        try
        {
            // NoDelay turns off Nagle batching, so small protocol messages are sent at once.
            client = new TcpClient();
            await client.ConnectAsync(remoteHost, remotePort, ct);
            client.NoDelay = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ProfileRunResult([], WasCancelled: true);
        }
        catch (Exception ex)
        {
            // The message includes the host and port so the failing endpoint can be identified.
            return new ProfileRunResult([
                new CompilationError(
                    "Remote Profile Error",
                    $"Could not connect to remote debugger at {remoteHost}:{remotePort}: {ex.Message}",
                    "",
                    0,
                    0)]);
        }

        try
        {
            var stream = client.GetStream();
            progress?.Report("Deploying profile session...");
            try
            {
                // On the bytecode path artifact is null, so only the capabilities are checked.
                if (expectedPluginCapabilities != null)
                    await VerifyOperationCapabilitiesAsync(
                        stream,
                        expectedPluginCapabilities,
                        artifact,
                        ct).ConfigureAwait(false);
                // Only DesktopApp maps to Desktop, and every other project deploys as CommandLine;
                // for example, with no build settings, AppName becomes "" and CommandLineArgs
                // stays null.
                var deployment = artifact?.Envelope ?? new DeploymentEnvelope
                {
                    AppType = projectType == ProjectType.DesktopApp
                        ? DeployAppType.Desktop
                        : DeployAppType.CommandLine,
                    ExecutionMode = DeploymentExecutionMode.Profile,
                    AppName = buildSettings?.AppName ?? "",
                    Bytecode = bytecode,
                    Resources = deployResources?.ToList() ?? [],
                    CommandLineArgs = buildSettings?.CommandLineArgs
                };
                // The V3 part of the envelope is written only when capabilities are known,
                // matching the verification above.
                await DeploymentProtocol.WriteEnvelopeAsync(
                    stream,
                    deployment,
                    ct,
                    includeV3: expectedPluginCapabilities != null);
                // A failed response without an error text falls back to a generic message.
                var response = await DeploymentProtocol.ReadResponseAsync(stream, ct);
                if (!response.Success)
                    return new ProfileRunResult([
                        new CompilationError(
                            "Remote Profile Error",
                            response.Error ?? "The remote profile deployment failed.",
                            "",
                            0,
                            0)]);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException)
            {
                // A stream that ends or fails during the deployment handshake is reported as a
                // Remote Debugger that cannot profile.
                return new ProfileRunResult([
                    new CompilationError(
                        "Remote Profile Error",
                        "The Remote Debugger must be updated to support profiling.",
                        "",
                        0,
                        0)]);
            }
            // The transport reuses the stream that is already connected and is labelled
            // remote:host:port.
            var transport = new PreConnectedTransport(
                stream,
                $"remote:{remoteHost}:{remotePort}",
                client);
            using var session = new RemoteDebugSession(transport);
            // The session is published for the length of the wait and cleared in the finally
            // block, even on failure.
            _activeRemoteSession = session;
            try
            {
                ProfileReport? report = null;
                // Asynchronous continuations keep the awaiting code from running inline on the
                // thread that raises the session events.
                var resultTcs = new TaskCompletionSource<ProfileRunResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Whichever of ProfileCompleted or Terminated fires first decides the result,
                // because TrySetResult ignores later calls.
                session.ProfileCompleted += reportJson =>
                {
                    report = ProfileReport.ReadJson(reportJson);
                    resultTcs.TrySetResult(new ProfileRunResult([], false, report));
                };
                session.OutputReceived += (text, isStderr) =>
                {
                    (isStderr ? onErrorOutput : onOutput).Invoke(text);
                };
                // A blank reason yields "The profiled app exited with code 3." for exit code 3,
                // and a non-blank reason is appended after the code.
                session.Terminated += (exitCode, reason) =>
                {
                    resultTcs.TrySetResult(new ProfileRunResult([
                        new CompilationError(
                            "Remote Profile Error",
                            string.IsNullOrWhiteSpace(reason)
                                ? $"The profiled app exited with code {exitCode}."
                                : $"The profiled app failed ({exitCode}): {reason}",
                            "",
                            0,
                            0)]));
                };

                // The registration is made only after the connection, so cancellation then calls
                // session.Stop, and the await ends only when one of the handlers above sets the
                // result.
                await session.WaitForConnectionAsync(ct);
                progress?.Report("Profiling remotely...");
                using var cancellationRegistration = ct.Register(() => session.Stop());
                return await resultTcs.Task.ConfigureAwait(false);
            }
            finally
            {
                _activeRemoteSession = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This covers cancellation while the session is connecting.
            return new ProfileRunResult([], WasCancelled: true);
        }
        catch (Exception ex)
        {
            // The client is disposed here because no session took ownership of it on this failure
            // path.
            client.Dispose();
            return new ProfileRunResult([
                new CompilationError("Remote Profile Error", ex.Message, "", 0, 0)]);
        }
    }
}
