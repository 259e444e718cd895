/*
 * Holds the case-insensitive set of Desktop control base types that have inspector metadata, and a
 * guard that rejects any other base type by throwing before the control is inspected.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Services.Inspectors;

/// <summary>
/// Exact Desktop inspector metadata targets.
/// </summary>
internal static class DesktopInspectorTargets
{
    /// <summary>
    /// Verifies that inspector metadata is registered for a Desktop control base type.
    /// </summary>
    internal static void Validate(string baseType)
    {
        // The lookup uses the set's OrdinalIgnoreCase comparer, so "button" passes as well as
        // "Button". Any name outside the set throws InvalidOperationException naming the type.
        if (!BuiltIns.Contains(baseType))
            throw new InvalidOperationException(
                $"No Desktop inspector metadata is registered for base type '{baseType}'. " +
                $"Register its descriptors and editor bindings before inspecting this control.");
    }

    /// <summary>
    /// Besides the concrete controls, the set also includes the general ContainerControl and
    /// Control bases. As a static auto-property initialiser, it is built once for the type and
    /// shared by every caller.
    /// </summary>
    internal static IReadOnlySet<string> BuiltIns { get; } = new HashSet<string>(
    [
        "AudioPlayer", "Button", "Calendar", "Canvas", "Chart", "CheckBox", "ColourPicker",
        "ComboBox", "DateTimePicker", "GameCanvas", "GroupBox", "HTMLViewer",
        "ImageViewer", "Label", "Link", "ListBox", "MarkdownViewer", "MeterBar",
        "NumericTextField", "PagePanel", "PDFViewer", "PopupMenu", "ProgressBar",
        "RadialGauge", "RadioButton", "RadioButtonGroup", "ScrollBox", "SearchField",
        "SegmentedButton", "Separator", "ShapeControl", "Slider", "Spinner", "Splitter",
        "TabPanel", "TagField", "TextArea", "TextField", "TimePicker", "Timer",
        "ToggleButton", "TreeView", "VideoPlayer", "ContainerControl", "Control"], StringComparer.OrdinalIgnoreCase);
}
