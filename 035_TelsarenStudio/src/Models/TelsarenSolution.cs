/*
 * Builds the source text of a web page's initialiser from a WebPageLayoutDocument, appending every
 * line to one StringBuilder. GenerateWebPageLayoutCode declares properties for controls,
 * navigation items and components, then emits a guarded initialiser. That initialiser constructs
 * every control first. The helpers then emit collections and list box columns, then property
 * values, then cross-control references, then event handlers, in that order. An AddHandler line is
 * emitted only when the user source declares the matching method. WebPropertyLiteral and the date,
 * time and double formatters turn stored values into source literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// guardPropertyName names a Boolean that makes the initialiser run its body once. When
    /// isNavigationDefinition is set, the page itself is the navigation bar, so its first control
    /// is addressed as Self.
    /// </summary>
    private static string GenerateWebPageLayoutCode(
        WebPageLayoutDocument document,
        string userSource,
        string initialiserMethodName,
        string guardPropertyName,
        string timerCleanupMethodName,
        bool emitParameterlessConstructor,
        bool isNavigationDefinition = false)
    {
        var sb = new StringBuilder();
        // The user's declared method names decide which AddHandler lines appear, so no handler is
        // wired to a method that does not exist.
        var declaredMethods = WebHandlerSource.DeclaredMethodNames(userSource);
        // The controls come in pre-order, each passed through DeepClone. The Self rename below
        // changes this array's element, while the handler prefix later reads the name from
        // document.Controls[0].
        var controls = document.ControlsPreOrder().Select(control => control.DeepClone()).ToArray();

        // Recurses depth-first, so each child is constructed and configured before it is added to
        // its parent. Separators skip the text, link, symbol and placement lines, and the other
        // settings are written only when they differ from the plain case.
        void InitialiseNavigationItem(WebNavigationBarItemModel item)
        {
            sb.AppendLine($"{item.Name} = New {item.Type}()");
            sb.AppendLine($"{item.Name}.Name = \"{EscapeString(item.Name)}\"");
            if (item.IsSeparator == false)
            {
                sb.AppendLine($"{item.Name}.Text = \"{EscapeString(item.Text)}\"");
                if (item.URL.Length != 0) sb.AppendLine($"{item.Name}.URL = \"{EscapeString(item.URL)}\"");
                if (item.TargetWebPageClass != null) sb.AppendLine($"{item.Name}.WebPage = \"{EscapeString(item.TargetWebPageClass)}\"");
                if (item.Symbol != "None") sb.AppendLine($"{item.Name}.Symbol = SystemSymbol.{item.Symbol}");
                if (item.Placement == WebNavigationBarItemPlacement.Trailing)
                    sb.AppendLine($"{item.Name}.Placement = NavigationBarItemPlacement.Trailing");
                if (item.OpenInNewTab) sb.AppendLine($"{item.Name}.OpenInNewTab = True");
                if (item.AccessibleName.Length != 0) sb.AppendLine($"{item.Name}.AccessibleName = \"{EscapeString(item.AccessibleName)}\"");
            }
            if (item.Enabled == false) sb.AppendLine($"{item.Name}.Enabled = False");
            if (item.Visible == false) sb.AppendLine($"{item.Name}.Visible = False");
            if (item.Tag != null) sb.AppendLine($"{item.Name}.Tag = \"{EscapeString(item.Tag)}\"");
            foreach (var child in item.Children)
            {
                InitialiseNavigationItem(child);
                sb.AppendLine($"{item.Name}.AddItem({child.Name})");
            }
        }

        // The first control's name becomes a read-only property returning Self. It is then renamed
        // so it is not redeclared and all later lines target Self. For example, a first control
        // "MainBar" yields "Property MainBar As NavigationBar".
        if (isNavigationDefinition)
        {
            sb.AppendLine($"Property {controls[0].Name} As NavigationBar");
            sb.AppendLine("Get\nReturn Self\nEnd Get\nEnd Property");
        }
        if (isNavigationDefinition) controls[0].Name = "Self";
        foreach (var control in controls.Where(control => control.Name != "Self"))
            sb.AppendLine($"Property {control.Name} As {control.DeclaredType}");
        // Items of bars that name a NavigationDefinitionClass are not declared here, because that
        // class provides them.
        foreach (var item in controls.Where(control => control.NavigationDefinitionClass == null).SelectMany(control => control.NavigationItemsPreOrder()))
            sb.AppendLine($"Property {item.Name} As {item.Type}");
        foreach (var component in document.Components)
            sb.AppendLine($"Property {component.Name} As {component.Type}");
        // The blank separator line is written only if something was declared above it.
        if (controls.Length != 0 || document.Components.Count > 0) sb.AppendLine();
        sb.AppendLine($"Private Property {guardPropertyName} As Boolean");
        sb.AppendLine();
        if (emitParameterlessConstructor)
        {
            sb.AppendLine("Constructor()");
            if (isNavigationDefinition) sb.AppendLine("Super.Constructor()");
            sb.AppendLine($"{initialiserMethodName}()");
            sb.AppendLine("End Constructor");
            sb.AppendLine();
        }
        sb.AppendLine($"Private Sub {initialiserMethodName}()");
        // A second call returns at once, so controls are never constructed twice.
        sb.AppendLine($"If {guardPropertyName} Then Return");
        sb.AppendLine($"{guardPropertyName} = True");
        // Every control is created before any property, reference or handler line, so later lines
        // can name any control regardless of its position in the tree.
        foreach (var control in controls.Where(control => control.Name != "Self"))
        {
            sb.AppendLine();
            sb.AppendLine($"{control.Name} = New {control.DeclaredType}()");
            sb.AppendLine($"{control.Name}.Name = \"{EscapeString(control.Name)}\"");
        }
        foreach (var bar in controls.Where(control => control.Type == "NavigationBar"))
        {
            // Bars bound to a definition class get no inline items, but a selected item can still
            // be emitted for them below.
            foreach (var item in bar.NavigationDefinitionClass == null ? bar.NavigationItems : [])
            {
                InitialiseNavigationItem(item);
                sb.AppendLine($"{bar.Name}.AddItem({item.Name})");
            }
            if (bar.SelectedNavigationItemId is { } selectedId)
            {
                // Single throws if the stored selected Id matches no item in the bar's tree, or
                // more than one.
                sb.AppendLine($"{bar.Name}.SelectedItem = {bar.Name}.FindItem(\"{EscapeString(bar.NavigationItemsPreOrder().Single(item => item.Id == selectedId).Name)}\")");
            }
            if (bar.NavigationDefinitionClass == null)
            {
                foreach (var item in bar.NavigationItemsPreOrder().Where(item => item.IsAction))
                {
                    // Action items follow the "<item>_Pressed" naming, e.g. item "Home" needs a
                    // declared "Home_Pressed".
                    var pressedMethod = item.Name + "_Pressed";
                    if (declaredMethods.Contains(pressedMethod))
                    {
                        sb.AppendLine($"AddHandler {item.Name}.Pressed, AddressOf {item.Name}_Pressed");
                    }
                }
            }
        }
        foreach (var component in document.Components)
        {
            sb.AppendLine();
            sb.AppendLine($"{component.Name} = New {component.Type}()");
            if (component.IsAudioPlayer)
            {
                // A volume of 1 is left unwritten. The "R" format with the invariant culture keeps
                // a '.' decimal separator and the full value.
                if (component.Volume != 1)
                    sb.AppendLine($"{component.Name}.Volume = {component.Volume.ToString("R", CultureInfo.InvariantCulture)}");
                if (component.Loop)
                    sb.AppendLine($"{component.Name}.Loop = True");
                if (component.ResourceName.Length > 0)
                    sb.AppendLine($"{component.Name}.LoadResource(\"{EscapeString(component.ResourceName)}\")");
            }
            else if (component.IntervalMilliseconds != 1000)
            {
                sb.AppendLine($"{component.Name}.Interval = {component.IntervalMilliseconds.ToString(CultureInfo.InvariantCulture)}.Milliseconds()");
            }
        }
        foreach (var control in controls)
        {
            if (control.Type == "ListBox")
            {
                // ColumnCount is assigned before the schema because the header and alignment lines
                // are bounded by that count.
                sb.AppendLine($"{control.Name}.ColumnCount = {control.GetInteger("ColumnCount")}");
                EmitWebListBoxColumnSchema(sb, control);
            }
            // Rows and items are added here, before property values, so a SelectedRowIndex emitted
            // later points at rows that already exist.
            EmitWebControlCollections(sb, control);
        }
        // Controls with a NavigationDefinitionClass get no property lines here.
        foreach (var control in controls.Where(control => control.NavigationDefinitionClass == null))
            EmitWebControlProperties(sb, control);
        // ToDictionary throws if two controls share an Id.
        var controlsById = controls.ToDictionary(control => control.Id);
        foreach (var control in controls)
            EmitWebControlReferences(sb, control, controlsById);
        // In a navigation definition, every control's handler names use the first control's
        // original name as prefix, not its own name.
        foreach (var control in controls)
            EmitWebControlHandlers(
                sb,
                control,
                declaredMethods,
                isNavigationDefinition ? document.Controls[0].Name : null);
        foreach (var component in document.Components)
        {
            foreach (var eventName in component.Events)
            {
                var methodName = component.Name + "_" + eventName;
                if (declaredMethods.Contains(methodName))
                    sb.AppendLine($"AddHandler {component.Name}.{eventName}, AddressOf {methodName}");
            }
        }
        if (document.Components.Count > 0)
        {
            // The Closing handler and the cleanup method exist only when there are components.
            // Auto-start timers start last, after their handlers are attached.
            sb.AppendLine($"AddHandler Me.Closing, AddressOf {timerCleanupMethodName}");
            foreach (var component in document.Components)
                if (!component.IsAudioPlayer && component.StartsAutomatically)
                    sb.AppendLine($"{component.Name}.Start()");
        }
        sb.AppendLine("End Sub");
        if (document.Components.Count > 0)
        {
            sb.AppendLine();
            // The cleanup calls Stop on every component, audio players included.
            sb.AppendLine($"Private Sub {timerCleanupMethodName}()");
            foreach (var component in document.Components)
                sb.AppendLine($"{component.Name}.Stop()");
            sb.AppendLine("End Sub");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one assignment per language-visible property whose value differs from the descriptor
    /// default, with the exceptions below.
    /// </summary>
    private static void EmitWebControlProperties(StringBuilder sb, WebControlModel control)
    {
        if (control.Type == "ContainerControl" && control.GetString("Tag").Length != 0)
            sb.AppendLine($"{control.Name}.Tag = \"{EscapeString(control.GetString("Tag"))}\"");
        var descriptors = (IReadOnlyList<WebControlPropertyDescriptor>)WebControlDescriptors.Properties(control.Type, true, false);
        // For these value-bearing types, Value, SelectedDate and SelectedTime are moved to the
        // end. OrderBy is stable, so every other property keeps its descriptor order and is
        // assigned first.
        if (control.Type is "NumericTextField" or "Slider" or "ProgressBar" or "RadialGauge" or "MeterBar" or "DateTimePicker" or "TimePicker")
            descriptors = descriptors
                .OrderBy(descriptor => descriptor.Name is "Value" or "SelectedDate" or "SelectedTime" ? 1 : 0)
                .ToArray();
        foreach (var descriptor in descriptors)
        {
            // These properties are skipped because EmitWebControlCollections already passes them
            // to the MeterBar and SegmentedButton layout emitters.
            if (control.Type == "MeterBar" && descriptor.Name == "Segmented")
                continue;
            if (control.Type == "SegmentedButton" && descriptor.Name is "SelectionMode" or "AllowEmptySelection" or "EqualSegmentWidths")
                continue;
            // Control references are left to EmitWebControlReferences, which runs after all
            // controls have been built.
            if (!descriptor.IsLanguageVisible || descriptor.ValueKind == WebControlValueKind.ControlReference) continue;
            var value = control.GetProperty(descriptor.Name);
            var defaultValue = WebLayoutPropertyValue.FromRuntime(descriptor.DefaultValue(string.Empty));
            // A theme-coloured property that was set explicitly is written even when it equals the
            // default, because leaving it out would fall back to the theme colour.
            var materialiseControlledColour = descriptor.UsesThemeColourWhenUnset
                && control.HasExplicitProperty(descriptor.Name);
            // Row choices are materialised after the row sources below.
            var materialiseSelectedRow = descriptor.Name.Equals("SelectedRowIndex", StringComparison.OrdinalIgnoreCase)
                && (control.Type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase)
                    || control.Type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase)
                    || control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase))
                && control.GetStringList("Rows").Count > 0;
            // Everything else is skipped when it matches the default, which keeps generated code
            // to the non-default settings.
            if (!materialiseControlledColour && !materialiseSelectedRow && value.ContentEquals(defaultValue))
                continue;
            sb.AppendLine($"{control.Name}.{descriptor.Name} = {WebPropertyLiteral(value, descriptor)}");
        }
    }

    /// <summary>
    /// MeterBar and SegmentedButton have their own layout writers. Any other type turns each hidden
    /// string-list property into one add call per entry.
    /// </summary>
    private static void EmitWebControlCollections(StringBuilder sb, WebControlModel control)
    {
        if (control.Type == "MeterBar")
        {
            MeterBarLayout.Emit(
                sb,
                control.Name,
                control.GetString("Segments"),
                control.GetString("Thresholds"),
                control.GetBoolean("Segmented"));
            return;
        }
        if (control.Type == "SegmentedButton")
        {
            SegmentedButtonLayout.Emit(
                sb,
                control.Name,
                control.GetString("Segments"),
                control.GetString("SelectionMode"),
                control.GetBoolean("AllowEmptySelection"),
                control.GetBoolean("EqualSegmentWidths"));
            return;
        }
        var collectionProperties = WebControlDescriptors.Properties(control.Type, true, false)
            .Where(property => !property.IsLanguageVisible && property.ValueKind == WebControlValueKind.StringList);
        foreach (var property in collectionProperties)
        {
            // The add method depends on the type: ComboBox uses AddItem, TagField uses AddTag, and
            // all others use AddRow.
            var addMethod = control.Type.Equals("ComboBox", StringComparison.OrdinalIgnoreCase)
                ? "AddItem"
                : control.Type.Equals("TagField", StringComparison.OrdinalIgnoreCase)
                    ? "AddTag"
                    : "AddRow";
            foreach (var item in control.GetStringList(property.Name))
                sb.AppendLine($"{control.Name}.{addMethod}(\"{EscapeString(item)}\")");
        }
    }

    private static void EmitWebListBoxColumnSchema(StringBuilder sb, WebControlModel control)
    {
        // The checked cast throws OverflowException if the stored count does not fit in an int.
        var count = checked((int)control.GetInteger("ColumnCount"));
        var headerText = control.GetString("InitialColumns");
        // CRLF and lone CR are normalised to LF, so each line is one header. "Name\r\nAge" with a
        // count of 3 gives headers for columns 0 and 1 only.
        var columns = string.IsNullOrEmpty(headerText)
            ? Array.Empty<string>()
            : headerText.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        for (var column = 0; column < columns.Length && column < count; column++)
            sb.AppendLine($"{control.Name}.SetHeaderText({column}, \"{EscapeString(columns[column])}\")");
        var alignments = ControlInspectorColumnAlignments(
            control.GetString("ColumnTextAlignments"),
            count);
        for (var column = 0; column < alignments.Length; column++)
        {
            // 0 is the plain alignment and is not written; 1 becomes Centre and 2 becomes Right.
            if (alignments[column] == 0)
                continue;
            var alignmentName = alignments[column] == 1 ? "Centre" : "Right";
            sb.AppendLine($"{control.Name}.ColumnTextAlignment({column}) = TextAlignment.{alignmentName}");
        }

        // Parses a comma list into exactly columnCount values, clamped to 0..2. Unparsable or
        // missing entries stay 0. "1, x, 5" with a count of 4 gives [1, 0, 2, 0].
        static int[] ControlInspectorColumnAlignments(string value, int columnCount)
        {
            var result = new int[columnCount];
            if (string.IsNullOrWhiteSpace(value))
                return result;
            var parts = value.Split(',', StringSplitOptions.TrimEntries);
            for (var index = 0; index < result.Length && index < parts.Length; index++)
            {
                if (int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var alignment))
                    result[index] = Math.Clamp(alignment, 0, 2);
            }
            return result;
        }
    }

    private static void EmitWebControlReferences(
        StringBuilder sb,
        WebControlModel control,
        IReadOnlyDictionary<Guid, WebControlModel> controlsById)
    {
        foreach (var property in WebControlDescriptors.Properties(control.Type, true, false)
            .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
        {
            var targetId = control.GetControlReference(property.Name);
            // Guid.Empty marks an unset reference and writes nothing.
            if (targetId == Guid.Empty)
                continue;
            // A target must be a control on this same page. Otherwise generation stops with an
            // exception rather than emitting an unknown name.
            if (!controlsById.TryGetValue(targetId, out var target))
                throw new InvalidOperationException(
                    $"Web control reference '{control.Name}.{property.Name}' has no page target.");
            sb.AppendLine($"{control.Name}.{property.Name} = {target.Name}");
        }
    }

    /// <summary>
    /// Maps each value kind to literal text. An Enum needs a type name from its descriptor, and any
    /// unhandled kind throws.
    /// </summary>
    private static string WebPropertyLiteral(
        WebLayoutPropertyValue value,
        WebControlPropertyDescriptor descriptor) => value.Kind switch
    {
        WebControlValueKind.String => "\"" + EscapeString(value.StringValue) + "\"",
        WebControlValueKind.Boolean => value.BooleanValue ? "True" : "False",
        WebControlValueKind.Integer => value.IntegerValue.ToString(CultureInfo.InvariantCulture),
        WebControlValueKind.Double => FormatWebDouble(value.DoubleValue),
        WebControlValueKind.Colour => "Colour.FromHex(\"" + value.StringValue + "\")",
        WebControlValueKind.Date => FormatWebDateLiteral(value.StringValue),
        WebControlValueKind.Time => FormatWebTimeLiteral(value.StringValue),
        WebControlValueKind.Enum when !string.IsNullOrWhiteSpace(descriptor.EnumTypeName) =>
            descriptor.EnumTypeName + "." + value.StringValue,
        _ => throw new InvalidOperationException($"Web layout value kind '{value.Kind}' does not yet have an Telsaren source literal.")
    };

    private static string FormatWebDateLiteral(string value)
    {
        // An empty value means no date and becomes DateTime.Empty. Any other text must match
        // yyyy-MM-dd exactly, or ParseExact throws FormatException.
        if (value.Length == 0)
            return "DateTime.Empty";
        var date = DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"DateTime.FromComponents({date.Year}, {date.Month}, {date.Day})";
    }

    private static string FormatWebTimeLiteral(string value)
    {
        if (value.Length == 0)
            return "DateTime.Empty";
        // Accepts "HH:mm" or "HH:mm:ss" and fixes the date to 1/1/1, so "14:05" becomes
        // "DateTime.FromComponents(1, 1, 1, 14, 5, 0)".
        var time = TimeOnly.ParseExact(value, ["HH:mm", "HH:mm:ss"], CultureInfo.InvariantCulture);
        return $"DateTime.FromComponents(1, 1, 1, {time.Hour}, {time.Minute}, {time.Second})";
    }

    private static string FormatWebDouble(double value)
    {
        // "R" gives round-trip text. A whole number such as 2 prints as "2" and gets ".0" to stay
        // a floating literal, while "0.5" and "1E+20" are left unchanged.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        if (!text.Contains('.') && !text.Contains("E", StringComparison.OrdinalIgnoreCase))
            text += ".0";
        return text;
    }

    private static void EmitWebControlHandlers(
        StringBuilder sb,
        WebControlModel control,
        IReadOnlySet<string> declaredMethods,
        string? handlerPrefix = null)
    {
        // Each event in the type's contract is wired only if a matching method is declared. For
        // example, Button1 with a Pressed event needs "Button1_Pressed" unless handlerPrefix
        // replaces "Button1".
        foreach (var eventName in WebControlContracts.Events(control.Type))
        {
            var methodName = (handlerPrefix ?? control.Name) + "_" + eventName;
            if (declaredMethods.Contains(methodName))
                sb.AppendLine($"AddHandler {control.Name}.{eventName}, AddressOf {methodName}");
        }
    }
}
