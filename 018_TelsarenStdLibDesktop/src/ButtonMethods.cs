/*
 * Registers the script Button class over an Avalonia Button, whose Click queues the Pressed event.
 * Each button's text, icon or symbol, colours and corner radius are kept in a Look attached to the
 * native button. Every look setter writes the Look and then rebuilds the button's content and
 * brushes from the whole Look through Apply, so properties can be set in any order. Getters read
 * the Look, not the control. The look properties are registered under a given type name so another
 * class can share them. IsDefault, IsCancel and TextAlign go straight to the native control
 * instead.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.VM;
using AvaloniaButton = Avalonia.Controls.Button;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Button control: its Text with an icon or system symbol beside it, its colours and corner
/// radius, the default and cancel roles, and the Pressed event when it is clicked.
/// </summary>
internal static class ButtonMethods
{
    /// <summary>What the button's content is built from.</summary>
    private sealed class Look
    {
        internal string Text = "Button";
        internal TelsarenInstance? Icon;
        internal long Symbol;
        internal double IconSize = 16;
        internal string SymbolPosition = "Leading";
        internal Color Background, TextColour;
        internal bool HasBackground, HasTextColour, HasCornerRadius;
        internal long CornerRadius;
    }

    /// <summary>
    /// Weak keys let a look die with its native button.
    /// </summary>
    private static readonly ConditionalWeakTable<AvaloniaButton, Look> Looks = new();

    internal static void Register(VM.VM vm)
    {
        var button = new TelsarenClass("Button");
        vm.TryGetGlobal("Control", out var control);
        button.InheritFrom(control.AsClass);
        button.DeclareEvent("Pressed");
        vm.RegisterBuiltInClass(button);

        vm.RegisterNativeMethod("Button", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // The native control is built on the UI thread, then attached to the script instance
            // on the calling thread.
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                // The initial caption "Button" is what LookOf copies into a new Look's Text.
                var native = new AvaloniaButton { Content = "Button", Width = 80, Height = 30, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
                ControlMethods.AllowExplicitSize(native);
                ButtonDialogRoles.Register(native);
                native.Click += (_, _) => ControlMethods.QueueEvent(v, instance, "Pressed");
                return new ControlState { AvaloniaControl = native };
            });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        RegisterLookProperties(vm, "Button");
        Property(vm, "Button", "CornerRadius", look => Value.Int(look.CornerRadius), (b, look, value) =>
        {
            // Negative radii become 0, and setting a radius also switches HasCornerRadius on.
            look.CornerRadius = Math.Max(0, ControlMethods.RequireIntPropertyValue(value, "Button", "CornerRadius"));
            look.HasCornerRadius = true;
        });
        Property(vm, "Button", "HasCornerRadius", look => Value.Bool(look.HasCornerRadius),
            (b, look, value) => look.HasCornerRadius = ControlMethods.RequireBoolPropertyValue(value, "Button", "HasCornerRadius"));
        ControlMethods.RegisterProperty<AvaloniaButton>(vm, "Button", "IsDefault", b => Value.Bool(b.IsDefault),
            (b, value) => b.IsDefault = ControlMethods.RequireBoolPropertyValue(value, "Button", "IsDefault"));
        ControlMethods.RegisterProperty<AvaloniaButton>(vm, "Button", "IsCancel", b => Value.Bool(b.IsCancel),
            (b, value) => b.IsCancel = ControlMethods.RequireBoolPropertyValue(value, "Button", "IsCancel"));
    }

    /// <summary>The text, icon and colour properties a Button shares with a ToggleButton, kept in its look.</summary>
    internal static void RegisterLookProperties(VM.VM vm, string typeName)
    {
        Property(vm, typeName, "Text", look => Value.Str(look.Text), (b, look, value) => look.Text = ControlMethods.RequireStringPropertyValue(value, "Button", "Text"));
        Property(vm, typeName, "Icon", look => look.Icon is { } icon ? Value.Obj(icon) : Value.NothingValue, (b, look, value) =>
        {
            look.Icon = value.IsNothing ? null
                : value.IsObject && PictureMethods.GetState(value.AsObject) != null ? value.AsObject
                : throw new RuntimeError("Button.Icon requires a Picture.", Compiler.SourceLocation.None);
            // Icon and Symbol exclude each other: a Picture zeroes the symbol, while assigning
            // nothing leaves the symbol as it was.
            if (look.Icon != null) look.Symbol = 0;
        });
        Property(vm, typeName, "Symbol", look => Value.Int(look.Symbol), (b, look, value) =>
        {
            look.Symbol = value.IsInt ? value.AsInt : throw new RuntimeError("Button.Symbol requires a SystemSymbol value.", Compiler.SourceLocation.None);
            // 0 means no symbol; any other value drops the icon.
            if (look.Symbol != 0) look.Icon = null;
        });
        Property(vm, typeName, "IconSize", look => Value.Dbl(look.IconSize), (b, look, value) =>
        {
            var size = ControlMethods.RequireFloatPropertyValue(value, "Button", "IconSize");
            // NaN, infinities, zero and negatives raise an error instead of being stored.
            look.IconSize = double.IsFinite(size) && size > 0 ? size
                : throw new RuntimeError("Button.IconSize must be finite and greater than zero.", Compiler.SourceLocation.None);
        });
        Property(vm, typeName, "SymbolPosition", look => DesktopEnumMethods.ValueOf("SymbolPosition", look.SymbolPosition),
            (b, look, value) => look.SymbolPosition = DesktopEnumMethods.RequireName("SymbolPosition", value, "Button", "SymbolPosition"));
        // TextAlign passes native accessors, so the look getter and the null setter are never
        // used. Any string other than Left or Right centres the content.
        Property(vm, typeName, "TextAlign", look => Value.Str(""), null, b => Value.Str(b.HorizontalContentAlignment switch
        {
            HorizontalAlignment.Left => "Left",
            HorizontalAlignment.Right => "Right",
            _ => "Centre",
        }), (b, value) => b.HorizontalContentAlignment = ControlMethods.RequireStringPropertyValue(value, "Button", "TextAlign") switch
        {
            "Left" => HorizontalAlignment.Left,
            "Right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center,
        });
        // Setting a colour also switches HasBackground on. Switching HasBackground off keeps the
        // stored colour for a later switch back.
        Property(vm, typeName, "BackgroundColour", look => Value.Colour(look.Background.ToUInt32()), (b, look, value) =>
        {
            look.Background = ControlMethods.RequireColourPropertyValue(value, "Button", "BackgroundColour");
            look.HasBackground = true;
        });
        Property(vm, typeName, "HasBackgroundColour", look => Value.Bool(look.HasBackground),
            (b, look, value) => look.HasBackground = ControlMethods.RequireBoolPropertyValue(value, "Button", "HasBackgroundColour"));
        Property(vm, typeName, "TextColour", look => Value.Colour(look.TextColour.ToUInt32()), (b, look, value) =>
        {
            look.TextColour = ControlMethods.RequireColourPropertyValue(value, "Button", "TextColour");
            look.HasTextColour = true;
        });
        Property(vm, typeName, "HasTextColour", look => Value.Bool(look.HasTextColour),
            (b, look, value) => look.HasTextColour = ControlMethods.RequireBoolPropertyValue(value, "Button", "HasTextColour"));
    }

    /// <summary>A button's look, its text taken from the caption the button was made with.</summary>
    private static Look LookOf(AvaloniaButton button) => Looks.GetValue(button, b => new Look { Text = b.Content as string ?? "" });

    /// <summary>
    /// A Button property kept in the button's look; a write rebuilds the content and colours. A
    /// property with its own native accessors passes them instead.
    /// </summary>
    private static void Property(VM.VM vm, string typeName, string name, Func<Look, Value> get, Action<AvaloniaButton, Look, Value>? set,
        Func<AvaloniaButton, Value>? nativeGet = null, Action<AvaloniaButton, Value>? nativeSet = null) =>
        ControlMethods.RegisterProperty<AvaloniaButton>(vm, typeName, name,
            nativeGet ?? (b => get(LookOf(b))),
            nativeSet ?? ((b, value) =>
            {
                var look = LookOf(b);
                // set is null only when nativeSet is given, and then this lambda is never used.
                set!(b, look, value);
                // Apply runs after every write, so the content always reflects the whole Look.
                Apply(b, look);
            }));

    /// <summary>Builds the button's content (text and image placed by SymbolPosition) and applies its colours and radius.</summary>
    private static void Apply(AvaloniaButton button, Look look)
    {
        // The icon wins when its Picture yields an image. Otherwise a nonzero symbol draws a
        // catalog icon. A Picture without an image and no symbol leaves plain text.
        Control? image = look.Icon != null && PictureMethods.GetState(look.Icon)?.GetImage() is { } picture
            ? new Image { Source = picture, Width = look.IconSize, Height = look.IconSize, Stretch = Stretch.Uniform }
            : look.Symbol != 0 ? SystemSymbolCatalog.CreateIcon((int)look.Symbol, look.IconSize) : null;
        if (image == null)
            button.Content = look.Text;
        else
        {
            var text = new TextBlock { Text = look.Text, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var vertical = look.SymbolPosition is "Above" or "Below";
            var panel = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal, Spacing = 4 };
            var imageFirst = look.SymbolPosition is "Leading" or "Above";
            panel.Children.Add(imageFirst ? image : text);
            // Example: Leading with empty text shows the image alone. Trailing or Below always
            // adds the image after the text, even when the text is empty.
            if (look.Text.Length > 0 || !imageFirst) panel.Children.Add(imageFirst ? text : image);
            button.Content = panel;
        }
        if (look.HasBackground)
        {
            // A background derives its state colours. A contrasting foreground is applied only
            // when no text colour is set and the derived colours ask for one.
            var colours = DesktopRuntimeTheme.DeriveButtonBackgroundStateColours(look.Background);
            button.Background = new SolidColorBrush(colours.Rest);
            DesktopRuntimeTheme.ReapplyButtonColours(button);
            if (!look.HasTextColour && colours.UseContrastForeground) button.Foreground = new SolidColorBrush(colours.Foreground);
        }
        else
        {
            // Without a background, the button falls back to its theme brush and default
            // resources.
            button.ClearValue(TemplatedControl.BackgroundProperty);
            DesktopRuntimeTheme.RemoveDefaultButtonResources(button);
        }
        if (look.HasTextColour) button.Foreground = new SolidColorBrush(look.TextColour);
        else if (!look.HasBackground) button.ClearValue(TemplatedControl.ForegroundProperty);
        // The radius is cleared back to the theme's value unless HasCornerRadius is on.
        if (look.HasCornerRadius) button.CornerRadius = new CornerRadius(look.CornerRadius);
        else button.ClearValue(TemplatedControl.CornerRadiusProperty);
    }
}
