/*
 * Writes macOS-style resources into the given Styles: font families, slider and progress bar
 * sizes, and colour dictionaries for each theme variant. The Light and Dark dictionaries are built
 * in one loop and then merged, so keys such as the slider fills resolve by the active variant. A
 * style points every ProgressBar background at one of those keys. A control theme replaces the
 * TimePicker template with a single up/down editor whose properties are bound to the picker.
 */
namespace Telsaren.StdLib.Desktop;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Templates;
using Devolutions.AvaloniaControls.Controls;

/// <summary>
/// Applies macOS-styled fonts, slider and progress resources, and a time picker control theme
/// to the desktop styles.
/// </summary>
internal static class MacOSReplicaControls {
    internal static void Configure(Styles styles) {
        var resources = styles.Resources;
        // On macOS the system UI font is named directly; elsewhere Inter is resolved through
        // FontResolution, and the same value fills all three font keys.
        var fontFamily = OperatingSystem.IsMacOS() ? new FontFamily(".AppleSystemUIFont") : FontResolution.ResolveFontFamily("Inter");
        resources["MacOsThemeFontFamily"] = fontFamily;
        resources["MacOsMenuFontFamily"] = fontFamily;
        resources["DefaultFontFamily"] = fontFamily;
        resources["SliderTrackThemeHeight"] = 6d;
        resources["SliderThumbCornerRadius"] = new CornerRadius(8d);
        resources["SliderHorizontalThumbWidth"] = 20d;
        resources["SliderHorizontalThumbHeight"] = 16d;
        resources["SliderVerticalThumbWidth"] = 16d;
        resources["SliderVerticalThumbHeight"] = 20d;
        resources["ProgressBarThemeMinHeight"] = 8d;
        resources["ProgressBarBorderThemeThickness"] = new Thickness(0.5);

        // Holds only theme dictionaries, one per variant, so lookups pick the Light or Dark entry
        // for the variant in effect.
        var replicas = new ResourceDictionary();
        foreach (var (variant, isDark) in new[] {
            (ThemeVariant.Light, false),
            (ThemeVariant.Dark, true),
        }) {
            var variantResources = new ResourceDictionary {
                ["SystemRegionColor"] = isDark ? Color.Parse("#FF1E1E1E") : Colors.White,
                ["InputBackgroundColor"] = isDark ? Color.Parse("#FF151515") : Colors.White,
            };
            // The Light dictionary has no entry for this key, so lookups under Light fall through
            // to other dictionaries.
            if (isDark) {
                variantResources["ControlBackgroundHighColor"] = Color.Parse("#FF303030");
            }
            variantResources["Telsaren.MacOS.ProgressTrack"] = new SolidColorBrush(Color.Parse(isDark ? "#FF2F2F2F" : "#FFF0F0F0"));
            var sliderTrackColor = new SolidColorBrush(Color.Parse(isDark ? "#FF333333" : "#FFE6E6E6"));
            var sliderDisabledColor = new SolidColorBrush(Color.Parse(isDark ? "#FF444444" : "#FFD8D8D8"));
            // The accent is read per variant: a Color is wrapped in a brush, a brush is used as
            // is, any other value yields null, and a missing resource falls back to DodgerBlue.
            IBrush? sliderValueColor = styles.TryGetResource("SystemAccentColor", variant, out var accent)
                ? (accent is Color accentColor ? new SolidColorBrush(accentColor) : accent as IBrush)
                : Brushes.DodgerBlue;

            // The empty suffix writes the base keys, so each key family gets four entries, for
            // example "SliderTrackFill" through "SliderTrackFillDisabled", all sharing one brush
            // instance per variant.
            foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" }) {
                variantResources["SliderTrackFill" + state] = sliderTrackColor;
                // Only the Disabled state swaps the value fill for the muted brush; the other
                // three states show the accent.
                variantResources["SliderTrackValueFill" + state] = state == "Disabled"
                    ? sliderDisabledColor
                    : sliderValueColor;
                variantResources["SliderThumbBackground" + state] = Brushes.White;
                variantResources["SliderContainerBackground" + state] = Brushes.Transparent;
            }

            replicas.ThemeDictionaries[variant] = variantResources;
        }

        resources.MergedDictionaries.Add(replicas);

        // A dynamic resource lets the track brush follow theme switches at run time.
        styles.Add(new Style(x => x.OfType<ProgressBar>()) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Telsaren.MacOS.ProgressTrack")),
            },
        });

        // Stored under the TimePicker type key at the end of Configure, so it serves as the
        // default theme for TimePickers that resolve these resources.
        var dateTemplate = new ControlTheme(typeof(TimePicker)) {
            Setters = {
                new Setter(Layoutable.MinHeightProperty, 24d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundHighBrush")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("TextBoxBackgroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TextBoxBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new DynamicResourceExtension("TextBoxBorderThickness")),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("TextBoxCornerRadius")),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<TimePicker>((timePicker, scope) => {
                    // The editor is the template's only visual, and its zero minimums leave sizing
                    // to the picker's own minimum height of 24.
                    var part = new TimePickerUpDown {
                        Name = "PART_MacTimeEditor",
                        MinWidth = 0,
                        MinHeight = 0,
                    };
                    scope.Register(part.Name, part);
                    // Two-way, so a time chosen in the editor writes back to the picker's
                    // SelectedTime, and external changes reach the editor.
                    part.Bind(TimePickerUpDown.SelectedTimeProperty, new Binding("SelectedTime") {
                        Source = timePicker,
                        Mode = BindingMode.TwoWay,
                    });
                    // The remaining bindings flow one way from the picker, so clock, seconds,
                    // minute step, colours, border and font settings, including those from the
                    // setters above, reach the editor.
                    part.Bind(TimePickerUpDown.ClockIdentifierProperty, timePicker.GetObservable(TimePicker.ClockIdentifierProperty));
                    part.Bind(TimePickerUpDown.UseSecondsProperty, timePicker.GetObservable(TimePicker.UseSecondsProperty));
                    part.Bind(TimePickerUpDown.MinuteIncrementProperty, timePicker.GetObservable(TimePicker.MinuteIncrementProperty));
                    part.Bind(TemplatedControl.ForegroundProperty, timePicker.GetObservable(TemplatedControl.ForegroundProperty));
                    part.Bind(TemplatedControl.BackgroundProperty, timePicker.GetObservable(TemplatedControl.BackgroundProperty));
                    part.Bind(TemplatedControl.BorderBrushProperty, timePicker.GetObservable(TemplatedControl.BorderBrushProperty));
                    part.Bind(TemplatedControl.BorderThicknessProperty, timePicker.GetObservable(TemplatedControl.BorderThicknessProperty));
                    part.Bind(TemplatedControl.CornerRadiusProperty, timePicker.GetObservable(TemplatedControl.CornerRadiusProperty));
                    part.Bind(TemplatedControl.FontSizeProperty, timePicker.GetObservable(TemplatedControl.FontSizeProperty));
                    part.Bind(TemplatedControl.FontWeightProperty, timePicker.GetObservable(TemplatedControl.FontWeightProperty));
                    part.Bind(TemplatedControl.FontStyleProperty, timePicker.GetObservable(TemplatedControl.FontStyleProperty));
                    part.Bind(TemplatedControl.FontFamilyProperty, timePicker.GetObservable(TemplatedControl.FontFamilyProperty));
                    return part;
                })),
            },
        };
        resources[typeof(TimePicker)] = dateTemplate;
    }
}
