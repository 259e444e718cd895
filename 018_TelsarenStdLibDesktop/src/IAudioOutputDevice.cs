namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes a running audio device's player controls.
/// </summary>
internal interface IAudioOutputDevice : System.IDisposable
{
  /// <summary>
  ///   Gets the output device's playback state.
  /// </summary>
  bool IsPlaying
  {
    // The interface has no setter for this, so Start and Stop are the only ways it offers to
    // change playback.
    get;
  }

  /// <summary>
  ///   Starts, or resumes, playback.
  /// </summary>
  void Start();

  /// <summary>
  ///   Stops playback.
  /// </summary>
  void Stop();
}
