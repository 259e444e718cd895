/*
 * Exposes a SpeechSynthesiser class to Telsaren programs and ties each instance to native speech
 * state. Register declares the class, its five events and its native methods and properties. The
 * constructor pairs each object with a SpeechSynthesiserState built from its VM's backend factory,
 * and every other member finds that state through GetState. States are held weakly per object,
 * while ActiveStates holds strong references so that Shutdown can close the live synthesisers of
 * one VM or of all VMs.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

using VM = Telsaren.VM.VM;

internal enum SpeechWorkKind { SpeakAloud, SaveWave }

internal sealed class SpeechWorkItem
{
    internal SpeechWorkKind Kind;
    internal string Text = "";
    internal string Voice = "";
    internal double SpeakingRate = 1.0;
    internal double Volume = 1.0;
    internal string? Path;
    internal bool TaskMode;
    internal IExecutionNativeOperation? Operation;
    internal long Generation;
    /// <summary>
    /// Each work item owns its own source, so cancelling one request leaves the others untouched.
    /// </summary>
    internal readonly CancellationTokenSource Cancellation = new();
}

internal static partial class SpeechSynthesiserMethods
{
    internal static readonly string[] EventNames =
        ["SpeakStarted", "SpeakCompleted", "SpeakError", "SaveCompleted", "SaveError"];
    /// <summary>
    /// Keyed weakly on the script object, so an entry goes away with the object and does not keep
    /// it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, SpeechSynthesiserState> States = new();
    private static readonly ConditionalWeakTable<VM, BackendFactory> Factories = new();
    /// <summary>
    /// Unlike States, this holds strong references until RemoveActive, so Shutdown can reach
    /// synthesisers the script no longer refers to.
    /// </summary>
    private static readonly HashSet<SpeechSynthesiserState> ActiveStates = [];
    private static readonly object ActiveGate = new();

    /// <summary>
    /// One per VM, created on first use with the platform default.
    /// </summary>
    private sealed class BackendFactory { internal Func<ISpeechBackend> Create = CreatePlatformBackend; }

    /// <summary>
    /// Any operating system that is neither macOS nor Windows gets the Linux backend.
    /// </summary>
    private static ISpeechBackend CreatePlatformBackend() =>
        OperatingSystem.IsMacOS() ? new MacSpeechBackend() :
        OperatingSystem.IsWindows() ? new WindowsSpeechBackend() : new LinuxSpeechBackend();

    /// <summary>Replaces the engine for new synthesisers.</summary>
    internal static void SetBackendFactory(VM vm, Func<ISpeechBackend>? factory) =>
        Factories.GetOrCreateValue(vm).Create = factory ?? CreatePlatformBackend;

    public static void Register(VM vm)
    {
        var cls = new TelsarenClass("SpeechSynthesiser");
        // Inheritance from Object is skipped when the VM has no such global.
        if (vm.TryGetGlobal("Object", out var obj))
            cls.InheritFrom(obj.AsClass);
        foreach (var name in EventNames)
            cls.DeclareEvent(name);
        vm.RegisterBuiltInClass(cls);

        vm.RegisterNativeMethod("SpeechSynthesiser", "Constructor", 0, (v, args) =>
        {
            // Errors is set before the backend is created, so the field exists even if that
            // creation throws.
            args[0].AsObject.SetField("Errors", v.CreateArray());
            var state = new SpeechSynthesiserState(v, args[0].AsObject, Factories.GetOrCreateValue(v).Create());
            // ConditionalWeakTable.Add throws when the key is already present, so running
            // Constructor twice on one object fails here.
            States.Add(args[0].AsObject, state);
            lock (ActiveGate) ActiveStates.Add(state);
            // Disposing the script object closes its state.
            v.RegisterObjectDisposer(args[0].AsObject, (_, _) => state.Close());
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("SpeechSynthesiser", "Speak", 1, (v, args) =>
        {
            // The blocking forms discard StartWork's result and return Nothing, while the Async
            // forms hand that result back to the script.
            StartWork(v, args, SpeechWorkKind.SpeakAloud, taskMode: false);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("SpeechSynthesiser", "SpeakAsync", 1, (v, args) =>
            StartWork(v, args, SpeechWorkKind.SpeakAloud, taskMode: true));
        vm.RegisterNativeMethod("SpeechSynthesiser", "SaveToWavFile", 2, (v, args) =>
        {
            StartWork(v, args, SpeechWorkKind.SaveWave, taskMode: false);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("SpeechSynthesiser", "SaveToWavFileAsync", 2, (v, args) =>
            StartWork(v, args, SpeechWorkKind.SaveWave, taskMode: true));
        vm.RegisterNativeMethod("SpeechSynthesiser", "Stop", 0, (_, args) =>
        {
            GetState(args[0]).RequestStop();
            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("SpeechSynthesiser", "Voices", (v, args) =>
        {
            var voices = GetState(args[0]).Backend.GetVoices();
            return v.CreateArray(voices.Select(Value.Str).ToList());
        });
        vm.RegisterNativeProperty("SpeechSynthesiser", "IsEngineAvailable", (_, args) =>
            Value.Bool(GetState(args[0]).Backend.IsEngineAvailable));
        vm.RegisterNativeProperty("SpeechSynthesiser", "IsSpeaking", (_, args) =>
            Value.Bool(GetState(args[0]).IsSpeaking));
        vm.RegisterNativeProperty("SpeechSynthesiser", "Voice", (_, args) =>
            Value.Str(GetState(args[0]).Voice));
        vm.RegisterNativePropertySetter("SpeechSynthesiser", "Voice", (_, args) =>
        {
            GetState(args[0]).Voice = ConfigHelpers.ExpectString("Voice", args[1]);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("SpeechSynthesiser", "SpeakingRate", (_, args) =>
            Value.Dbl(GetState(args[0]).SpeakingRate));
        vm.RegisterNativePropertySetter("SpeechSynthesiser", "SpeakingRate", (_, args) =>
        {
            // Only finiteness is checked here; no range is enforced on rate or volume at this
            // point.
            GetState(args[0]).SpeakingRate = ConfigHelpers.ExpectFinite("SpeakingRate", args[1]);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("SpeechSynthesiser", "Volume", (_, args) =>
            Value.Dbl(GetState(args[0]).Volume));
        vm.RegisterNativePropertySetter("SpeechSynthesiser", "Volume", (_, args) =>
        {
            GetState(args[0]).Volume = ConfigHelpers.ExpectFinite("Volume", args[1]);
            return Value.NothingValue;
        });
    }

    internal static SpeechSynthesiserState GetState(Value receiver)
    {
        if (!States.TryGetValue(receiver.AsObject, out var state))
            throw Invalid("has not been initialised.");
        return state;
    }

    internal static void Shutdown(VM? vm)
    {
        SpeechSynthesiserState[] active;
        // The set is copied under the lock and closed outside it, so Close never runs while
        // ActiveGate is held and the set may change during the loop.
        lock (ActiveGate) active = [.. ActiveStates];
        foreach (var state in active)
            if (vm == null || state.BelongsTo(vm))
                state.Close();
    }

    internal static void RemoveActive(SpeechSynthesiserState state)
    {
        lock (ActiveGate) ActiveStates.Remove(state);
    }

    /// <summary>
    /// The message is prefixed with the class name and reported as an invalid-argument error with
    /// no source location.
    /// </summary>
    internal static RuntimeError Invalid(string message) =>
        new("SpeechSynthesiser " + message, SourceLocation.None, ErrorCategory.InvalidArgument);
}
