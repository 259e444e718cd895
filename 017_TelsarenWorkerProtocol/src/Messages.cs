/*
 * Records exchanged when launching a worker host: a manifest lists worker descriptors, a bootstrap
 * bundles one descriptor with an endpoint, protocol version, session secret and parent process id,
 * and a hello returns version, secret and process id for checking.
 */
using System.Collections.Generic;

namespace Telsaren.WorkerProtocol;

public sealed record WorkerEndpoint(WorkerEndpointKind Kind, string Address);

public sealed record WorkerDescriptor(
    string ProjectId,
    string Name,
    string Identifier,
    string BytecodePath,
    string ResourceRoot,
    string BytecodeSha256,
    string? PluginRuntimePath = null);

public sealed record WorkerManifest
{
    public int FormatVersion { get; init; }

    public List<WorkerDescriptor> Workers { get; init; }

    /// <summary>
    /// FormatVersion starts at 2 and Workers at an empty list, so an object initializer can
    /// override either through its init accessor.
    /// </summary>
    public WorkerManifest()
    {
        FormatVersion = 2;
        Workers = [];
    }
}

public sealed record WorkerBootstrap(
    ushort ProtocolMajor,
    ushort ProtocolMinor,
    WorkerEndpoint Endpoint,
    string SessionSecret,
    string DeploymentRoot,
    WorkerDescriptor Worker,
    int ParentProcessId,
    string? ProfilerAssemblyPath = null,
    string? DebugTargetId = null);

public sealed record WorkerHello(
    ushort ProtocolMajor,
    ushort ProtocolMinor,
    string SessionSecret,
    int ProcessId);
