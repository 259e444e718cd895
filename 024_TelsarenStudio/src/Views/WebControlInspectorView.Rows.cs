/*
 * Builds the rows of the web control inspector: most Add methods create an editor control, wire
 * its events to a commit callback from the caller, wrap it in a labelled property row and append
 * it to RowsTarget, so rows appear in the order the methods are called. Section headers create
 * collapsible sections whose expanded state is kept in _sectionExpansion under a role-and-title
 * key, and the interface members read and reset that state. Numeric rows share an expression
 * evaluator and one pair of validation error helpers. Colour, font and time rows keep local state
 * in their closures and use flags so their own programmatic updates do not commit again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Building blocks for the web designer inspector. Like <see cref="ControlInspectorView"/> but
/// driven by a web control model's descriptors.
/// </summary>
public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Creates a collapsible section, places it among _sections at the position SectionOrder gives
    /// for its title, and stores its content panel in _sectionRows, replacing the panel of the
    /// previous header.
    /// </summary>
    private void AddSectionHeader(string text)
    {
        // The key joins the section role and the title, so the same title keeps separate expansion
        // state per role; for example role "page" and title "Layout" give "page/Layout".
        var key = _sectionRole + "/" + text;
        // A section with no recorded state starts expanded; each later toggle writes the new state
        // back under the same key, so a rebuilt inspector reopens it the same way.
        var section = InspectorVisualContract.Section.Create(
            text,
            _sectionExpansion.GetValueOrDefault(key, true),
            isExpanded => _sectionExpansion[key] = isExpanded);
        // The focus key uses the same role-and-title key with a "section:" prefix, so it stays
        // stable across rebuilds for the same section.
        InspectorFocusScope.SetKey(section.Expander, "section:" + key);
        InspectorOrganisation.AddSection(_panel, _sections, section, InspectorOrganisation.SectionOrder(text));
        _sectionRows = section.Content;
    }

    /// <summary>
    /// True if at least one section is collapsed; with no sections at all this is false.
    /// </summary>
    bool IInspectorSectionExpansion.HasCollapsedSections =>
        _sections.Any(section => !section.Expander.IsExpanded);

    /// <summary>
    /// Only collapsed sections are touched; expanded ones are left as they are.
    /// </summary>
    void IInspectorSectionExpansion.ExpandAllSections()
    {
        foreach (var section in _sections.Where(section => !section.Expander.IsExpanded))
            section.Expander.IsExpanded = true;
    }

    private void AddSubtext(string text)
    {
        // The secondary text brush is taken from the resources, with gray used when that resource
        // is not found.
        RowsTarget.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = GetBrush("TextFillColorSecondaryBrush", Brushes.Gray),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
    }

    /// <summary>Non-interactive figure row, aligned with value-editor rows.</summary>
    private void AddReadOnlyRow(string label, string value)
    {
        // Only the row is needed here; the second element of the returned pair is discarded.
        var (row, _) = InspectorVisualContract.CreateReadOnlyRow(label, value);
        RowsTarget.Children.Add(row);
    }

    private void AddImageAssetRow(string label, string current, Action<string> commit)
    {
        // Choices are the logical paths of the effective image assets, sorted without regard to
        // case.
        var options = _vm!.EffectiveImageAssets
            .Select(asset => asset.LogicalPath)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Blank or whitespace values are shown as the "(None)" entry.
        var selected = string.IsNullOrWhiteSpace(current) ? "(None)" : current;
        // A current value that is not among the assets (compared without case) is put at the top
        // of the list, so the combo box can still show it. For example, assets "b.png" and "A.png"
        // with current "old.png" give "(None)", "old.png", "A.png", "b.png".
        if (!selected.Equals("(None)", StringComparison.Ordinal)
            && !options.Contains(selected, StringComparer.OrdinalIgnoreCase))
            options.Insert(0, selected);
        // "(None)" always goes first, ahead of any inserted current value.
        options.Insert(0, "(None)");
        // Choosing "(None)" commits an empty string; any other choice is committed as shown.
        AddChoiceRow(label, options, selected,
            value => commit(value == "(None)" ? "" : value));
    }

    private void AddRadioButtonGroupNameRow(IReadOnlyList<WebDesignerItemViewModel> controls)
    {
        // The editor gets three delegates: the group names of the selected controls, the group
        // names of every RadioButton in the document, and a setter. It also gets a scope word
        // chosen by whether a container definition is being edited.
        var editor = new RadioButtonGroupNameEditor(
            () =>
            {
                // Each name is read live from the document model with the same Id, falling back to
                // the view-model item's own value when no model matches. The array keeps the order
                // of the controls list.
                var liveNames = controls
                    .Select(control => _vm!.Document.ControlsPreOrder()
                        .FirstOrDefault(model => model.Id == control.Id)?.GetString("GroupName")
                        ?? control.GetString("GroupName"))
                    .ToArray();
                return liveNames;
            },
            () =>
            {
                // Gathers the group names of all RadioButton controls in the document, in
                // pre-order, including the selected ones.
                var peerModels = _vm!.Document.ControlsPreOrder().Where(c => c.Type == "RadioButton");
                var names = peerModels.Select(c => c.GetString("GroupName"));
                return names;
            },
            value =>
            {
                // One control uses the single-control setter; several controls go through the
                // multi-control setter in one call.
                if (controls.Count == 1)
                    _vm?.SetControlPropertyOn(controls[0], "GroupName", value);
                else
                    _vm?.SetControlPropertyOnMany(controls, "GroupName", value);
            },
            _vm!.IsContainerDefinition ? "page instance" : "page");
        RowsTarget.Children.Add(editor.Row);
    }

    /// <summary>
    /// Single-line text row that commits on each text change as well as through the shared commit
    /// handlers. The box is returned so callers can adjust it further.
    /// </summary>
    private TextBox AddTextRow(string label, string text, Action<string> commit, string? placeholder = null)
    {
        var box = InspectorVisualContract.CreateTextBox(text, multiline: false, placeholder);
        InspectorVisualContract.AttachTextCommitHandlers(
            box,
            () => commit(box.Text ?? ""),
            commitOnTextChanged: true);
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(
            label,
            box,
            fillHeight: false,
            InspectorLabelColumnWidth));
        return box;
    }

    /// <summary>
    /// Multiline text row that stretches to fill the row height. It commits in one of two modes,
    /// and completed marks the end of an edit in both.
    /// </summary>
    private TextBox AddMultilineTextRow(string label, string text, Action<string> commit, string? placeholder = null,
        Action? completed = null, bool commitAsTextChanges = false)
    {
        var box = InspectorVisualContract.CreateTextBox(text, multiline: true, placeholder);

        // In this mode every keystroke commits, and completed runs only when focus leaves the box.
        if (commitAsTextChanges)
        {
            box.TextChanged += (_, _) => commit(box.Text ?? "");
            box.LostFocus += (_, _) => completed?.Invoke();
        }
        else
        {
            // Otherwise text is not committed on each change; each commit through the shared
            // handlers is followed at once by completed.
            InspectorVisualContract.AttachTextCommitHandlers(
                box,
                () => { commit(box.Text ?? ""); completed?.Invoke(); },
                commitOnTextChanged: false);
        }

        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(
            label,
            box,
            fillHeight: true,
            InspectorLabelColumnWidth));
        return box;
    }

    /// <summary>A colour property's value for display, falling back to the theme token the
    /// designer shows when the property is unset: the border for a radial gauge's or meter bar's
    /// track, the accent for a TagField's chip, otherwise the theme brush the descriptor declares
    /// (`UsesTheme*WhenUnset`), and finally the property's stored string.</summary>
    private string EffectiveColourValue(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor)
    {
        // A property that is set explicitly always returns its stored string, even when a theme
        // fallback exists for it.
        if (!control.Model.HasExplicitProperty(descriptor.Name))
        {
            // Type-specific fallbacks are checked before the descriptor flags, so a gauge or meter
            // bar track shows the border token whatever the flags say.
            if ((control.Type == "RadialGauge" || control.Type == "MeterBar")
                && descriptor.Name == "TrackColour")
                return _vm!.ThemeTokens.Border;

            if (control.Type == "TagField")
            {
                if (descriptor.Name == "TagBackgroundColour")
                    return _vm!.ThemeTokens.Accent;
                if (descriptor.Name == "TagTextColour")
                    return _vm!.ThemeTokens.AccentForeground;
            }

            // The flags are tested in a fixed order (foreground, background as Surface, accent,
            // border), and the first one that is set wins.
            if (descriptor.UsesThemeForegroundWhenUnset)
                return _vm!.ThemeTokens.Foreground;
            if (descriptor.UsesThemeBackgroundWhenUnset)
                return _vm!.ThemeTokens.Surface;
            if (descriptor.UsesThemeAccentWhenUnset)
                return _vm!.ThemeTokens.Accent;
            if (descriptor.UsesThemeBorderWhenUnset)
                return _vm!.ThemeTokens.Border;
        }

        // Reached when the property is set explicitly or no fallback applies; the stored string
        // may then be empty.
        return control.GetString(descriptor.Name);
    }

    private void AddFontNameRow(string label, string value, WebControlPropertyDescriptor descriptor,
        Action<string> commit, bool mixed = false)
    {
        // The choices come from the fonts installed on this system, so they can differ between
        // machines.
        var options = ControlInspectorView.CreateFontNameOptions(
            Avalonia.Media.FontManager.Current.SystemFonts.Select(font => font.Name));
        var comboBox = ControlInspectorView.CreateFontNameComboBox(value, options, mixed);
        // With mixed values there is no shared committed name, so lastCommitted starts as null.
        var lastCommitted = mixed ? null : value;
        // suppressSelectionCommit keeps the handler's own changes to SelectedItem from being
        // committed; suppressTypeAhead keeps the "Mixed" placeholder text from starting
        // type-ahead.
        var suppressSelectionCommit = false;
        var suppressTypeAhead = false;
        comboBox.SelectionChanged += (_, _) =>
        {
            var selected = comboBox.SelectedItem as string;
            // Suppressed changes, an empty selection and reselecting the last committed name are
            // ignored.
            if (suppressSelectionCommit || selected is null || selected == lastCommitted)
                return;
            commit(ControlInspectorView.ResolveCommittedFontName(selected, descriptor));
            // After committing, the selection is set back to lastCommitted. The reset raises
            // SelectionChanged again, and the flag makes that call return early.
            suppressSelectionCommit = true;
            comboBox.SelectedItem = lastCommitted;
            suppressSelectionCommit = false;
        };
        comboBox.PropertyChanged += (_, e) =>
        {
            // Runs only on text changes the user makes, and updates the type-ahead target on each
            // one.
            if (e.Property != ComboBox.TextProperty || suppressTypeAhead)
                return;
            // The old target is cleared first, so text that no longer matches a visible font
            // prefix leaves no target behind.
            options.ClearTarget();
            if (ControlInspectorView.TryGetVisibleFontPrefix(comboBox.SelectedItem as string, comboBox.Text,
                    options, out var typedPrefix))
                options.SetTargetOrClear(typedPrefix);
        };
        comboBox.LostFocus += (_, _) =>
        {
            // Leaving the box resolves what was typed: a blank mixed field shows "Mixed" again, a
            // name that resolves is committed, and anything else is put back to the last committed
            // name.
            options.ClearTarget();
            if (mixed && string.IsNullOrWhiteSpace(comboBox.Text))
            {
                suppressTypeAhead = true;
                comboBox.Text = "Mixed";
                suppressTypeAhead = false;
                return;
            }
            // The selection is cleared under suppression before the resolved display text is
            // written, so the typed name is committed only once, by the code below.
            if (ControlInspectorView.TryResolveTypedFontName(
                    comboBox.Text ?? "", comboBox.SelectedItem as string, descriptor, out var typed, out var displayText))
            {
                suppressSelectionCommit = true;
                comboBox.SelectedItem = null;
                suppressSelectionCommit = false;
                comboBox.Text = displayText;
                // Committing the name that is already committed does nothing, which lastCommitted
                // tracks.
                if (!string.Equals(typed, lastCommitted, StringComparison.Ordinal))
                {
                    commit(typed);
                    lastCommitted = typed;
                }
            }
            else
            {
                // An unresolvable entry is not committed; the box shows the last committed name,
                // or the default label when there is none.
                comboBox.Text = string.IsNullOrWhiteSpace(lastCommitted)
                    ? ControlInspectorView.FontNameDefault
                    : ControlInspectorView.FontNameDisplayValue(lastCommitted);
            }
        };
        comboBox.KeyDown += (_, e) =>
        {
            // Enter moves focus to the panel, so the LostFocus handler above resolves and commits
            // the typed text.
            if (e.Key == Key.Enter)
                _panel?.Focus(NavigationMethod.Directional);
        };

        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, comboBox, false, InspectorLabelColumnWidth));
    }

    private void AddDateRow(string label, string value, Action<string> commit)
    {
        var picker = new CalendarDatePicker
        {
            FontSize = 12,
            MinWidth = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // Only the invariant yyyy-MM-dd form is read; any other value leaves the picker empty.
        if (DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var initialDate))
            picker.SelectedDate = initialDate;
        // The date is written back in the same yyyy-MM-dd form, and clearing the picker commits an
        // empty string.
        picker.SelectedDateChanged += (_, _) =>
            commit(picker.SelectedDate?.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture)
                ?? "");
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, picker, false, InspectorLabelColumnWidth));
    }

    private void AddTimeRow(string label, string value, bool useSeconds, int minuteIncrement,
        Action<string> commit, bool mixed = false)
    {
        TimeSpan? selected = null;
        // Accepts hours and minutes with or without seconds, so "09:30" and "09:30:15" both set
        // the picker. Anything else leaves it unset.
        if (TimeOnly.TryParseExact(
            value,
            ["HH:mm", "HH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var initialTime))
            selected = initialTime.ToTimeSpan();

        var timeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // An empty picker shows "Mixed" when the selected controls differ and "Unset" otherwise.
        var emptyText = mixed ? "Mixed" : "Unset";
        var picker = new InspectorTimePicker
        {
            Name = "SelectedTimeEditor",
            SelectedTime = selected,
            EmptyDisplayText = emptyText,
            UseSeconds = useSeconds,
            MinuteIncrement = Math.Clamp(minuteIncrement, 1, 59),
            ClockIdentifier = "24HourClock",
            FontSize = 12,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(picker, label);
        ToolTip.SetTip(picker, mixed ? "Mixed values" : "The selected local time.");

        var clear = new Button
        {
            Name = "SelectedTimeResetButton",
            Content = new TextBlock { Text = "×", FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
            Padding = new Thickness(6, 0),
            Margin = new Thickness(2, 0, 0, 0),
            MinWidth = 28,
            MinHeight = 28,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = selected is not null || mixed,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        AutomationProperties.SetName(clear, "Clear selected time");
        ToolTip.SetTip(clear, "Clear the selected time.");
        picker.SelectedTimeChanged += (_, _) =>
        {
            // A cleared picker commits an empty string and hides the clear button.
            if (picker.SelectedTime is not { } time)
            {
                commit("");
                clear.IsVisible = false;
                return;
            }
            // The stored form follows useSeconds: 9:05:07 is written as "09:05:07" with seconds
            // and "09:05" without them.
            commit(useSeconds
                ? $"{time.Hours:00}:{time.Minutes:00}:{time.Seconds:00}"
                : $"{time.Hours:00}:{time.Minutes:00}");
            clear.IsVisible = true;
        };
        clear.Click += (_, _) =>
        {
            // With a time present the picker is cleared. With mixed values the picker holds no
            // time, so the empty value is committed directly.
            if (picker.SelectedTime is not null)
                picker.Clear();
            else
                commit("");
            clear.IsVisible = false;
        };
        timeRow.Children.Add(picker);
        Grid.SetColumn(clear, 1);
        timeRow.Children.Add(clear);
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, timeRow, false, InspectorLabelColumnWidth));
    }

    private void AddColourRow(string label, string value, Action<string> commit, bool mixed = false, bool allowAlpha = true,
        Func<WebColourEditTransaction>? createPickerEdit = null,
        Func<string>? getDefaultState = null, Action? useDefault = null)
    {
        // committed records whether the incoming value parsed. If it did not, currentValue is -1,
        // which the swatch and hex text are built from.
        var committed = Telsaren.Studio.Services.PackedColour.TryParse(value, out var seedColour);
        var currentValue = committed ? seedColour : -1;
        // A mixed row starts with no current value; CommitText and the picker handler use this to
        // tell an untouched mixed row from an edited one.
        var hasCurrentValue = !mixed;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"), ColumnSpacing = 6 };
        var swatch = InspectorVisualContract.CreateColourSwatch(
            Telsaren.Studio.Services.PackedColour.ToAvaloniaColor(currentValue),
            GetBrush("DesignerControlBorder", Brushes.Gray));
        swatch.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(swatch, "Choose colour");
        // A mixed row starts with an empty box that shows "Mixed" as its placeholder; otherwise
        // the placeholder shows the hex width the row accepts.
        var textBox = InspectorVisualContract.CreateTextBox(
            mixed ? "" : CurrentStateHex(currentValue),
            multiline: false,
            placeholder: mixed ? "Mixed" : (allowAlpha ? "#RRGGBBAA" : "#RRGGBB"));
        // Declared before the closures that call it and assigned only after the row is built, and
        // only when both default callbacks are given. Until then the closures call nothing.
        Action? refreshDefaultState = null;
        textBox.KeyDown += (_, e) =>
        {
            // Enter moves focus to the panel, so the box loses focus and CommitText runs.
            if (e.Key == Key.Enter)
                _panel?.Focus(NavigationMethod.Directional);
        };

        // Applies a parsed colour to the local state, swatch and text box. Typing the same colour
        // again changes nothing, because previousValue equals currentValue and commit is skipped.
        void SetPickerValue(int? packedColour)
        {
            if (packedColour is null)
                return;
            committed = true;
            // previousValue and wasMixed are captured before the state is overwritten, since the
            // commit check below needs both.
            var previousValue = currentValue;
            var wasMixed = !hasCurrentValue;
            currentValue = packedColour.Value;
            hasCurrentValue = true;
            swatch.Background = new SolidColorBrush(Telsaren.Studio.Services.PackedColour.ToAvaloniaColor(currentValue));
            var currentHex = CurrentStateHex(currentValue);
            textBox.Text = currentHex;
            if (!wasMixed && previousValue != currentValue)
                commit(currentHex);
            refreshDefaultState?.Invoke();
        }

        void CommitText()
        {
            var text = textBox.Text?.Trim() ?? "";
            // On a mixed row, leaving the box blank keeps the mixed state and writes nothing.
            if (!hasCurrentValue && string.IsNullOrWhiteSpace(text))
                return;
            // Rejects text that is not a hex colour of the allowed width: the box reverts to the
            // last committed hex or the placeholder and nothing is written.
            if (!Telsaren.Studio.Services.PackedColour.TryParseHex(text, out var packedColour, allowAlpha))
            {
                textBox.Text = committed ? CurrentStateHex(currentValue) : ColourPlaceholder(mixed);
                return;
            }
            SetPickerValue(packedColour);
        }

        textBox.LostFocus += (_, _) => CommitText();

        swatch.PointerPressed += (_, e) =>
        {
            // Only a left-button press opens the picker.
            if (!e.GetCurrentPoint(swatch).Properties.IsLeftButtonPressed)
                return;
            committed = true;
            var pickerEdit = createPickerEdit?.Invoke();
            // With no colour edit from createPickerEdit (or no createPickerEdit at all), the
            // picker is not opened. Note that committed was already set true above.
            if (pickerEdit is null)
                return;
            // The press is marked handled only when a picker is actually opened.
            e.Handled = true;
            // changed collects whether any preview during this flyout session reported a change,
            // so the close handler knows whether to commit.
            var changed = false;
            // The picker starts from whatever parses in the box at open time, falling back to the
            // current value.
            var start = Telsaren.Studio.Services.PackedColour.TryParse(textBox.Text, out var value)
                ? value
                : currentValue;
            var colourView = ColourViewFactory.Create(
                Telsaren.Studio.Services.PackedColour.ToAvaloniaColor(start),
                allowAlpha,
                0,
                0,
                false,
                Telsaren.StdLib.Desktop.ColourPaletteToolTipMode.NativeDisplayName);
            var flyout = new Flyout { Content = colourView, Placement = PlacementMode.Bottom };
            colourView.ColorChanged += (_, colorArgs) =>
            {
                // Picker changes only preview on the controls; the edit is recorded once, as one
                // undo step, when the flyout closes.
                currentValue = Telsaren.Studio.Services.PackedColour.FromAvaloniaColor(colorArgs.NewColor);
                hasCurrentValue = true;
                swatch.Background = new SolidColorBrush(colorArgs.NewColor);
                textBox.Text = CurrentStateHex(currentValue);
                // Previews go through the edit object rather than the row's commit callback.
                changed |= pickerEdit.Preview(textBox.Text);
            };
            flyout.Closed += (_, _) =>
            {
                // A flyout closed with no reported change records nothing; in either case the
                // default footer is refreshed and focus returns to the box.
                if (changed)
                    pickerEdit.Commit();
                refreshDefaultState?.Invoke();
                textBox.Focus();
            };
            flyout.ShowAt(swatch);
        };

        row.Children.Add(swatch);
        row.Children.Add(textBox);
        var rowControl = InspectorVisualContract.CreatePropertyRow(label, row, false, InspectorLabelColumnWidth);
        // The footer for using the default is added only when both callbacks are given.
        if (getDefaultState is not null && useDefault is not null)
        {
            refreshDefaultState = InspectorVisualContract.CreateColourDefaultFooter(
                rowControl,
                label,
                getDefaultState,
                useDefault);
        }
        RowsTarget.Children.Add(rowControl);
        // Formats the packed value as eight hex digits with alpha and six without; for example
        // 0x1A2B3C becomes "#1A2B3C" when alpha is off.
        string CurrentStateHex(int value) => "#" + value.ToString(allowAlpha ? "X8" : "X6");
        static string ColourPlaceholder(bool mixed) => mixed ? "Mixed" : "Not set";
    }

    private void AddBoolRow(string label, Action<bool> commit, bool? value = null)
    {
        // A null value starts the check box in the indeterminate state used for mixed values.
        var checkBox = InspectorVisualContract.CreateCheckBox(value, value is null);
        // Only a definite true or false is committed, so returning to the indeterminate state
        // writes nothing.
        checkBox.IsCheckedChanged += (_, _) => { if (checkBox.IsChecked is { } b) commit(b); };
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, checkBox, false, InspectorLabelColumnWidth));
    }

    private void AddPlacementRow(string label, WebPlacementEditField field)
    {
        var value = PlacementValue(field);
        var textBox = InspectorVisualContract.CreateTextBox(
            value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            multiline: false,
            placeholder: null);
        // The field is editable only when a control is selected and that control is not locked.
        textBox.IsEnabled = _vm?.SelectedControl is { IsLocked: false };
        InspectorVisualContract.AttachTextCommitHandlers(
            textBox,
            () =>
            {
                if (_vm?.SelectedControl is null)
                    return;
                // The input must evaluate to a finite whole number within the range of int; "2.5"
                // fails the whole-number check and marks the box with the validation error.
                if (!Telsaren.Studio.Services.InspectorNumericExpressionEvaluator.TryEvaluate(textBox.Text, out var evaluated)
                    || !double.IsFinite(evaluated)
                    || evaluated != Math.Truncate(evaluated)
                    || evaluated < int.MinValue
                    || evaluated > int.MaxValue)
                {
                    SetNumericValidationError(textBox);
                    return;
                }
                _vm.SetSelectedPlacementField(field, (int)evaluated);
                // The box is refreshed from the selected control after the write, so it shows the
                // stored value rather than the typed text.
                textBox.Text = PlacementValue(field).ToString(System.Globalization.CultureInfo.InvariantCulture);
                ClearNumericValidationError(textBox);
            },
            commitOnTextChanged: true);
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, textBox, false, InspectorLabelColumnWidth));
    }

    /// <summary>
    /// Reads the field from the selected control; it needs both the view model and a selected
    /// control, and throws for a field not listed here.
    /// </summary>
    private int PlacementValue(WebPlacementEditField field) => field switch
    {
        WebPlacementEditField.Row => _vm!.SelectedControl!.Row,
        WebPlacementEditField.RowSpan => _vm!.SelectedControl!.RowSpan,
        WebPlacementEditField.Column => _vm!.SelectedControl!.Column,
        WebPlacementEditField.ColumnSpan => _vm!.SelectedControl!.ColumnSpan,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    private void AddIntegerRow(string label, long? value, long? minimum, long? maximum,
        Action<long> commit, string? placeholder = null)
    {
        var textBox = InspectorVisualContract.CreateTextBox(
            value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            multiline: false,
            placeholder);
        InspectorVisualContract.AttachTextCommitHandlers(
            textBox,
            () =>
            {
                // A missing minimum or maximum falls back to the limits of long. The result must
                // be finite and whole; for example, with minimum 0, "-1" is rejected.
                if (!Telsaren.Studio.Services.InspectorNumericExpressionEvaluator.TryEvaluate(textBox.Text, out var evaluated)
                    || !double.IsFinite(evaluated)
                    || evaluated != Math.Truncate(evaluated)
                    || evaluated < (minimum ?? long.MinValue)
                    || evaluated > (maximum ?? long.MaxValue))
                {
                    SetNumericValidationError(textBox);
                    return;
                }
                var committedValue = (long)evaluated;
                commit(committedValue);
                // The box is rewritten in plain invariant form after committing, so a whole-number
                // result such as 3.0 shows as 3.
                textBox.Text = committedValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ClearNumericValidationError(textBox);
            },
            commitOnTextChanged: true);
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, textBox, false, InspectorLabelColumnWidth));
    }

    private void AddDoubleRow(string label, double? value, double? minimum, double? maximum,
        Action<double> commit, bool minimumExclusive = false, string? placeholder = null,
        Func<double, double>? valueCoercer = null)
    {
        var textBox = InspectorVisualContract.CreateTextBox(
            value is { } currentValue ? ControlInspectorView.FormatInspectorDouble(currentValue) : "",
            multiline: false,
            placeholder);
        InspectorVisualContract.AttachTextCommitHandlers(
            textBox,
            () =>
            {
                // Checks run in two stages: the raw result must be finite, and then the coerced
                // value is range-checked, so the bounds apply to what will actually be stored.
                if (!Telsaren.Studio.Services.InspectorNumericExpressionEvaluator.TryEvaluate(textBox.Text, out var evaluated)
                    || !double.IsFinite(evaluated))
                {
                    SetNumericValidationError(textBox);
                    return;
                }
                var resolved = valueCoercer?.Invoke(evaluated) ?? evaluated;
                if (!double.IsFinite(resolved)
                    || (minimum is { } min && (minimumExclusive ? resolved <= min : resolved < min))
                    || (maximum is { } max && resolved > max))
                {
                    SetNumericValidationError(textBox);
                    return;
                }
                commit(resolved);
                // The box is rewritten with the inspector's double format after committing.
                textBox.Text = ControlInspectorView.FormatInspectorDouble(resolved);
                ClearNumericValidationError(textBox);
            },
            commitOnTextChanged: true);
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, textBox, false, InspectorLabelColumnWidth));
    }

    private static void SetNumericValidationError(TextBox textBox)
    {
        // Marks the box with the single numeric expression message through Avalonia's data
        // validation errors.
        DataValidationErrors.SetErrors(textBox, [NumericExpressionValidationMessage]);
    }

    private static void ClearNumericValidationError(TextBox textBox)
    {
        // Passing null removes the errors that SetNumericValidationError added.
        DataValidationErrors.SetErrors(textBox, null);
    }

    private void AddChoiceRow(string label, IReadOnlyList<string> choices, string selected, Action<string> commit)
    {
        var combo = InspectorVisualContract.CreateComboBox(choices, selected);
        // Only a string selection is committed; a selection cleared to null writes nothing.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string s) commit(s); };
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow(label, combo, false, InspectorLabelColumnWidth));
    }

    private void AddSystemSymbolRow(WebDesignerItemViewModel control,
        WebControlPropertyDescriptor descriptor)
    {
        // Warning shown under the symbol editor; it starts hidden and its visibility is updated on
        // creation and after each confirmed symbol.
        var warning = new TextBlock
        {
            Text = "Symbol-only buttons are invisible to screen readers. Add Text or set AccessibleName.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GetWarningBrush(),
            Margin = new Thickness(0, 2, 0, 4),
            IsVisible = false
        };
        var editor = new SystemSymbolInspectorField
        {
            Label = InspectorLabel(descriptor),
            LabelPlacement = SystemSymbolLabelPlacement.Left,
            Symbol = control.GetString(descriptor.Name)
        };
        editor.SelectionConfirmed += (_, args) =>
        {
            // An unchanged symbol is not written back, but the warning is still updated.
            if (!string.Equals(args.Symbol, control.GetString(descriptor.Name), StringComparison.Ordinal))
                _vm?.SetControlPropertyOn(control, descriptor.Name, args.Symbol);
            UpdateSymbolOnlyAccessibilityWarning(warning, control, descriptor);
        };
        RowsTarget.Children.Add(editor);
        // The warning is evaluated once before it is added, so it is correct as soon as the row
        // appears below the editor.
        UpdateSymbolOnlyAccessibilityWarning(warning, control, descriptor);
        RowsTarget.Children.Add(warning);
    }
}
