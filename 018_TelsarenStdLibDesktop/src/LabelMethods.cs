/*
 * Registers the script Label class with the VM. Its constructor builds, on the UI thread, a
 * transparent 100 by 20 border that holds a text block, and its native properties read and write
 * that text block as strings, booleans or TextAlignment enum values. Horizontal and vertical
 * alignment share the one enum, so each axis also accepts the other axis's names.
 * RegisterTextColour adds a colour property and a matching Has switch for any control type. It
 * keeps each control's chosen colour in a weak table, so switching the override off and on again
 * brings back the same colour.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Label control: a text block in a border, so the text can sit at the top, middle or bottom
/// of the label's box.
/// </summary>
internal static class LabelMethods
{
    internal static void Register(VM.VM vm)
    {
        var label = new TelsarenClass("Label");
        // Control must be registered before Label, because the lookup's result is used as a class
        // without checking whether TryGetGlobal succeeded.
        vm.TryGetGlobal("Control", out var control);
        label.InheritFrom(control.AsClass);
        vm.RegisterBuiltInClass(label);

        vm.RegisterNativeMethod("Label", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // Avalonia controls are built on the UI thread, and Invoke blocks the VM thread until
            // the state is returned.
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                // Top alignment matches what VerticalTextAlignment reads back as its default.
                var text = new TextBlock { Text = "Label", VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.None };
                // The border carries the label's size, and the text block's vertical alignment
                // places the text inside that box.
                var border = new Border { Width = 100, Height = 20, Background = Brushes.Transparent, Child = text };
                return new ControlState { AvaloniaControl = border, InnerControl = text };
            });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        // A null Text reads as the empty string.
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "Text", t => Value.Str(t.Text ?? ""),
            (t, v) => t.Text = ControlMethods.RequireStringPropertyValue(v, "Label", "Text"));
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "Multiline", t => Value.Bool(t.TextWrapping != TextWrapping.NoWrap),
            (t, v) => t.TextWrapping = ControlMethods.RequireBoolPropertyValue(v, "Label", "Multiline") ? TextWrapping.Wrap : TextWrapping.NoWrap);
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "Ellipsis", t => Value.Bool(t.TextTrimming != TextTrimming.None),
            (t, v) => t.TextTrimming = ControlMethods.RequireBoolPropertyValue(v, "Label", "Ellipsis") ? TextTrimming.CharacterEllipsis : TextTrimming.None);
        // Any non-empty decoration collection reads as underlined, and writing false removes all
        // decorations, not only the underline.
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "Underline", t => Value.Bool(t.TextDecorations is { Count: > 0 }),
            (t, v) => t.TextDecorations = ControlMethods.RequireBoolPropertyValue(v, "Label", "Underline") ? TextDecorations.Underline : null);
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "TextAlignment", t => HorizontalValue(t.TextAlignment),
            (t, v) => t.TextAlignment = HorizontalAlignmentOf(v, "Label", "TextAlignment"));
        // Reading maps Center to Middle, Bottom to Bottom and anything else, such as Stretch, to
        // Top. Writing accepts Centre as Middle and Right as Bottom, and every other name, such as
        // Left, becomes Top.
        ControlMethods.RegisterProperty<TextBlock>(vm, "Label", "VerticalTextAlignment",
            t => DesktopEnumMethods.ValueOf("TextAlignment", t.VerticalAlignment switch { VerticalAlignment.Center => "Middle", VerticalAlignment.Bottom => "Bottom", _ => "Top" }),
            (t, v) => t.VerticalAlignment = DesktopEnumMethods.RequireName("TextAlignment", v, "Label", "VerticalTextAlignment") switch
            {
                "Middle" or "Centre" => VerticalAlignment.Center,
                "Bottom" or "Right" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            });
        // Text colour drives the text block's Foreground; turning HasTextColour off clears
        // ForegroundProperty.
        RegisterTextColour<TextBlock>(vm, "Label", t => t.Foreground, (t, brush) => t.Foreground = brush, TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Center reads as Centre and Right as Right; every other alignment, such as Justify, reads as
    /// Left.
    /// </summary>
    internal static Value HorizontalValue(TextAlignment alignment) =>
        DesktopEnumMethods.ValueOf("TextAlignment", alignment switch { TextAlignment.Center => "Centre", TextAlignment.Right => "Right", _ => "Left" });

    /// <summary>
    /// Vertical names are accepted here too: Middle acts as Centre, Bottom as Right, and any other
    /// name gives Left.
    /// </summary>
    internal static TextAlignment HorizontalAlignmentOf(Value value, string typeName, string propertyName) =>
        DesktopEnumMethods.RequireName("TextAlignment", value, typeName, propertyName) switch
        {
            "Centre" or "Middle" => TextAlignment.Center,
            "Right" or "Bottom" => TextAlignment.Right,
            _ => TextAlignment.Left,
        };

    /// <summary>TextColour and HasTextColour: assigning the colour turns the override on; turning it off restores the theme's.</summary>
    internal static void RegisterTextColour<TControl>(VM.VM vm, string typeName, Func<TControl, IBrush?> get, Action<TControl, IBrush?> set,
        Avalonia.AvaloniaProperty property, string colourName = "TextColour") where TControl : Control
    {
        // Each call gets its own table, keyed weakly by control, so an entry lasts only as long as
        // its control.
        var colours = new System.Runtime.CompilerServices.ConditionalWeakTable<Control, StrongColour>();
        // Once a colour has been assigned or the switch touched, the getter returns the stored
        // colour even while the override is off; before that it reads the live brush, with black
        // as the fallback.
        ControlMethods.RegisterProperty<TControl>(vm, typeName, colourName,
            c => colours.TryGetValue(c, out var stored) ? Value.Colour(stored.Colour.ToUInt32()) : ControlMethods.ColourValue(get(c), Colors.Black),
            (c, v) =>
            {
                // Validation comes first, so a bad value leaves both the table and the brush
                // unchanged.
                var colour = ControlMethods.RequireColourPropertyValue(v, typeName, colourName);
                // Assigning a colour also switches the override on.
                colours.AddOrUpdate(c, new StrongColour { Colour = colour, Enabled = true });
                set(c, new SolidColorBrush(colour));
            });
        ControlMethods.RegisterProperty<TControl>(vm, typeName, "Has" + colourName,
            c => Value.Bool(colours.TryGetValue(c, out var stored) && stored.Enabled),
            (c, v) =>
            {
                var enabled = ControlMethods.RequireBoolPropertyValue(v, typeName, "Has" + colourName);
                // Without an earlier assignment this creates an entry that is black and disabled,
                // so turning the switch on first applies black.
                var stored = colours.GetOrCreateValue(c);
                stored.Enabled = enabled;
                // Turning the switch off clears the local value so the theme's brush shows again;
                // the stored colour is kept for the next time the switch is turned on.
                if (enabled) set(c, new SolidColorBrush(stored.Colour));
                else c.ClearValue(property);
            });
    }

    /// <summary>
    /// A class, because the weak table's values must be reference types and the Has setter changes
    /// the stored entry in place.
    /// </summary>
    private sealed class StrongColour
    {
        internal Color Colour = Colors.Black;
        internal bool Enabled;
    }
}
