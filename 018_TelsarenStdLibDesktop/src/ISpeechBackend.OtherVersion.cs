/*
 * Defines a disposable speech engine that lists and checks voices. It either speaks a request
 * through a playback pump or saves it to a wave file, and both operations take a cancellation
 * token.
 */
namespace Telsaren.StdLib.Desktop;

internal enum SpeechWorkKind
{
    SpeakAloud,
    SaveWave
}

internal interface ISpeechBackend : IDisposable
{
    bool IsEngineAvailable { get; }

    IReadOnlyList<string> GetVoices();

    bool IsValidVoice(string name);

    void SpeakAloud(
        SpeechRequest request,
        SpeechPlaybackPump playback,
        CancellationToken cancellation);

    void SaveWave(
        SpeechRequest request,
        string path,
        CancellationToken cancellation);
}
