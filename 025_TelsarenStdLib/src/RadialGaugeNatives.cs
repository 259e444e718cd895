/*
 * Keeps one RadialGaugeSnapshot per script RadialGauge and exposes its fields as properties. The
 * constructor creates the state and hands the first snapshot to the host's initialise callback.
 * Each setter builds a new snapshot from the current one, stores it and reports it through
 * changed. Getters read the stored snapshot, and colours that were never assigned are asked of the
 * host through defaultColour.
 */
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The RadialGauge natives over RadialGaugeSnapshot, as MeterBarNatives does for MeterBar: the host
/// is told of the first snapshot and of each one an assignment commits.
/// </summary>
public static class RadialGaugeNatives
{
    /// <summary>
    /// A mutable holder, so the table entry can be pointed at each new immutable snapshot.
    /// </summary>
    private sealed class State { public RadialGaugeSnapshot Snapshot = new(); }
    /// <summary>
    /// Keyed weakly by instance, so a gauge's state goes away with its script object.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, State> States = new();

    /// <summary>
    /// An instance that was never constructed gets a fresh default snapshot on first access and
    /// keeps it.
    /// </summary>
    public static RadialGaugeSnapshot GetSnapshot(TelsarenInstance instance) => States.GetValue(instance, static _ => new State()).Snapshot;

    public static void Register(VM.VM vm,
        Action<TelsarenInstance, RadialGaugeSnapshot> initialise,
        Action<TelsarenInstance, RadialGaugeSnapshot> changed,
        Func<TelsarenInstance, string, uint> defaultColour)
    {
        // Add throws if the instance already has state, so the constructor must run before
        // anything reads the snapshot.
        vm.RegisterNativeMethod("RadialGauge", "Constructor", 0, (_, args) => { var instance = args[0].AsObject; var s = new State(); States.Add(instance, s); initialise(instance, s.Snapshot); return Value.NothingValue; });
        foreach (var member in RadialGaugeApi.Members.Where(m => m.Kind == WebApiMemberKind.Property))
        {
            // Copied per iteration, so each registered lambda keeps its own property name.
            var name = member.Name;
            vm.RegisterNativeProperty("RadialGauge", name, (_, args) => GetProperty(name, args[0].AsObject, defaultColour));
            vm.RegisterNativePropertySetter("RadialGauge", name, (_, args) =>
            {
                var instance = args[0].AsObject;
                var next = SetProperty(name, GetSnapshot(instance), args[1]);
                // The snapshot is stored before changed runs, so a host that reads the gauge from
                // inside the callback sees the new values.
                States.GetValue(instance, static _ => new State()).Snapshot = next;
                changed(instance, next);
                return Value.NothingValue;
            });
        }
    }

    private static Value GetProperty(string name, TelsarenInstance instance, Func<TelsarenInstance, string, uint> defaultColour)
    {
        var snapshot = GetSnapshot(instance);
        return name switch
        {
            "Minimum" => Value.Dbl(snapshot.Minimum),
            "Maximum" => Value.Dbl(snapshot.Maximum),
            "Value" => Value.Dbl(snapshot.Value),
            "StartAngle" => Value.Dbl(snapshot.StartAngle),
            "SweepAngle" => Value.Dbl(snapshot.SweepAngle),
            "Thickness" => Value.Dbl(snapshot.Thickness),
            "ShowValue" => Value.Bool(snapshot.ShowValue),
            "ValueText" => Value.Str(snapshot.ValueText),
            "Caption" => Value.Str(snapshot.Caption),
            "Thresholds" => Value.Str(snapshot.Thresholds.Text),
            "FillColour" => Value.Colour(snapshot.FillColour ?? defaultColour(instance, name)),
            "TrackColour" => Value.Colour(snapshot.TrackColour ?? defaultColour(instance, name)),
            "TextColour" => Value.Colour(snapshot.TextColour ?? defaultColour(instance, name)),
            _ => throw RangeColourRules.Invalid($"Unknown RadialGauge property {name}."),
        };
    }

    /// <summary>
    /// Strings and colours go by name to WithText and WithColour, and ShowValue is copied directly.
    /// Every other name, such as Minimum or SweepAngle, goes to WithNumber with the value read as a
    /// number.
    /// </summary>
    private static RadialGaugeSnapshot SetProperty(string name, RadialGaugeSnapshot snapshot, Value value) => name switch
    {
        "Caption" or "ValueText" or "Thresholds" => snapshot.WithText(name, value.AsString),
        "FillColour" or "TrackColour" or "TextColour" => snapshot.WithColour(name, (uint)value.AsColour),
        "ShowValue" => snapshot with { ShowValue = value.AsBool },
        _ => snapshot.WithNumber(name, value.AsNumber),
    };
}
