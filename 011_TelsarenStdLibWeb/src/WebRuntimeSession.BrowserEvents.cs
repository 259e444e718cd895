using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    /// <summary>
    /// Admits one browser event for a control of the current page: its client sequence must rise,
    /// the control must be enabled and the event one the control declares (or, with no event name,
    /// a pure state update). Values named for a state property update that property; values passed
    /// to the handler become its arguments, in the declared order.
    /// </summary>
    private bool TryApplyBrowserEventState(
        WebPageSession session,
        WebControlState state,
        WebBrowserEvent evt,
        out string eventName,
        out Value[] handlerArguments,
        out WebDispatchResult rejected)
    {
        eventName = "";
        handlerArguments = [];
        rejected = WebDispatchResult.InvalidSequence();
        if (evt.ClientSequence <= session.LastClientSequence)
            return false;
        session.LastClientSequence = evt.ClientSequence;

        rejected = WebDispatchResult.InvalidEvent();
        if (evt.NavigationItemId is not null)
        {
            // Navigation gestures carry no values; the item decides what runs.
            if (state.Type != "NavigationBar" || evt.Payload.Count != 0) return false;
            eventName = evt.EventName;
            return true;
        }

        if (!state.GetProperty("Enabled").BooleanValue)
        {
            rejected = WebDispatchResult.Applied(session.ActivationId, []);
            return false;
        }

        if (evt.EventName.Length == 0)
        {
            // A state-only event: every value names a writable property of the control.
            var updates = new List<(string Name, WebPropertyValue Value)>();
            foreach (var value in evt.Payload)
            {
                var property = WebControlDescriptors.Property(state.Type, value.Name);
                if (property is null || property.IsReadonly || property.ValueKind != value.Kind) return false;
                updates.Add((property.Name, value.ToPropertyValue(property)));
            }
            foreach (var (name, value) in updates) state.SetProperty(name, value);
            return true;
        }

        var descriptor = WebControlDescriptors.Event(state.Type, evt.EventName);
        if (descriptor is null || !descriptor.AcceptsBrowserDispatch || evt.Payload.Count != descriptor.Values.Count)
            return false;
        var arguments = new List<Value>();
        var stateUpdates = new List<(string Name, WebPropertyValue Value)>();
        for (var index = 0; index < descriptor.Values.Count; index++)
        {
            var expected = descriptor.Values[index];
            var value = evt.Payload[index];
            if (!value.Name.Equals(expected.Name, StringComparison.Ordinal) || value.Kind != expected.ValueKind)
                return false;
            if (expected.StatePropertyName is { } propertyName
                && WebControlDescriptors.Property(state.Type, propertyName) is { } property)
                stateUpdates.Add((property.Name, value.ToPropertyValue(property)));
            if (expected.PassToHandler && !expected.ValidationOnly)
            {
                if (!TryToVmValue(value, out var argument)) return false;
                arguments.Add(argument);
            }
        }
        foreach (var (name, value) in stateUpdates) state.SetProperty(name, value);
        eventName = descriptor.Name;
        handlerArguments = [.. arguments];
        return true;
    }
}
