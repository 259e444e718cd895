namespace Telsaren.TestHost;

using System.Runtime.ExceptionServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib.Desktop;
using Telsaren.Testing;
using Telsaren.Testing.Compiled;
using Telsaren.TestProtocol;
using Telsaren.VM;
using Telsaren.VM.Debugging;

internal static class Program
{
    /// <summary>
    /// Caps the single bootstrap line read from standard input at 32K characters.
    /// </summary>
    private const int MaximumBootstrapCharacters = 32 * 1024;

    public static async Task<int> Main(string[] args)
    {
        if (args is ["--version"])
        {
            Console.WriteLine($"Telsaren Studio Test Host protocol {TestProtocolVersions.Protocol}");
            return 0;
        }
        if (args.Length != 0)
        {
            Console.Error.WriteLine("Telsaren Studio Test Host does not accept command-line arguments.");
            return 2;
        }

        try
        {
            // The bootstrap is read before any connection is opened, because it carries the
            // transport kind and endpoint.
            TestHostBootstrap bootstrap = await ReadBootstrapAsync();
            if (bootstrap.ProjectType.Equals("Mobile", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Mobile projects do not have a V1 Test Host.");
            }

            await using TestHostTransportClient connection = await TestHostTransportClient.ConnectAsync(bootstrap);
            return await RunInvocationAsync(bootstrap, connection.Stream);
        }
        catch (TestProtocolException exception)
        {
            Console.Error.WriteLine($"Test Host protocol failure: {exception.Code}.");
            return 5;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Test Host failed: {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
    }

    private static async Task<int> RunInvocationAsync(TestHostBootstrap bootstrap, Stream stream)
    {
        // The first frame must be the request for this invocation; anything else ends the run
        // before any test starts.
        TestProtocolFrame request = ValidateInbound(
            await TestProtocolFrameSerializer.ReadAsync(stream),
            bootstrap,
            "request");
        CancellationTokenSource parentCancellation = new();
        Task parentMonitor = MonitorParentAsync(bootstrap.ParentProcessId, parentCancellation);

        // Linked to the parent token, so either a cancel frame or the parent exiting stops further
        // tests.
        CancellationTokenSource executionCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(parentCancellation.Token);
        Task cancellationMonitor = MonitorControlAsync(stream, bootstrap, executionCancellation);

        try
        {
            // The snapshot is checked before the manifest or any code is loaded from it.
            ValidateSnapshot(bootstrap);
            TestManifest manifest = await TestManifestSerializer.ReadAsync(bootstrap.ManifestPath);
            List<TestDescriptor> selected = SelectTests(manifest, bootstrap.SelectedTestIds);

            CompiledImage? compiledImage = null;
            if (bootstrap.CompiledImage is not null)
            {
                if (bootstrap.CompiledImage is null)
                {
                    throw new InvalidDataException("The compiled snapshot metadata is missing.");
                }
                compiledImage = CompiledImage.Read(await File.ReadAllBytesAsync(bootstrap.CompiledImage.Path));
            }

            using CompiledTestOwner? compiledOwner = compiledImage is null ? null : new CompiledTestOwner();
            RemoteDebugger? debugger = bootstrap.Debugger is { } debug
                ? new RemoteDebugger(new NamedPipeClientTransport(debug.Endpoint))
                : null;

            // The snapshot's resources carry the plug-in manifest the way a published app does.
            string pluginManifestPath = Path.Combine(bootstrap.ResourceRoot, "app.runtime.json");
            PluginHostGraph? pluginGraph = !File.Exists(pluginManifestPath)
                ? null
                : PluginHostLoader.TryPrepare(pluginManifestPath, out PluginHostLoadResult prepareFailure)
                    ?? throw new InvalidDataException(prepareFailure.FatalMessage);

            TelsarenFunction function = AssemblyLoader.LoadAssembly(bootstrap.BytecodePath);
            long sequence = 0;
            List<TestResult> results = [];

            // The sequence increments once per frame written, so frames carry 0, 1, 2, and so on
            // in send order.
            ValueTask SendAsync<T>(string kind, T payload) =>
                TestProtocolFrameSerializer.WriteAsync(
                    stream,
                    TestProtocolFrame.Create(bootstrap.InvocationId, sequence++, kind, payload));

            await Task.Run(async () =>
            {
                foreach (TestDescriptor test in selected)
                {
                    if (executionCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    await SendAsync("testStarted", new TestStartedPayload(test.StableId, test.DisplayName));
                    PluginExecutionRegistration? pluginRegistration = null;
                    TestResult result;
                    try
                    {
                        // Interpreted tests run inline on the pool thread; compiled tests are
                        // marshalled to the single owner thread.
                        result = compiledImage is null
                            ? TelsarenTestRunner.Run(
                                function,
                                test,
                                vm =>
                                {
                                    ConfigureHostRuntime(vm, bootstrap, debugger);
                                    if (pluginGraph is not null)
                                    {
                                        pluginRegistration = PluginHostLoader.TryRegister(
                                            vm,
                                            pluginGraph,
                                            false,
                                            out PluginHostLoadResult pluginFailure,
                                            bootstrap.ProjectType.Equals("Desktop", StringComparison.OrdinalIgnoreCase)
                                                ? new DesktopPluginPictureAdapter(vm)
                                                : null);
                                        if (pluginRegistration is null)
                                        {
                                            throw new InvalidDataException(pluginFailure.FatalMessage);
                                        }
                                    }
                                },
                                options: new TestRunnerOptions(
                                    Path.Combine(bootstrap.SnapshotDirectory, "Temp"),
                                    bootstrap.KeepTestTemp,
                                    bootstrap.MaximumTestOutputBytes),
                                cancellationToken: executionCancellation.Token)
                            : await compiledOwner!.RunAsync(() => TelsarenTestRunner.Run(
                                test,
                                context => new CompiledTestSession(
                                    compiledImage,
                                    context,
                                    execution =>
                                    {
                                        execution.Debugger = debugger;
                                        execution.AppName = bootstrap.Application.Name;
                                        execution.AppMajorVersion = bootstrap.Application.MajorVersion;
                                        execution.AppMinorVersion = bootstrap.Application.MinorVersion;
                                        execution.AppPatchVersion = bootstrap.Application.PatchVersion;
                                        execution.AppBundleIdentifier = bootstrap.Application.BundleIdentifier;
                                        execution.AppSupportedLocaleIdentifiers = bootstrap.Application.SupportedLocales;
                                        execution.ResourceRootDirectory = bootstrap.ResourceRoot;
                                        if (pluginGraph is not null &&
                                            (pluginRegistration = PluginHostLoader.TryRegister(execution, pluginGraph, out PluginHostLoadResult pluginFailure)) is null)
                                        {
                                            throw new InvalidDataException(pluginFailure.FatalMessage);
                                        }
                                    }),
                                options: new TestRunnerOptions(
                                    Path.Combine(bootstrap.SnapshotDirectory, "Temp"),
                                    bootstrap.KeepTestTemp,
                                    bootstrap.MaximumTestOutputBytes),
                                cancellationToken: executionCancellation.Token));
                    }
                    finally
                    {
                        // The registration is released after every test, including tests that
                        // threw, so plug-ins never carry over between tests.
                        pluginRegistration?.Dispose();
                    }

                    results.Add(result);
                    // Stream the final outcome and every captured chunk before
                    // the result frame. The result itself therefore never
                    // carries unbounded User output.
                    foreach (TestOutputChunk output in result.Output ?? [])
                    {
                        foreach (string textChunk in ChunkText(output.Text, 24 * 1024))
                        {
                            await SendAsync("output", new TestOutputPayload(
                                test.StableId,
                                output.Kind.ToString(),
                                textChunk,
                                output.Timestamp,
                                output.IsTruncated));
                        }
                    }
                    // Output is emptied here because it has already been streamed as output
                    // frames.
                    TestResult transmittedResult = result with { Output = Array.Empty<TestOutputChunk>() };
                    await SendAsync("testFinished", new TestFinishedPayload(
                        JsonSerializer.SerializeToElement(transmittedResult, TestProtocolJson.Options)));
                    // A timed-out test counts as a failure for fail-fast and is also tallied under errors
                    // below.
                    if (bootstrap.FailFast &&
                        result.Status is TestResultStatus.Failed or TestResultStatus.Error or TestResultStatus.TimedOut)
                    {
                        break;
                    }
                }
            }, executionCancellation.Token);

            // Every result, of any preceding status, has already been flushed
            // before the terminal message is written.
            int passed = results.Count(result => result.Status == TestResultStatus.Passed);
            // Tests never started because of cancellation or fail-fast are absent from results and
            // from every count.
            int failed = results.Count(result => result.Status == TestResultStatus.Failed);
            int errors = results.Count(result => result.Status is TestResultStatus.Error or TestResultStatus.TimedOut);
            int skipped = results.Count(result => result.Status == TestResultStatus.Skipped);
            int cancelled = results.Count(result => result.Status == TestResultStatus.Cancelled);
            await SendAsync("finished", new TestRunFinishedPayload(passed, failed, errors, skipped, cancelled,
                (long)results.Sum(result => result.Duration.TotalMilliseconds)));

            // Do not wait here for a client stream reader to observe EOF. The
            // parent owns process exit and will terminate this process at its
            // process-tree boundary. This preserves the protected exit statuses
            // after both the result and finished frame have been flushed.
            return failed + errors > 0
                ? 3
                : 0;
        }
        finally
        {
            // Stops the parent monitor before awaiting it; the control monitor ends when its frame
            // read completes.
            executionCancellation.Dispose();
            parentCancellation.Cancel();
            await parentMonitor;
            parentCancellation.Dispose();
            await cancellationMonitor;
        }
    }

    private static void ConfigureHostRuntime(VM vm, TestHostBootstrap bootstrap, RemoteDebugger? debugger)
    {
        if (debugger is not null)
        {
            vm.Debugger = debugger;
        }
        else
        {
            // The production profile is applied only when no debugger is attached.
            vm.ConfigureExecutionProfile(VMExecutionProfile.Release);
        }
        vm.AppName = bootstrap.Application.Name;
        vm.AppMajorVersion = bootstrap.Application.MajorVersion;
        vm.AppMinorVersion = bootstrap.Application.MinorVersion;
        vm.AppPatchVersion = bootstrap.Application.PatchVersion;
        vm.AppBundleIdentifier = bootstrap.Application.BundleIdentifier;
        vm.AppSupportedLocaleIdentifiers = bootstrap.Application.SupportedLocales;
        if (bootstrap.ProjectType.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
        {
            // Assets root is set before registration, and it is a static setting shared by every
            // VM in the process.
            StdLibDesktopRegistry.AssetRootDirectory = bootstrap.ResourceRoot;
            StdLibDesktopRegistry.Register(vm);
        }
    }

    private static List<TestDescriptor> SelectTests(TestManifest manifest, IReadOnlyCollection<string> selectedIds)
    {
        if (selectedIds.Count == 0)
        {
            return manifest.Tests.ToList();
        }

        // Matching is case-insensitive; each manifest test removes its ID, so leftover IDs are
        // unknown and rejected. The result keeps manifest order.
        HashSet<string> requested = selectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicate requested IDs collapse, so no test runs twice.
        List<TestDescriptor> selected = manifest.Tests.Where(test => requested.Remove(test.StableId)).ToList();
        if (requested.Count > 0)
        {
            throw new InvalidDataException("The test selection contains IDs that are not present in the manifest.");
        }
        return selected;
    }

    private static TestProtocolFrame ValidateInbound(
        TestProtocolFrame? frame,
        TestHostBootstrap bootstrap,
        string expectedKind)
    {
        if (frame is null ||
            frame.ProtocolVersion != TestProtocolVersions.Protocol ||
            !frame.InvocationId.Equals(bootstrap.InvocationId, StringComparison.Ordinal) ||
            !frame.MessageKind.Equals(expectedKind, StringComparison.Ordinal))
        {
            throw new TestProtocolException("invalid_message", $"Expected '{expectedKind}'.");
        }
        return frame;
    }

    private static void ValidateSnapshot(TestHostBootstrap bootstrap)
    {
        string root = Path.GetFullPath(bootstrap.SnapshotDirectory);
        // Each path must resolve strictly inside the snapshot root and exist; the separator suffix
        // stops a sibling like "rootX" from matching.
        foreach (string path in new[] { bootstrap.BytecodePath, bootstrap.ManifestPath, bootstrap.CompiledImage?.Path }.OfType<string>())
        {
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            {
                throw new InvalidDataException("The test snapshot contains an invalid path.");
            }
        }

        VerifySha256(bootstrap.BytecodePath, bootstrap.BytecodeSha256);
        VerifySha256(bootstrap.ManifestPath, bootstrap.ManifestSha256);
        if (bootstrap.CompiledImage is { } image)
        {
            VerifySha256(image.Path, image.Sha256);
        }
    }

    private static void VerifySha256(string path, string expected)
    {
        using FileStream stream = File.OpenRead(path);
        byte[] actual = System.Security.Cryptography.SHA256.HashData(stream);
        // An expected value that is not valid hex throws FormatException here rather than
        // reporting a mismatch.
        byte[] expectedBytes = Convert.FromHexString(expected);
        // A length mismatch compares as unequal.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expectedBytes))
        {
            throw new InvalidDataException($"Snapshot digest validation failed for '{Path.GetFileName(path)}'.");
        }
    }

    private static async Task MonitorControlAsync(
        Stream stream,
        TestHostBootstrap bootstrap,
        CancellationTokenSource executionCancellation)
    {
        try
        {
            while (!executionCancellation.IsCancellationRequested)
            {
                TestProtocolFrame? frame = await TestProtocolFrameSerializer
                    .ReadAsync(stream, executionCancellation.Token);
                // End of stream from the studio is treated as a cancel request.
                if (frame is null)
                {
                    executionCancellation.Cancel();
                    return;
                }
                // Frames that do not match are ignored and reading continues.
                if (frame.ProtocolVersion == TestProtocolVersions.Protocol &&
                    frame.InvocationId == bootstrap.InvocationId &&
                    frame.MessageKind == "cancel")
                {
                    executionCancellation.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested)
        {
        }
        catch
        {
            executionCancellation.Cancel();
        }
    }

    /// <summary>
    /// Ensures a protocol failure cannot leave a headless owner or test-selected
    /// native plug-in behind when its parent disappears.
    /// </summary>
    private static async Task MonitorParentAsync(int parentProcessId, CancellationTokenSource cancellation)
    {
        try
        {
            using System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentProcessId);
            await parent.WaitForExitAsync(cancellation.Token);
            // Exit code 6 is used only if the run did not already end and cancel this token
            // itself.
            if (!cancellation.IsCancellationRequested)
            {
                Environment.Exit(6);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (ArgumentException)
        {
            Environment.Exit(6);
        }
    }

    /// <summary>
    /// Example: 50,000 characters with a 24,576 limit yield pieces of 24,576, 24,576 and 848; empty
    /// text yields nothing.
    /// </summary>
    private static IEnumerable<string> ChunkText(string text, int maximumCharacters)
    {
        if (text.Length == 0)
        {
            yield break;
        }
        for (int offset = 0; offset < text.Length; offset += maximumCharacters)
        {
            yield return text.Substring(offset, Math.Min(maximumCharacters, text.Length - offset));
        }
    }

    private static async Task<TestHostBootstrap> ReadBootstrapAsync()
    {
        string line = await Console.In.ReadLineAsync() ?? throw new InvalidDataException("Test Host bootstrap data is missing.");
        if (line.Length == 0 || line.Length > MaximumBootstrapCharacters)
        {
            throw new InvalidDataException("Test Host bootstrap data has an invalid size.");
        }
        TestHostBootstrap bootstrap = JsonSerializer.Deserialize<TestHostBootstrap>(line, TestProtocolJson.Options)
            ?? throw new InvalidDataException("Test Host bootstrap data is invalid.");
        // The nonce must be present even though it is not otherwise read here.
        if (bootstrap.ProtocolVersion != TestProtocolVersions.Protocol ||
            bootstrap.TestingApiVersion != 1 ||
            string.IsNullOrWhiteSpace(bootstrap.InvocationId) ||
            string.IsNullOrWhiteSpace(bootstrap.Nonce) ||
            string.IsNullOrWhiteSpace(bootstrap.Endpoint))
        {
            throw new InvalidDataException("Test Host bootstrap data is incomplete or incompatible.");
        }
        return bootstrap;
    }
}
