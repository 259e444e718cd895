/*
 * Tests the Test Host process from outside. WriteSnapshot compiles a test class with the testing
 * API catalog, discovers its tests, and writes the bytecode and manifest into a snapshot folder.
 * The main test opens a listening Unix socket and starts the host with StartHost. It writes the
 * bootstrap as one JSON line, naming the socket, the files and their SHA-256 hashes, then reads
 * protocol frames until finished. The other tests check the host's answer to command-line
 * arguments and to a bootstrap from another protocol version, each through its exit code and
 * message.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Compiler;
using Telsaren.Testing;
using Telsaren.TestProtocol;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.TestHost.Tests;

/// <summary>
/// Runs the Test Host as the Studio does: the framework-dependent Telsaren.TestHost.dll through
/// "dotnet", one bootstrap line on standard input, and the test protocol over a Unix socket that
/// this side owns.
/// </summary>
public sealed class TestHostJobTests
{
    /// <summary>
    /// One test prints and passes, the other fails an Equal with a user message, so the run should
    /// report one pass and one failure.
    /// </summary>
    private const string TestSource = """
        Class MathTests Inherits TestCase
          Public Sub TestAddition()
            Print("adding")
            Assert.Equal(4, 2 + 2)
          End Sub

          Public Sub TestBrokenAddition()
            Assert.Equal(5, 2 + 2, "two and two")
          End Sub
        End Class
        """;

    [Fact]
    public async Task PassingAndFailingTestsAreBothReportedOverTheProtocol()
    {
        var snapshot = Directory.CreateTempSubdirectory("telsaren-testhost-");
        var manifest = WriteSnapshot(snapshot.FullName, TestSource);
        var socketDirectory = Directory.CreateTempSubdirectory("telsaren-test-");
        var endpoint = Path.Combine(socketDirectory.FullName, "test.sock");
        // This side listens before the host starts, and the host connects to it; Listen(1) allows
        // a single pending connection.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(endpoint));
        listener.Listen(1);

        // The same invocation id goes into the bootstrap and into the first frame this side sends.
        var invocationId = Guid.NewGuid().ToString("D");
        // The hashes are computed from the files WriteSnapshot has just written, so the snapshot
        // must exist before this point.
        var bootstrap = new TestHostBootstrap(
            TestProtocolVersions.Protocol, TestProtocolVersions.TestingApi, invocationId, "nonce-1",
            TestTransportKinds.UnixDomainSocket, endpoint, snapshot.FullName,
            Path.Combine(snapshot.FullName, "tests.objoc"), Sha256(Path.Combine(snapshot.FullName, "tests.objoc")),
            Path.Combine(snapshot.FullName, "manifest.json"), Sha256(Path.Combine(snapshot.FullName, "manifest.json")),
            Path.Combine(snapshot.FullName, "Resources"), "Console",
            new TestApplicationMetadata("MathTests", 1, 0, 0, "com.example.mathtests", []),
            [], 30_000, false, 1 << 20, 1 << 20, false, Environment.ProcessId);

        using var host = StartHost();
        // The bootstrap is serialized with the protocol's JSON options and sent as one line; the
        // flush pushes it through to the host.
        await host.StandardInput.WriteLineAsync(JsonSerializer.Serialize(bootstrap, TestProtocolJson.Options));
        await host.StandardInput.FlushAsync();
        // One 60-second budget covers the accept, every frame read and the wait for exit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var connection = await listener.AcceptAsync(timeout.Token);
        await using var stream = new NetworkStream(connection);
        await TestProtocolFrameSerializer.WriteAsync(stream, TestProtocolFrame.Create(invocationId, 0, "request", new { }));

        var frames = new List<TestProtocolFrame>();
        // The loop ends when ReadAsync returns null or after a finished frame.
        while (await TestProtocolFrameSerializer.ReadAsync(stream, timeout.Token) is { } frame)
        {
            frames.Add(frame);
            if (frame.MessageKind == "finished") break;
        }
        // As the Studio does, this side closes the connection once the run has finished.
        connection.Shutdown(SocketShutdown.Both);
        await host.WaitForExitAsync(timeout.Token);

        // Frames from the host must be numbered 0, 1, 2 and on, with no gap or repeat.
        Assert.Equal(Enumerable.Range(0, frames.Count).Select(index => (long)index), frames.Select(frame => frame.Sequence));
        // Keyed by display name; ToDictionary throws if a test reports twice.
        var results = frames.Where(frame => frame.MessageKind == "testFinished")
            .Select(frame => frame.ReadPayload<TestFinishedPayload>().Result)
            .ToDictionary(result => result.GetProperty("displayName").GetString()!);
        // Both sides are sorted, so the order in which results arrive does not matter.
        Assert.Equal(manifest.Tests.Select(test => test.DisplayName).Order(), results.Keys.Order());
        Assert.Equal((int)TestResultStatus.Passed, results["MathTests.TestAddition"].GetProperty("status").GetInt32());
        var failed = results["MathTests.TestBrokenAddition"];
        Assert.Equal((int)TestResultStatus.Failed, failed.GetProperty("status").GetInt32());
        Assert.Equal("Equal", failed.GetProperty("failure").GetProperty("kind").GetString());
        Assert.Equal("two and two", failed.GetProperty("failure").GetProperty("userMessage").GetString());
        Assert.Contains(frames, frame => frame.MessageKind == "output" && frame.ReadPayload<TestOutputPayload>().Text.Contains("adding"));
        // The finished frame is the last one, since the loop stops on it.
        var finished = frames[^1].ReadPayload<TestRunFinishedPayload>();
        Assert.Equal((1, 1, 0), (finished.Passed, finished.Failed, finished.Errors));
        // The test expects exit code 3 for a run with a failing test.
        Assert.Equal(3, host.ExitCode);
    }

    [Fact]
    public async Task VersionPrintsTheProtocolAndOtherArgumentsEndWithCodeTwo()
    {
        using var version = StartHost("--version");
        // Output is read to the end before waiting, so a full pipe cannot hold up the host.
        var printed = await version.StandardOutput.ReadToEndAsync();
        await version.WaitForExitAsync();
        Assert.Equal(0, version.ExitCode);
        Assert.Equal($"Telsaren Studio Test Host protocol {TestProtocolVersions.Protocol}", printed.Trim());

        using var refused = StartHost("--run", "tests");
        var message = await refused.StandardError.ReadToEndAsync();
        await refused.WaitForExitAsync();
        Assert.Equal(2, refused.ExitCode);
        Assert.Equal("Telsaren Studio Test Host does not accept command-line arguments.", message.Trim());
    }

    [Fact]
    public async Task BootstrapFromAnotherProtocolVersionEndsTheHostBeforeItConnects()
    {
        using var host = StartHost();
        // A bootstrap with protocol version 2 and most fields missing; closing standard input ends
        // the input the host reads.
        await host.StandardInput.WriteLineAsync("""{"protocolVersion":2,"testingApiVersion":1,"invocationId":"i","nonce":"n","endpoint":"e"}""");
        host.StandardInput.Close();
        var message = await host.StandardError.ReadToEndAsync();
        await host.WaitForExitAsync();
        // A refused bootstrap ends with code 1, unlike the 2 for refused arguments.
        Assert.Equal(1, host.ExitCode);
        Assert.Contains("incomplete or incompatible", message);
    }

    /// <summary>The Studio's framework-dependent launch: "dotnet Telsaren.TestHost.dll".</summary>
    private static Process StartHost(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The DLL is looked up next to the test assembly, in AppContext.BaseDirectory.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Telsaren.TestHost.dll"));
        // ArgumentList hands each argument over as it stands, with no quoting to get right.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    /// <summary>Compiles the source with the testing API, discovers its tests and writes the snapshot.</summary>
    private static TestManifest WriteSnapshot(string directory, string source)
    {
        var catalog = TestingApiCatalog.Create();
        var tokens = new Lexer(source, "MathTests.tel", builtInApiCatalog: catalog).Tokenize();
        var statements = new Parser(tokens).Parse();
        var typeResult = new TypeChecker(catalog).Check(statements);
        // Type errors become the assertion message, so a broken TestSource fails here rather than
        // in the host.
        Assert.False(typeResult.HasErrors, string.Join("; ", typeResult.Errors.Select(error => error.Message)));
        var function = new BytecodeEmitter(typeResult, CompilationInstrumentation.None, catalog).Compile(statements);

        // The source map is keyed by the same file name the Lexer was given, compared without
        // regard to case.
        var context = new TestDiscoveryContext("solution", "Solution", "project", "MathTests", TestProjectKind.Console, 0, "digest",
            new Dictionary<string, TestDiscoverySource>(StringComparer.OrdinalIgnoreCase)
            {
                ["MathTests.tel"] = new("source-1", "MathTests", TestSourceScope.Test, "MathTests.tel"),
            });
        var discovery = TestDiscoverer.Discover(statements, typeResult, context);
        Assert.Empty(discovery.Diagnostics);

        using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "tests.objoc"))))
            BytecodeSerializer.Serialize(writer, function, "MathTests", 1, 0, 0, includeDebugInfo: true);
        // Web defaults give camelCase property names, and the converter writes enums as their
        // names.
        File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonSerializer.Serialize(discovery.Manifest,
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } }));
        return discovery.Manifest;
    }

    /// <summary>
    /// Lowercase hex of the file's SHA-256 digest, 64 characters.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
