using Telsaren.Compiler;

namespace Telsaren.StdLib.Web.Controls;

public static partial class WebControlDescriptors
{
    /// <summary>Members of the enumerations that control properties take (the ones WebStdLib registers).</summary>
    // Built on first use: the catalogue (WebControlDescriptors.Lookup.cs) is made by an initializer that may
    // run before this file's.
    private static Dictionary<string, string[]>? enumMembers;
    private static Dictionary<string, string[]> EnumMembers => enumMembers ??= new(StringComparer.Ordinal)
    {
        ["ButtonStyle"] = ["Primary", "Secondary", "Destructive"],
        ["TextAlignment"] = ["Left", "Centre", "Right"],
        ["Orientation"] = ["Horizontal", "Vertical"],
        ["ImageStretch"] = ["None", "Fill", "Uniform", "UniformToFill"],
        ["SelectionMode"] = ["Single", "Multiple"],
        ["MouseCursor"] = ["Default", "Arrow", "IBeam", "Hand", "Crosshair", "SizeNS", "SizeWE", "SizeAll", "Wait", "No", "None"],
        ["ChartType"] = ["Bar", "HorizontalBar", "Line", "Pie", "Doughnut", "Scatter", "StackedBar", "StackedHorizontalBar"],
        ["SymbolPosition"] = ["Leading", "Trailing", "Above", "Below"],
    };

    /// <summary>
    /// Builds the runtime catalogue from the language's Web control catalogue
    /// (<see cref="WebControlApiDescriptors"/>): one descriptor per control, in that order (a base
    /// before the controls that inherit it), with its properties and events. MarkdownViewer,
    /// TreeView and ListBox add their own property lists.
    /// </summary>
    private static IReadOnlyList<WebControlDescriptor> CreateCatalogue()
    {
        var descriptors = new List<WebControlDescriptor>();
        var paletteOrder = 0;
        foreach (var api in WebControlApiDescriptors.All)
        {
            var special = api.Name switch
            {
                "MarkdownViewer" => MarkdownViewerProperties(),
                "TreeView" => TreeViewProperties(),
                "ListBox" => ListBoxProperties(),
                _ => [],
            };
            var properties = special.ToList();
            foreach (var member in api.Members.Where(member => member.Kind == WebApiMemberKind.Property))
            {
                if (properties.Any(property => property.Name.Equals(member.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                properties.Add(Property(member));
            }
            var events = api.Members
                .Where(member => member.Kind == WebApiMemberKind.Event)
                .Select(member => new WebControlEventDescriptor(
                    member.Name,
                    StateValues(api.Name, member.Name).Concat(member.Parameters.Select(parameter => new WebControlEventValueDescriptor(
                        parameter.Name, ValueKind(parameter.Type), null, PassToHandler: true))).ToArray(),
                    member.AllowsAsyncHandler,
                    member.ExecutionSide != WebApiExecutionSide.Client))
                .ToArray();
            var isPalette = !api.IsAbstract && Enum.TryParse<WebControlPreviewKind>(api.Name, out _);
            var preview = isPalette ? Enum.Parse<WebControlPreviewKind>(api.Name) : WebControlPreviewKind.Label;
            var (slotKind, slots, minimum, maximum, initial) = api.Name switch
            {
                "GroupBox" => (WebControlSlotKind.Fixed, new[] { "Content" }, 1, 1, 1),
                "ContainerControl" => (WebControlSlotKind.Fixed, new[] { "Content" }, 0, 1, 1),
                "TabPanel" => (WebControlSlotKind.IndexedTabs, Array.Empty<string>(), 1, 32, 2),
                "PagePanel" => (WebControlSlotKind.IndexedPages, Array.Empty<string>(), 1, 32, 2),
                _ => (WebControlSlotKind.None, Array.Empty<string>(), 0, 0, 0),
            };
            var (columns, rows) = Size(api.Name);
            descriptors.Add(new WebControlDescriptor(
                api.Name,
                api.BaseTypeName ?? "Object",
                api.IsAbstract,
                isPalette ? "Controls" : "",
                isPalette ? paletteOrder++ : 0,
                preview,
                new WebControlDefaultPlacement(Math.Min(columns, 4), rows),
                new WebControlDefaultPlacement(Math.Min(columns, 8), rows),
                new WebControlDefaultPlacement(columns, rows),
                properties,
                events,
                slots,
                minimum,
                maximum,
                slotKind,
                initial,
                DefaultTabStop: api.Name is "Label" or "Separator" or "Spinner" or "ProgressBar" or "MeterBar"
                    or "RadialGauge" or "GroupBox" or "ImageViewer" ? false : null,
                IsPaletteControl: isPalette));
        }
        return descriptors;
    }

    /// <summary>
    /// The browser's own state an event carries before its handler's arguments: the text of a
    /// field when it changes or is committed, a check box's state, a slider's value. They update
    /// the control's property and are not passed to the handler.
    /// </summary>
    private static IEnumerable<WebControlEventValueDescriptor> StateValues(string typeName, string eventName)
        => (typeName, eventName) switch
        {
            ("TextField" or "TextArea", "TextChanged" or "TextCommitted")
                => [new WebControlEventValueDescriptor("Text", WebControlValueKind.String, "Text")],
            ("CheckBox", "CheckedChanged")
                => [new WebControlEventValueDescriptor("Checked", WebControlValueKind.Boolean, "Checked")],
            ("Slider", "ValueChanged" or "ValueCommitted")
                => [new WebControlEventValueDescriptor("Value", WebControlValueKind.Double, "Value")],
            _ => [],
        };

    /// <summary>The default size in grid cells (of twelve columns) a new control takes.</summary>
    private static (int Columns, int Rows) Size(string typeName) => typeName switch
    {
        "Label" or "Link" or "Button" or "CheckBox" or "RadioButton" or "Spinner" => (3, 1),
        "Separator" or "ProgressBar" or "MeterBar" or "Slider" => (6, 1),
        "TextArea" or "MarkdownViewer" or "ListBox" or "TreeView" or "Canvas" or "Chart" or "PDFViewer"
            or "GroupBox" or "TabPanel" or "PagePanel" or "ImageViewer" => (12, 6),
        "NavigationBar" => (12, 1),
        _ => (4, 1),
    };

    private static WebControlPropertyDescriptor Property(WebApiMemberDescriptor member)
    {
        var kind = ValueKind(member.Type);
        var enumMembers = kind == WebControlValueKind.Enum ? EnumValues(member.Type.Name) : null;
        var layoutName = char.ToLowerInvariant(member.Name[0]) + member.Name[1..];
        return new WebControlPropertyDescriptor(
            member.Name,
            layoutName,
            kind,
            EditorKind(kind, member.Type.Name),
            _ => DefaultValue(member.Name, kind, enumMembers),
            // The name is the control's own layout attribute, not one of its properties.
            isLayoutProperty: !member.IsReadonly && kind != WebControlValueKind.Object && member.Name != "Name",
            // Object-valued properties (Tag, Parent…) stay on the server; the browser gets typed values only.
            isRenderProperty: kind != WebControlValueKind.Object,
            allowedEnumValues: enumMembers,
            enumTypeName: enumMembers is null ? null : member.Type.Name,
            isReadonly: member.IsReadonly,
            // An unset text colour is the theme's text colour.
            usesThemeForegroundWhenUnset: member.Name == "TextColour",
            inspectorSection: InspectorSection(member.Name, kind),
            inspectorLabel: member.Name);
    }

    /// <summary>The Studio inspector's section of a property, by what it sets (the sections the inspector orders).</summary>
    private static string InspectorSection(string name, WebControlValueKind kind) => name switch
    {
        "Name" => "Identity",
        "Left" or "Top" or "Width" or "Height" or "LockLeft" or "LockTop" or "LockRight" or "LockBottom" => "Positioning",
        "FontSize" or "FontName" or "Bold" or "Italic" or "Underline" => "Typography",
        "Opacity" or "ToolTip" or "MouseCursor" or "Enabled" or "Visible" => "Appearance",
        "TabStop" or "TabIndex" or "AllowFocus" or "AllowFocusRing" => "Focus",
        _ when name.StartsWith("Accessib", StringComparison.Ordinal) => "Accessibility",
        _ when kind == WebControlValueKind.Colour => "Colours",
        _ => "Content",
    };

    private static IReadOnlyList<string> EnumValues(string typeName)
        => typeName == "SystemSymbol" ? SystemSymbolNames
            : EnumMembers.TryGetValue(typeName, out var members) ? members : [];

    private static WebControlValueKind ValueKind(TypeSymbol type) => type.Name switch
    {
        "String" => WebControlValueKind.String,
        "Boolean" => WebControlValueKind.Boolean,
        "Integer" => WebControlValueKind.Integer,
        "Double" => WebControlValueKind.Double,
        "Colour" => WebControlValueKind.Colour,
        "DateTime" => WebControlValueKind.Date,
        "Control" => WebControlValueKind.ControlReference,
        _ when EnumMembers.ContainsKey(type.Name) || type.Name == "SystemSymbol" => WebControlValueKind.Enum,
        _ => WebControlValueKind.Object,
    };

    private static WebControlPropertyEditorKind EditorKind(WebControlValueKind kind, string typeName) => kind switch
    {
        WebControlValueKind.Boolean => WebControlPropertyEditorKind.Boolean,
        WebControlValueKind.Integer => WebControlPropertyEditorKind.Integer,
        WebControlValueKind.Double => WebControlPropertyEditorKind.Double,
        WebControlValueKind.Colour => WebControlPropertyEditorKind.Colour,
        WebControlValueKind.Date => WebControlPropertyEditorKind.Date,
        WebControlValueKind.ControlReference => WebControlPropertyEditorKind.ControlReference,
        WebControlValueKind.Enum when typeName == "SystemSymbol" => WebControlPropertyEditorKind.SystemSymbol,
        WebControlValueKind.Enum => WebControlPropertyEditorKind.Enum,
        _ => WebControlPropertyEditorKind.Text,
    };

    /// <summary>
    /// A new control is enabled, visible, opaque and a tab stop, its text at the browser's 16px;
    /// other numbers start at zero, text empty, colours unset and enumerations at their first member.
    /// </summary>
    private static WebPropertyValue DefaultValue(string name, WebControlValueKind kind, IReadOnlyList<string>? enumMembers) => kind switch
    {
        WebControlValueKind.Boolean => WebPropertyValue.Boolean(name is "Enabled" or "Visible" or "TabStop"),
        WebControlValueKind.Integer => WebPropertyValue.Integer(0),
        WebControlValueKind.Double => WebPropertyValue.Double(name switch { "Opacity" => 1, "FontSize" => 16, _ => 0 }),
        // Fully transparent stands for "no colour set" (the theme's own colour).
        WebControlValueKind.Colour => WebPropertyValue.Colour("#00000000"),
        WebControlValueKind.Date => WebPropertyValue.Date(""),
        WebControlValueKind.ControlReference => WebPropertyValue.NoControlReference(),
        WebControlValueKind.Enum when enumMembers is { Count: > 0 } => WebPropertyValue.Enum(
            enumMembers.Contains("None") && name != "MouseCursor" ? "None" : enumMembers[0], enumMembers),
        WebControlValueKind.String => WebPropertyValue.String(""),
        _ => WebPropertyValue.Object(),
    };
}
