/*
 * Drives script Timer objects from a TimeProvider timer whose callback posts to the execution's
 * resource scope, which raises Tick on the execution's owner thread. Each instance's TimerState
 * lives in a weak table and holds a timer while running and null while stopped. Start and Reset
 * both stop any existing timer, read Interval, and create a fresh periodic timer. Passing a
 * duration converter and time provider lets the same registration run against a controlled clock.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script Timer: while running it raises Tick on the execution's owner thread once per
/// Interval (the Duration field the VM declares; one second by default).
/// </summary>
internal static class TimerMethods
{
    private sealed class TimerState
    {
        /// <summary>
        /// Null means stopped; IsRunning and the tick callback both test this field.
        /// </summary>
        public ITimer? Timer;
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, TimerState> States = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm), null, null);

    /// <summary>
    /// durationConverter reads Interval (DurationBackend.ToTimerTimeSpan when null); timeProvider
    /// drives the ticks (the system clock when null).
    /// </summary>
    internal static void Register(
        IExecutionNativeRegistry registry,
        Func<Value, string, bool, TimeSpan>? durationConverter,
        TimeProvider? timeProvider)
    {
        var toInterval = durationConverter ?? ((value, member, allowInfinite) =>
            DurationBackend.ToTimerTimeSpan(value, member, allowInfinite, 1));
        var clock = timeProvider ?? TimeProvider.System;

        registry.RegisterNativeMethod("Timer", "Constructor", 0, (_, _) => Value.NothingValue);
        registry.RegisterNativeMethod("Timer", "Constructor", 1, (_, args) =>
        {
            // The value is stored without checks; it is converted and validated only when Start
            // runs.
            args[0].AsObject.SetField("Interval", args[1]);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Timer", "Start", 0, (execution, args) =>
        {
            Start(execution, args[0].AsObject, toInterval, clock);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("Timer", "Stop", 0, (_, args) =>
        {
            Stop(args[0].AsObject);
            return Value.NothingValue;
        });
        // Reset starts the interval again from now, running or not.
        registry.RegisterNativeMethod("Timer", "Reset", 0, (execution, args) =>
        {
            Start(execution, args[0].AsObject, toInterval, clock);
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("Timer", "IsRunning", (_, args) =>
            Value.Bool(States.TryGetValue(args[0].AsObject, out var state) && state.Timer != null));
    }

    private static void Start(ITelsarenExecution execution, TelsarenInstance instance,
        Func<Value, string, bool, TimeSpan> toInterval, TimeProvider clock)
    {
        var interval = instance.TryGetField("Interval", out var value)
            ? toInterval(value, "Timer.Interval", false)
            : TimeSpan.FromSeconds(1);
        // Stopping first makes a repeated Start a restart, so one instance never owns two timers.
        Stop(instance);
        var scope = NativeResourceScope.For(execution);
        var state = States.GetValue(instance, _ => new TimerState());
        var source = Value.Obj(instance);
        // The timer callback runs on a timer thread and only posts work; the posted action runs
        // for the owner and skips raising Tick when the timer has been cleared, which drops a tick
        // already queued when Stop ran.
        state.Timer = clock.CreateTimer(_ => scope.PostCallback(owner =>
        {
            if (state.Timer != null) ExecutionEvents.Raise(owner, source, "Timer", "Tick", default);
        }), null, interval, interval);
        scope.Track(instance, () => Stop(instance));
    }

    private static void Stop(TelsarenInstance instance)
    {
        // Leaves the state entry in place but clears its timer, so IsRunning reads false.
        if (!States.TryGetValue(instance, out var state)) return;
        state.Timer?.Dispose();
        state.Timer = null;
    }
}
