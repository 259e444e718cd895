/*
 * Keeps a JSON record of one running gateway in a file named after the instance. PublishAsync
 * builds the record and writes it, TouchAsync rewrites it with a fresh LastSeenUtc, and
 * DisposeAsync deletes the file. Every write and the delete run under one semaphore, so a write
 * cannot recreate the file after disposal. TouchAsync does nothing until PublishAsync has set the
 * record.
 */
using System.Text.Json;
using Telsaren.Studio.Automation.ExternalAgents;

namespace Telsaren.Studio.Services.ExternalAgents;

/// <summary>
/// Announces one running gateway to local bridges: a file named after the instance in the
/// runtime instances directory says where the gateway listens and which solution it serves. Touch
/// renews its timestamp; disposing removes the file.
/// </summary>
internal sealed class ExternalAgentDiscoveryPublisher : IAsyncDisposable
{
    private readonly string _path;
    /// <summary>
    /// Serializes WriteAsync and DisposeAsync, and both of them check _disposed while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InstanceRecord? _record;
    private bool _disposed;

    public ExternalAgentDiscoveryPublisher(ExternalAgentPaths paths, string instanceId)
    {
        _path = Path.Combine(paths.InstancesDirectory, instanceId + ".json");
    }

    public async Task PublishAsync(
        string instanceId,
        string studioProductVersion,
        string endpointKind,
        string endpointAddress,
        string solutionId,
        string? solutionDisplayName,
        CancellationToken cancellationToken)
    {
        _record = new InstanceRecord(
            instanceId,
            studioProductVersion,
            endpointKind,
            endpointAddress,
            solutionId,
            solutionDisplayName ?? "",
            Environment.ProcessId,
            DateTimeOffset.UtcNow);
        ExternalAgentPairingStore.EnsurePrivateDirectory(Path.GetDirectoryName(_path)!);
        await WriteAsync(cancellationToken);
    }

    public async Task TouchAsync(CancellationToken cancellationToken)
    {
        // This check runs outside the gate, but WriteAsync checks _disposed again under the gate,
        // so a Touch racing with disposal still writes nothing.
        if (_record is null || _disposed)
            return;
        _record = _record with { LastSeenUtc = DateTimeOffset.UtcNow };
        await WriteAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_disposed)
                return;
            _disposed = true;
            // File.Delete does not throw when the file is absent, so disposing before any publish
            // is harmless.
            File.Delete(_path);
        }
        catch (IOException)
        {
            // A file that cannot be removed now is left for the bridge to skip by its process id.
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_disposed || _record is null)
                return;
            // The record is written beside the target and then moved over it, which replaces it in
            // one step instead of leaving a half-written file for a reader.
            string temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(_record, JsonOptions), cancellationToken);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names, e.g. "lastSeenUtc".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record InstanceRecord(
        string InstanceId,
        string StudioProductVersion,
        string EndpointKind,
        string EndpointAddress,
        string SolutionId,
        string SolutionDisplayName,
        int ProcessId,
        DateTimeOffset LastSeenUtc);
}
