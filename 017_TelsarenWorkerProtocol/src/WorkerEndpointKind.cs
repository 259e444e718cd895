namespace Telsaren.WorkerProtocol;

/// <summary>
/// The local transport a worker connects back over: a named pipe (Windows) or a Unix domain
/// socket path.
/// </summary>
public enum WorkerEndpointKind
{
    NamedPipe,
    UnixDomainSocket,
}
