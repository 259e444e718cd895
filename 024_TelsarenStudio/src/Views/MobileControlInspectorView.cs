/*
 * Builds a property inspector for the mobile designer's current selection and writes edits back
 * through a MobileInspectorEditBuffer created from the tab's designer. Bind swaps the buffer
 * whenever the DataContext changes and subscribes Rebuild to the buffer's Changed event. Rebuild
 * then recreates a header and one expander per field section, and CreateRow picks an editor for
 * each field by its key, kind and choices. Editors first stage a value with Edit and then call
 * Commit. Commit raises _committing so the buffer's own Changed notification cannot rebuild the
 * panel mid-commit, and callers rebuild explicitly when it returns true. Handlers capture
 * _generation so events from controls of an earlier build are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>Typed inspector for the selected mobile design control.</summary>
public sealed class MobileControlInspectorView : UserControl
{
    /// <summary>
    /// Scroll content holding the selection header and the section expanders. It is also where the
    /// edit status panel goes when an error names no visible field.
    /// </summary>
    private readonly StackPanel _properties = new() { Spacing = 2, Margin = new Thickness(8, 4) };
    /// <summary>
    /// Remembers each section's expanded state by section name across rebuilds. A section with no
    /// entry opens expanded.
    /// </summary>
    private readonly Dictionary<string, bool> _expandedSections = new();
    /// <summary>
    /// Field key to row panel, so UpdateError can move the status panel directly under the field
    /// named by the buffer's error. Cleared on every Rebuild.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _fieldRows = new();
    /// <summary>
    /// Free-text editors by field key. Commit uses them to refresh placeholders and, after a
    /// successful commit, to write back committed Text and Number values.
    /// </summary>
    private readonly Dictionary<string, TextBox> _textEditors = new();
    /// <summary>
    /// Holds the error text and discard button. It is a single instance that gets reparented
    /// between _properties and field rows rather than recreated.
    /// </summary>
    private readonly StackPanel _editStatus = new() { Spacing = 2, IsVisible = false };
    private readonly TextBlock _error = new()
    {
        Name = "MobileInspector_Error",
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12
    };
    private readonly Button _discard = new()
    {
        Name = "MobileInspector_DiscardEdit",
        Content = "Discard edit",
        IsVisible = false,
        Focusable = false
    };
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Kept so Commit can show the committed name even when the typed name was rejected.
    /// </summary>
    private TextBox? _nameEditor;
    /// <summary>
    /// Kept so RefreshTimeEditorOptions can reapply clock format and minute increment after commits
    /// change those sibling fields.
    /// </summary>
    private InspectorTimePicker? _timeEditor;
    private ItemTabViewModel? _tab;
    private MobileInspectorEditBuffer? _buffer;
    /// <summary>
    /// True only while the buffer commits; Rebuild and the time picker handler return early during
    /// that window.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Incremented by every Rebuild. Closures compare their captured copy against it, so controls
    /// removed by an earlier build cannot edit or commit.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set only when a Super row exists, so a library version change can re-evaluate that row
    /// without a full rebuild.
    /// </summary>
    private Action? _refreshSuperRow;

    public MobileControlInspectorView()
    {
        // Disabling horizontal scrolling constrains content to the viewport width, so text wraps
        // and rows stretch instead of scrolling sideways.
        _scroll = new ScrollViewer { Content = _properties, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Content = _scroll;
        // Bound through a resource observable so the error colour follows theme resource changes.
        _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("StatusErrorText"));
        _editStatus.Children.Add(_error);
        _editStatus.Children.Add(_discard);
        _discard.Click += (_, _) =>
        {
            _buffer?.Discard();
            UpdateError();
        };
        // Each DataContext change swaps the buffer and rebuilds, including a change to null, which
        // leaves the panel empty.
        DataContextChanged += (_, _) => Bind();
    }

    /// <summary>
    /// Old subscriptions are removed and the old buffer is disposed before the new one is created,
    /// so a previous tab or buffer can no longer rebuild this view. A buffer exists only when the
    /// DataContext is an ItemTabViewModel with a MobileDesigner.
    /// </summary>
    private void Bind()
    {
        if (_tab is not null)
            _tab.PropertyChanged -= OnTabPropertyChanged;
        if (_buffer is not null)
        {
            _buffer.Changed -= Rebuild;
            _buffer.Dispose();
        }
        _tab = DataContext as ItemTabViewModel;
        if (_tab is not null)
            _tab.PropertyChanged += OnTabPropertyChanged;
        _buffer = _tab?.MobileDesigner is { } designer ? new MobileInspectorEditBuffer(designer) : null;
        if (_buffer is not null)
            _buffer.Changed += Rebuild;
        Rebuild();
    }

    private void OnTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a library version change is handled. It reloads the buffer's control class list and
        // refreshes the Super row's enabled state in place.
        if (args.PropertyName != nameof(ItemTabViewModel.ProjectLibraryVersion)) return;
        _buffer?.RefreshControlClasses();
        _refreshSuperRow?.Invoke();
    }

    /// <summary>
    /// Recreates every editor from the buffer's current fields; editor state that is not in the
    /// buffer does not survive this.
    /// </summary>
    private void Rebuild()
    {
        // Skipped during Commit; each caller that commits calls Rebuild itself when Commit returns
        // true.
        if (_committing) return;
        // Bumped before the old controls are cleared, so their handlers are already stale if
        // clearing raises events such as LostFocus.
        _generation++;
        _properties.Children.Clear();
        _fieldRows.Clear();
        _textEditors.Clear();
        _nameEditor = null;
        _timeEditor = null;
        _refreshSuperRow = null;
        // With no buffer or document the panel stays empty with no header, and the status panel is
        // not reinserted.
        if (_buffer is null || _tab?.MobileDesigner?.Document is null) return;

        var designer = _tab.MobileDesigner;
        var children = _properties.Children;

        // The title falls back from control name to row name to column name. After that it uses a
        // count when several ids are selected, for example two ids give "2 controls", then
        // "<group> group", and finally the page name.
        var selectionName = designer.SelectedControl?.Name ?? designer.SelectedRow?.Name
            ?? designer.SelectedColumn?.Name
            ?? (designer.SelectedControlIds.Count > 1 ? $"{designer.SelectedControlIds.Count} controls"
                : designer.SelectedInspectorGroup is { } group ? $"{group} group"
                : designer.PageName);
        children.Add(InspectorVisualContract.CreateHeader(selectionName));
        // GroupBy keeps sections in the order their first field appears, and fields keep their
        // buffer order within a section.
        foreach (var section in _buffer.Fields.GroupBy(field => field.Section))
        {
            var content = new StackPanel { Spacing = 4 };
            foreach (var field in section)
            {
                var row = new StackPanel { Spacing = 2 };
                row.Children.Add(CreateRow(field));
                // Dictionary.Add throws on a repeated key, so field keys must be unique across all
                // sections.
                _fieldRows.Add(field.Key, row);
                content.Children.Add(row);
            }
            if (section.Key == "Page")
            {
                var actions = new Button { Name = "MobileInspector_ToolbarActions", Content = "Edit Actions…" };
                actions.Click += async (_, _) =>
                {
                    // Pending edits are committed first, and the dialog opens only when Commit
                    // returns true. The dialog works on a deep clone, so the live document changes
                    // only when it returns true.
                    if (!Commit() || Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window window
                        || designer.Document is null) return;
                    var draft = designer.Document.DeepClone();
                    var dialog = new MobileToolbarActionsWindow(draft);
                    if (await dialog.ShowDialog<bool>(window)) designer.CommitDocument(draft);
                };
                content.Children.Add(InspectorVisualContract.CreatePropertyRow("Toolbar Actions", actions));
            }
            var header = InspectorVisualContract.CreateHeader(section.Key);
            header.FontSize = 12;
            header.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("SecondaryText"));
            var expander = new Expander
            {
                Header = header, Content = content,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                IsExpanded = _expandedSections.GetValueOrDefault(section.Key, true)
            };
            Avalonia.Automation.AutomationProperties.SetName(expander, section.Key);
            // Records user toggles so the next Rebuild reopens sections the way they were left.
            expander.PropertyChanged += (_, args) =>
            {
                if (args.Property == Expander.IsExpandedProperty)
                    _expandedSections[section.Key] = expander.IsExpanded;
            };
            children.Add(expander);
        }
        UpdateError();
    }

    /// <summary>
    /// The checks run in a fixed order: the Super key, then symbol, colour, time and table-row
    /// kinds. Table rows apply only while a single control is selected. Everything else falls to a
    /// checkbox, combo or text box depending on Choices.
    /// </summary>
    private Control CreateRow(MobileInspectorField field)
    {
        // Captured so every handler below can detect that a later Rebuild replaced this row.
        var generation = _generation;
        if (field.Key == "Super") return CreateSuperRow(field, generation);
        if (field.Kind == MobileInitialPropertyKind.IconSymbol)
            return CreateSymbolRow(field, generation);
        if (field.Kind == MobileInitialPropertyKind.Colour)
            return CreateColourRow(field, generation);
        if (field.Kind == MobileInitialPropertyKind.CustomTime) return CreateTimeRow(field, generation);
        if (field.Kind == MobileInitialPropertyKind.TableRows
            && _tab?.MobileDesigner?.SelectedControl is { } selectedControl)
            return CreateRowsRow(field, selectedControl, generation);

        Control editor;
        // The list pattern matches only exactly two choices in this order, so other two-value
        // fields get a combo box.
        if (field.Choices is ["False", "True"])
        {
            // Any value other than "True" or "False", such as an empty value for mixed selections,
            // gives a null checked state.
            bool? booleanValue = bool.TryParse(_buffer!.ValueFor(field), out var parsedBoolean)
                ? parsedBoolean : null;
            var checkBox = InspectorVisualContract.CreateCheckBox(booleanValue,
                _buffer!.ValueFor(field).Length == 0);
            checkBox.IsCheckedChanged += (_, _) =>
            {
                // A null checked state is ignored so the indeterminate display never writes a
                // value. Accepted commits rebuild, and rejected ones leave the error shown.
                if (generation != _generation || checkBox.IsChecked is not { } value) return;
                _buffer?.Edit(field.Key, value.ToString());
                if (Commit()) Rebuild();
            };
            editor = checkBox;
        }
        else if (field.Choices is not null)
        {
            // A mixed field with an empty value shows no selection instead of selecting an empty
            // choice.
            var displayValue = field.IsMixed && _buffer!.ValueFor(field).Length == 0
                ? null : _buffer!.ValueFor(field);
            var combo = InspectorVisualContract.CreateComboBox(
                field.Choices, displayValue);
            // Image choices show the empty string as "No image"; the stored value stays empty.
            if (field.Kind == MobileInitialPropertyKind.ImageAsset)
                combo.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>(
                    (value, _) => new TextBlock { Text = value == "" ? "No image" : value });
            combo.SelectionChanged += (_, _) =>
            {
                if (generation != _generation || combo.SelectedItem is not string selected) return;
                _buffer?.Edit(field.Key, selected);
                if (Commit()) Rebuild();
            };
            editor = combo;
        }
        else
        {
            var text = InspectorVisualContract.CreateTextBox(
                _buffer!.ValueFor(field), field.Multiline, PlaceholderFor(field));
            _textEditors[field.Key] = text;
            // Last text seen by the handler; TextChanged events that leave the text unchanged are
            // dropped by comparing against it.
            var observedText = text.Text ?? "";
            if (field.Key == "Name") _nameEditor = text;
            // Typing only stages edits and refreshes validation, and committing happens on
            // LostFocus or Enter. Staged edits do not trigger a rebuild, so focus and caret stay
            // put.
            text.TextChanged += (_, _) =>
            {
                if (generation != _generation) return;
                var value = text.Text ?? "";
                // Clearing Avalonia's internal IsUndoEnabled undo stack assigns the
                // same box to itself.  That is framework bookkeeping, not a user
                // document edit.
                if (observedText == value) return;
                observedText = value;
                _buffer?.Edit(field.Key, value);
                UpdateError();
            };
            text.LostFocus += (_, _) => { if (generation == _generation) Commit(); };
            // Tunnel routing runs this before the TextBox handles the key itself, so Enter and
            // Escape can be intercepted.
            text.AddHandler(InputElement.KeyDownEvent, (_, args) =>
            {
                // BACKSPACE or DELETE on an already mixed empty field writes an explicit empty assignment.
                if (field.IsMixed && string.IsNullOrEmpty(text.Text)
                    && args.Key is Avalonia.Input.Key.Back or Avalonia.Input.Key.Delete)
                {
                    _buffer?.Edit(field.Key, "");
                    UpdateError();
                }
                // Plain Enter commits single-line fields. Multiline fields commit only with Ctrl
                // or Meta, so plain Enter still inserts a line break.
                if (args.Key == Avalonia.Input.Key.Enter
                    && (!field.Multiline || args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)
                        || args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta)))
                {
                    Commit();
                    args.Handled = true;
                }
                // Escape reverts the staged edit in the buffer.
                if (args.Key == Avalonia.Input.Key.Escape) { _buffer?.Discard(); args.Handled = true; }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            editor = text;
        }
        // Dots become underscores, so a key such as "Layout.Width" yields the name
        // "MobileInspector_Layout_Width".
        editor.Name = $"MobileInspector_{field.Key.Replace('.', '_')}";
        editor.IsEnabled = field.IsEnabled;
        Avalonia.Automation.AutomationProperties.SetName(editor, field.Label);
        return InspectorVisualContract.CreatePropertyRow(field.Label, editor, field.Multiline);
    }

    /// <summary>
    /// Shows the current superclass read-only, and the "..." button opens a picker of compatible
    /// classes.
    /// </summary>
    private Control CreateSuperRow(MobileInspectorField field, int generation)
    {
        var textbox = InspectorVisualContract.CreateTextBox(field.Value);
        textbox.Name = "MobileInspector_Super";
        textbox.IsReadOnly = true;
        textbox.IsTabStop = false;
        Avalonia.Automation.AutomationProperties.SetName(textbox, "Super");
        var picker = new Button
        {
            Name = "MobileInspector_SuperPicker",
            Content = "...",
            MinWidth = 30,
            Padding = new Thickness(4, 0),
            Margin = new Thickness(4, 0, 0, 0)
        };
        Avalonia.Automation.AutomationProperties.SetName(picker, "Choose control superclass");
        // Re-reads the Super field from the buffer instead of using the captured field, so
        // refreshed class lists are seen. Both controls are enabled only when Choices holds at
        // least one name differing case-insensitively from the current value.
        void RefreshSuperRow()
        {
            var current = _buffer?.Fields.FirstOrDefault(item => item.Key == "Super");
            var compatibility = current?.Choices is { } choices && choices.Any(name =>
                !name.Equals(current.Value, StringComparison.OrdinalIgnoreCase));
            textbox.IsEnabled = compatibility == true;
            picker.IsEnabled = compatibility == true;
            ToolTip.SetTip(picker, picker.IsEnabled
                ? "Choose a compatible built-in control or project subclass."
                : "No compatible project subclasses are available.");
        }
        _refreshSuperRow = RefreshSuperRow;
        RefreshSuperRow();
        picker.Click += async (_, _) =>
        {
            // Stale rows and failed commits do not open the picker, and pending edits are
            // committed before it opens.
            if (generation != _generation || !Commit() || _buffer is null) return;
            var opening = _tab?.MobileDesigner;
            if (opening?.SelectedControl is not { } control
                || Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window window) return;
            // The buffer, generation, designer and control id are captured before awaiting the
            // modal dialog. The result is applied only if all of them still match afterwards, so a
            // rebuild or selection change during the dialog drops the choice.
            var openingBuffer = _buffer;
            var openingGeneration = _generation;
            var controlID = control.Id;
            var dialog = new SuperclassPickerDialog(
                opening.CompatibleControlClasses(control).ToList(), control.ClassName, false);
            await dialog.ShowDialog(window);
            if (openingGeneration != _generation || !ReferenceEquals(openingBuffer, _buffer)
                || !ReferenceEquals(_tab?.MobileDesigner, opening)
                || opening.SelectedControl is not { } current || current.Id != controlID
                || !dialog.Confirmed || dialog.SelectedSuperclass is not { } selected) return;
            openingBuffer.Edit("Super", selected);
            if (Commit()) Rebuild();
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(textbox, 0);
        grid.Children.Add(textbox);
        Grid.SetColumn(picker, 1);
        grid.Children.Add(picker);
        return InspectorVisualContract.CreatePropertyRow("Super", grid, width: 96);
    }

    /// <summary>
    /// A time row whose picker is empty when the stored value is empty or not "HH:mm". The empty
    /// picker reads "Mixed" or "Current at launch", and a reset button writes an empty value.
    /// </summary>
    private Control CreateTimeRow(MobileInspectorField field, int generation)
    {
        var value = _buffer!.ValueFor(field);
        var picker = new InspectorTimePicker
        {
            Name = "MobileInspector_SelectedTime",
            SelectedTime = TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time) ? time.ToTimeSpan() : null,
            EmptyDisplayText = field.IsMixed ? "Mixed" : "Current at launch",
            UseSeconds = false, FontSize = 12, MinWidth = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsEnabled = field.IsEnabled
        };
        _timeEditor = picker;
        // Applies clock format and minute increment from sibling fields before the picker is
        // shown.
        RefreshTimeEditorOptions();
        picker.SelectedTimeChanged += (_, _) =>
        {
            // Formats with hh:mm, so 9 hours 5 minutes becomes "09:05", matching the "HH:mm" parse
            // above. A cleared picker yields the empty string.
            var text = picker.SelectedTime is { } selected ? selected.ToString("hh\\:mm", CultureInfo.InvariantCulture) : "";
            // Changes raised while a commit is in progress or from a replaced row are ignored.
            if (_committing || generation != _generation) return;
            _buffer?.Edit(field.Key, text);
            if (Commit()) Rebuild();
        };
        Avalonia.Automation.AutomationProperties.SetName(picker, field.Label);
        ToolTip.SetTip(picker, "The initial selected time. Leave this unset to use the current local time when the control is created.");
        var clear = new Button
        {
            Name = "MobileInspector_SelectedTimeReset", Content = "×",
            Padding = new Thickness(6, 0), Margin = new Thickness(2, 0, 0, 0),
            MinWidth = 28, MinHeight = 28,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsVisible = picker.SelectedTime is not null || field.IsMixed,
            IsEnabled = field.IsEnabled
        };
        Avalonia.Automation.AutomationProperties.SetName(clear, "Use current time at launch");
        ToolTip.SetTip(clear, "Clear the fixed time and use the current local time when the control is created.");
        clear.Click += (_, _) =>
        {
            if (_committing || generation != _generation) return;
            _buffer?.Edit(field.Key, "");
            if (Commit()) Rebuild();
        };
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        panel.Children.Add(picker);
        Grid.SetColumn(clear, 1);
        panel.Children.Add(clear);
        return InspectorVisualContract.CreatePropertyRow(field.Label, panel, width: 140);
    }

    /// <summary>
    /// Single throws unless exactly one Use24HourClock and one MinuteIncrement field exist, so a
    /// time row needs both in the buffer. Only "False" selects the 12-hour clock; any other value,
    /// including empty, uses 24-hour. An unparsable increment falls back to 1.
    /// </summary>
    private void RefreshTimeEditorOptions()
    {
        if (_timeEditor is null || _buffer is null) return;
        _timeEditor.ClockIdentifier = _buffer.Fields.Single(field => field.Key == "Use24HourClock")
            .Value == "False" ? "12HourClock" : "24HourClock";
        _timeEditor.MinuteIncrement = int.TryParse(_buffer.Fields.Single(
            field => field.Key == "MinuteIncrement").Value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var minuteIncrement) ? minuteIncrement : 1;
    }

    /// <summary>
    /// Empty values show as "None". The warning appears when a real symbol is set while the Text
    /// field is empty or absent, and it is evaluated at build time and again after each
    /// commit-triggered rebuild.
    /// </summary>
    private Control CreateSymbolRow(MobileInspectorField field, int generation)
    {
        var warning = new TextBlock
        {
            Text = "Symbol-only buttons are invisible to screen readers. Add Text or set Accessible name.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = InspectorVisualContract.GetBrush(this, "StatusWarningText", Brushes.DarkGoldenrod),
            Margin = new Thickness(0, 2, 0, 4), IsVisible = false
        };
        var currentValue = _buffer!.ValueFor(field);
        var symbol = new Telsaren.Studio.Controls.SystemSymbolInspectorField
        {
            Name = $"MobileInspector_{field.Key}", Label = field.Label,
            LabelPlacement = Telsaren.Studio.Controls.SystemSymbolLabelPlacement.Left,
            Symbol = currentValue.Length > 0 ? currentValue : "None",
            IsEnabled = field.IsEnabled
        };
        symbol.SelectionConfirmed += (_, args) =>
        {
            if (generation != _generation) return;
            _buffer?.Edit(field.Key, args.Symbol);
            if (Commit()) Rebuild();
        };
        void UpdateWarning()
        {
            var value = _buffer?.ValueFor(field) ?? "";
            var text = _buffer?.Fields.FirstOrDefault(candidate => candidate.Key == "Text") is { } textField
                ? _buffer!.ValueFor(textField) : "";
            warning.IsVisible = value.Length > 0 && !value.Equals("None",
                StringComparison.OrdinalIgnoreCase) && text.Length == 0;
        }
        UpdateWarning();
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(symbol);
        panel.Children.Add(warning);
        return panel;
    }

    /// <summary>
    /// The swatch and hex text share local assigned and current state with the closures below. When
    /// no colour parses from the buffer, the swatch shows the theme's label text colour while the
    /// text box stays empty.
    /// </summary>
    private Control CreateColourRow(MobileInspectorField field, int generation)
    {
        var assigned = MobileInitialProperties.TryParseColour(_buffer!.ValueFor(field), out var current);
        var effective = assigned ? current : ThemeLabelTextColour();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"), ColumnSpacing = 6 };
        var swatch = InspectorVisualContract.CreateColourSwatch(
            PackedColour.ToAvaloniaColor((int)effective),
            InspectorVisualContract.GetBrush(this, "DesignerControlBorder", Brushes.Gray));
        swatch.Cursor = new Cursor(Avalonia.Input.StandardCursorType.Hand);
        ToolTip.SetTip(swatch, "Choose colour");
        var textBox = InspectorVisualContract.CreateTextBox(
            assigned ? MobileInitialProperties.ColourHex(current) : "",
            watermark: field.IsMixed ? "Mixed" : "System");
        textBox.Name = $"MobileInspector_{field.Key}";
        Avalonia.Automation.AutomationProperties.SetName(textBox, field.Label);
        // Assigned only once the footer exists; earlier calls through ?. do nothing.
        Action? refreshDefaultState = null;
        void ShowEffective()
        {
            effective = assigned ? current : ThemeLabelTextColour();
            swatch.Background = new SolidColorBrush(PackedColour.ToAvaloniaColor((int)effective));
        }
        // Writes the hex form or an empty value for the default and commits. Success rebuilds the
        // row; failure only refreshes the footer title.
        void Editing()
        {
            _buffer?.Edit(field.Key, assigned ? MobileInitialProperties.ColourHex(current) : "");
            if (Commit()) Rebuild();
            else refreshDefaultState?.Invoke();
        }
        // Empty text resets an assigned colour and is ignored when already default. Text parsing
        // to the current colour only normalises the box to ColourHex form. Unparsable text reverts
        // the box without touching the buffer.
        void CommitText()
        {
            if (generation != _generation) return;
            var text = (textBox.Text ?? "").Trim();
            if (text.Length == 0)
            {
                if (!assigned) return;
                assigned = false; ResetTextColourPreview(); ShowEffective(); textBox.Text = ""; Editing(); return;
            }
            if (MobileInitialProperties.TryParseColour(text, out var value))
            {
                if (assigned && value == current) { textBox.Text = MobileInitialProperties.ColourHex(current); return; }
                assigned = true; current = value;
                swatch.Background = new SolidColorBrush(PackedColour.ToAvaloniaColor((int)value));
                Editing();
            }
            else
            {
                textBox.Text = assigned ? MobileInitialProperties.ColourHex(current) : "";
                UpdateError();
            }
        }
        textBox.LostFocus += (_, _) => CommitText();
        textBox.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Avalonia.Input.Key.Enter) { CommitText(); args.Handled = true; }
            if (args.Key == Avalonia.Input.Key.Escape) { _buffer?.Discard(); args.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Opens a colour view at the effective colour. Live changes preview on the selected
        // controls and update swatch and text without editing the buffer. Closing commits if
        // anything changed and otherwise clears the preview.
        swatch.PointerPressed += (_, _) =>
        {
            var changed = false;
            var view = ColourViewFactory.Create(
                PackedColour.ToAvaloniaColor((int)effective), true, 0, 0, false,
                Telsaren.StdLib.Desktop.ColourPaletteToolTipMode.CurrentColor);
            var flyout = new Flyout { Content = view, Placement = PlacementMode.Bottom };
            view.ColorChanged += (_, args) =>
            {
                changed = true;
                assigned = true;
                current = PackedColour.FromAvaloniaColor(args.NewColor);
                PreviewTextColour(current);
                swatch.Background = new SolidColorBrush(args.NewColor);
                textBox.Text = MobileInitialProperties.ColourHex(current);
                refreshDefaultState?.Invoke();
            };
            flyout.Closed += (_, _) =>
            {
                if (generation != _generation) return;
                if (changed) Editing();
                else ResetTextColourPreview();
            };
            flyout.ShowAt(swatch);
        };
        // Footer title: "Custom" when a colour is assigned, otherwise "Default".
        string DefaultStateTitle() => assigned ? "Custom" : "Default";
        // Footer reset action that clears the assigned colour; it does nothing when already
        // default.
        void ResetAssignedState()
        {
            if (!assigned) return;
            assigned = false;
            ResetTextColourPreview();
            ShowEffective();
            textBox.Text = "";
            Editing();
        }
        grid.Children.Add(swatch);
        grid.Children.Add(textBox);
        var row = InspectorVisualContract.CreatePropertyRow(field.Label, grid, width: 96);
        refreshDefaultState = InspectorVisualContract.CreateColourDefaultFooter(row, field.Label,
            DefaultStateTitle, ResetAssignedState);
        row.IsEnabled = field.IsEnabled;
        return row;
    }

    /// <summary>
    /// Dark only when the application's actual variant is Dark, and Light otherwise, including when
    /// no Application exists. Alpha is forced to 255 so the fallback swatch is opaque.
    /// </summary>
    private static long ThemeLabelTextColour()
    {
        // FluentTheme is never mounted in the designer window, so resolve its Label text role directly.
        var variant = Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Dark : ThemeVariant.Light;
        return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(
            Telsaren.StdLib.Desktop.ThemeColoursMethods.GetThemeColour(new Avalonia.Themes.Fluent.FluentTheme(), variant,
                Telsaren.StdLib.Desktop.ThemeColourRole.LabelText)), 255);
    }

    private void PreviewTextColour(long argb)
    {
        if (_tab?.MobileDesigner is not { } designer) return;
        // Iterates a snapshot of the selected ids rather than the live collection.
        foreach (var id in designer.Session.SelectedControlIds.ToArray())
            designer.Measurements.PreviewTextColour(id, argb);
    }

    private void ResetTextColourPreview()
    {
        if (_tab?.MobileDesigner is not { } designer) return;
        foreach (var id in designer.Session.SelectedControlIds.ToArray())
            designer.Measurements.ResetTextColourPreview(id);
    }

    /// <summary>
    /// The try/finally resets _committing even when the buffer throws. It returns true only when
    /// the buffer reports a change.
    /// </summary>
    private bool Commit()
    {
        _committing = true;
        bool changed;
        try { changed = _buffer?.Commit() == true; if (changed) RefreshTimeEditorOptions(); }
        finally { _committing = false; }
        // The name editor is resynced even when nothing changed, so a rejected name shows the
        // buffer's value.
        if (_nameEditor is not null && _buffer?.Fields.FirstOrDefault(field => field.Key == "Name") is { } name)
            _nameEditor.Text = _buffer.ValueFor(name);
        if (_buffer is not null)
        {
            foreach (var field in _buffer.Fields)
            {
                if (!_textEditors.TryGetValue(field.Key, out var editor)) continue;
                editor.PlaceholderText = PlaceholderFor(field);
                // Only Text and Number editors receive the committed value, and only after a
                // change; placeholders refresh regardless.
                if (changed && field.Kind is MobileInitialPropertyKind.Text or MobileInitialPropertyKind.Number)
                    editor.Text = field.Value;
            }
        }
        // A commit that changed nothing, such as a rejected edit, also scrolls the error into
        // view.
        UpdateError(!changed);
        return changed;
    }

    /// <summary>
    /// "Mixed" covers mixed fields and empty Layout values. Empty dates, rows and tree nodes get
    /// format hints, and every other field has none.
    /// </summary>
    private static string? PlaceholderFor(MobileInspectorField field)
    {
        if (field.IsMixed || (field.Section == "Layout" && field.Value.Length == 0)) return "Mixed";
        if (field.Kind == MobileInitialPropertyKind.CustomDate && field.Value.Length == 0)
            return "Today (yyyy-mm-dd)";
        if (field.Kind == MobileInitialPropertyKind.TableRows && field.Value.Length == 0)
            return "No rows yet — one per line";
        if (field.Kind == MobileInitialPropertyKind.TreeNodes && field.Value.Length == 0)
            return "No nodes yet — one per line, indented";
        return null;
    }

    /// <summary>
    /// Moves the status panel under the field named by ErrorFieldKey, or to _properties when there
    /// is no such row. With reveal set, it then scrolls that row into view once layout has run.
    /// </summary>
    private void UpdateError(bool reveal = false)
    {
        _error.Text = _buffer?.Error ?? "";
        _error.IsVisible = _error.Text.Length > 0;
        _discard.IsVisible = _tab?.MobileDesigner?.HasPendingInspectorEdit == true;
        _editStatus.IsVisible = _error.IsVisible || _discard.IsVisible;
        var errorField = _error.IsVisible ? _buffer?.ErrorFieldKey : null;
        var target = errorField is not null && _fieldRows.TryGetValue(errorField, out var row)
            ? row : _properties;
        // The panel must leave its old parent first because a control can have only one parent.
        // Index 1 places it just below the header in _properties, or below the editor in a field
        // row.
        if (!ReferenceEquals(_editStatus.Parent, target) && _properties.Children.Count > 0)
        {
            (_editStatus.Parent as Panel)?.Children.Remove(_editStatus);
            target.Children.Insert(1, _editStatus);
        }
        if (!reveal || ReferenceEquals(target, _properties)) return;
        // Posted at Loaded priority so Bounds and Viewport reflect the new layout. The guard drops
        // the scroll if the panel moved or hid meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_editStatus.Parent, target) || !_error.IsEffectivelyVisible) return;
            var viewportHeight = _scroll.Viewport.Height;
            // A row taller than the viewport must not be force-aligned: that hid its label.
            // Keep its top edge in view while the summary is present, or show the summary when
            // alignment would push that row above the viewport.
            if (target.Bounds.Height <= viewportHeight)
            {
                target.BringIntoView();
                return;
            }
            // Error bottom measured from the row's top: the status panel's offset within the row
            // plus the error's bottom within the status panel.
            var statusBottom = _editStatus.Bounds.Y + _error.Bounds.Bottom;
            if (statusBottom <= viewportHeight)
                target.BringIntoView(new Rect(0, 0, target.Bounds.Width, statusBottom));
            else
                _error.BringIntoView();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rows are the field value split on '\n', and an empty value gives zero rows. List controls
    /// get a list box with one shared editor, while other controls get one text box per row. Every
    /// change goes through Mutate, which calls EditRows and then Commit.
    /// </summary>
    private Control CreateRowsRow(MobileInspectorField field, Telsaren.Mobile.Layout.MobileLayoutControl control, int generation)
    {
        var rows = new System.Collections.ObjectModel.ObservableCollection<string>(
            field.Value.Length == 0 ? [] : field.Value.Split('\n'));
        bool CurrentDocumentGeneration() => generation == _generation;
        bool Mutate(string[] updated, int? removedIndex = null)
        {
            if (!CurrentDocumentGeneration() || _buffer is null) return false;
            // A rejected row edit reveals the error and leaves the local rows unchanged.
            if (!_buffer.EditRows(updated, removedIndex)) { UpdateError(reveal: true); return false; }
            return Commit();
        }
        bool Replace(TextBox editor, int index)
        {
            if (!CurrentDocumentGeneration() || index < 0 || index >= rows.Count) return false;
            // Line breaks are flattened to spaces because rows are newline-separated, so "a\r\nb"
            // becomes "a b".
            var value = (editor.Text ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            // Unchanged text counts as success without committing.
            if (value == rows[index]) return true;
            var updated = rows.ToArray();
            updated[index] = value;
            // The local collection and editor update only after the document accepts the change,
            // keeping them in step.
            if (!Mutate(updated)) return false;
            rows[index] = value;
            editor.Text = value;
            return true;
        }
        var panel = new StackPanel { Spacing = 2 };
        var add = InspectorVisualContract.CreateCollectionAddButton("MobileInspector_RowsAdd", "+ Add Row");
        bool AddRowFromEditor()
        {
            // Names follow the current count, so with three rows the new one is "Item 3".
            var value = $"Item {rows.Count}";
            // Commit the live editor before appending so an immediate second click cannot lose text.
            if (!Commit() || !Mutate([.. rows, value])) return false;
            rows.Add(value);
            return true;
        }
        bool RemoveRow(int index)
        {
            // Passes the removed index along with the shortened array to EditRows.
            if (!Commit() || !Mutate(rows.Where((_, i) => i != index).ToArray(), index)) return false;
            rows.RemoveAt(index);
            return true;
        }
        // Escape restores the row's last committed text and drops the staged rows edit. The index
        // function returns -1 for stale editors, which are ignored.
        void AttachDiscard(TextBox editor, Func<int> index) => editor.AddHandler(
            InputElement.KeyDownEvent, (_, args) =>
            {
                var rowIndex = index();
                if (args.Key != Avalonia.Input.Key.Escape || !CurrentDocumentGeneration()
                    || rowIndex < 0 || rowIndex >= rows.Count) return;
                editor.Text = rows[rowIndex];
                _buffer?.DiscardRowsEdit();
                UpdateError();
                args.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        if (control.Type == Telsaren.Mobile.Layout.MobileLayoutControlType.List)
        {
            // activeIndex is the row shown in the editor. refreshing suppresses SelectionChanged
            // while code itself moves the list selection.
            int activeIndex = -1;
            bool refreshing = false;
            var list = new ListBox
            {
                Name = "MobileInspector_RowsList", ItemsSource = rows,
                MaxHeight = 144, SelectionMode = Avalonia.Controls.SelectionMode.Single
            };
            Avalonia.Automation.AutomationProperties.SetName(list, field.Label);
            var editor = InspectorVisualContract.CreateTextBox("");
            editor.Name = "MobileInspector_RowsSelectedEditor";
            Avalonia.Automation.AutomationProperties.SetName(editor, "Selected row text");
            var delete = CreateDeleteButton("MobileInspector_RowsDeleteSelected", "Delete the selected row.");
            // Index -1 clears and disables the editor and delete button.
            void Select(int index)
            {
                activeIndex = index;
                list.SelectedIndex = index;
                editor.Text = index >= 0 ? rows[index] : "";
                editor.PlaceholderText = rows.Count == 0 ? "Add a row to begin." : "Selected row text";
                editor.IsEnabled = delete.IsEnabled = index >= 0;
            }
            void SelectionChanged(int index)
            {
                if (!CurrentDocumentGeneration() || refreshing) return;
                refreshing = true;
                try
                {
                    // Leaving a row commits its text first. If that fails, the selection snaps
                    // back, keeping the rejected text on screen with its error.
                    if (activeIndex < 0 || Replace(editor, activeIndex)) Select(index);
                    else list.SelectedIndex = activeIndex;
                }
                finally
                {
                    refreshing = false;
                }
            }
            // Starts at the persisted SelectedRowIndex, else 0, clamped to the rows. For example,
            // 7 with three rows selects index 2, and no rows gives -1.
            int selectedIndex = int.TryParse(MobileInitialProperties.ValueFor(control, "SelectedRowIndex"),
                out var persistedIndex) ? persistedIndex : 0;
            Select(rows.Count == 0 ? -1 : Math.Clamp(selectedIndex, 0, rows.Count - 1));
            list.SelectionChanged += (_, _) => SelectionChanged(list.SelectedIndex);
            // Committing re-selects the same row, which routes the text through Replace.
            InspectorVisualContract.AttachTextCommitHandlers(editor, () => SelectionChanged(activeIndex), true);
            AttachDiscard(editor, () => activeIndex);
            panel.Children.Add(list);
            var editorRow = CreateRowEditor(editor, delete);
            editorRow.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(editorRow);
            add.Click += (_, _) =>
            {
                if (!CurrentDocumentGeneration()) return;
                refreshing = true;
                try
                {
                    // Pending editor text is committed before appending, then the new last row is
                    // selected.
                    if ((activeIndex < 0 || Replace(editor, activeIndex)) && AddRowFromEditor())
                        Select(rows.Count - 1);
                }
                finally
                {
                    refreshing = false;
                }
            };
            delete.Click += (_, _) =>
            {
                if (!CurrentDocumentGeneration() || activeIndex < 0) return;
                refreshing = true;
                try
                {
                    // Keeps the same position, or the new last row when the last row was removed.
                    // Deleting index 2 of three selects 1, and an empty list gives -1.
                    if (RemoveRow(activeIndex)) Select(Math.Min(activeIndex, rows.Count - 1));
                }
                finally
                {
                    refreshing = false;
                }
            };
        }
        else
        {
            var editors = new StackPanel { Spacing = 2 };
            panel.Children.Add(editors);
            int revision = 0;
            // This local Rebuild hides the class's Rebuild and recreates only the per-row editors.
            // revision invalidates handlers captured by the previous editors.
            void Rebuild()
            {
                int currentRevision = ++revision;
                editors.Children.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    var index = i;
                    var editor = InspectorVisualContract.CreateTextBox(rows[index]);
                    editor.Name = $"MobileInspector_RowsEditor_{index}";
                    Avalonia.Automation.AutomationProperties.SetName(editor, $"Row {index + 1} text");
                    InspectorVisualContract.AttachCollectionTextCommitHandlers(editor,
                        () => { if (currentRevision == revision) Replace(editor, index); });
                    AttachDiscard(editor, () => currentRevision == revision ? index : -1);
                    var delete = CreateDeleteButton(
                        $"MobileInspector_RowsDelete_{index}", $"Delete row {index + 1}.");
                    delete.Click += (_, _) =>
                    { if (CurrentDocumentGeneration() && currentRevision == revision && RemoveRow(index)) Rebuild(); };
                    editors.Children.Add(CreateRowEditor(editor, delete));
                }
            }
            Rebuild();
            add.Click += (_, _) => { if (CurrentDocumentGeneration() && AddRowFromEditor()) Rebuild(); };
        }
        panel.Children.Add(add);
        // Disabling the panel disables list, editors and buttons together.
        panel.IsEnabled = field.IsEnabled;
        return InspectorVisualContract.CreatePropertyRow(field.Label, panel, true);
    }

    /// <summary>
    /// The label serves as both the button's text passed to the factory and its automation name.
    /// </summary>
    private static Button CreateDeleteButton(string name, string label)
    {
        var button = InspectorVisualContract.CreateCollectionDeleteButton(label);
        button.Name = name; Avalonia.Automation.AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// The editor takes the remaining width and the delete button keeps its own size.
    /// </summary>
    private static Grid CreateRowEditor(TextBox editor, Button delete)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(editor, 0); Grid.SetColumn(delete, 1);
        grid.Children.Add(editor);
        grid.Children.Add(delete);
        return grid;
    }
}
