using System;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes backend that handles desktop notifications.
/// </summary>
internal interface IDesktopNotificationBackend : IAsyncDisposable
{
  /// <summary>
  /// Handlers receive a string, the same form as the identifiers passed to ShowAsync and
  /// DismissAsync.
  /// </summary>
  event System.Action<string> Clicked;
  /// <summary>
  /// Subscribe before calling ShowAsync, because plain C# events do not replay anything that was
  /// raised before a handler was attached.
  /// </summary>
  event System.Action<string> Retired;

  /// <summary>
  ///   Gets the current notification permissions and optionally, request
  ///     permission if needed.
  /// </summary>
  /// <param name="request">Whether to request a notification permission.</param>
  /// <param name="cancellation">The cancellation.</param>
  Task<DesktopNotificationPermission> GetPermissionAsync
  (
    bool request,
    CancellationToken cancellation
  );

  /// <summary>
  ///   Shows a notification.
  /// </summary>
  /// <param name="identifier">The identifier.</param>
  /// <param name="content">The content.</param>
  /// <param name="replaces">Text identifier of the notification to replace
  ///   (or "").</param>
  /// <param name="cancellation">The cancellation.</param>
  Task<DesktopNotificationResult> ShowAsync
  (
    string identifier,
    DesktopNotificationContent content,
    string replaces,
    CancellationToken cancellation
  );

  /// <summary>
  ///   Dismisses/Hides a notification with the given identifier.
  /// </summary>
  /// <param name="identifier">The text identifier of the notification.</param>
  /// <param name="cancellation">The cancellation.</param>
  /// <returns>Whether the notification was being tracked.</returns>
  Task<bool> DismissAsync(string identifier, CancellationToken cancellation);
}
