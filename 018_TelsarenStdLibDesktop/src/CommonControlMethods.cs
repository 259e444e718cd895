/*
 * Registers the script classes for the common controls, each a subclass of Control. Declare builds
 * each control's native Avalonia view on the UI thread through a per-type factory, then attaches
 * it to the script instance. The typed helpers Text, Flag, Number, Whole and Colour then map
 * script properties onto that view, checking every incoming value's kind before the setter runs.
 * State the native view cannot hold, such as a URL, a radio group name or a character limit, lives
 * in a weak table keyed by the control. Native methods that touch a live view marshal onto the UI
 * thread.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;
using AvaloniaRadioButton = Avalonia.Controls.RadioButton;
using AvaloniaSlider = Avalonia.Controls.Slider;
using AvaloniaToggleButton = Avalonia.Controls.Primitives.ToggleButton;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The common controls the designer places beside the text controls, on Avalonia's own: TextArea, ProgressBar,
/// Slider, ComboBox, ToggleButton, RadioButtonGroup, NumericTextField, GroupBox, MeterBar, Separator and Link.
/// </summary>
internal static class CommonControlMethods
{
    /// <summary>What a control keeps beside its native view.</summary>
    private sealed class Extra
    {
        /// <summary>The text the designer gives controls that show none.</summary>
        internal string Text = "";
        /// <summary>
        /// Read by Link when it is clicked and has no Pressed handler.
        /// </summary>
        internal string Url = "";
        /// <summary>
        /// Each Extra draws a fresh GUID, so every RadioButtonGroup gets its own radio group name
        /// and rows of separate groups never uncheck one another.
        /// </summary>
        internal string GroupName = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set by the RadioButtonGroup constructor. Rows added later by AddRow call it to queue the
        /// group's SelectionChanged event.
        /// </summary>
        internal Action? SelectionChanged;
        /// <summary>
        /// The NumericTextField character limit is kept here. This is because its inner TextBox
        /// exists only once the template is applied.
        /// </summary>
        internal int MaximumCharacters;
    }

    /// <summary>
    /// Weak keys let an Extra live only as long as its control. GetOrCreateValue hands back a
    /// default Extra the first time a control is looked up.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Extra> Extras = new();

    internal static void Register(VM.VM vm)
    {
        RegisterTextArea(vm);
        RegisterProgressBar(vm);
        RegisterSlider(vm);
        RegisterComboBox(vm);
        RegisterToggleButton(vm);
        RegisterRadioButtonGroup(vm);
        RegisterNumericTextField(vm);
        RegisterGroupBox(vm);
        RegisterMeterBar(vm);
        RegisterSeparator(vm);
        RegisterLink(vm);
    }

    /// <summary>Declares a control class under Control with its events, and its constructor building the native view.</summary>
    private static void Declare(VM.VM vm, string typeName, Func<VM.VM, TelsarenInstance, ControlState> create, params string[] events)
    {
        var type = new TelsarenClass(typeName);
        vm.TryGetGlobal("Control", out var control);
        type.InheritFrom(control.AsClass);
        foreach (var name in events) type.DeclareEvent(name);
        vm.RegisterBuiltInClass(type);
        vm.RegisterNativeMethod(typeName, "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // The factory runs on the UI thread, and Invoke waits for the state. Attaching then
            // happens back on the script's thread.
            var state = Dispatcher.UIThread.Invoke(() => create(v, instance));
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Wraps a native view that needs no inner control; most controls here use it.
    /// </summary>
    private static ControlState Plain(Control native)
    {
        ControlMethods.AllowExplicitSize(native);
        return new ControlState { AvaloniaControl = native };
    }

    /// <summary>
    /// Every typed helper registers a getter and a setter that first checks the script value's kind
    /// through the matching Require call. The type and property names are passed along for its
    /// error.
    /// </summary>
    private static void Text<T>(VM.VM vm, string typeName, Func<T, string> get, Action<T, string> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, "Text", c => Value.Str(get(c)),
            (c, v) => set(c, ControlMethods.RequireStringPropertyValue(v, typeName, "Text")));

    private static void Flag<T>(VM.VM vm, string typeName, string name, Func<T, bool> get, Action<T, bool> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, name, c => Value.Bool(get(c)),
            (c, v) => set(c, ControlMethods.RequireBoolPropertyValue(v, typeName, name)));

    private static void Number<T>(VM.VM vm, string typeName, string name, Func<T, double> get, Action<T, double> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, name, c => Value.Dbl(get(c)),
            (c, v) => set(c, ControlMethods.RequireFloatPropertyValue(v, typeName, name)));

    private static void Whole<T>(VM.VM vm, string typeName, string name, Func<T, long> get, Action<T, long> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, name, c => Value.Int(get(c)),
            (c, v) => set(c, ControlMethods.RequireIntPropertyValue(v, typeName, name)));

    /// <summary>
    /// Reads pass Black as the fallback colour to ColourValue. Writes wrap the checked colour in a
    /// new brush inside the set delegate.
    /// </summary>
    private static void Colour<T>(VM.VM vm, string typeName, string name, Func<T, IBrush?> get, Action<T, Color> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, name, c => ControlMethods.ColourValue(get(c), Colors.Black),
            (c, v) => set(c, ControlMethods.RequireColourPropertyValue(v, typeName, name)));

    /// <summary>The stored Text of a control that shows none (RadioButtonGroup, GroupBox beside its Caption).</summary>
    private static void StoredText(VM.VM vm, string typeName) =>
        Text<Control>(vm, typeName, c => Extras.GetOrCreateValue(c).Text, (c, text) => Extras.GetOrCreateValue(c).Text = text);

    /// <summary>
    /// Unknown names fall back to Left, so any name other than Centre or Right aligns left.
    /// </summary>
    private static TextAlignment Alignment(string name) => name switch { "Centre" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left };

    /// <summary>
    /// Alignments other than Center and Right, such as Justify, read back as Left.
    /// </summary>
    private static string AlignmentName(TextAlignment alignment) => alignment switch { TextAlignment.Center => "Centre", TextAlignment.Right => "Right", _ => "Left" };

    /// <summary>The text members TextArea and NumericTextField share with TextField.</summary>
    private static void TextBoxMembers<T>(VM.VM vm, string typeName, Func<T, TextBox> box) where T : Control
    {
        ControlMethods.RegisterProperty<T>(vm, typeName, "PlaceholderText", c => Value.Str(box(c).PlaceholderText ?? ""),
            (c, v) => box(c).PlaceholderText = ControlMethods.RequireStringPropertyValue(v, typeName, "PlaceholderText"));
        Flag<T>(vm, typeName, "ReadOnly", c => box(c).IsReadOnly, (c, on) => box(c).IsReadOnly = on);
        // A negative limit is stored as 0; MaxLength is an int, so the long is narrowed after
        // clamping.
        Whole<T>(vm, typeName, "MaximumCharactersAllowed", c => box(c).MaxLength, (c, n) => box(c).MaxLength = (int)Math.Max(0, n));
        ControlMethods.RegisterProperty<T>(vm, typeName, "TextAlignment", c => DesktopEnumMethods.ValueOf("TextAlignment", AlignmentName(box(c).TextAlignment)),
            (c, v) => box(c).TextAlignment = Alignment(DesktopEnumMethods.RequireName("TextAlignment", v, typeName, "TextAlignment")));
        Colour<T>(vm, typeName, "TextColour", c => box(c).Foreground, (c, colour) => box(c).Foreground = new SolidColorBrush(colour));
        // Reports whether Foreground has a value set on the box itself. Setting true changes
        // nothing, while false clears that value so the styled colour returns.
        Flag<T>(vm, typeName, "HasTextColour", c => box(c).IsSet(TemplatedControl.ForegroundProperty),
            (c, on) => { if (!on) box(c).ClearValue(TemplatedControl.ForegroundProperty); });
    }

    private static void RegisterTextArea(VM.VM vm)
    {
        Declare(vm, "TextArea", (v, instance) =>
        {
            var box = new TextBox { Width = 200, Height = 100, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = "" };
            // Holds the last text reported, per box. The closure keeps one copy for each TextArea.
            var last = "";
            box.TextChanged += (_, _) =>
            {
                // TextChanged is queued only when the text really differs from the last one
                // reported, with a null Text counting as "".
                if ((box.Text ?? "") == last) return;
                last = box.Text ?? "";
                ControlMethods.QueueEvent(v, instance, "TextChanged");
            };
            return Plain(box);
        }, "TextChanged");
        Text<TextBox>(vm, "TextArea", c => c.Text ?? "", (c, text) => c.Text = text);
        TextBoxMembers<TextBox>(vm, "TextArea", c => c);
        Flag<TextBox>(vm, "TextArea", "AcceptTabs", c => c.AcceptsTab, (c, on) => c.AcceptsTab = on);
        Flag<TextBox>(vm, "TextArea", "WrapText", c => c.TextWrapping != TextWrapping.NoWrap, (c, on) => c.TextWrapping = on ? TextWrapping.Wrap : TextWrapping.NoWrap);
    }

    private static void RegisterProgressBar(VM.VM vm)
    {
        // A ProgressBar raises no events, so the event list passed to Declare is left empty.
        Declare(vm, "ProgressBar", (_, _) => Plain(new ProgressBar { Width = 200, Height = 20, Minimum = 0, Maximum = 100 }));
        Number<ProgressBar>(vm, "ProgressBar", "Minimum", c => c.Minimum, (c, n) => c.Minimum = n);
        Number<ProgressBar>(vm, "ProgressBar", "Maximum", c => c.Maximum, (c, n) => c.Maximum = n);
        // Value is clamped into the current range; with Minimum 0 and Maximum 100, setting 150
        // stores 100. Minimum and Maximum themselves are stored unclamped.
        Number<ProgressBar>(vm, "ProgressBar", "Value", c => c.Value, (c, n) => c.Value = Math.Clamp(n, c.Minimum, c.Maximum));
        Flag<ProgressBar>(vm, "ProgressBar", "Indeterminate", c => c.IsIndeterminate, (c, on) => c.IsIndeterminate = on);
        Colour<ProgressBar>(vm, "ProgressBar", "FillColour", c => c.Foreground, (c, colour) => c.Foreground = new SolidColorBrush(colour));
    }

    private static void RegisterSlider(VM.VM vm)
    {
        Declare(vm, "Slider", (v, instance) =>
        {
            var slider = new AvaloniaSlider { Width = 200, Height = 30, Minimum = 0, Maximum = 100, TickPlacement = TickPlacement.None };
            // Any change to the slider's value, whether dragged or set from script, queues
            // ValueChanged.
            slider.ValueChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "ValueChanged");
            return Plain(slider);
        }, "ValueChanged");
        Number<AvaloniaSlider>(vm, "Slider", "Minimum", c => c.Minimum, (c, n) => c.Minimum = n);
        Number<AvaloniaSlider>(vm, "Slider", "Maximum", c => c.Maximum, (c, n) => c.Maximum = n);
        Number<AvaloniaSlider>(vm, "Slider", "Value", c => c.Value, (c, n) => c.Value = Math.Clamp(n, c.Minimum, c.Maximum));
        // Negative tick frequencies are stored as 0.
        Number<AvaloniaSlider>(vm, "Slider", "TickFrequency", c => c.TickFrequency, (c, n) => c.TickFrequency = Math.Max(0, n));
        Flag<AvaloniaSlider>(vm, "Slider", "SnapToTicks", c => c.IsSnapToTickEnabled, (c, on) => c.IsSnapToTickEnabled = on);
        // The enum value round-trips through the Avalonia member name. A name that is not a
        // TickPlacement member makes Enum.Parse throw.
        ControlMethods.RegisterProperty<AvaloniaSlider>(vm, "Slider", "TickPlacement", c => DesktopEnumMethods.ValueOf("TickPlacement", c.TickPlacement.ToString()),
            (c, v) => c.TickPlacement = Enum.Parse<TickPlacement>(DesktopEnumMethods.RequireName("TickPlacement", v, "Slider", "TickPlacement")));
        OrientationMember<AvaloniaSlider>(vm, "Slider", c => c.Orientation, (c, o) => c.Orientation = o);
    }

    /// <summary>
    /// Shared by Slider and RadioButtonGroup. It maps the Orientation enum by name in both
    /// directions.
    /// </summary>
    private static void OrientationMember<T>(VM.VM vm, string typeName, Func<T, Orientation> get, Action<T, Orientation> set) where T : Control =>
        ControlMethods.RegisterProperty<T>(vm, typeName, "Orientation", c => DesktopEnumMethods.ValueOf("Orientation", get(c).ToString()),
            (c, v) => set(c, Enum.Parse<Orientation>(DesktopEnumMethods.RequireName("Orientation", v, typeName, "Orientation"))));

    private static void RegisterComboBox(VM.VM vm)
    {
        Declare(vm, "ComboBox", (v, instance) =>
        {
            // The item list is created here once. Every later Rows call casts ItemsSource back to
            // this same list.
            var combo = new ComboBox { Width = 200, Height = 30, ItemsSource = new Avalonia.Collections.AvaloniaList<string>() };
            combo.SelectionChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "SelectionChanged");
            return Plain(combo);
        }, "SelectionChanged");
        // Relies on ItemsSource still being the AvaloniaList set by the constructor.
        static Avalonia.Collections.AvaloniaList<string> Rows(ComboBox c) => (Avalonia.Collections.AvaloniaList<string>)c.ItemsSource!;
        // Setting Text selects the first row equal to it. Text found in no row gives IndexOf −1,
        // which clears the selection.
        Text<ComboBox>(vm, "ComboBox", c => c.SelectedItem as string ?? "", (c, text) => c.SelectedIndex = Rows(c).IndexOf(text));
        // Placeholder and PlaceholderText are two names for the same ComboBox placeholder.
        foreach (var name in new[] { "Placeholder", "PlaceholderText" })
            ControlMethods.RegisterProperty<ComboBox>(vm, "ComboBox", name, c => Value.Str(c.PlaceholderText ?? ""),
                (c, v) => c.PlaceholderText = ControlMethods.RequireStringPropertyValue(v, "ComboBox", name));
        // An out-of-range index clears the selection; with 3 rows, setting 5 or −2 stores −1.
        Whole<ComboBox>(vm, "ComboBox", "SelectedRowIndex", c => c.SelectedIndex, (c, n) => c.SelectedIndex = n >= 0 && n < Rows(c).Count ? (int)n : -1);
        // No setter is given, so RowCount is read-only.
        ControlMethods.RegisterProperty<ComboBox>(vm, "ComboBox", "RowCount", c => Value.Int(Rows(c).Count));
        vm.RegisterNativeMethod("ComboBox", "AddItem", 1, (_, args) =>
        {
            var combo = ControlMethods.Native<ComboBox>(args[0]);
            var text = ControlMethods.RequireStringPropertyValue(args[1], "ComboBox", "AddItem");
            // The list feeds the displayed items, so it is changed on the UI thread; Invoke waits
            // until the row is added.
            Dispatcher.UIThread.Invoke(() => Rows(combo).Add(text));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("ComboBox", "RemoveAllRows", 0, (_, args) =>
        {
            var combo = ControlMethods.Native<ComboBox>(args[0]);
            Dispatcher.UIThread.Invoke(() => Rows(combo).Clear());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("ComboBox", "RowTextAt", 1, (_, args) =>
        {
            var combo = ControlMethods.Native<ComboBox>(args[0]);
            var index = ControlMethods.RequireIntPropertyValue(args[1], "ComboBox", "RowTextAt");
            // An index outside the rows returns "" instead of failing; with 2 rows, index 2
            // returns "".
            return Value.Str(Dispatcher.UIThread.Invoke(() => index >= 0 && index < Rows(combo).Count ? Rows(combo)[(int)index] : ""));
        });
    }

    private static void RegisterToggleButton(VM.VM vm)
    {
        Declare(vm, "ToggleButton", (v, instance) =>
        {
            var toggle = new AvaloniaToggleButton { Content = "ToggleButton", Width = 100, Height = 30, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            // The script calls the checked state Pressed, so IsCheckedChanged surfaces as
            // PressedChanged.
            toggle.IsCheckedChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "PressedChanged");
            return Plain(toggle);
        }, "PressedChanged");
        // The look properties come from ButtonMethods.RegisterLookProperties, called with this
        // type's name.
        ButtonMethods.RegisterLookProperties(vm, "ToggleButton");
        // Only true reads as pressed; a null IsChecked reads as false.
        Flag<AvaloniaToggleButton>(vm, "ToggleButton", "Pressed", c => c.IsChecked == true, (c, on) => c.IsChecked = on);
    }

    /// <summary>A column or row of radio buttons, one chosen: AddRow adds a choice, SelectedRowIndex is the chosen one.</summary>
    private static void RegisterRadioButtonGroup(VM.VM vm)
    {
        Declare(vm, "RadioButtonGroup", (v, instance) =>
        {
            // The group is the StackPanel itself, and its rows are the radio buttons AddRow puts
            // into Children.
            var panel = new StackPanel { Width = 150, Height = 60, Orientation = Orientation.Vertical, Spacing = 4, ClipToBounds = true };
            // Stored on the panel so that rows added later can reach the group's script instance
            // without capturing it.
            Extras.GetOrCreateValue(panel).SelectionChanged = () => ControlMethods.QueueEvent(v, instance, "SelectionChanged");
            return Plain(panel);
        }, "SelectionChanged");
        // Rows are recomputed from the children on every call, in the order they were added,
        // skipping any non-radio children.
        static List<AvaloniaRadioButton> Rows(StackPanel p) => p.Children.OfType<AvaloniaRadioButton>().ToList();
        StoredText(vm, "RadioButtonGroup");
        // FindIndex gives −1 when no row is checked.
        Whole<StackPanel>(vm, "RadioButtonGroup", "SelectedRowIndex", p => Rows(p).FindIndex(row => row.IsChecked == true), (p, n) =>
        {
            var rows = Rows(p);
            // Row n is checked and every other row unchecked. An n outside the rows, such as −1,
            // leaves none checked.
            for (var i = 0; i < rows.Count; i++) rows[i].IsChecked = i == n;
        });
        // Reading truncates the double spacing to a whole number; writing clamps negatives to 0.
        Whole<StackPanel>(vm, "RadioButtonGroup", "RowSpacing", p => (long)p.Spacing, (p, n) => p.Spacing = Math.Max(0, n));
        // The height is kept as a panel resource under RadioButtonMinHeight. It reads 0 until set,
        // or if the stored value is not a double.
        Whole<StackPanel>(vm, "RadioButtonGroup", "RowHeight", p => p.Resources.TryGetValue("RadioButtonMinHeight", out var h) && h is double d ? (long)d : 0,
            (p, n) => p.Resources["RadioButtonMinHeight"] = (double)n);
        OrientationMember<StackPanel>(vm, "RadioButtonGroup", p => p.Orientation, (p, o) => p.Orientation = o);
        vm.RegisterNativeMethod("RadioButtonGroup", "AddRow", 1, (_, args) =>
        {
            var panel = ControlMethods.Native<StackPanel>(args[0]);
            var text = ControlMethods.RequireStringPropertyValue(args[1], "RadioButtonGroup", "AddRow");
            Dispatcher.UIThread.Invoke(() =>
            {
                // Every row shares the group's GUID GroupName, so checking one unchecks its
                // siblings.
                var row = new AvaloniaRadioButton { Content = text, GroupName = Extras.GetOrCreateValue(panel).GroupName };
                // Only the row that becomes checked invokes the callback; the row being unchecked
                // does not. One new choice therefore queues one SelectionChanged.
                row.IsCheckedChanged += (_, _) => { if (row.IsChecked == true) Extras.GetOrCreateValue(panel).SelectionChanged?.Invoke(); };
                panel.Children.Add(row);
            });
            return Value.NothingValue;
        });
    }

    private static void RegisterNumericTextField(VM.VM vm)
    {
        Declare(vm, "NumericTextField", (v, instance) =>
        {
            // Minimum and Maximum span the whole decimal range, and FormatString "0" shows no
            // decimal places.
            var field = new NumericUpDown { Width = 150, Height = 30, Minimum = decimal.MinValue, Maximum = decimal.MaxValue, Value = 0, Increment = 1, FormatString = "0" };
            field.ValueChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "ValueChanged");
            // PART_TextBox exists only after the template is applied. So the stored character
            // limit is copied into it, and its TextChanged is hooked, here.
            field.TemplateApplied += (_, e) =>
            {
                // A template without a TextBox named PART_TextBox leaves the limit and TextChanged
                // unhooked.
                if (e.NameScope.Find<TextBox>("PART_TextBox") is not { } box) return;
                box.MaxLength = Extras.GetOrCreateValue(field).MaximumCharacters;
                box.TextChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "TextChanged");
            };
            return Plain(field);
        }, "ValueChanged", "TextChanged");
        // Casting a double outside the decimal range to decimal throws OverflowException. Clamping
        // to half the range first keeps every script number castable; 1e30, for example, becomes
        // about 3.96e28.
        static decimal Clamp(double n) => (decimal)Math.Clamp(n, (double)decimal.MinValue / 2, (double)decimal.MaxValue / 2);
        Text<NumericUpDown>(vm, "NumericTextField", c => c.Text ?? "", (c, text) => c.Text = text);
        // The unbounded decimal.MinValue reads back as double.MinValue; Maximum below does the
        // same with the MaxValue ends.
        Number<NumericUpDown>(vm, "NumericTextField", "Minimum", c => c.Minimum <= decimal.MinValue ? double.MinValue : (double)c.Minimum, (c, n) => c.Minimum = Clamp(n));
        Number<NumericUpDown>(vm, "NumericTextField", "Maximum", c => c.Maximum >= decimal.MaxValue ? double.MaxValue : (double)c.Maximum, (c, n) => c.Maximum = Clamp(n));
        // The number is first brought into half the decimal range, then into Minimum..Maximum. A
        // null Value reads as 0.
        Number<NumericUpDown>(vm, "NumericTextField", "Value", c => (double)(c.Value ?? 0), (c, n) => c.Value = Math.Clamp(Clamp(n), c.Minimum, c.Maximum));
        Number<NumericUpDown>(vm, "NumericTextField", "Increment", c => (double)c.Increment, (c, n) => c.Increment = Clamp(n));
        // Places are clamped to 0..15, and the grouping prefix is kept; setting 2 on "#,0" gives
        // "#,0.00".
        Whole<NumericUpDown>(vm, "NumericTextField", "DecimalPlaces", c => Places(c.FormatString), (c, n) => c.FormatString = Format(Math.Clamp(n, 0, 15), c.FormatString.StartsWith("#,")));
        // Grouping is on exactly when the format starts with "#,". Toggling it rebuilds the format
        // with the same number of places.
        Flag<NumericUpDown>(vm, "NumericTextField", "UseGroupingSeparators", c => c.FormatString.StartsWith("#,"), (c, on) => c.FormatString = Format(Places(c.FormatString), on));
        Flag<NumericUpDown>(vm, "NumericTextField", "HasUpDownButtons", c => c.ShowButtonSpinner, (c, on) => c.ShowButtonSpinner = on);
        ControlMethods.RegisterProperty<NumericUpDown>(vm, "NumericTextField", "PlaceholderText", c => Value.Str(c.Watermark ?? ""),
            (c, v) => c.Watermark = ControlMethods.RequireStringPropertyValue(v, "NumericTextField", "PlaceholderText"));
        Flag<NumericUpDown>(vm, "NumericTextField", "ReadOnly", c => c.IsReadOnly, (c, on) => c.IsReadOnly = on);
        // Only the stored Extra value changes here. It reaches the inner TextBox in the
        // TemplateApplied handler.
        Whole<NumericUpDown>(vm, "NumericTextField", "MaximumCharactersAllowed", c => Extras.GetOrCreateValue(c).MaximumCharacters,
            (c, n) => Extras.GetOrCreateValue(c).MaximumCharacters = (int)Math.Max(0, n));
        // Text alignment is carried by HorizontalContentAlignment. Stretch, and anything else not
        // Center or Right, reads as Left.
        ControlMethods.RegisterProperty<NumericUpDown>(vm, "NumericTextField", "TextAlignment",
            c => DesktopEnumMethods.ValueOf("TextAlignment", c.HorizontalContentAlignment switch { HorizontalAlignment.Center => "Centre", HorizontalAlignment.Right => "Right", _ => "Left" }),
            (c, v) => c.HorizontalContentAlignment = DesktopEnumMethods.RequireName("TextAlignment", v, "NumericTextField", "TextAlignment") switch
            {
                "Centre" => HorizontalAlignment.Center, "Right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Left,
            });
        Colour<NumericUpDown>(vm, "NumericTextField", "TextColour", c => c.Foreground, (c, colour) => c.Foreground = new SolidColorBrush(colour));
        // Mirrors TextBoxMembers: setting false clears a locally set Foreground, and setting true
        // changes nothing.
        Flag<NumericUpDown>(vm, "NumericTextField", "HasTextColour", c => c.IsSet(TemplatedControl.ForegroundProperty),
            (c, on) => { if (!on) c.ClearValue(TemplatedControl.ForegroundProperty); });
    }

    /// <summary>
    /// Counts the characters after the first dot: "#,0.00" has its dot at 3 in a length of 6,
    /// giving 2. A null format or one with no dot gives 0.
    /// </summary>
    private static long Places(string? format) => format?.IndexOf('.') is int dot and >= 0 ? format.Length - dot - 1 : 0;

    /// <summary>
    /// Format(2, true) gives "#,0.00" and Format(0, false) gives "0". Places and Format round-trip
    /// each other.
    /// </summary>
    private static string Format(long places, bool grouping) => (grouping ? "#,0" : "0") + (places > 0 ? "." + new string('0', (int)places) : "");

    /// <summary>A frame with a caption; SetContent places a control inside it, at its Left and Top.</summary>
    private static void RegisterGroupBox(VM.VM vm)
    {
        Declare(vm, "GroupBox", (_, _) =>
        {
            // The caption is a left-aligned, top-aligned border, inset 10 from the left.
            var caption = new Border
            {
                Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(4, 0), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Child = new TextBlock { Text = "GroupBox" },
            };
            // The frame is dropped by 8, so the caption drawn over it sits across its top edge.
            var frame = new GroupBoxOutline(caption)
            {
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFA0A0A0)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Children of the group go on this canvas, inset 20 from the top so they clear the
            // caption.
            var surface = new Canvas { ClipToBounds = true, Margin = new Thickness(4, 20, 4, 4) };
            // The order of the children is fixed: frame at 0, caption at 1, surface at 2. The
            // accessors below index into them by these positions.
            var root = new Panel { Width = 200, Height = 100, Children = { frame, caption, surface } };
            // Both AvaloniaControl and InnerControl are the root panel.
            return new ControlState { AvaloniaControl = root, InnerControl = root };
        });
        // These cast by child index, so they hold only while the root keeps the constructor's
        // child order.
        static Border CaptionBox(Panel p) => (Border)p.Children[1];
        static TextBlock Caption(Panel p) => (TextBlock)CaptionBox(p).Child!;
        static Border Frame(Panel p) => (Border)p.Children[0];
        static Canvas Surface(Panel p) => (Canvas)p.Children[2];
        // The GroupBox's Text is stored apart from its Caption and is never drawn.
        StoredText(vm, "GroupBox");
        ControlMethods.RegisterProperty<Panel>(vm, "GroupBox", "Caption", p => Value.Str(Caption(p).Text ?? ""),
            (p, v) => Caption(p).Text = ControlMethods.RequireStringPropertyValue(v, "GroupBox", "Caption"));
        Flag<Panel>(vm, "GroupBox", "ShowCaption", p => CaptionBox(p).IsVisible, (p, on) => CaptionBox(p).IsVisible = on);
        Flag<Panel>(vm, "GroupBox", "ClipContents", p => Surface(p).ClipToBounds, (p, on) => Surface(p).ClipToBounds = on);
        Colour<Panel>(vm, "GroupBox", "BorderColour", p => Frame(p).BorderBrush, (p, colour) => Frame(p).BorderBrush = new SolidColorBrush(colour));
        // Reading returns the left side only, truncated. Writing applies one value to all four
        // sides, with negatives set to 0.
        Whole<Panel>(vm, "GroupBox", "BorderThickness", p => (long)Frame(p).BorderThickness.Left, (p, n) => Frame(p).BorderThickness = new Thickness(Math.Max(0, n)));
        // Reads the top-left radius and sets all four corners alike, with negatives set to 0.
        Whole<Panel>(vm, "GroupBox", "CornerRadius", p => (long)Frame(p).CornerRadius.TopLeft, (p, n) => Frame(p).CornerRadius = new CornerRadius(Math.Max(0, n)));
        Colour<Panel>(vm, "GroupBox", "CaptionColour", p => Caption(p).Foreground, (p, colour) => Caption(p).Foreground = new SolidColorBrush(colour));
        vm.RegisterNativeMethod("GroupBox", "SetContent", 1, (_, args) =>
        {
            // Both the group and the child must already carry control state.
            var group = ControlMethods.RequireState(args[0]);
            var child = ControlMethods.RequireState(args[1]);
            Dispatcher.UIThread.Invoke(() =>
            {
                // An Avalonia control can have only one visual parent, so the child is taken out
                // of any Panel holding it before being added to the surface.
                if (child.AvaloniaControl.Parent is Panel previous) previous.Children.Remove(child.AvaloniaControl);
                Surface((Panel)group.AvaloniaControl).Children.Add(child.AvaloniaControl);
            });
            // Recorded after the UI work, so the child's parent instance becomes this group.
            child.ParentInstance = args[0].AsObject;
            return Value.NothingValue;
        });
    }

    /// <summary>The MeterBar's members are the shared ones (MeterBarNatives); the desktop draws its snapshot with MeterBarControl.</summary>
    private static void RegisterMeterBar(VM.VM vm)
    {
        var type = new TelsarenClass("MeterBar");
        vm.TryGetGlobal("Control", out var control);
        type.InheritFrom(control.AsClass);
        vm.RegisterBuiltInClass(type);
        // Preview colours are set only when the snapshot carries at least one colour. Any missing
        // ones fall back to DodgerBlue, LightGray and Black; the snapshot is then passed on
        // through Update.
        static void Show(MeterBarControl meter, MeterBarSnapshot snapshot)
        {
            if (snapshot.EffectiveFillColour is { } || snapshot.TrackColour is { } || snapshot.TextColour is { })
                meter.PreviewColours = (Color.FromUInt32(snapshot.EffectiveFillColour ?? Colors.DodgerBlue.ToUInt32()),
                    Color.FromUInt32(snapshot.TrackColour ?? Colors.LightGray.ToUInt32()), Color.FromUInt32(snapshot.TextColour ?? Colors.Black.ToUInt32()));
            meter.Update(snapshot);
        }
        // Three callbacks are passed in: one builds and attaches a new meter, one redraws an
        // existing meter from a snapshot, and one gives the default colour for a name.
        MeterBarNatives.Register(vm,
            (instance, snapshot) =>
            {
                var state = Dispatcher.UIThread.Invoke(() =>
                {
                    var meter = new MeterBarControl { Width = 200, Height = 30 };
                    Show(meter, snapshot);
                    return new ControlState { AvaloniaControl = meter };
                });
                ControlMethods.AttachWithEvents(vm, instance, state);
            },
            (instance, snapshot) =>
            {
                // The control state must already exist for this instance; the cast assumes the
                // view built above.
                var meter = (MeterBarControl)ControlMethods.GetState(instance)!.AvaloniaControl;
                // Post queues the redraw without waiting. The script does not block on the UI
                // thread for updates.
                Dispatcher.UIThread.Post(() => Show(meter, snapshot));
            },
            (_, name) => name switch { "FillColour" => Colors.DodgerBlue.ToUInt32(), "TrackColour" => Colors.LightGray.ToUInt32(), _ => Colors.Black.ToUInt32() });
    }

    /// <summary>A line across (or down) its bounds.</summary>
    private static void RegisterSeparator(VM.VM vm)
    {
        // The line is a 1-high rectangle centred in a border. A NaN Width on the line means
        // horizontal, and a fixed Width means vertical.
        Declare(vm, "Separator", (_, _) => Plain(new Border { Width = 200, Height = 4, Child = new Rectangle { Height = 1, Fill = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center } }));
        static Rectangle Line(Border b) => (Rectangle)b.Child!;
        ControlMethods.RegisterProperty<Border>(vm, "Separator", "Orientation",
            b => DesktopEnumMethods.ValueOf("Orientation", double.IsNaN(Line(b).Width) ? "Horizontal" : "Vertical"),
            (b, v) =>
            {
                // The current thickness is whichever side is fixed, so it carries over: a
                // horizontal line of Height 1 turned vertical gets Width 1 and a stretching
                // Height.
                var thickness = double.IsNaN(Line(b).Width) ? Line(b).Height : Line(b).Width;
                var vertical = DesktopEnumMethods.RequireName("Orientation", v, "Separator", "Orientation") == "Vertical";
                Line(b).Width = vertical ? thickness : double.NaN;
                Line(b).Height = vertical ? double.NaN : thickness;
                Line(b).HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
                Line(b).VerticalAlignment = vertical ? VerticalAlignment.Stretch : VerticalAlignment.Center;
            });
        // Reads and sets whichever side of the line is fixed, with negative thicknesses stored as
        // 0.
        Number<Border>(vm, "Separator", "Thickness", b => double.IsNaN(Line(b).Width) ? Line(b).Height : Line(b).Width, (b, n) =>
        {
            if (double.IsNaN(Line(b).Width)) Line(b).Height = Math.Max(0, n);
            else Line(b).Width = Math.Max(0, n);
        });
    }

    /// <summary>Underlined text that runs its Pressed handler, or opens its URL when it has none.</summary>
    private static void RegisterLink(VM.VM vm)
    {
        Declare(vm, "Link", (v, instance) =>
        {
            var link = new TextBlock { Text = "Link", Width = 100, Height = 20, TextDecorations = TextDecorations.Underline, Foreground = Brushes.RoyalBlue, Cursor = new Cursor(StandardCursorType.Hand) };
            link.PointerReleased += (_, e) =>
            {
                // Only a release that began with a left-button press counts as a click.
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // Pressed handlers take precedence over the URL. The URL opens only when there are
                // none and it parses as an absolute URI; the launch task is not awaited.
                if (ControlMethods.HasEventHandlers(instance, "Pressed")) ControlMethods.QueueEvent(v, instance, "Pressed");
                else if (Uri.TryCreate(Extras.GetOrCreateValue(link).Url, UriKind.Absolute, out var uri))
                    _ = TopLevel.GetTopLevel(link)?.Launcher.LaunchUriAsync(uri);
            };
            return Plain(link);
        }, "Pressed");
        Text<TextBlock>(vm, "Link", c => c.Text ?? "", (c, text) => c.Text = text);
        ControlMethods.RegisterProperty<TextBlock>(vm, "Link", "URL", c => Value.Str(Extras.GetOrCreateValue(c).Url),
            (c, v) => Extras.GetOrCreateValue(c).Url = ControlMethods.RequireStringPropertyValue(v, "Link", "URL"));
        Colour<TextBlock>(vm, "Link", "TextColour", c => c.Foreground, (c, colour) => c.Foreground = new SolidColorBrush(colour));
        // This compares the brush instance, not its colour. Any colour set through TextColour,
        // even royal blue, is a new brush and reads true. Setting false restores the shared
        // RoyalBlue brush.
        Flag<TextBlock>(vm, "Link", "HasTextColour", c => !ReferenceEquals(c.Foreground, Brushes.RoyalBlue), (c, on) => { if (!on) c.Foreground = Brushes.RoyalBlue; });
    }
}
