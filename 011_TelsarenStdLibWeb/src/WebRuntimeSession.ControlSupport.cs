using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    /// <summary>The longest String a control's Tag holds.</summary>
    internal const int MaximumControlTagLength = 256;

    /// <summary>Properties that make up a choice control's state (its rows, selection and enabled rows).</summary>
    private static readonly string[] ChoiceStateProperties = ["Rows", "RowCount", "SelectedRowIndex", "SelectedRowText", "RowEnabled"];

    /// <summary>Sets a new control up as a control of <paramref name="typeName"/>, with its declared defaults.</summary>
    internal void InitialiseControl(TelsarenInstance instance, string typeName)
    {
        var state = GetOrCreateState(instance);
        if (!state.Type.Equals(typeName, StringComparison.OrdinalIgnoreCase))
            state.Initialise(typeName);
    }

    internal TelsarenInstance? GetParent(TelsarenInstance? instance)
        => instance is null ? null : GetOrCreateState(instance).Parent;

    /// <summary>No control of this version runs an appearance state machine.</summary>
    internal bool HasActiveFsm(WebControlState state) => false;

    internal static void RecordActiveAppearanceMutation(string source, string typeName, string propertyName)
        => System.Diagnostics.Debug.WriteLine($"{source}: {typeName}.{propertyName} changed directly.");

    /// <summary>Sends the browser every rendered property of the control again.</summary>
    internal void RequestControlRefresh(TelsarenInstance instance)
    {
        var state = GetOrCreateState(instance);
        foreach (var property in WebControlDescriptors.Properties(state.Type, renderOnly: true))
            EnqueuePropertyPatchForActiveControl(instance, property.Name, state.GetProperty(property.Name));
    }

    internal void SetSupportBackingAppearance(TelsarenInstance instance, string propertyName, bool value)
    {
        var state = GetOrCreateState(instance);
        state.SetProperty(propertyName, WebPropertyValue.Boolean(value));
        EnqueuePropertyPatchForActiveControl(instance, propertyName, state.GetProperty(propertyName));
    }

    /// <summary>Sends the browser a choice control's rows and selection.</summary>
    internal void EnqueueChoiceStatePatches(WebControlState state)
    {
        if (state.Instance is not { } instance) return;
        foreach (var name in ChoiceStateProperties)
        {
            if (WebControlDescriptors.Property(state.Type, name) is not null)
                EnqueuePropertyPatchForActiveControl(instance, name, state.GetProperty(name));
        }
    }

    internal void RequestSearchFieldClear(TelsarenInstance instance)
    {
        var state = GetOrCreateState(instance);
        state.SetProperty("Text", WebPropertyValue.String(""));
        EnqueuePropertyPatchForActiveControl(instance, "Text", state.GetProperty("Text"));
    }

    /// <summary>Keeps a TextArea's selection inside its text after the text changed.</summary>
    internal void SynchroniseTextAreaCursorState(WebControlState state)
    {
        if (WebControlDescriptors.Property(state.Type, "SelectionStart") is null) return;
        var length = state.GetProperty("Text").StringValue.Length;
        var start = Math.Clamp(state.GetProperty("SelectionStart").IntegerValue, 0, length);
        var selected = Math.Clamp(state.GetProperty("SelectionLength").IntegerValue, 0, length - start);
        state.SetProperty("SelectionStart", WebPropertyValue.Integer(start));
        state.SetProperty("SelectionLength", WebPropertyValue.Integer(selected));
    }

    /// <summary>Recomputes a text control's selected text from its text and selection.</summary>
    internal void RecalculateTextFieldMetrics(TelsarenInstance instance, WebControlState state)
    {
        if (WebControlDescriptors.Property(state.Type, "SelectedText") is null) return;
        var text = state.GetProperty("Text").StringValue;
        var start = (int)Math.Clamp(state.GetProperty("SelectionStart").IntegerValue, 0, text.Length);
        var length = (int)Math.Clamp(state.GetProperty("SelectionLength").IntegerValue, 0, text.Length - start);
        state.SetProperty("SelectedText", WebPropertyValue.String(text.Substring(start, length)));
    }

    /// <summary>
    /// A value a control keeps on the script's behalf (a row's tag): plain data or an object, never
    /// code or a runtime handle.
    /// </summary>
    internal static void ValidateOpaqueValue(Value value)
    {
        if (value.IsCallable || value.IsIterator || value.IsTask || value.IsRef)
            throw new RuntimeError("A control tag must be a plain value or an object.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
    }
}
