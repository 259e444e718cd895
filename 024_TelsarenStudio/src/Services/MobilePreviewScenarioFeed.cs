using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services;

// Only this sealed sink implements the client preview protocol. The supervisor owns its one process,
// so scenario and control frames remain serially ordered without exposing socket or Process APIs.
internal sealed class MobilePreviewScenarioFeed {
  private string _current;
  /// <summary>
  /// Capacity one with DropOldest means a slow preview process only ever receives the newest
  /// scenario; intermediate saves are discarded, never queued.
  /// </summary>
  private readonly System.Threading.Channels.Channel<string> _updates =
      System.Threading.Channels.Channel.CreateBounded<string>(
          new System.Threading.Channels.BoundedChannelOptions(1) {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
          });
  internal MobilePreviewScenarioFeed(
      MobilePreviewScenario initial) {
    // The initial scenario is queued at construction so the first SendAsync delivers it without
    // waiting for an Update.
    _current = initial.Serialize();
    _updates.Writer.TryWrite(_current);
  }
  internal event Action<MobilePreviewCommand>?
      CommandReceived;
  internal bool TryReceiveCommand(string line) {
    if (!MobilePreviewCommandWire.TryParse(
            line, out var command)) return false;
    // A successfully parsed command is reported as handled even when no handler is subscribed.
    CommandReceived?.Invoke(command);
    return true;
  }
  internal string Current => System.Threading.Volatile
      .Read(ref _current);
  // This sink carries only the latest current document. A
  // bounded channel keeps overlapping save-time updates
  // coalesced, and because the supervisor first couples the
  // layout session and this owner's latest document, the
  // session document remains the same subsequent value for
  // which the carrier exists.
  internal void Update(
      MobilePreviewScenario scenario) {
    var serialized = scenario.Serialize();
    // Identical serialized text is skipped, so re-saving an unchanged scenario sends no frame.
    if (serialized == Current) return;
    // The volatile write lets Current be read from other threads without a lock.
    System.Threading.Volatile.Write(
        ref _current, serialized);
    _updates.Writer.TryWrite(serialized);
  }
  internal async Task SendAsync(
      IMobilePreviewProcess process,
      System.Threading.CancellationToken ct) {
    // The loop ends only when ct is cancelled, since the writer is never completed here.
    await foreach (var serialized in _updates.Reader.ReadAllAsync(ct)
        .ConfigureAwait(false)) {
      await process.WriteScenarioAsync(
          serialized, ct).ConfigureAwait(false);
    }
  }
}
