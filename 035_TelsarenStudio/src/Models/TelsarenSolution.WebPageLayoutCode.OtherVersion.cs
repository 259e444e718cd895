/*
 * Turns a web page layout document into generated source text for a class in a BASIC-style target
 * language. It first declares properties for controls, navigation items and components. It then
 * writes a run-once initialiser that constructs everything and, in order, adds navigation items,
 * configures components, fills collections, sets properties, resolves control references and wires
 * event handlers. Handlers are wired only when the user's source declares a method with the
 * matching name. When components exist, a cleanup method that stops them is also emitted and
 * hooked to the Closing event.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
#nullable enable
    /// <summary>
    /// All output goes into one StringBuilder, and every section is appended in a fixed order.
    /// userSource is used only to decide which AddHandler lines appear. guardPropertyName names the
    /// Boolean that stops a second initialisation. timerCleanupMethodName is emitted only when the
    /// document has components.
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
        StringBuilder layout = new();
        // Parsed once, so every handler check below tests names such as "Button1_Pressed" against
        // the same set.
        System.Collections.Generic.IReadOnlySet<string> declaredMethods =
            WebHandlerSource.DeclaredMethodNames(userSource);
        // The rename of controls[0] to "Self" below happens on this cloned list. The handler
        // prefix later reads document.Controls[0].Name instead.
        WebControlModel[] controls = document
            .ControlsPreOrder()
            .Select(control => control.DeepClone())
            .ToArray();

        // Recursive. Each child is fully initialised before its parent's AddItem call, so nested
        // items are built bottom-up within each branch. Separators receive only Name, Enabled,
        // Visible and Tag. Optional values are written only when they differ from the empty
        // string, "None", False or null.
        void InitialiseNavigationItem(WebNavigationBarItemModel item)
        {
            layout.AppendLine($"{item.Name} = New {item.Type}()");
            layout.AppendLine($"{item.Name}.Name = \"{EscapeString(item.Name)}\"");
            if (!item.IsSeparator)
            {
                layout.AppendLine($"{item.Name}.Text = \"{EscapeString(item.Text)}\"");
                if (item.URL.Length != 0)
                    layout.AppendLine($"{item.Name}.URL = \"{EscapeString(item.URL)}\"");
                if (item.TargetWebPageClass is not null)
                    layout.AppendLine($"{item.Name}.WebPage = \"{EscapeString(item.TargetWebPageClass)}\"");
                // "None" means no symbol is written. Any other value is emitted as a SystemSymbol
                // member name.
                if (item.Symbol != "None")
                    layout.AppendLine($"{item.Name}.Symbol = SystemSymbol.{item.Symbol}");
                if (item.OpenInNewTab)
                    layout.AppendLine($"{item.Name}.OpenInNewTab = True");
                if (item.AccessibleName.Length != 0)
                    layout.AppendLine($"{item.Name}.AccessibleName = \"{EscapeString(item.AccessibleName)}\"");
            }
            if (!item.Enabled)
                layout.AppendLine($"{item.Name}.Enabled = False");
            if (!item.Visible)
                layout.AppendLine($"{item.Name}.Visible = False");
            if (item.Tag is not null)
                layout.AppendLine($"{item.Name}.Tag = \"{EscapeString(item.Tag)}\"");
            foreach (WebNavigationBarItemModel child in item.Children)
            {
                InitialiseNavigationItem(child);
                layout.AppendLine($"{item.Name}.AddItem({child.Name})");
            }
        }

        // A navigation-definition class is itself the bar, and this path requires at least one
        // control. A read-only property named after the first control returns Self. The clone is
        // then renamed "Self", so the filters below skip declaring and constructing it while still
        // emitting its items and settings against Self.
        if (isNavigationDefinition)
        {
            layout.AppendLine($"Property {controls[0].Name} As NavigationBar");
            // The embedded newlines write four source lines in one call.
            layout.AppendLine("Get\nReturn Self\nEnd Get\nEnd Property");
            controls[0].Name = "Self";
        }

        foreach (WebControlModel control in controls.Where(control => control.Name is not "Self"))
            layout.AppendLine($"Property {control.Name} As {control.DeclaredType}");

        // Items of bars bound to a separate navigation definition class are not declared here.
        foreach (WebNavigationBarItemModel item in controls
            .Where(control => control.NavigationDefinitionClass is null)
            .SelectMany(control => control.NavigationItemsPreOrder()))
        {
            layout.AppendLine($"Property {item.Name} As {item.Type}");
        }

        foreach (WebComponentModel component in document.Components)
            layout.AppendLine($"Property {component.Name} As {component.Type}");

        // The blank line is written only when at least one control or component was declared
        // above.
        if (controls.Length > 0 || document.Components.Count > 0)
            layout.AppendLine();

        layout.AppendLine($"Private Property {guardPropertyName} As Boolean");

        layout.AppendLine();
        if (emitParameterlessConstructor)
        {
            layout.AppendLine("Constructor()");
            // In a navigation definition, the base constructor call comes before the initialiser
            // call.
            if (isNavigationDefinition)
                layout.AppendLine("Super.Constructor()");
            layout.AppendLine($"{initialiserMethodName}()");
            layout.AppendLine("End Constructor");
            layout.AppendLine();
        }

        layout.AppendLine($"Private Sub {initialiserMethodName}()");
        // A second call returns at once, so controls are not recreated and handlers are not added
        // twice.
        layout.AppendLine($"If {guardPropertyName} Then Return");
        layout.AppendLine($"{guardPropertyName} = True");

        foreach (WebControlModel control in controls.Where(control => control.Name is not "Self"))
        {
            layout.AppendLine();
            layout.AppendLine($"{control.Name} = New {control.DeclaredType}()");
            layout.AppendLine($"{control.Name}.Name = \"{EscapeString(control.Name)}\"");
        }

        // Definition-backed bars get an empty item list, so only their selection line can appear.
        foreach (WebControlModel bar in controls.Where(control => control.Type == "NavigationBar"))
        {
            foreach (WebNavigationBarItemModel item in bar.NavigationDefinitionClass is null
                ? bar.NavigationItems
                : new List<WebNavigationBarItemModel>())
            {
                InitialiseNavigationItem(item);
                layout.AppendLine($"{bar.Name}.AddItem({item.Name})");
            }
            // The selection is resolved by name through FindItem in the generated code. Single
            // throws if the stored id matches no item or more than one, which stops generation.
            if (bar.SelectedNavigationItemId is Guid selectedId)
            {
                string selectedName = bar.NavigationItemsPreOrder()
                    .Single(item => item.Id == selectedId).Name;
                layout.AppendLine(
                    $"{bar.Name}.SelectedItem = {bar.Name}.FindItem(\"{EscapeString(selectedName)}\")");
            }

            // The bar condition is the same for every item, so a definition-backed bar gets no
            // item handlers at all.
            foreach (WebNavigationBarItemModel item in bar.NavigationItemsPreOrder()
                .Where(item => item.IsAction && bar.NavigationDefinitionClass is null))
            {
                if (declaredMethods.Contains($"{item.Name}_Pressed"))
                {
                    layout.AppendLine(
                        $"AddHandler {item.Name}.Pressed, AddressOf {item.Name}_Pressed");
                }
            }
        }

        // Audio players get Volume, Loop and a resource. Any other component gets an Interval. The
        // values 1.0 and 1000 ms are omitted. For example, an interval of 250 yields "Interval =
        // 250.Milliseconds()".
        foreach (WebComponentModel component in document.Components)
        {
            layout.AppendLine();
            layout.AppendLine($"{component.Name} = New {component.Type}()");
            if (component.IsAudioPlayer)
            {
                if (component.Volume != 1.0)
                {
                    // The "R" format with the invariant culture keeps full precision and a '.'
                    // separator, for example 0.5 becomes "0.5" on any machine locale.
                    layout.AppendLine($"{component.Name}.Volume = {component.Volume.ToString("R", CultureInfo.InvariantCulture)}");
                }
                if (component.Loop)
                {
                    layout.AppendLine($"{component.Name}.Loop = True");
                }
                if (component.ResourceName.Length > 0)
                {
                    layout.AppendLine($"{component.Name}.LoadResource(\"{EscapeString(component.ResourceName)}\")");
                }
            }
            else if (component.IntervalMilliseconds != 1_000)
            {
                layout.AppendLine(
                    $"{component.Name}.Interval = {component.IntervalMilliseconds.ToString(CultureInfo.InvariantCulture)}.Milliseconds()");
            }
        }

        // Runs for every control, including Self. On a ListBox, ColumnCount is written before the
        // header and alignment lines that index columns.
        foreach (WebControlModel control in controls)
        {
            if (control.Type == "ListBox")
            {
                layout.AppendLine(
                    $"{control.Name}.ColumnCount = {control.GetInteger("ColumnCount")}");
                EmitWebListBoxColumnSchema(layout, control);
            }
            EmitWebControlCollections(layout, control);
        }

        // Bars bound to a definition class get no property lines.
        foreach (WebControlModel control in controls
            .Where(control => control.NavigationDefinitionClass is null))
            EmitWebControlProperties(layout, control);

        // ToDictionary throws on duplicate Ids. References are written only after every control
        // has been constructed, so each target name already holds an object.
        IReadOnlyDictionary<Guid, WebControlModel> controlsById = controls.ToDictionary(control => control.Id);
        foreach (WebControlModel control in controls)
            EmitWebControlReferences(layout, control, controlsById);

        foreach (WebControlModel control in controls)
        {
            // In a navigation definition, every control's handler names use the first control's
            // designer name. For example, with "MainNav", the method "MainNav_Pressed" is looked
            // up, while the AddHandler line targets the control's own name, such as Self.
            EmitWebControlHandlers(
                layout,
                control,
                declaredMethods,
                isNavigationDefinition ? document.Controls[0].Name : null);
        }

        foreach (WebComponentModel component in document.Components)
        {
            foreach (string eventName in component.Events)
            {
                string handlerName = $"{component.Name}_{eventName}";
                if (declaredMethods.Contains(handlerName))
                    layout.AppendLine($"AddHandler {component.Name}.{eventName}, AddressOf {handlerName}");
            }
        }

        // The Closing hook runs the cleanup method. Auto-start is applied only to non-audio
        // components, after every handler is attached.
        if (document.Components.Count > 0)
        {
            layout.AppendLine($"AddHandler Me.Closing, AddressOf {timerCleanupMethodName}");
            foreach (WebComponentModel component in document.Components)
            {
                if (!component.IsAudioPlayer && component.StartsAutomatically)
                    layout.AppendLine($"{component.Name}.Start()");
            }
        }

        layout.AppendLine("End Sub");

        // The cleanup method stops every component, audio players included.
        if (document.Components.Count > 0)
        {
            layout.AppendLine();
            layout.AppendLine($"Private Sub {timerCleanupMethodName}()");
            foreach (WebComponentModel component in document.Components)
                layout.AppendLine($"{component.Name}.Stop()");
            layout.AppendLine("End Sub");
        }

        return layout.ToString();
    }

    /// <summary>
    /// Writes an assignment for each language-visible, non-reference property that differs from its
    /// descriptor default or is forced by one of the two rules below. A ContainerControl also gets
    /// a non-empty Tag first.
    /// </summary>
    private static void EmitWebControlProperties(
        StringBuilder layout,
        WebControlModel control)
    {
        if (control.Type == "ContainerControl"
            && control.GetString("Tag").Length != 0)
        {
            layout.AppendLine(
                $"{control.Name}.Tag = \"{EscapeString(control.GetString("Tag"))}\"");
        }

        IReadOnlyList<WebControlPropertyDescriptor> properties =
            WebControlDescriptors.Properties(control.Type);
        // OrderBy is stable, so Value, SelectedDate and SelectedTime move to the end while the
        // other properties keep their order. The value is therefore assigned after any limits set
        // in the same pass.
        if (control.Type is "NumericTextField" or "Slider"
            or "ProgressBar" or "RadialGauge" or "MeterBar"
            or "DateTimePicker" or "TimePicker")
        {
            properties = properties
                .OrderBy(descriptor => descriptor.Name
                    is "Value" or "SelectedDate" or "SelectedTime" ? 1 : 0)
                .ToArray();
        }
        foreach (var descriptor in properties)
        {
            // These settings are passed to MeterBarLayout and SegmentedButtonLayout in
            // EmitWebControlCollections instead.
            if (control.Type is "MeterBar" && descriptor.Name is "Segmented")
                continue;
            if (control.Type is "SegmentedButton"
                && descriptor.Name is "SelectionMode"
                    or "AllowEmptySelection"
                    or "EqualSegmentWidths")
                continue;
            if (!descriptor.IsLanguageVisible
                || descriptor.ValueKind == WebControlValueKind.ControlReference)
            {
                continue;
            }
            WebLayoutPropertyValue property = control.GetProperty(descriptor.Name);
            // The default comes from the descriptor when called with an empty string.
            WebLayoutPropertyValue defaultValue = WebLayoutPropertyValue.FromRuntime(
                descriptor.DefaultValue(string.Empty));
            // An explicitly set theme-capable colour is emitted even when it equals the default
            // value.
            bool colourIsInspectorOwned =
                descriptor.UsesThemeColourWhenUnset
                && control.HasExplicitProperty(descriptor.Name);
            // For a RadioButtonGroup, PopupMenu or ListBox with rows, SelectedRowIndex is always
            // written, even at its default. The main method writes the AddRow lines before
            // properties, so the rows exist by then.
            bool selectedRowIndexIsCarriedBySelectedOption =
                descriptor.Name.Equals(
                    "SelectedRowIndex",
                    StringComparison.OrdinalIgnoreCase)
                && (control.Type.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase)
                    || control.Type.Equals("PopupMenu", StringComparison.OrdinalIgnoreCase)
                    || control.Type.Equals("ListBox", StringComparison.OrdinalIgnoreCase))
                && control.GetStringList("Rows").Count > 0;
            if (colourIsInspectorOwned
                || selectedRowIndexIsCarriedBySelectedOption
                || !property.ContentEquals(defaultValue))
            {
                layout.AppendLine(
                    $"{control.Name}.{descriptor.Name} = " +
                    WebPropertyLiteral(property, descriptor));
            }
        }
    }

    /// <summary>
    /// MeterBar and SegmentedButton are handed entirely to their layout emitters. Other types turn
    /// each hidden string-list property into one add call per entry. For example, a ComboBox with
    /// entries "Red" and "Blue" gets two AddItem lines.
    /// </summary>
    private static void EmitWebControlCollections(
        StringBuilder layout,
        WebControlModel control)
    {
        if (control.Type == "MeterBar")
        {
            MeterBarLayout.Emit(
                layout,
                control.Name,
                control.GetString("Segments"),
                control.GetString("Thresholds"),
                control.GetBoolean("Segmented"));
            return;
        }

        if (control.Type == "SegmentedButton")
        {
            SegmentedButtonLayout.Emit(
                layout,
                control.Name,
                control.GetString("Segments"),
                control.GetString("SelectionMode"),
                control.GetBoolean("AllowEmptySelection"),
                control.GetBoolean("EqualSegmentWidths"));
            return;
        }

        foreach (WebControlPropertyDescriptor descriptor in WebControlDescriptors
            .Properties(control.Type)
            .Where(property => !property.IsLanguageVisible
                && property.ValueKind == WebControlValueKind.StringList))
        {
            // The add method is AddItem for a ComboBox, AddTag for a TagField and AddRow
            // otherwise, matched case-insensitively.
            string addMethod = control.Type.Equals(
                    "ComboBox",
                    StringComparison.OrdinalIgnoreCase) ? "AddItem"
                : control.Type.Equals(
                    "TagField",
                    StringComparison.OrdinalIgnoreCase) ? "AddTag" : "AddRow";
            foreach (string item in control.GetStringList(descriptor.Name))
                layout.AppendLine(
                    $"{control.Name}.{addMethod}(\"{EscapeString(item)}\")");
        }
    }

    private static void EmitWebListBoxColumnSchema(
        StringBuilder layout,
        WebControlModel control)
    {
        // Parses a comma list into one alignment per column. For example, "1, 2, x" with count 3
        // gives [1, 2, 0]. Unparsable or missing tokens stay 0, values are clamped to the range 0
        // to 2, and tokens beyond count are ignored.
        int[] ControlInspectorColumnAlignments(
            string value,
            int count)
        {
            int[] alignments = new int[count];
            if (string.IsNullOrWhiteSpace(value))
                return alignments;
            string[] tokens = value.Split(
                ',',
                StringSplitOptions.TrimEntries);
            for (int index = 0;
                index < alignments.Length && index < tokens.Length;
                ++index)
            {
                if (int.TryParse(
                    tokens[index],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int code))
                {
                    alignments[index] = Math.Clamp(code, 0, 2);
                }
            }
            return alignments;
        }
        // checked makes an out-of-range stored integer throw OverflowException instead of
        // wrapping. A negative count then makes the array allocation throw.
        int columnCount = checked((int)control.GetInteger("ColumnCount"));
        string headersText = control.GetString("InitialColumns");
        // Line endings are normalised before splitting, so "A\r\nB\rC" gives three headers.
        // Headers beyond ColumnCount are dropped.
        string[] headers = string.IsNullOrEmpty(headersText)
            ? Array.Empty<string>()
            : headersText
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n');
        for (int index = 0; index < headers.Length && index < columnCount; ++index)
        {
            layout.AppendLine(
                $"{control.Name}.SetHeaderText({index}, \"{EscapeString(headers[index])}\")");
        }
        int[] alignments = ControlInspectorColumnAlignments(
            control.GetString("ColumnTextAlignments"),
            columnCount);
        for (int index = 0; index < alignments.Length; ++index)
        {
            if (alignments[index] == 0)
                continue;
            // 1 maps to Centre and 2 to Right. 0 writes nothing.
            string alignmentName = alignments[index] == 1
                ? "Centre" : "Right";
            layout.AppendLine(
                $"{control.Name}.ColumnTextAlignment({index}) = TextAlignment.{alignmentName}");
        }
    }

    /// <summary>
    /// Guid.Empty means the reference is unset. An id that is not on the page throws, so generation
    /// stops rather than emitting a dangling name.
    /// </summary>
    private static void EmitWebControlReferences(
        StringBuilder layout,
        WebControlModel control,
        IReadOnlyDictionary<Guid, WebControlModel> controlsById)
    {
        foreach (WebControlPropertyDescriptor descriptor in WebControlDescriptors
            .Properties(control.Type)
            .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
        {
            Guid referenceId = control.GetControlReference(descriptor.Name);
            if (referenceId == Guid.Empty)
                continue;
            if (!controlsById.TryGetValue(referenceId, out WebControlModel? target))
                throw new InvalidOperationException(
                    $"Web control reference '{control.Name}.{descriptor.Name}' has no page target.");
            layout.AppendLine(
                $"{control.Name}.{descriptor.Name} = {target.Name}");
        }
    }

    /// <summary>
    /// Maps each stored value kind to target-language literal syntax. An Enumeration value requires
    /// an EnumTypeName, and any unmapped kind throws.
    /// </summary>
    private static string WebPropertyLiteral(
        WebLayoutPropertyValue value,
        WebControlPropertyDescriptor descriptor)
    {
        return value.Kind switch
        {
            WebControlValueKind.Text => $"\"{EscapeString(value.StringValue)}\"",
            WebControlValueKind.Boolean => value.BooleanValue ? "True" : "False",
            WebControlValueKind.Integer => value.IntegerValue.ToString(CultureInfo.InvariantCulture),
            WebControlValueKind.Number => FormatWebDouble(value.DoubleValue),
            WebControlValueKind.Colour => $"Colour.FromHex(\"{value.StringValue}\")",
            WebControlValueKind.Date => FormatWebDateLiteral(value.StringValue),
            WebControlValueKind.Time => FormatWebTimeLiteral(value.StringValue),
            WebControlValueKind.Enumeration when !string.IsNullOrWhiteSpace(descriptor.EnumTypeName)
                => $"{descriptor.EnumTypeName}.{value.StringValue}",
            _ => throw new InvalidOperationException(
                $"Web layout value kind '{value.Kind}' does not yet have an Telsaren source literal."),
        };
    }

    /// <summary>
    /// Accepts only the yyyy-MM-dd form; any other text throws FormatException. An empty string
    /// becomes DateTime.Empty. The year, month and day are written as unpadded integers.
    /// </summary>
    private static string FormatWebDateLiteral(string value)
    {
        if (value.Length == 0)
            return "DateTime.Empty";
        DateOnly date = DateOnly.ParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        return $"DateTime.FromComponents({date.Year}, {date.Month}, {date.Day})";
    }

    /// <summary>
    /// Accepts "HH:mm" or "HH:mm:ss", with the date part fixed at year 1, January 1. For example,
    /// "14:30" becomes FromComponents(1, 1, 1, 14, 30, 0).
    /// </summary>
    private static string FormatWebTimeLiteral(string value)
    {
        if (value.Length == 0)
            return "DateTime.Empty";
        TimeOnly time = TimeOnly.ParseExact(
            value,
            new[] { "HH:mm", "HH:mm:ss" },
            CultureInfo.InvariantCulture);
        return $"DateTime.FromComponents(1, 1, 1, {time.Hour}, {time.Minute}, {time.Second})";
    }

    /// <summary>
    /// Ensures a floating-point literal in the output. For example, 3 gives "3", which becomes
    /// "3.0", while "2.5" and "1E+20" are kept unchanged.
    /// </summary>
    private static string FormatWebDouble(double value)
    {
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        return text.Contains('.') || text.Contains("E", StringComparison.OrdinalIgnoreCase)
            ? text
            : text + ".0";
    }

    private static void EmitWebControlHandlers(
        StringBuilder layout,
        WebControlModel control,
        System.Collections.Generic.IReadOnlySet<string> declaredMethods,
        string? handlerPrefix = null)
    {
        foreach (string eventName in WebControlContracts.Events(control.Type))
        {
            // The prefix changes only the handler's name. The AddHandler line still targets the
            // control's own name.
            string handlerName = $"{handlerPrefix ?? control.Name}_{eventName}";
            if (declaredMethods.Contains(handlerName))
                layout.AppendLine(
                    $"AddHandler {control.Name}.{eventName}, AddressOf {handlerName}");
        }
    }
#nullable restore
}
