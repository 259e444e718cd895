using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

using VM = Telsaren.VM.VM;

internal static partial class SpeechSynthesiserMethods
{
    /// <summary>
    /// Queues a speak or save request with the synthesiser's current voice, rate and volume; the
    /// Async forms give the request's Task.
    /// </summary>
    private static Value StartWork(VM vm, ReadOnlySpan<Value> args, SpeechWorkKind kind, bool taskMode)
    {
        var state = GetState(args[0]);
        var item = new SpeechWorkItem
        {
            Kind = kind,
            Text = ConfigHelpers.ExpectString("text", args[1]),
            Voice = state.Voice,
            SpeakingRate = Math.Clamp(state.SpeakingRate, 0.5, 2.0),
            Volume = Math.Clamp(state.Volume, 0.0, 1.0),
            Path = kind == SpeechWorkKind.SaveWave ? FullPath(ConfigHelpers.ExpectString("path", args[2])) : null,
            TaskMode = taskMode,
        };
        state.Enqueue(vm, item);
        return taskMode ? item.Operation!.BorrowedTask : Value.NothingValue;
    }

    private static string FullPath(string path)
    {
        try { return System.IO.Path.GetFullPath(path); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw Invalid($"cannot save to '{path}': {error.Message}");
        }
    }

    /// <summary>The checks the synthesiser's settings make on the values assigned to them.</summary>
    private static class ConfigHelpers
    {
        internal static string ExpectString(string name, Value value) =>
            value.IsString ? value.AsString : throw Invalid($"{name} requires a String.");

        internal static double ExpectFinite(string name, Value value) =>
            (value.IsInt || value.IsDouble) && double.IsFinite(value.AsNumber) ? value.AsNumber : throw Invalid($"{name} requires a finite number.");
    }
}
