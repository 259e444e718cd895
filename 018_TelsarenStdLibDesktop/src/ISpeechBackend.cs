using System;
using System.Collections.Generic;
using System.Threading;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Represents the speech playback backend for Telsaren.
/// </summary>
internal interface ISpeechBackend : IDisposable
{
  /// <summary>
  ///   Gets a flag indicating the availability of a speech backend.
  /// </summary>
  bool IsEngineAvailable
  {
    // The interface offers no way to start an engine, so this flag can only be queried. SpeakAloud
    // and SaveWave take the same SpeechRequest and cancellation, so one request can either be
    // played aloud or written out as a WAV file.
    get;
  }

  /// <summary>
  ///   Gets an enumerable of available voices.
  /// </summary>
  /// <returns>An enumerable of voice names.</returns>
  IReadOnlyList<string> GetVoices();

  /// <summary>
  ///   Predicates whether the given voice name is a "valid" voice.
  /// </summary>
  /// <param name="name">The voice name to validate.</param>
  /// <returns>Whether the voice is valid.</returns>
  bool IsValidVoice
  (
    string name
  );

  /// <summary>
  ///   Performs the playback of speech from an abstracted speech
  ///     request.
  /// </summary>
  /// <param name="request">The speech request.</param>
  /// <param name="playback">The playback pump instance to set up
  ///   playback buffers.</param>
  /// <param name="cancellation">The cancellation.</param>
  void SpeakAloud
  (
    SpeechRequest request,
    SpeechPlaybackPump playback,
    CancellationToken cancellation
  );

  /// <summary>
  ///   Saves PCM audio to disk as WAV.
  /// </summary>
  /// <param name="request">The speech request.</param>
  /// <param name="path">The output path to write.</param>
  /// <param name="cancellation">The cancellation.</param>
  void SaveWave
  (
    SpeechRequest request,
    string path,
    CancellationToken cancellation
  );
}
