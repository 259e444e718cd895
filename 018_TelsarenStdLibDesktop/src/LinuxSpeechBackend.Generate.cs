using System.Runtime.InteropServices;

namespace Telsaren.StdLib.Desktop;

internal sealed partial class LinuxSpeechBackend
{
    /// <summary>
    /// Runs the engine over the text with the request's voice and rate, each generated chunk going
    /// to the session (played or written); a cancelled or failed session ends with its error.
    /// </summary>
    private unsafe void Generate(LinuxSpeechSession session, SpeechRequest request, CancellationToken cancellation)
    {
        var engine = EnsureEngine();
        session.SampleRate = _sampleRate;
        var config = new SherpaOnnxGenerationConfig
        {
            SilenceScale = 0.2f,
            Speed = (float)request.SpeakingRate,
            Sid = VoiceIndex(request.Voice),
        };
        var text = Utf8Pointer(request.Text);
        var handle = GCHandle.Alloc(session);
        try
        {
            var audio = SherpaOnnxOfflineTtsGenerateWithConfig(engine, text, ref config, &OnChunk, GCHandle.ToIntPtr(handle));
            if (audio != nint.Zero) SherpaOnnxDestroyOfflineTtsGeneratedAudio(audio);
        }
        finally
        {
            handle.Free();
            Marshal.FreeHGlobal(text);
        }
        cancellation.ThrowIfCancellationRequested();
        if (session.Failed) throw new SpeechBackendException("The generated speech could not be played or written.");
    }

    [DllImport("libsherpa-onnx-c-api", EntryPoint = "SherpaOnnxOfflineTtsGenerateWithConfig", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe nint SherpaOnnxOfflineTtsGenerateWithConfig(
        nint tts, nint text, ref SherpaOnnxGenerationConfig config,
        delegate* unmanaged<nint, int, float, nint, int> callback, nint argument);
}
