namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the kinds of speech work.
/// </summary>
internal enum SpeechWorkKind
{
  /// <summary>
  /// The names match ISpeechBackend's SpeakAloud and SaveWave, and SpeakAloud is the zero default.
  /// </summary>
  SpeakAloud,
  SaveWave
}
