/*
 * Shows an inspector panel for the bound tab's mobile designer. The panel is rebuilt from the
 * fields of an edit buffer whenever the DataContext changes or the buffer raises Changed. Fields
 * are grouped by section into expanders, and each row's editor is chosen from the field's key,
 * kind and choices. Edits go into the buffer and then through Commit: discrete editors commit at
 * once and rebuild, while text boxes edit the buffer on every keystroke and commit on focus loss
 * or Enter. A generation counter, bumped on each rebuild, makes handlers from discarded rows
 * ignore their events. One shared status panel holding the error and Discard is moved under the
 * failing row or under the header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>Native per-control inspector for the mobile designer.</summary>
public sealed class MobileControlInspectorView : UserControl
{
  /// <summary>
  /// Root panel. Index 0 holds the inspector header, followed by one expander per section; the edit
  /// status panel may be inserted at index 1.
  /// </summary>
  private readonly StackPanel _properties = new() { Spacing = 2, Margin = new(8, 4) };
  /// <summary>
  /// Expander state keyed by section name, so it survives rebuilds; a section not recorded yet
  /// opens expanded.
  /// </summary>
  private readonly Dictionary<string, bool> _expandedSections = new();
  /// <summary>
  /// Field key to the row's host panel, used by UpdateError to put the error right under the
  /// offending row. Keys must be unique within one rebuild, because Dictionary.Add throws on a
  /// duplicate.
  /// </summary>
  private readonly Dictionary<string, StackPanel> _fieldRows = new();
  /// <summary>
  /// Plain text editors by field key, so Commit can refresh their placeholders without a rebuild.
  /// </summary>
  private readonly Dictionary<string, TextBox> _textEditors = new();
  /// <summary>
  /// Shared footer holding the error text and the Discard button; it is reparented between panels
  /// by UpdateError.
  /// </summary>
  private readonly StackPanel _editStatus = new StackPanel { Spacing = 2, IsVisible = false };
  private readonly TextBlock _error =
    new() { Name = "MobileInspector_Error", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
  private readonly Button _discard = new() { Name = "MobileInspector_DiscardEdit", Content = "Discard edit", IsVisible = false };
  private readonly ScrollViewer _scroll;
  /// <summary>
  /// Set only when the Name field is a plain text box; Commit rewrites its text from the buffer
  /// after each commit.
  /// </summary>
  private TextBox? _nameEditor;
  /// <summary>
  /// Kept so a successful Commit can re-apply the clock style and minute step from the current
  /// buffer fields.
  /// </summary>
  private InspectorTimePicker? _timeEditor;
  private ItemTabViewModel? _tab;
  private MobileInspectorEditBuffer? _buffer;
  /// <summary>
  /// True only while Commit runs, so Rebuild calls raised by the buffer during a commit are
  /// skipped.
  /// </summary>
  private bool _committing;
  /// <summary>
  /// Each editor handler captures this value at creation and does nothing once a rebuild has
  /// advanced it.
  /// </summary>
  private int _generation;
  // Re-evaluates the superclass row when the project's libraries change
  // after the inspector has been bound.
  private Action? _refreshSuperRow;

  public MobileControlInspectorView()
  {
    // Horizontal scrolling is disabled so rows wrap to the inspector width; _scroll is also
    // measured later when revealing errors.
    _scroll = new ScrollViewer { Content = _properties, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    Content = _scroll;
    // DynamicResource, not a constructor-time brush lookup: another workspace's
    // Mobile mode can already have installed a lexically-scoped copy of the key.
    _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("StatusErrorText"));
    _editStatus.Children.Add(_error);
    _editStatus.Children.Add(_discard);
    // Discard drops the pending buffer edit, then refreshes the error and Discard visibility.
    _discard.Click += (_, _) =>
    {
      _buffer?.Discard();
      UpdateError();
    };
    // Every DataContext change rebinds to the new tab and builds a fresh buffer.
    DataContextChanged += (_, _) => Bind();
  }

  /// <summary>
  /// Unhooks and disposes the previous tab and buffer before wiring new ones; otherwise an old
  /// buffer could still call Rebuild for a tab no longer shown.
  /// </summary>
  private void Bind()
  {
    if (_tab is not null)
    {
      _tab.PropertyChanged -= OnTabPropertyChanged;
    }

    if (_buffer is not null)
    {
      _buffer.Changed -= Rebuild;
      _buffer.Dispose();
    }
    _tab = DataContext as ItemTabViewModel;
    if (_tab is not null)
    {
      _tab.PropertyChanged += OnTabPropertyChanged;
    }
    var designer = _tab?.MobileDesigner;
    // No tab or no mobile designer leaves _buffer null, and Rebuild then shows an empty panel.
    _buffer = designer is null ? null : new MobileInspectorEditBuffer(designer);
    if (_buffer is not null)
    {
      _buffer.Changed += Rebuild;
    }
    Rebuild();
  }

  /// <summary>
  /// Only a library version change matters here: the buffer's class list is refreshed first, so the
  /// Super row then reads the updated choices.
  /// </summary>
  private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs args)
  {
    if (args.PropertyName != nameof(ItemTabViewModel.ProjectLibraryVersion))
    {
      return;
    }
    _buffer?.RefreshControlClasses();
    _refreshSuperRow?.Invoke();
  }

  private void Rebuild()
  {
    // Callers of Commit rebuild on their own after a successful commit, so a rebuild triggered
    // from inside Commit would be redundant.
    if (_committing)
    {
      return;
    }

    // Invalidates every handler captured by the rows about to be cleared.
    _generation++;
    _properties.Children.Clear();
    _fieldRows.Clear();
    _textEditors.Clear();
    _nameEditor = null;
    _timeEditor = null;
    _refreshSuperRow = null;
    if (_buffer is null || _tab?.MobileDesigner?.Document is null)
    {
      return;
    }

    var designer = _tab!.MobileDesigner!;
    // Header text precedence is selected control, then selected row, then a multi-selection count,
    // then an inspector group, then the page name. For example, three selected ids with no single
    // control or row give "3 controls".
    var target = designer.SelectedControl?.Name
      ?? designer.SelectedRow?.Name
      ?? (designer.SelectedControlIds.Count > 1
        ? $"{designer.SelectedControlIds.Count} controls"
        : designer.SelectedInspectorGroup is { } group
          ? $"{group} group"
          : designer.PageName);
    // The header is added first, so a status panel inserted at index 1 sits directly below it.
    _properties.Children.Add(InspectorVisualContract.CreateHeader(target));

    // GroupBy keeps sections in the order their first field appears, and keeps field order within
    // each section.
    foreach (var section in _buffer.Fields.GroupBy(static field => field.Section))
    {
      var sectionBody = new StackPanel { Spacing = 4 };
      foreach (var field in section)
      {
        var fieldHost = new StackPanel { Spacing = 2 };
        fieldHost.Children.Add(CreateRow(field));
        _fieldRows.Add(field.Key, fieldHost);
        sectionBody.Children.Add(fieldHost);
      }

      var sectionHeader = InspectorVisualContract.CreateHeader(section.Key);
      sectionHeader.FontSize = 12;
      sectionHeader.FontWeight = FontWeight.SemiBold;
      sectionHeader.Bind(
        TextBlock.ForegroundProperty,
        sectionHeader.GetResourceObservable("SecondaryText"));
      var expander = new Expander
      {
        Header = sectionHeader,
        Content = sectionBody,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        IsExpanded = _expandedSections.GetValueOrDefault(section.Key, true)
      };
      // VoiceOver must announce each group by name. The expander header
      // is a TextBlock so the disclosure arrow is discoverable, but the
      // automation name is set explicitly so the peer announces the
      // group identity (not just "Expander") when its header is focused.
      AutomationProperties.SetName(expander, section.Key);
      // Writes each toggle back to _expandedSections so the next rebuild reopens the section the
      // same way.
      expander.PropertyChanged += (_, args) =>
      {
        if (args.Property == Expander.IsExpandedProperty)
        {
          _expandedSections[section.Key] = expander.IsExpanded;
        }
      };
      _properties.Children.Add(expander);
    }

    // Re-places and refreshes the status footer for the newly built rows.
    UpdateError();
  }

  /// <summary>
  /// Picks the editor by field: the Super key comes first, then the symbol, colour and time kinds,
  /// then a checkbox, combo box or text box based on Choices. The current generation is captured
  /// for every handler.
  /// </summary>
  private Control CreateRow(MobileInspectorField field)
  {
    var generation = _generation;
    if (field.Key == "Super")
    {
      return CreateSuperRow(field, generation);
    }

    if (field.Kind == MobileInitialPropertyKind.SystemSymbol)
    {
      return CreateSymbolRow(field, generation);
    }

    if (field.Kind == MobileInitialPropertyKind.Colour)
    {
      return CreateColourRow(field, generation);
    }

    if (field.Kind == MobileInitialPropertyKind.Time)
    {
      return CreateTimeRow(field, generation);
    }

    Control editor;
    // The list pattern matches exactly two choices, "False" then "True"; any other choice list
    // becomes a combo box.
    if (field.Choices is ["False", "True"])
    {
      var raw = _buffer!.ValueFor(field);
      var checkBox = InspectorVisualContract.CreateCheckBox(
        bool.TryParse(raw, out var value) ? value : null,
        raw.Length == 0);
      checkBox.IsCheckedChanged += (_, _) =>
      {
        // Ignores a stale generation and any check state that is not a definite true or false.
        if (generation != _generation || checkBox.IsChecked is not { } boolean)
        {
          return;
        }
        _buffer?.Edit(field.Key, boolean.ToString());
        // Rebuilds only when the commit succeeds; after a failure the rows stay, and Commit has
        // already shown the error under this row.
        if (Commit())
        {
          Rebuild();
        }
      };
      editor = checkBox;
    }
    else if (field.Choices is not null)
    {
      var combo = InspectorVisualContract.CreateComboBox(field.Choices,
        field.IsMixed && _buffer!.ValueFor(field).Length == 0 ? null : _buffer!.ValueFor(field));
      if (field.Kind == MobileInitialPropertyKind.AssetName)
      {
        // For asset names, the empty-string choice is displayed as "No image".
        combo.ItemTemplate = new FuncDataTemplate<string>((value, _) =>
          new TextBlock { Text = value == "" ? "No image" : value });
      }
      combo.SelectionChanged += (_, _) =>
      {
        if (generation != _generation || combo.SelectedItem is not string selection)
        {
          return;
        }
        _buffer?.Edit(field.Key, selection);
        if (Commit())
        {
          Rebuild();
        }
      };
      editor = combo;
    }
    else
    {
      var text = InspectorVisualContract.CreateTextBox(
        _buffer!.ValueFor(field),
        field.Multiline,
        PlaceholderFor(field));
      _textEditors[field.Key] = text;
      // Remembers the last text seen, so a TextChanged that leaves the content unchanged, such as
      // Commit reassigning the same name, does not create a buffer edit.
      var observedText = text.Text ?? "";
      if (field.Key == "Name")
      {
        _nameEditor = text;
      }
      text.TextChanged += (_, _) =>
      {
        if (generation != _generation)
        {
          return;
        }
        var current = text.Text ?? "";
        if (observedText == current)
        {
          return;
        }
        observedText = current;
        _buffer?.Edit(field.Key, current);
        // Keystrokes only update the buffer and the error; nothing is committed until focus loss
        // or Enter.
        UpdateError();
      };
      // A commit on focus loss does not rebuild, so the focused layout is not torn down while
      // focus is moving.
      text.LostFocus += (_, _) =>
      {
        if (generation == _generation)
        {
          Commit();
        }
      };
      // Tunnel routing runs this handler before the TextBox handles the key, so Enter and Escape
      // can be taken before they insert text.
      text.AddHandler(InputElement.KeyDownEvent, (_, args) =>
      {
        // In a mixed field whose box is still empty, Backspace or Delete
        // is an explicit request for a blank value.
        if (field.IsMixed && text.Text is null or ""
          && args.Key is Key.Back or Key.Delete)
        {
          _buffer?.Edit(field.Key, "");
          UpdateError();
        }
        // Enter commits a single-line field. A multiline field needs Ctrl or Meta with Enter,
        // leaving plain Enter for new lines.
        if (args.Key == Key.Enter && (!field.Multiline || args.KeyModifiers.HasFlag(KeyModifiers.Control) ||
          args.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
          Commit();
          args.Handled = true;
        }
        else if (args.Key == Key.Escape)
        {
          _buffer?.Discard();
          args.Handled = true;
        }
      }, RoutingStrategies.Tunnel);
      editor = text;
    }

    // Dots in the key become underscores, so a key such as A.B yields the editor name
    // MobileInspector_A_B.
    editor.Name = "MobileInspector_" + field.Key.Replace('.', '_');
    editor.IsEnabled = field.IsEnabled;
    AutomationProperties.SetName(editor, field.Label);
    return InspectorVisualContract.CreatePropertyRow(field.Label, editor, field.Multiline, 140);
  }

  /// <summary>
  /// Shows the current superclass as read-only text, with a "..." button that opens a superclass
  /// picker dialog for the selected control.
  /// </summary>
  private Control CreateSuperRow(MobileInspectorField field, int generation)
  {
    var text = InspectorVisualContract.CreateTextBox(field.Value, false);
    text.Name = "MobileInspector_Super";
    text.IsReadOnly = true;
    text.IsTabStop = false;
    AutomationProperties.SetName(text, "Super");

    var picker = new Button
    {
      Name = "MobileInspector_SuperPicker",
      Content = "...",
      MinWidth = 30,
      Padding = new Thickness(4, 0),
      Margin = new Thickness(4, 0, 0, 0)
    };
    AutomationProperties.SetName(picker, "Choose control superclass");

    // The project's libraries can finish loading while this row is already
    // on screen, so the picker's availability is re-evaluated on demand.
    _refreshSuperRow = () =>
    {
      var current = _buffer?.Fields.FirstOrDefault(static item => item.Key == "Super");
      picker.IsEnabled = current is not null &&
        current.Choices?.Any(name => !name.Equals(current.Value, StringComparison.OrdinalIgnoreCase)) == true;
      text.IsEnabled = picker.IsEnabled;
      ToolTip.SetTip(picker, picker.IsEnabled
        ? "Choose a compatible built-in control or project subclass."
        : "No compatible project subclasses are available.");
    };
    _refreshSuperRow.Invoke();

    picker.Click += async (_, _) =>
    {
      // Pending edits are committed before the dialog opens; a failed commit keeps the dialog
      // closed.
      if (generation != _generation || !Commit() || _buffer is null)
      {
        return;
      }
      var designer = _tab?.MobileDesigner;
      var selected = designer?.SelectedControl;
      // Needs exactly one selected control and a Window owner to show the modal dialog.
      if (selected is null ||
        TopLevel.GetTopLevel(this) is not Window owner)
      {
        return;
      }

      // Snapshots the buffer, generation, designer and control id, because anything can change
      // while the dialog is awaited.
      var buffer = _buffer;
      var capturedGeneration = _generation;
      var controlId = selected.Id;
      var dialog = new SuperclassPickerDialog(
        designer!.CompatibleControlClasses(selected).ToList(),
        selected.ClassName);
      await dialog.ShowDialog(owner);
      // The choice is dropped if, during the await, a rebuild happened, the buffer or designer was
      // replaced, the selection moved to another control, or the dialog was cancelled.
      if (capturedGeneration != _generation ||
        !ReferenceEquals(buffer, _buffer) ||
        !ReferenceEquals(_tab?.MobileDesigner, designer) ||
        designer!.SelectedControl?.Id != controlId ||
        !dialog.Confirmed ||
        dialog.SelectedSuperclass is null)
      {
        return;
      }
      buffer.Edit(field.Key, dialog.SelectedSuperclass);
      if (Commit())
      {
        Rebuild();
      }
    };

    var row = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,Auto")
    };
    Grid.SetColumn(text, 0);
    row.Children.Add(text);
    Grid.SetColumn(picker, 1);
    row.Children.Add(picker);
    return InspectorVisualContract.CreatePropertyRow("Super", row, false, 96);
  }

  /// <summary>
  /// Only an exact invariant "HH:mm" value preselects a time; for example "07:30" shows 7:30. An
  /// empty or unparseable value shows the empty text, which is "Mixed" or "Current at launch".
  /// </summary>
  private Control CreateTimeRow(MobileInspectorField field, int generation)
  {
    var raw = _buffer!.ValueFor(field);
    var picker = new InspectorTimePicker
    {
      Name = "MobileInspector_SelectedTime",
      SelectedTime = TimeOnly.TryParseExact(
        raw, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var selectedTime)
        ? selectedTime.ToTimeSpan()
        : null,
      EmptyDisplayText = field.IsMixed ? "Mixed" : "Current at launch",
      UseSeconds = false,
      FontSize = 12,
      MinWidth = 0,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center,
      IsEnabled = field.IsEnabled
    };
    // Shared commit path for the picker and reset button; it ignores changes raised while a commit
    // runs and those from a stale generation.
    void CommitSelection(string selected)
    {
      if (_committing || generation != _generation)
      {
        return;
      }
      _buffer?.Edit(field.Key, selected);
      if (Commit())
      {
        Rebuild();
      }
    }
    _timeEditor = picker;
    RefreshTimeEditorOptions();
    AutomationProperties.SetName(picker, field.Label);
    ToolTip.SetTip(picker, "The initial selected time. Leave this unset to use the current local time when the control is created.");

    var reset = new Button
    {
      Name = "MobileInspector_SelectedTimeReset",
      Content = "×",
      Padding = new Thickness(6, 0),
      Margin = new Thickness(2, 0, 0, 0),
      MinWidth = 28,
      MinHeight = 28,
      VerticalAlignment = VerticalAlignment.Center,
      IsVisible = picker.SelectedTime is not null || field.IsMixed,
      IsEnabled = field.IsEnabled
    };
    AutomationProperties.SetName(reset, "Use current time at launch");
    ToolTip.SetTip(reset, "Clear the fixed time and use the current local time when the control is created.");
    // Writes the time back as hh:mm, so 7:05 becomes "07:05"; a cleared picker writes "".
    picker.SelectedTimeChanged += (_, _) => CommitSelection(
      picker.SelectedTime is { } value ? value.ToString(@"hh\:mm", CultureInfo.InvariantCulture) : "");
    reset.Click += (_, _) => CommitSelection("");

    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    row.Children.Add(picker);
    Grid.SetColumn(reset, 1);
    row.Children.Add(reset);
    return InspectorVisualContract.CreatePropertyRow(field.Label, row, false, 140);
  }

  /// <summary>
  /// Single requires exactly one Use24HourClock field and one MinuteIncrement field in the buffer,
  /// and throws otherwise.
  /// </summary>
  private void RefreshTimeEditorOptions()
  {
    if (_timeEditor is null || _buffer is null)
    {
      return;
    }

    // Only the exact value "False" selects the 12-hour clock; any other value, including empty,
    // gives the 24-hour clock.
    _timeEditor.ClockIdentifier = _buffer.Fields.Single(static field => field.Key == "Use24HourClock").Value switch
    {
      "False" => "12HourClock",
      _ => "24HourClock"
    };
    // A parseable increment such as "15" is used as is; anything unparseable falls back to 1.
    _timeEditor.MinuteIncrement =
      int.TryParse(_buffer.Fields.Single(static field => field.Key == "MinuteIncrement").Value,
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var increment)
        ? increment
        : 1;
  }

  /// <summary>
  /// Symbol picker row with an accessibility warning. The warning shows when a symbol other than
  /// "None" is set while the Text field's value is empty.
  /// </summary>
  private Control CreateSymbolRow(MobileInspectorField field, int generation)
  {
    var warning = new TextBlock
    {
      Text = "Symbol-only buttons are invisible to screen readers. Add Text or set Accessible name.",
      FontSize = 11,
      TextWrapping = TextWrapping.Wrap,
      Foreground = InspectorVisualContract.GetBrush(this, "StatusWarningText", Brushes.DarkGoldenrod),
      Margin = new Thickness(0, 2, 0, 4),
      IsVisible = false
    };
    void UpdateWarning()
    {
      var symbol = _buffer?.ValueFor(field) ?? "";
      var label = _buffer?.Fields.FirstOrDefault(static candidate => candidate.Key == "Text");
      var labelText = label is not null ? _buffer!.ValueFor(label) : "";
      warning.IsVisible = symbol.Length > 0 &&
        !symbol.Equals("None", StringComparison.OrdinalIgnoreCase) &&
        labelText.Length == 0;
    }
    // An empty stored value is shown in the picker as "None".
    var raw = _buffer!.ValueFor(field);
    var picker = new Telsaren.Studio.Controls.SystemSymbolInspectorField
    {
      Name = "MobileInspector_" + field.Key,
      Label = field.Label,
      LabelPlacement = Telsaren.Studio.Controls.SystemSymbolLabelPlacement.Left,
      Symbol = raw.Length > 0 ? raw : "None",
      IsEnabled = field.IsEnabled
    };
    // Only a confirmed selection edits and commits, not intermediate browsing.
    picker.SelectionConfirmed += (_, args) =>
    {
      if (generation != _generation)
      {
        return;
      }
      _buffer?.Edit(field.Key, args.Symbol);
      if (Commit())
      {
        Rebuild();
      }
    };
    UpdateWarning();

    return new StackPanel
    {
      Spacing = 2,
      Children = { picker, warning }
    };
  }

  /// <summary>
  /// Colour row made of a swatch, a hex text box and a default/custom footer. The locals assigned
  /// and current are shared by all the closures below and hold the row's live state; with no colour
  /// assigned, the swatch previews the theme's label text colour.
  /// </summary>
  private Control CreateColourRow(MobileInspectorField field, int generation)
  {
    var assigned = MobileInitialProperties.TryParseColour(_buffer!.ValueFor(field), out long current);
    var effective = assigned ? current : ThemeLabelTextColour();

    var row = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("32,*"),
      ColumnSpacing = 6
    };
    var swatch = InspectorVisualContract.CreateColourSwatch(
      PackedColour.ToAvaloniaColor((int)effective),
      InspectorVisualContract.GetBrush(this, "DesignerControlBorder", Brushes.Gray));
    swatch.Cursor = new Cursor(StandardCursorType.Hand);
    ToolTip.SetTip(swatch, "Choose colour");

    // The text shows a hex value only when a colour is assigned; otherwise the placeholder reads
    // "Mixed" or "System".
    var textBox = InspectorVisualContract.CreateTextBox(
      assigned ? MobileInitialProperties.ColourHex(current) : "",
      false,
      field.IsMixed ? "Mixed" : "System");
    textBox.Name = "MobileInspector_" + field.Key;
    AutomationProperties.SetName(textBox, field.Label);
    // Filled in only after the footer is created further down, so the closures call it
    // null-conditionally.
    Action? refreshDefaultState = null;

    void Sync()
    {
      effective = assigned ? current : ThemeLabelTextColour();
      swatch.Background = new SolidColorBrush(PackedColour.ToAvaloniaColor((int)effective));
    }

    // Stores the hex value, or "" for no override. On success the inspector rebuilds; on failure
    // only the footer state is refreshed.
    void CommitTypedValue()
    {
      _buffer?.Edit(field.Key, assigned ? MobileInitialProperties.ColourHex(current) : "");
      if (Commit())
      {
        Rebuild();
      }
      else
      {
        refreshDefaultState?.Invoke();
      }
    }

    void ApplyTypedValue()
    {
      if (generation != _generation)
      {
        return;
      }
      // Blank text clears an override, valid text sets one, and invalid text is reverted to the
      // last known value.
      var raw = (textBox.Text ?? "").Trim();
      if (raw.Length == 0)
      {
        // Blank clears a fixed colour; with none assigned there is
        // nothing to clear.
        if (!assigned)
        {
          return;
        }
        assigned = false;
        ResetTextColourPreview();
        Sync();
        textBox.Text = "";
        CommitTypedValue();
        return;
      }
      if (MobileInitialProperties.TryParseColour(raw, out var parsed))
      {
        if (assigned && parsed == current)
        {
          // Keep the framework's "#RRGGBB" normalization even when the
          // parsed value did not change (for example a shorthand hex form).
          textBox.Text = MobileInitialProperties.ColourHex(current);
          return;
        }
        assigned = true;
        current = parsed;
        swatch.Background = new SolidColorBrush(PackedColour.ToAvaloniaColor((int)parsed));
        CommitTypedValue();
      }
      else
      {
        // The text box reverts to the previous hex value, or to blank when none is assigned.
        textBox.Text = assigned ? MobileInitialProperties.ColourHex(current) : "";
        UpdateError();
      }
    }

    textBox.LostFocus += (_, _) => ApplyTypedValue();
    // Enter applies the typed colour and Escape discards the buffer edit; both are marked handled
    // so the TextBox does not act on them.
    textBox.AddHandler(InputElement.KeyDownEvent, (_, args) =>
    {
      if (args.Key == Key.Enter)
      {
        ApplyTypedValue();
        args.Handled = true;
      }
      else if (args.Key == Key.Escape)
      {
        _buffer?.Discard();
        args.Handled = true;
      }
    }, RoutingStrategies.Tunnel);

    // Builds a new colour view on each press. Colour changes update the selected controls, swatch
    // and text as a live preview only; the buffer is edited once, when the flyout closes after a
    // change.
    void OpenPicker(object? sender, Avalonia.Input.PointerPressedEventArgs args)
    {
      var changed = false;
      var colourView = Telsaren.Studio.Services.ColourViewFactory.Create(
        PackedColour.ToAvaloniaColor((int)effective),
        true,
        0,
        0,
        false,
        StdLib.Desktop.ColourPaletteToolTipMode.NativeDisplayName);
      var flyout = new Flyout { Content = colourView, Placement = PlacementMode.Bottom };
      colourView.ColorChanged += (_, colorArgs) =>
      {
        changed = true;
        assigned = true;
        current = PackedColour.FromAvaloniaColor(colorArgs.NewColor);
        PreviewTextColour(current);
        swatch.Background = new SolidColorBrush(colorArgs.NewColor);
        textBox.Text = MobileInitialProperties.ColourHex(current);
        refreshDefaultState?.Invoke();
      };
      flyout.Closed += (_, _) =>
      {
        if (generation != _generation)
        {
          return;
        }
        if (changed)
        {
          CommitTypedValue();
        }
        else
        {
          // Opening the picker caused no edit. It must not create one.
          ResetTextColourPreview();
        }
      };
      flyout.ShowAt(swatch);
    }

    // Footer title callback: "Custom" while an override is assigned, otherwise "Default".
    string DefaultStateTitle() => assigned ? "Custom" : "Default";

    // Clears an override through the same path as blanking the text box; with nothing assigned it
    // does nothing.
    void ClearOverride()
    {
      if (!assigned)
      {
        return;
      }
      assigned = false;
      ResetTextColourPreview();
      Sync();
      textBox.Text = "";
      CommitTypedValue();
    }

    swatch.PointerPressed += OpenPicker;
    row.Children.Add(swatch);
    row.Children.Add(textBox);
    var propertyRow = InspectorVisualContract.CreatePropertyRow(
      field.Label,
      row,
      false,
      96);
    // The footer returns its own refresh action, which the commit and preview paths use to update
    // the title.
    refreshDefaultState = InspectorVisualContract.CreateColourDefaultFooter(
      propertyRow, field.Label, DefaultStateTitle, ClearOverride);
    propertyRow.IsEnabled = field.IsEnabled;
    return propertyRow;
  }

  /// <summary>
  /// Uses the Dark variant only when the application's actual theme is Dark, and Light otherwise. A
  /// new FluentTheme instance serves as the resource source, and the alpha is forced to 255 so the
  /// preview is opaque.
  /// </summary>
  private static long ThemeLabelTextColour()
  {
    var variant = Application.Current?.ActualThemeVariant == ThemeVariant.Dark
      ? ThemeVariant.Dark
      : ThemeVariant.Light;
    var resources = new Avalonia.Themes.Fluent.FluentTheme();
    var colour = StdLib.Desktop.ThemeColoursMethods.GetThemeColour(
      resources, variant, StdLib.Desktop.ThemeColourRole.LabelText);
    return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(colour), 255);
  }

  /// <summary>
  /// The selected ids are copied into an array before iterating, and each selected control gets the
  /// preview colour.
  /// </summary>
  private void PreviewTextColour(long argb)
  {
    var designer = _tab?.MobileDesigner;
    if (designer is null) return;
    foreach (var id in designer.Session.SelectedControlIds.ToArray())
    {
      designer.Measurements.PreviewTextColour(id, argb);
    }
  }

  /// <summary>
  /// Removes the preview from every selected control, used when an edit is cleared or abandoned.
  /// </summary>
  private void ResetTextColourPreview()
  {
    var designer = _tab?.MobileDesigner;
    if (designer is null) return;
    foreach (var id in designer.Session.SelectedControlIds.ToArray())
    {
      designer.Measurements.ResetTextColourPreview(id);
    }
  }

  /// <summary>
  /// Returns false when there is no buffer. The finally block resets _committing even if the
  /// buffer's commit throws. After the commit, the name editor and placeholders are synced, and the
  /// error is revealed only after a failure.
  /// </summary>
  private bool Commit()
  {
    _committing = true;
    bool result;
    try
    {
      result = _buffer?.Commit() ?? false;
      if (result)
      {
        RefreshTimeEditorOptions();
      }
    }
    finally
    {
      _committing = false;
    }

    if (_nameEditor is not null)
    {
      var name = _buffer?.Fields.FirstOrDefault(static field => field.Key == "Name");
      if (name is not null)
      {
        // Shows the buffer's value after the commit, which may differ from what was typed.
        _nameEditor.Text = _buffer!.ValueFor(name);
      }
    }

    if (_buffer is not null)
    {
      foreach (var field in _buffer.Fields)
      {
        if (_textEditors.TryGetValue(field.Key, out var editor))
        {
          editor.PlaceholderText = PlaceholderFor(field);
        }
      }
    }

    UpdateError(reveal: !result);
    return result;
  }

  /// <summary>
  /// Mixed fields, and empty Layout fields, read "Mixed". Any non-empty value gets no placeholder.
  /// Empty Date, Outline and Calendar fields get their hints; for example, an empty date shows
  /// "Today (yyyy-mm-dd)".
  /// </summary>
  private static string? PlaceholderFor(MobileInspectorField field)
  {
    if (field.IsMixed || (field.Section == "Layout" && field.Value.Length == 0))
    {
      return "Mixed";
    }

    if (field.Value.Length != 0)
    {
      return null;
    }

    return field.Kind switch
    {
      MobileInitialPropertyKind.Date => "Today (yyyy-mm-dd)",
      MobileInitialPropertyKind.Outline => "No rows yet — one per line",
      MobileInitialPropertyKind.Calendar => "No nodes yet — one per line, indented",
      _ => null
    };
  }

  private void UpdateError(bool reveal = false)
  {
    _error.Text = _buffer?.Error ?? "";
    _error.IsVisible = _error.Text.Length > 0;
    // The edit footer must remain reachable while a draft is pending even
    // when no field has a commit error (e.g. the draft is intentionally
    // incomplete), otherwise Discard becomes unavailable until an
    // unrelated validation failure appears.
    _discard.IsVisible = _tab?.MobileDesigner?.HasPendingInspectorEdit == true;
    _editStatus.IsVisible = _error.IsVisible || _discard.IsVisible;

    // Place the message right below the offending row when one can be
    // identified; otherwise it goes below the inspector header.
    StackPanel target;
    // The footer goes under a row only when an error is shown and its field key matches a row
    // built in this rebuild.
    if (_error.IsVisible
      && _buffer?.ErrorFieldKey is string errorFieldKey
      && _fieldRows.TryGetValue(errorFieldKey, out var rowHost))
    {
      target = rowHost;
    }
    else
    {
      target = _properties;
    }

    // Insert at index 1 puts the footer after the row's own control, or after the header. An empty
    // _properties, as after an early rebuild return, is skipped because index 1 would be out of
    // range.
    if (!ReferenceEquals(_editStatus.Parent, target) && _properties.Children.Count > 0)
    {
      // A control can have only one parent, so detach it from its
      // current panel first.
      if (_editStatus.Parent is Panel currentStatusPanel)
      {
        currentStatusPanel.Children.Remove(_editStatus);
      }
      target.Children.Insert(1, _editStatus);
    }

    // Only a failed commit next to a row scrolls the message into view.
    // The layout pass for reparenting has not run yet, so the scroll is
    // queued after it; if the status moved or was hidden meanwhile, the
    // view is left alone.
    if (!reveal || ReferenceEquals(target, _properties))
    {
      return;
    }

    // Loaded priority runs this after the reparenting layout pass, so the bounds read below are
    // current.
    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
      if (!ReferenceEquals(_editStatus.Parent, target) || !_error.IsEffectivelyVisible)
      {
        return;
      }
      // If the whole row fits in the viewport, the row is revealed. Otherwise the top of the row
      // through the status is revealed; for example, status Y 40 plus error bottom 20 gives 60,
      // which fits a 300-high viewport, so the rectangle 0..60 is shown. Failing that, only the
      // error is brought into view.
      var viewport = _scroll.Viewport.Height;
      if (target.Bounds.Height <= viewport)
      {
        target.BringIntoView();
        return;
      }
      var statusBottom = _editStatus.Bounds.Y + _error.Bounds.Bottom;
      if (statusBottom <= viewport)
      {
        target.BringIntoView(new Rect(0, 0, target.Bounds.Width, statusBottom));
      }
      else
      {
        _error.BringIntoView();
      }
    }, Avalonia.Threading.DispatcherPriority.Loaded);
  }
}
