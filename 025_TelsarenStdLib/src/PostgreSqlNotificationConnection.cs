namespace Telsaren.StdLib;

/// <summary>
/// The connection a PostgreSQLNotificationListener waits on: LISTEN/UNLISTEN commands, and a
/// Notification (channel, payload, sender process id) for each NOTIFY that arrives while waiting.
/// </summary>
internal interface IPostgreSqlNotificationConnection : IDisposable
{
    event Action<string, string, int>? Notification;
    void Open();
    Task WaitAsync(CancellationToken token);
    void ExecuteChannelCommand(bool listen, string channel);
    void Close();
}
