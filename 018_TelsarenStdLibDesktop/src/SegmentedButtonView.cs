/*
 * A segmented selector: a rounded bordered container holding one toggle button per row, laid out
 * by a nested panel that divides the width. Update is the main entry point. It rebuilds the
 * buttons only when the row ids or the selection mode change; otherwise it refreshes state,
 * content, theme and typography on the existing buttons. Clicks and arrow keys report a row id and
 * the stored revision through Activated, while checked state always follows the rows passed to
 * Update. One roving tab stop is kept in sync through SetTabTarget, and a preview appearance, once
 * set, replaces application-theme styling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Telsaren.Compiler;
using Avalonia.Input;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;
public sealed class SegmentedButtonView : Border, IControlTypographyHost, IApplicationThemeConsumer {
    /// <summary>
    /// Set on each button when focus arrives by Tab or arrow keys and cleared by pointer presses or
    /// focus loss; FocusNavigationMethod reads it from TabTarget so focus can be restored the same
    /// way after a rebuild.
    /// </summary>
    static internal readonly AttachedProperty<bool> KeyboardFocusVisibleProperty = AvaloniaProperty.RegisterAttached<SegmentedButtonView, ToggleButton, bool>("KeyboardFocusVisible", false);
    /// <summary>
    /// A new Guid per instance gives this view's radio buttons their own group, so selecting in one
    /// view cannot uncheck buttons in another.
    /// </summary>
    private readonly string _radioGroupName = Guid.NewGuid().ToString();
    private readonly SegmentPanel _panel = new();
    private SegmentedButtonRow[] _rows = [];
    private bool _multiple;
    private double _fontSize = 13;
    private FontWeight _weight = FontWeight.Normal;
    private FontStyle _style; private FontFamily? _family;
    private bool _hadApplicationTheme;
    private sealed record PreviewAppearance(IBrush Foreground, IBrush SelectionBackground, IBrush SelectionForeground, Func<int, TemplatedControl>? CreateSymbol);
    private PreviewAppearance? _previewAppearance;
    private IReadOnlyList<IImage?> _images = [];
    /// <summary>
    /// Stored by Update and handed back with every Activated call.
    /// </summary>
    private long _revision;

    public SegmentedButtonView() {
        CornerRadius = new(17);
        Padding = new(2);
        BorderThickness = new(1);
        ClipToBounds = true;
        Child = _panel;
        Bind(BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush"));
        Bind(BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush"));
        // Tunnel routing lets the group see arrow keys before the focused button handles them.
        AddHandler(KeyDownEvent, OnGroupKeyDown, RoutingStrategies.Tunnel);
    }
    public Action<long, long>? Activated { get; set; }
    internal Control? TabTarget { get; private set; }
    internal NavigationMethod FocusNavigationMethod => TabTarget?.GetValue(KeyboardFocusVisibleProperty) == true ? NavigationMethod.Directional : NavigationMethod.Pointer;
    internal Action<Control?>? TabTargetChanged { get; set; }
    /// <summary>
    /// Repaints through Update with the stored arguments; ids and mode are unchanged, so the
    /// existing buttons are reused rather than rebuilt.
    /// </summary>
    public void SetPreviewAppearance(IBrush? background, IBrush? border, IBrush foreground, IBrush selectionBackground, IBrush selectionForeground, Func<int, TemplatedControl>? createSymbol = null) {
        _previewAppearance = new(foreground, selectionBackground, selectionForeground, createSymbol);
        Background = background;
        BorderBrush = border;
        CornerRadius = new(18);
        _panel.Spacing = 2;
        Update(_rows, _multiple, _panel.EqualWidths, _revision, _images);
    }
    public void Update(SegmentedButtonRow[] rows, bool multiple, bool equalWidths, long revision = 0, IReadOnlyList<IImage?>? images = null) {
        _images = images ?? [];
        // Focus is captured before any rebuild clears the children, so it can be restored
        // afterwards.
        var focused = _panel.Children.OfType<ToggleButton>().FirstOrDefault(b => b.IsFocused);
        var focusedId = focused?.Tag as long?;
        var focusMethod = FocusNavigationMethod;
        // Example: ids [1,2,3] becoming [1,2,3] with new text reuses the buttons, while [1,3] or a
        // change of mode rebuilds them, because the button type depends on the mode.
        var rebuild = multiple != _multiple || !_rows.Select(r => r.Id).SequenceEqual(rows.Select(r => r.Id));
        _rows = rows; _multiple = multiple; _revision = revision;
        if (rebuild) {
            _panel.Children.Clear();
            for (int i = 0; i < rows.Length; i++) {
                var id = rows[i].Id;
                ToggleButton button = multiple ? new() : new RadioButton { GroupName = _radioGroupName };
                button.Theme = DesktopRuntimeTheme.CreateSegmentedButtonTheme();
                DesktopThemeControlAdapter.Attach(button, "SegmentedButton",
                    () => { }, null);
                button.CornerRadius = new(14);
                button.MinWidth = 0; button.MinHeight = 0;
                button.ClipToBounds = true;
                button.Padding = new(10, 3);
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                button.VerticalContentAlignment = VerticalAlignment.Center;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.VerticalAlignment = VerticalAlignment.Stretch;
                button.Tag = id;
                button.FocusAdorner = null;
                // Reverts the button's own toggle to the row's Selected value from the latest
                // rows, so the visible state changes only when the caller passes updated rows back
                // into Update.
                button.Click += (_, _) => { button.IsChecked = _rows.FirstOrDefault(row => row.Id == id)?.Selected ?? false; Activated?.Invoke(id, _revision); };
                button.GotFocus += (_, e) => {
                    button.SetValue(KeyboardFocusVisibleProperty,
                        e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional);
                    SetTabTarget(button);
                };
                button.LostFocus += (_, _) => button.SetValue(KeyboardFocusVisibleProperty, false);
                // Registered with handledEventsToo, so a left press clears the keyboard flag even
                // when the button has already handled it.
                button.AddHandler(PointerPressedEvent, (_, e) => {
                    if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
                        button.SetValue(KeyboardFocusVisibleProperty, false);
                }, RoutingStrategies.Tunnel, true);
                button.AddHandler(KeyDownEvent, (_, _) => {
                    if (button.IsFocused)
                        button.SetValue(KeyboardFocusVisibleProperty, true);
                }, RoutingStrategies.Tunnel);
                _panel.Children.Add(button);
            }
        }
        _panel.EqualWidths = equalWidths;
        _panel.InvalidateMeasure();
        // Index i pairs row i with child i; the rebuild rule above keeps the child count equal to
        // rows.Length.
        for (int i = 0; i < rows.Length; i++) {
            var row = rows[i]; var button = (ToggleButton)_panel.Children[i];
            button.IsEnabled = row.Enabled; button.IsChecked = row.Selected;
            // Example: a row at index 2 with empty text and symbol 0 is named "Segment 3".
            Avalonia.Automation.AutomationProperties.SetName(button, row.Text.Length > 0 ? row.Text : row.Symbol == 0 ? $"Segment {i + 1}" : SystemSymbolRegistry.All[row.Symbol].Name);
            // Icon priority: an image at the same index, then the preview symbol factory, then the
            // catalog icon.
            var icon = i < _images.Count && _images[i] is IImage image ? new Image { Source = image, Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center } as Control : _previewAppearance?.CreateSymbol is { } createPreview ? createPreview(row.Symbol) : SystemSymbolCatalog.CreateIcon(row.Symbol, 16);
            // Outside preview mode, the Auto icon column is kept even without an icon.
            bool hasIcon = icon is not null || _previewAppearance is null;
            var content = new Grid { ColumnDefinitions = new(hasIcon ? "Auto,*" : "*"), ColumnSpacing = 6 };
            if (icon is not null && row.Text.Length > 0) content.Children.Add(icon);
            var label = new TextBlock { Text = row.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, hasIcon ? 1 : 0);
            content.Children.Add(label);
            // A row with no text shows its icon alone; the grid is used only when there is text or
            // no icon.
            button.Content = row.Text.Length == 0 && icon is not null ? icon : content;
            if (_previewAppearance is { } preview) {
                var foreground = row.Selected ? preview.SelectionForeground : preview.Foreground;
                button.Background = row.Selected ? preview.SelectionBackground : Brushes.Transparent;
                button.Foreground = foreground; button.BorderBrush = Brushes.Transparent;
                button.CornerRadius = new(15);
                // Dims the button when either the row or the whole view is disabled.
                button.Opacity = row.Enabled && IsEnabled ? 1 : 0.45;
                label.Foreground = foreground;
                if (icon is TemplatedControl templated)
                    templated.Foreground = foreground;
            }
        }
        // Typography runs last so that labels created in this call get their line height.
        ApplyApplicationAppearance();
        ApplyTypography();
        var buttons = _panel.Children.OfType<ToggleButton>();
        // Focus falls back from the previously focused id, to the checked button, to the first
        // enabled button; with no enabled button the target is null.
        var focusTarget = buttons.FirstOrDefault(b => b.IsEnabled && Equals(b.Tag, focusedId))
            ?? buttons.FirstOrDefault(b => b.IsEnabled && b.IsChecked.GetValueOrDefault())
            ?? buttons.FirstOrDefault(b => b.IsEnabled);
        SetTabTarget(focusTarget);
        // Focus is moved only after a rebuild removed a focused button.
        if (rebuild && focusedId is not null)
            focusTarget?.Focus(focusMethod);
    }
    void IApplicationThemeConsumer.ApplicationThemeChanged() => ApplyApplicationAppearance();
    private void ApplyApplicationAppearance() {
        if (_previewAppearance is not null)
            return;
        var theme = DesktopThemeManager.GetTheme(this);
        // With no theme, defaults are restored only if a theme was applied earlier; otherwise the
        // current values stay.
        if (theme is null) {
            if (!_hadApplicationTheme)
                return;
            _hadApplicationTheme = false;
            Bind(BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush"));
            Bind(BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush"));
            CornerRadius = new(17);
            BorderThickness = new(1);
            foreach (var button in _panel.Children.OfType<ToggleButton>())
                button.CornerRadius = new(14);
            return;
        }
        _hadApplicationTheme = true;
        Background = new SolidColorBrush(DesktopThemeManager.PartColour(this, "Buttons", "Surface", "Background", Colour("ControlBackground", Colors.White)));
        BorderBrush = new SolidColorBrush(DesktopThemeManager.PartColour(this, "Buttons", "Border", "BorderColour", Colour("ControlBorder", Colors.Gray)));
        bool nativeGeometry = theme.Definition.BaseDesignSystem is "telsaren.windows11" or "telsaren.gnome";
        // Two design systems take a semantic corner radius; the rest use 5 for macOS and 17
        // otherwise.
        var cornerDefault = nativeGeometry && DesktopThemeManager.TryGetSemanticValue(this, "CornerRadius", out var cornerValue) ? (CornerRadius)cornerValue : new(theme.Definition.BaseDesignSystem == "telsaren.macos" ? 5 : 17);
        var borderDefault = new Thickness(theme.Definition.BaseDesignSystem == "telsaren.gnome" ? 0 : 1);
        // For native design systems, the semantic border thickness replaces the default only when
        // the current light or dark variant defines it.
        if (nativeGeometry && theme.Definition.Variant(DesktopThemeManager.EffectiveVariant(this) == ThemeVariant.Dark).Foundations.ContainsKey("BorderThickness")
            && DesktopThemeManager.TryGetSemanticValue(this, "BorderThickness", out var borderValue))
            borderDefault = (Thickness)borderValue;
        CornerRadius = (CornerRadius)DesktopThemeManager.PartValue(this, "Buttons", "Border", "CornerRadius", cornerDefault)!;
        BorderThickness = (Thickness)DesktopThemeManager.PartValue(this, "Buttons", "Border", "BorderThickness", borderDefault)!;
        foreach (var button in _panel.Children.OfType<ToggleButton>()) {
            // Drops the radius set when the button was created, then applies the button's own part
            // value, falling back to the container's radius.
            button.ClearValue(TemplatedControl.CornerRadiusProperty);
            button.CornerRadius = (CornerRadius)DesktopThemeManager.PartValue(button, "Buttons", "Surface", "CornerRadius", CornerRadius)!;
        }
    }
    /// <summary>
    /// Only the target is a tab stop, so Tab enters the group at a single button; when the target
    /// is null, listeners receive the view itself.
    /// </summary>
    private void SetTabTarget(ToggleButton? target) {
        TabTarget = target;
        TabTargetChanged?.Invoke(target ?? (Control)this);
        foreach (var button in _panel.Children.OfType<ToggleButton>())
            KeyboardNavigation.SetIsTabStop(button, button == target);
    }
    /// <summary>
    /// Arrow keys wrap among enabled buttons, and Home and End jump to the ends. Example: with four
    /// enabled buttons and focus on index 0, Left gives (0+4-1)%4 = 3. In single mode, moving focus
    /// also activates the new button.
    /// </summary>
    private void OnGroupKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End)) return;
        var buttons = _panel.Children.OfType<ToggleButton>().Where(b => b.IsEnabled).ToArray();
        if (buttons.Length == 0) return;
        var index = Array.FindIndex(buttons, b => b.IsFocused);
        // Ignores keys when no enabled button holds focus.
        if (index < 0) return;
        var next = e.Key switch {
            Key.Home => 0,
            Key.End => buttons.Length - 1,
            Key.Left or Key.Up => (index + buttons.Length - 1) % buttons.Length,
            _ => (index + 1) % buttons.Length
        };
        buttons[next].Focus(NavigationMethod.Directional);
        if (!_multiple)
            Activated?.Invoke((long)buttons[next].Tag!, _revision);
        e.Handled = true;
    }
    /// <summary>
    /// Each setter reapplies typography to the existing buttons immediately.
    /// </summary>
    public double TypographyFontSize { get => _fontSize; set { _fontSize = value; ApplyTypography(); } }
    public FontWeight TypographyFontWeight { get => _weight; set { _weight = value; ApplyTypography(); } }
    public FontStyle TypographyFontStyle { get => _style; set { _style = value; ApplyTypography(); } }
    public FontFamily? TypographyFontFamily { get => _family; set { _family = value; ApplyTypography(); } }
    private void ApplyTypography() {
        foreach (var button in _panel.Children.OfType<ToggleButton>()) {
            button.FontSize = _fontSize; button.FontWeight = _weight; button.FontStyle = _style;
            // A null family clears the local value, so the inherited or theme font applies.
            if (_family is not null)
                button.FontFamily = _family;
            else
                button.ClearValue(TemplatedControl.FontFamilyProperty);
            // In preview mode, labels get a line height of 1.5 times the font size (13 gives
            // 19.5); icon-only buttons have no grid and are skipped.
            if (_previewAppearance is not null && button.Content is Grid content) {
                foreach (var label in content.Children.OfType<TextBlock>())
                    label.LineHeight = _fontSize * 1.5;
            }
        }
    }

    private Color Colour(string token, Color fallback)
        => DesktopThemeManager.SemanticColour(this, token, fallback);

    private sealed class SegmentPanel : Panel {
        public double Spacing { get; set; }
        private double[] _naturalWidths = [];
        public bool EqualWidths { get; set; } = true;
        /// <summary>
        /// The first pass at infinite width records natural widths. When the width is finite, a
        /// second pass gives each child its allotted width so labels can trim. The reported width
        /// is always the natural total plus the gaps.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            _naturalWidths = new double[Children.Count];
            var height = 0d;
            for (int i = 0; i < Children.Count; i++) {
                var child = Children[i];
                child.Measure(new(double.PositiveInfinity, availableSize.Height));
                _naturalWidths[i] = child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
            if (double.IsFinite(availableSize.Width))
                for (int i = 0; i < Children.Count; i++)
                    Children[i].Measure(new(SegmentWidth(i, availableSize.Width), availableSize.Height));
            // Example: natural widths 40 and 60 with spacing 2 report a width of 102.
            return new(_naturalWidths.Sum() + Spacing * Math.Max(0, Children.Count - 1), height);
        }
        protected override Size ArrangeOverride(Size finalSize) {
            double x = 0;
            var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            for (int i = 0; i < Children.Count; i++) {
                double width = SegmentWidth(i, finalSize.Width);
                var bounds = new Rect(x, 0, width, finalSize.Height);
                // Rounding to device pixels only matters when gaps exist between segments.
                if (Spacing > 0 && UseLayoutRounding) {
                    // Round both edges independently so gaps stay stable while
                    // preventing the background from antialiasing over scrolling content.
                    double left = Math.Round(x * scale) / scale;
                    double right = Math.Round((x + width) * scale) / scale;
                    bounds = new(left, 0, Math.Max(0, right - left), finalSize.Height);
                }
                Children[i].Arrange(bounds);
                // x advances by the unrounded width, so rounding never accumulates drift across
                // segments.
                x += width + Spacing;
            }
            return finalSize;
        }
        /// <summary>
        /// Gaps are subtracted first. Equal mode divides the remainder evenly, otherwise natural
        /// widths are scaled down but never up. Example: naturals 40 and 60, available width 82
        /// with spacing 2, leave 80, a ratio of 0.8, giving 32 and 48; with 200 available they stay
        /// 40 and 60.
        /// </summary>
        private double SegmentWidth(int index, double availableWidth) {
            availableWidth = Math.Max(0, availableWidth - Spacing * Math.Max(0, Children.Count - 1));
            if (EqualWidths)
                return availableWidth / Children.Count;
            double naturalWidth = _naturalWidths.Sum();
            return _naturalWidths[index] * (naturalWidth > 0 ? Math.Min(1, availableWidth / naturalWidth) : 1);
        }
    }
}
