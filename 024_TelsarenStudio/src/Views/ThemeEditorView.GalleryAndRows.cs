/*
 * Builds the theme editor's preview gallery and the editable rows for the selected style values.
 * Section adds titled groups of samples. RegisterPreviewControl then walks each sample's panel
 * children and menu items recursively. It tags each control, attaches the theme adapter and
 * registers inspect targets. For controls in the model's current family, it also forces the
 * model's variant and state flags onto them. BuildRows creates one editor per model value, and
 * edits flow through row.Edit, Commit and the model's FlushEdits, while the _refreshing and
 * _rebuildingRows flags keep handlers quiet while the view updates its own controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telsaren.AppThemes;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
    /// <summary>
    /// Adds one titled group of samples to the preview gallery; every sample and its children become
    /// inspect targets under that heading.
    /// </summary>
    private void Section(string title, params Control[] controls) {
        // The null-forgiving operator assumes the view has a StackPanel named Gallery; if it does
        // not, the Add below throws.
        var gallery = this.FindControl<StackPanel>("Gallery")!;
        var heading = new TextBlock { Text=title, FontWeight=Avalonia.Media.FontWeight.SemiBold };
        gallery.Children.Add(heading);
        for (int i = 0; i < controls.Length; i++)
        {
            var control = controls[i];
            // A sample with an explicit width is pinned to the left edge rather than being centred
            // in the stretched stack.
            if (double.IsFinite(control.Width))
                control.HorizontalAlignment = HorizontalAlignment.Left;
            // Keys are the title plus the sample index, for example "Buttons/2". Nested children
            // extend the key further, as in "Buttons/2/0".
            RegisterPreviewControl(control, title + "/" + i, true, heading);
            gallery.Children.Add(control);
        }
    }

    private void RegisterPreviewControl(Control child, string key, bool selectable, Control heading) {
        // Maps Avalonia and custom control types to the theme type names the adapter expects. Any
        // other control falls back to its runtime class name.
        string type = child switch
        {
            TextBox => "TextField",
            NumericUpDown => "NumericTextField",
            CalendarDatePicker => "DateTimePicker",
            DataGrid => "ListBox",
            TabControl => "TabPanel",
            TagFieldControl => "TagField",
            SegmentedButtonView => "SegmentedButton",
            CalendarSchedulerControl => "Calendar",
            ChartControl => "Chart",
            SeparatorControl => "Separator",
            MeterBarControl => "MeterBar",
            RadialGaugeControl => "RadialGauge",
            _ => ((object)child).GetType().Name,
        };
        child.Classes.Add("telsaren-preview");
        string family = DesktopThemeControlAdapter.Family(type);
        bool specialPart = type is "TagField" or "Calendar";
        // Panels are containers and are not targets themselves. TagField and Calendar are the
        // exception: they are targeted as a whole, and the recursion below passes selectable as
        // false so their inner parts are not selectable separately.
        if (selectable && (child is not Panel || specialPart))
            RegisterPreviewTarget(key, type, family, child, heading);
        // The callback rebuilds inherited typography for this control whenever the adapter invokes
        // it.
        var liveState = new ControlState { AvaloniaControl = child };
        DesktopThemeControlAdapter.Attach(child, type, () =>
            ControlMethods.ApplyInheritedTypography(liveState, family));
        // Only controls in the family being edited take on the model's variant and state, so the
        // other samples keep their normal look.
        if (DesktopThemeControlAdapter.Family(type) == _model.Category) {
            child.SetValue(DesktopThemeProperties.VisualVariantProperty, _model.VisualVariant);
            // The window counts as active unless the Inactive bit is set.
            child.SetValue(DesktopThemeProperties.IsWindowActiveProperty, (_model.State & ThemeControlState.Inactive) == 0);
            // This can only disable a control; a sample that was already disabled is never
            // re-enabled.
            child.IsEnabled = child.IsEnabled && (_model.State & ThemeControlState.Disabled) == 0;
            if (child is ToggleButton toggle) toggle.IsChecked = (_model.State & ThemeControlState.Checked) != 0;
            if (child is ListBox list) list.SelectedIndex = (_model.State & ThemeControlState.Selected) != 0 ? 0 : -1;
            if (child is DataGrid grid) grid.SelectedIndex = (_model.State & ThemeControlState.Selected) != 0 ? 0 : -1;
            // When Selected is set, the tree must hold at least one item, because Items[0] is
            // read.
            if (child is TreeView tree) tree.SelectedItem = (_model.State & ThemeControlState.Selected) != 0 ? tree.Items[0] : null;
            if (child is TabControl tabControl) tabControl.SelectedIndex = (_model.State & ThemeControlState.Selected) != 0 ? 0 : -1;
            if (child is MenuItem) child.Classes.Set(":selected", (_model.State & ThemeControlState.Selected) != 0);
            // Hover and pressed are simulated by setting pseudo-classes directly, so they show
            // without any real pointer input.
            child.Classes.Set(":pointerover", (_model.State & ThemeControlState.Hover) != 0);
            child.Classes.Set(":pressed", (_model.State & ThemeControlState.Pressed) != 0);
            // A disabled control never shows focus, even when the Focused bit is set.
            bool focused = child.IsEnabled && (_model.State & ThemeControlState.Focused) != 0;
            child.Classes.Set(":focus-within", focused);
            child.Classes.Set(":focus-visible", focused);
        }
        if (child is Panel panel)
            for (int index = 0; index < panel.Children.Count; index++)
                RegisterPreviewControl(panel.Children[index], key + "/" + index, selectable && !specialPart, heading);
        // Menus and submenu items are not panels, so their MenuItems are walked here. They are
        // always selectable, whatever their parent's setting.
        if (child is Menu menu)
            foreach (var (item, n) in menu.Items.OfType<MenuItem>().Select((item, n) => (item, n)))
                RegisterPreviewControl(item, key + "/" + n, true, heading);
        if (child is MenuItem submenuRoot)
            foreach (var (item, n) in submenuRoot.Items.OfType<MenuItem>().Select((item, n) => (item, n)))
                RegisterPreviewControl(item, key + "/" + n, true, heading);
    }

    private void RenderScheduledColourPreview()
    {
        // Clearing the pending delay first lets a new delay be scheduled while this refresh runs.
        _colourPreviewDelay = null;
        _renderingColourPreview = true;
        try
        {
            RefreshPreview();
        }
        finally
        {
            // The finally block resets the flag even if RefreshPreview throws, so later refreshes
            // are not treated as scheduled colour renders.
            _renderingColourPreview = false;
        }
    }

    private static void SetMarkdownPreview(MarkdownViewerMethods.MarkdownViewerState state)
        => state.MarkdownText = "### Markdown preview\nText, **emphasis** and `code`.\n\n[Link](https://product.example)";

    private static Control FamilyLabel(string? id, INameScope scope)
        => new TextBlock { Text = ThemeEditorViewModel.FamilyName(id ?? "") };

    private void AddStateToggles(Panel host, ThemeControlState supported)
    {
        // Default is never offered as a toggle. Any other state is offered only if its bits overlap
        // the supported mask.
        Func<ThemeControlState, bool> supports = x => x != ThemeControlState.Default &&
            (supported & x) != ThemeControlState.Default;
        // Example: a supported mask of Hover|Pressed yields exactly two checkboxes, one for each
        // of those states.
        foreach (var state in Enum.GetValues<ThemeControlState>())
        {
            if (!supports(state)) continue;
            var check = new CheckBox { Content = state.ToString(),
                IsChecked = _model != null && (_model.State & state) != 0 };
            check.IsCheckedChanged += (_, _) => {
                if (_refreshing || _model == null) return;
                // Ticking a box sets only that state's bits, and unticking clears only them.
                _model.State = check.IsChecked.GetValueOrDefault()
                    ? _model.State | state
                    : _model.State & ~state;
            };
            host.Children.Add(check);
        }
    }

    private void BuildRows(Panel rows, IEnumerable<AppThemeRecipe> recipes)
    {
        // The model must be non-null here.
        foreach (var row in _model!.Values)
        {
            // A recipe counts as an override when its family, part and variant match and it
            // defines this value. All of its state bits must also be present in the model's state.
            // If the model is Disabled, the recipe must be Disabled too. Example: with the model
            // at Hover|Disabled, a Hover recipe fails but a Hover|Disabled recipe counts.
            bool overridden = recipes.Any(r =>
                r.Family == _model.Category && r.Part == _model.Part &&
                (r.Variant == "Default" || r.Variant == _model.VisualVariant) &&
                (r.State & _model.State) == r.State &&
                ((_model.State & ThemeControlState.Disabled) == 0 ||
                 (r.State & ThemeControlState.Disabled) != 0) &&
                r.Values.ContainsKey(row.Descriptor.Id));
            var panel = new StackPanel { Spacing = 4 };
            panel.GotFocus += (_, _) => {
                if (_rebuildingRows) return;
                // The Contains check skips rows left over after the model's value list has been
                // replaced.
                if (_model?.Values.Contains(row) == true && row.HasDraft)
                    _model.FlushEdits();
            };
            panel.KeyDown += (_, e) => {
                if (e.Key == Key.Enter && _model?.Values.Contains(row) == true) {
                    _model.FlushEdits();
                    e.Handled = true;
                }
            };
            // This is shared by the editor's LostFocus and Enter handlers. It flushes only a live
            // row that actually has a draft.
            void Flush()
            {
                if (_rebuildingRows || _model == null ||
                    !_model.Values.Contains(row) || !row.HasDraft) return;
                _model.FlushEdits();
            }
            panel.Children.Add(new TextBlock { Text=row.Descriptor.Id,
                FontWeight=overridden ? FontWeight.SemiBold : FontWeight.Normal });
            Control editor;
            if (row.Descriptor.Choices is not null)
            {
                var choice = new ComboBox {
                    ItemsSource=row.Descriptor.Choices,SelectedItem=row.Value };
                // Picking a choice commits at once, without going through a draft.
                choice.SelectionChanged += (_, _) => {
                    if (choice.SelectedItem is string selected) {
                        row.Value = selected; row.Commit();
                    }
                };
                editor = choice;
            }
            else if (row.Descriptor.Kind == ThemeValueKind.FontFamily)
            {
                var font = new AutoCompleteBox { Text=row.Value,
                    ItemsSource=FontManager.Current.SystemFonts.Select(f =>
                        ThemeEditorViewModel.FamilyName(f.Name)).ToArray(),
                    MinimumPrefixLength=string.IsNullOrEmpty(row.Value) ? 0 : 1};
                font.PropertyChanged += (_, e) => {
                    if (e.Property != AutoCompleteBox.TextProperty || _refreshing ||
                        _rebuildingRows) return;
                    // Typing only records a draft; Flush commits it later.
                    row.Edit(font.Text ?? "");
                };
                editor = font;
            }
            else
            {
                var input = new TextBox { Text=row.Value };
                string displayedValue = row.Value;
                bool systemAccent = string.Equals(row.Value, "SystemAccent", StringComparison.OrdinalIgnoreCase);
                input.PropertyChanged += (_, e) => {
                    if (e.Property != TextBox.TextProperty || _refreshing ||
                        _rebuildingRows || (!row.HasDraft && input.Text == displayedValue))
                        return;
                    row.Edit(input.Text ?? "");
                };
                editor = input;
                if (row.Descriptor.Kind == ThemeValueKind.Colour)
                {
                    // A value that does not parse as a colour shows as transparent.
                    var colour = Color.TryParse(row.Value, out var parsed) ? parsed : Colors.Transparent;
                    // Without platform settings, the accent falls back to the row's own parsed
                    // colour.
                    var effectiveAccent = Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? colour;
                    var surface = new Border { Width=24,Height=24,
                        CornerRadius=new CornerRadius(4),Background=new SolidColorBrush(colour) };
                    var mode = new ComboBox { ItemsSource=new[] {
                        "Custom colour", "System accent colour" },
                        SelectedIndex=systemAccent ? 1 : 0 };
                    mode.SelectionChanged += (_, _) => {
                        if (_rebuildingRows || mode.SelectedIndex < 0 ||
                            _model?.Values.Contains(row) != true) return;
                        // Choosing the system accent stores the keyword. Choosing a custom colour
                        // stores a literal, and if the row started as SystemAccent, that literal
                        // is the resolved accent colour. systemAccent reflects the value when the
                        // row was built.
                        row.Value = mode.SelectedIndex == 1 ? "SystemAccent" :
                            ColourLiteral(systemAccent ? DesktopThemeManager.SemanticColour(
                                surface, "SystemAccent", effectiveAccent) : colour);
                        row.Commit();
                    };
                    var swatch = new Button { Content=surface };
                    swatch.Click += (_, _) => {
                        var picker = new ColorView {
                            Color=Color.TryParse(row.Value, out var current) ? current : colour,
                            IsAlphaEnabled=true,Width=300 };
                        var flyout = new Flyout { Content=picker };
                        // The gesture returned by the model spans every live picker change and is
                        // disposed when the flyout closes.
                        var gesture = _model?.BeginColourGesture();
                        _isChoosingColour = true;
                        // Each picker change commits immediately and is mirrored into the text
                        // box.
                        picker.ColorChanged += (_, _) => {
                            row.Value = ColourLiteral(picker.Color);
                            input.Text = row.Value;
                            row.Commit();
                        };
                        // On close, any pending delayed preview is cancelled and a single direct
                        // refresh runs with _isChoosingColour already false.
                        flyout.Closed += (_, _) => {
                            gesture?.Dispose();
                            _isChoosingColour = false;
                            _colourPreviewDelay?.Dispose();
                            _colourPreviewDelay = null; RefreshPreview();
                        };
                        flyout.ShowAt(swatch);
                    };
                    editor = new StackPanel { Orientation=Orientation.Horizontal,
                        Spacing=8, Children={swatch,mode,input} };
                }
                else if (row.Descriptor.Kind is not (ThemeValueKind.Number or ThemeValueKind.FontWeight))
                    input.AcceptsReturn=true;
            }
            editor.LostFocus += (_, _) => Flush();
            editor.KeyDown += (_, e) => {
                // Marking Enter as handled keeps it from bubbling to the row panel's own Enter
                // handler, which flushes even when there is no draft.
                if (e.Key == Key.Enter) { Flush(); e.Handled = true; }
            };
            panel.Children.Add(editor);
            var reset = new Button { Content="Reset" };
            reset.Click += (_, _) => row.Reset();
            // The error shows only while no draft is pending and the error text is not blank.
            panel.Children.Add(new TextBlock {
                IsVisible=!row.HasDraft && !string.IsNullOrWhiteSpace(row.Error),
                Text=row.Error??"",Foreground=Brushes.IndianRed,
                TextWrapping=TextWrapping.Wrap});
            panel.Children.Add(reset);
            rows.Children.Add(panel);
        }
    }

    private void Modes_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || _model == null) return;
        // Only a ThemePreviewMode selection is applied to the model.
        if (sender is ComboBox modes && modes.SelectedItem is ThemePreviewMode mode)
            _model.PreviewMode = mode;
    }

    private void Preview_Pointer(object? sender, PointerReleasedEventArgs e)
    {
        var source = e.Source as Visual;
        // A release on a ListBoxItem, or anywhere inside one, queues family navigation.
        if (source is ListBoxItem ||
            source?.FindAncestorOfType<ListBoxItem>() != null)
            QueueFamilyNavigation(false);
    }

    private void Preview_PointerPressed(object? sender, PointerPressedEventArgs e)
        => _previewPointer = e.Pointer;

    private void PreviewOverlay_FocusChanged(object? sender, FocusChangedEventArgs e)
    {
        if (_model?.PreviewMode != ThemePreviewMode.Inspect) return;
        // In Inspect mode, focus that lands on a gallery control is pulled back to the sender, so
        // preview controls never keep focus.
        if (e.Source is Visual source &&
            this.FindControl<StackPanel>("Gallery")!
                .IsVisualAncestorOf(source))
            ((Control)sender!).Focus();
    }

    private void IgnorePreviewPointerRelease(object? sender,
        PointerReleasedEventArgs e)
    {
        // Releasing capture and marking the event handled stops the release from reaching other
        // handlers.
        e.Pointer.Capture(null);
        e.Handled = true;
    }
}
