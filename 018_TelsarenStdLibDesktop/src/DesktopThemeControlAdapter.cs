/*
 * Ties Avalonia controls to the application theme by tagging each with a family class and keeping
 * one weakly held Attachment per control. Resource changes, logical-tree attachment, template
 * application, a fixed set of state properties and the owning window's active flag all funnel into
 * Attachment.Refresh. Refresh applies or removes the provider theme binding, typography, font-size
 * inheritance styles and focus adorner, then notifies consumers and repaints. TypographyValue and
 * State read a control's current interaction flags and resolve a theme value from matching
 * recipes, semantic values or foundations.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Telsaren.AppThemes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopThemeControlAdapter
{
    /// <summary>
    /// Weak keys let controls be collected while attached; one entry per control also makes Attach
    /// act as a refresh on repeat calls.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Attachment> Attachments = new();
    /// <summary>
    /// Extra refresh callbacks, run by Attachment.Refresh after its own theme work.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Consumer> Consumers = new();
    private sealed record Consumer(Action Refresh);

    /// <summary>
    /// AddOrUpdate keeps only the latest callback per control.
    /// </summary>
    internal static void RegisterConsumer(Control control, Action refresh) => Consumers.AddOrUpdate(control, new Consumer(refresh));
    /// <summary>
    /// The family names both the CSS-style class and the recipe family; unlisted types fall to
    /// "CustomControls", e.g. "NumericTextField" gives class "telsaren-family-TextEntry".
    /// </summary>
    internal static string Family(string type) => type switch
    {
        "Button" or "ToggleButton" or "Link" or "SegmentedButton" => "Buttons",
        "TextField" or "TextArea" or "TagField" or "SearchField" or "NumericTextField" => "TextEntry",
        "CheckBox" or "RadioButton" or "RadioButtonGroup" => "Choices",
        "TreeView" or "ListBox" => "ListsAndTrees",
        "ColourPicker" or "PopupMenu" or "ComboBox" or "DateTimePicker" or "TimePicker" => "Pickers",
        "PagePanel" or "ScrollBox" or "GroupBox" or "TabPanel" or "ContainerControl" => "ContainersAndTabs",
        "Menu" or "MenuItem" or "Toolbar" => "MenusAndToolbars",
        "Slider" or "MeterBar" or "ProgressBar" or "RadialGauge" or "Spinner" or "Label" => "ProgressAndDisplay",
        _ => "CustomControls",
    };

    internal static void Attach(Control control, string type, Action refreshTypography, Action? removeTheme = null)
    {
        // A repeat Attach ignores the new type and callbacks; the first ones stay in force.
        if (Attachments.TryGetValue(control, out Attachment? existing))
        {
            existing.Refresh();
            return;
        }

        control.Classes.Add("telsaren-control");
        control.Classes.Add("telsaren-family-" + Family(type));
        Attachment attachment = new(control, Family(type), refreshTypography, removeTheme);
        Attachments.Add(control, attachment);

        control.ResourcesChanged += (_, _) => attachment.Refresh();
        control.AttachedToLogicalTree += (_, _) => attachment.Refresh();
        // Dropping the provider binding on logical detach lets Refresh create a fresh one after
        // the next attach, since it only binds while attached.
        control.DetachedFromLogicalTree += (_, _) => attachment.ReleaseProviderTheme();
        control.AttachedToVisualTree += (_, _) => attachment.TrackWindow();
        control.DetachedFromVisualTree += (_, _) => attachment.ReleaseWindow();
        control.PropertyChanged += (_, args) =>
        {
            string name = args.Property.Name;
            // Only these properties can change the control's state flags or variant, so other
            // property changes skip the refresh.
            if (name is "ActualThemeVariant" or nameof(InputElement.IsEnabled) or nameof(InputElement.IsFocused)
                 or nameof(Button.IsPressed) or nameof(ToggleButton.IsChecked) or nameof(InputElement.IsPointerOver)
                 or "VisualVariant" or nameof(InputElement.IsKeyboardFocusWithin)
                 or nameof(ListBoxItem.IsSelected))
                attachment.Refresh();
        };
        if (control is TemplatedControl templated)
            templated.TemplateApplied += (_, _) => attachment.Refresh();
        attachment.Refresh();

        // A TabPanel is a Border around a TabControl; the override flags are forwarded by binding
        // so the inner control sees the outer's values, then the inner control is attached with
        // the same callbacks.
        if (type == "TabPanel" && control is Border { Child: TabControl content })
        {
            foreach (AttachedProperty<bool> property in new[]
                     {
                         DesktopThemeProperties.HasBackgroundOverrideProperty,
                         DesktopThemeProperties.HasForegroundOverrideProperty,
                     })
            {
                content.Bind(property, control.GetObservable(property));
            }
            Attach(content, type, refreshTypography, removeTheme);
        }
    }

    internal static void AttachChrome(Control control, string type)
    {
        // Clearing local font values while themed lets theme styles set them; when the theme is
        // removed, the size falls back to 13 with family and weight cleared.
        Attach(control, type, () =>
        {
            if (control is TemplatedControl templated)
            {
                templated.ClearValue(TemplatedControl.FontFamilyProperty);
                templated.ClearValue(TemplatedControl.FontSizeProperty);
                templated.ClearValue(TemplatedControl.FontWeightProperty);
            }
        }, () =>
        {
            if (control is TemplatedControl templated)
            {
                templated.FontSize = 13.0;
                templated.ClearValue(TemplatedControl.FontFamilyProperty);
                templated.ClearValue(TemplatedControl.FontWeightProperty);
            }
        });
    }

    /// <summary>
    /// Uses a Content recipe only if one for this family, in variant "Default" or the current
    /// visual variant, defines the property and has state flags that are a subset of the current
    /// state; while disabled, the recipe must include Disabled. With state Hover|Focused, a Hover
    /// recipe matches but a Pressed one does not. Otherwise a non-null semantic value wins, then
    /// the foundation value.
    /// </summary>
    internal static object? TypographyValue(Control control, string family, string property)
    {
        CompiledAppTheme theme = DesktopThemeManager.GetTheme(control);
        ThemeControlState state = State(control);
        CompiledThemeVariant variant = theme.Variant(DesktopThemeManager.EffectiveVariant(control) == Avalonia.Styling.ThemeVariant.Dark);
        string visualVariant = control.GetValue(DesktopThemeProperties.VisualVariantProperty);
        if (variant.Recipes.Any(r => r.Family == family && r.Part == "Content" &&
                (r.Variant == "Default" || r.Variant == visualVariant) && (r.State & state) == r.State &&
                ((state & ThemeControlState.Disabled) == 0 || (r.State & ThemeControlState.Disabled) != 0) &&
                r.Values.ContainsKey(property)))
            return DesktopThemeResources.Parse(ThemeCatalog.RecipeValues.Single(x => x.Id == property), variant.Resolve(family, "Content", state, property, visualVariant), null);
        return DesktopThemeManager.TryGetSemanticValue(control, property, out object? portable) && portable is not null
            ? portable
            : DesktopThemeResources.Parse(ThemeCatalog.Foundations.Single(x => x.Id == property), variant.Foundations[property], null);
    }

    /// <summary>
    /// Pseudo-class checks let styled classes such as ":pressed" count even when the live property
    /// is false.
    /// </summary>
    internal static ThemeControlState State(Control control)
    {
        ThemeControlState state = ThemeControlState.Default;
        if (!control.IsEnabled) state |= ThemeControlState.Disabled;
        if (control.IsPointerOver || control.Classes.Contains(":pointerover")) state |= ThemeControlState.Hover;
        if (control.IsKeyboardFocusWithin || control.Classes.Contains(":focus-within")) state |= ThemeControlState.Focused;
        if (control is Button { IsPressed: true } || control.Classes.Contains(":pressed")) state |= ThemeControlState.Pressed;
        if (control is ListBoxItem { IsSelected: true } or TreeViewItem { IsSelected: true } or TabItem { IsSelected: true })
            state |= ThemeControlState.Selected;
        // Inactive comes from the attached flag set by UpdateWindowState, not from the window
        // directly.
        if (!control.GetValue(DesktopThemeProperties.IsWindowActiveProperty)) state |= ThemeControlState.Inactive;
        if (control is ToggleButton { IsChecked: true }) state |= ThemeControlState.Checked;
        return state;
    }

    private sealed class Attachment(Control control, string family, Action refreshTypography, Action? removeTheme)
    {
        /// <summary>
        /// Refresh changes properties and resources that raise events calling Refresh again; this
        /// flag stops that recursion.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Remembers a prior theme, so removal work runs once when the theme disappears and nothing
        /// runs if there never was one.
        /// </summary>
        private bool _hadTheme;
        private IDisposable? _providerThemeBinding;
        private string? _focusBase;
        private IDisposable? _focusOverride;
        private Window? _window;
        private readonly List<IStyle> _inheritedFontStyles = new();
        /// <summary>
        /// Each use of the template builds a new ring for this control and family.
        /// </summary>
        private readonly FuncTemplate<Control?> _focusRing = new(() => new ApplicationThemeFocusRing(control, family));

        private void UpdateFontInheritance(bool themed)
        {
            // With no theme, every added inheritance style is taken back off the control.
            if (!themed)
            {
                foreach (IStyle style in _inheritedFontStyles)
                    control.Styles.Remove(style);
                _inheritedFontStyles.Clear();
                return;
            }
            // Styles are added once, and only to templated controls.
            if (_inheritedFontStyles.Count > 0 || control is not TemplatedControl)
                return;

            // Descendant TextBlocks and templated controls not attached themselves bind FontSize
            // to their nearest TemplatedControl ancestor, so the themed size flows down.
            Style textBlocks = new(x => x.Is<TextBlock>().Not(x => x.Class("telsaren-control")));
            textBlocks.Setters.Add(new Setter(TextBlock.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TemplatedControl) } }));
            Style templated = new(x => x.Is<TemplatedControl>().Not(x => x.Class("telsaren-control")));
            templated.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TemplatedControl) } }));
            _inheritedFontStyles.Add(textBlocks);
            _inheritedFontStyles.Add(templated);
            control.Styles.Add(textBlocks);
            control.Styles.Add(templated);
        }

        internal void ReleaseProviderTheme()
        {
            // The field is cleared before Dispose, so code running during disposal sees no
            // binding.
            IDisposable? binding = _providerThemeBinding;
            _providerThemeBinding = null;
            binding?.Dispose();
        }

        internal void TrackWindow()
        {
            // Releasing first avoids a double subscription when the control re-enters a visual
            // tree.
            ReleaseWindow();
            _window = TopLevel.GetTopLevel(control) as Window;
            if (_window is not null)
            {
                _window.PropertyChanged += OnWindowChanged;
                UpdateWindowState();
            }
        }

        internal void ReleaseWindow()
        {
            if (_window is not null)
                _window.PropertyChanged -= OnWindowChanged;
            _window = null;
        }

        private void OnWindowChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Window.IsActiveProperty)
                UpdateWindowState();
        }

        private void UpdateWindowState()
        {
            // Preview-classed controls keep their own active flag; a control outside a Window
            // counts as active.
            if (!control.Classes.Contains("telsaren-preview"))
                control.SetValue(DesktopThemeProperties.IsWindowActiveProperty, _window?.IsActive ?? true);
            Refresh();
        }

        internal void Refresh()
        {
            if (_refreshing) return;
            CompiledAppTheme? theme = DesktopThemeManager.GetTheme(control);
            // With no theme now and none before, there is nothing to apply or remove.
            if (theme is null && !_hadTheme) return;
            _refreshing = true;
            try
            {
                if (theme is null)
                {
                    _hadTheme = false;
                    _focusBase = null;
                    _focusOverride?.Dispose();
                    _focusOverride = null;
                    UpdateFontInheritance(false);
                    removeTheme?.Invoke();
                }
                else
                {
                    _hadTheme = true;
                    // The binding is made once, only while attached to the logical tree, and never
                    // for top-level menu items; it takes the theme resource keyed by the control's
                    // style key at Style priority.
                    if (_providerThemeBinding is null && control is TemplatedControl { } templated and not MenuItem { IsTopLevel: true } &&
                        ((ILogical)control).IsAttachedToLogicalTree)
                    {
                        _providerThemeBinding = templated.Bind(StyledElement.ThemeProperty, control.GetResourceObservable(control.StyleKey), BindingPriority.Style);
                    }
                    refreshTypography();
                    UpdateFontInheritance(true);
                    // The focus adorner is reset only when the base design system changes; the old
                    // override is disposed before the new one is set.
                    if (_focusBase != theme.Definition.BaseDesignSystem)
                    {
                        _focusOverride?.Dispose();
                        _focusBase = theme.Definition.BaseDesignSystem;
                        // Under "telsaren.macos", the listed input controls get no custom focus
                        // ring; all others get the theme ring.
                        _focusOverride = control.SetValue(Control.FocusAdornerProperty, _focusBase == "telsaren.macos" &&
                            control is Button or TextBox or ComboBox or NumericUpDown or CalendarDatePicker or TimePicker or TagFieldControl
                            ? null : _focusRing, BindingPriority.Style);
                    }
                }

                // Consumers are notified after the theme state above is settled, in both the
                // applied and removed cases.
                if (control is IApplicationThemeConsumer themeConsumer)
                    themeConsumer.ApplicationThemeChanged();
                if (Consumers.TryGetValue(control, out Consumer? consumer)) consumer.Refresh();
                // Default button resources are removed only while themed, but colours are
                // reapplied either way.
                if (control is Button button)
                {
                    if (theme is not null) DesktopRuntimeTheme.RemoveDefaultButtonResources(button);
                    DesktopRuntimeTheme.ReapplyButtonColours(button);
                }
                // Forces a repaint, since some changes above alter only resources or flags.
                control.InvalidateVisual();
            }
            finally { _refreshing = false; }
        }
    }
}
