/*
 * Checks that a worker bootstrap survives a JSON round trip and how the hello handshake is judged.
 * ValidateHello accepts a matching hello by returning normally and refuses a mismatch with a coded
 * WorkerProtocolException.
 */
using System.Text.Json;
using Telsaren.WorkerProtocol;

namespace Telsaren.WorkerProtocol.Tests;

public class WorkerProtocolTests
{
    [Fact]
    public void BootstrapRoundTripsThroughJson()
    {
        var bootstrap = new WorkerBootstrap(
            1, 0,
            new WorkerEndpoint(WorkerEndpointKind.UnixDomainSocket, "/tmp/worker.sock"),
            "secret", "/deploy",
            new WorkerDescriptor("p1", "Indexer", "indexer", "indexer.tbc", "res", new string('a', 64)),
            1234,
            DebugTargetId: "worker-1");

        var read = JsonSerializer.Deserialize<WorkerBootstrap>(JsonSerializer.Serialize(bootstrap));

        Assert.Equal(bootstrap, read);
    }

    [Fact]
    public void MatchingHelloIsAccepted()
    {
        // Returning without an exception is the acceptance.
        WorkerHandshake.ValidateHello(new WorkerHello(1, 7, "secret", 42), "secret", 42);
    }

    [Theory]
    [InlineData(2, "secret", 42, "version_mismatch")]
    [InlineData(1, "secret", 43, "handshake_identity")]
    [InlineData(1, "secret", 0, "handshake_identity")]
    [InlineData(1, "secreT", 42, "authentication_failed")]
    [InlineData(1, "secret-longer", 42, "authentication_failed")]
    public void MismatchedHelloIsRefusedWithItsCode(ushort major, string secret, int processId, string code)
    {
        // The expected id is 42 except in the zero row, where both sides are 0 and the hello is
        // still refused on identity; the other rows change one field each: major 2, process id 43,
        // the secret's case, or its length.
        var expectedProcessId = processId == 0 ? 0 : 42;

        var exception = Assert.Throws<WorkerProtocolException>(() =>
            WorkerHandshake.ValidateHello(new WorkerHello(major, 0, secret, processId), "secret", expectedProcessId));

        Assert.Equal(code, exception.Code);
    }
}
