/*
 * A backend loads raw audio bytes, given with their path, into a disposable preview session. The
 * session reports its duration and position and plays, pauses, seeks by seconds and sets volume.
 * Loading accepts a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MiniAudioExNET;

namespace Telsaren.Studio.Services;

internal interface IAudioPreviewBackend
{
    Task<IAudioPreviewSession> LoadAsync(byte[] data, string path, CancellationToken cancellationToken);
}

internal interface IAudioPreviewSession : IDisposable
{
    double Duration { get; }
    double Position { get; }
    bool IsPlaying { get; }
    void Play();
    void Pause();
    void Seek(double seconds);
    void SetVolume(double volume);
}
