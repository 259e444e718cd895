using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Telsaren.StdLib.Desktop;

internal static partial class VideoPlayerMethods
{
    internal sealed partial class VideoPlayerState
    {
        /// <summary>Whether the transport buttons show their captions or icons.</summary>
        internal VideoPlayerControlStyle ControlStyle = VideoPlayerControlStyle.Text;

        /// <summary>A transport button's face: its caption, or with icons its glyph, the caption becoming its tooltip.</summary>
        private static string Face(Button button, string caption, string glyph, bool icons)
        {
            ToolTip.SetTip(button, icons ? caption : null);
            AutomationProperties.SetName(button, caption);
            return icons ? glyph : caption;
        }

        /// <summary>
        /// Starts loading a source: a new generation, Loading, and the backend (made on first use,
        /// its view made and placed in the player on the UI thread) opening it within 30 seconds. A local file or resource
        /// that does not exist fails at once with missingError; a backend that cannot be made
        /// fails with BackendUnavailable.
        /// </summary>
        private void Begin(VideoMediaSource source, string sourceText, string resourceName, VideoPlaybackError missingError)
        {
            var oldPosition = PositionMilliseconds; var oldDuration = DurationMilliseconds;
            Generation++;
            var generation = Generation;
            CancelLoad();
            _wantPlay = AutoPlay; _wantStopped = _loaded = _started = false;
            _backend?.Clear();
            Source = sourceText; ResourceName = resourceName; ResetMetadata();
            if (!ChangeState(VideoPlaybackState.Loading) || !FireMetadataReset(oldPosition, oldDuration, generation)) return;
            if (!source.IsUrl && !File.Exists(source.Location))
            {
                Fail(missingError, missingError == VideoPlaybackError.ResourceNotFound
                    ? "The video resource is missing or was not deployed."
                    : "The video file does not exist.");
                return;
            }
            if (_backend == null)
            {
                try { _backend = ControlState == null ? throw new InvalidOperationException("The player has no view.") : Dispatcher.UIThread.Invoke(BackendFactory); }
                catch (Exception error)
                {
                    Fail(VideoPlaybackError.BackendUnavailable, error.Message);
                    return;
                }
                _backend.Report += Receive;
                var view = _backend.View;
                Dispatcher.UIThread.Post(() => { if (!Released && _surface != null) _surface.Child = view; });
            }
            _backend.Configure(Volume, Muted, Stretch);
            var loading = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            _loading = loading;
            _ = Open(source, generation, loading.Token);
        }
    }
}
