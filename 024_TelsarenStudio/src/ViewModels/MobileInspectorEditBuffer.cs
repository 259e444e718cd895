/*
 * Stages text edits for the inspector of a mobile page designer and turns them into one validated
 * document change. Reload rebuilds the field list from the designer's current selection each time
 * the selection, layout or image catalogue changes, unless edits are pending. Edit records each
 * value by field key. Commit applies every staged value through its field's Apply callback to a
 * deep clone of the document, validates the clone and hands it to the designer. Errors are kept
 * with the key of the field they are blamed on. Disposal unsubscribes from the designer and drops
 * the pending edits.
 */
using System.Globalization;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

internal sealed class MobileInspectorEditBuffer : IDisposable
{
    private readonly MobilePageDesignerViewModel _designer;
    /// <summary>
    /// Staged text keyed by field key; an entry exists only while it differs from the field's shown
    /// value or the field is mixed.
    /// </summary>
    private readonly Dictionary<string, string> _edits = new();
    /// <summary>
    /// The current error message and the field key it belongs to; null when there is no error.
    /// </summary>
    private (string Message, string FieldKey)? _error;
    /// <summary>
    /// Set only while the designer accepts a committed draft, so any Reload raised in that window
    /// is ignored.
    /// </summary>
    private bool _committing;

    internal MobileInspectorEditBuffer(MobilePageDesignerViewModel designer)
    {
        _designer = designer;
        // Every designer change funnels into Reload, which refuses to rebuild while edits are
        // staged, so staged text is never applied to a field list built for another selection.
        designer.SelectionChanged += Reload;
        designer.LayoutChanged += Reload;
        designer.ImageAssetCatalogueChanged += Reload;
        Reload();
    }

    internal IReadOnlyList<MobileInspectorField> Fields { get; private set; } = Array.Empty<MobileInspectorField>();
    internal string Error => _error?.Message ?? "";
    internal string? ErrorFieldKey => _error?.FieldKey;
    internal event Action? Changed;

    internal void Edit(string key, string value)
    {
        // Single throws if no field, or more than one field, has this key.
        var field = Fields.Single(field => field.Key == key);
        if (!field.IsEnabled)
        {
            return;
        }
        // Typing back the shown value drops the staged edit. A mixed field still stages it,
        // because its shown value is empty and applying it sets every selected item to that value.
        if (value == field.Value && !field.IsMixed)
        {
            _edits.Remove(key);
            if (ErrorFieldKey == key)
            {
                _error = null;
            }
        }
        else
        {
            _edits[key] = value;
        }
        // Passes the staged text to the preview, or null once the edit has been dropped, so the
        // preview returns to the document's value.
        field.Preview?.Invoke(_edits.GetValueOrDefault(key));
        // Tells the designer whether any edit is still pending after this change.
        _designer.SetPendingInspectorEdit(_edits.Count > 0);
    }

    /// <summary>Stages an edit of the row list, rejecting a trailing blank row and
    /// adjusting the selected row index after a removal.</summary>
    internal bool EditRows(IReadOnlyList<string> rows, int? removedIndex)
    {
        // A blank last row is rejected before anything is staged; the error is tied to the Rows
        // field and the call returns false.
        if (rows.Count > 0 && rows[^1].Length == 0)
        {
            _error = ("The last row needs text. Enter text or delete the blank row.", "Rows");
            return false;
        }

        Edit("Rows", string.Join('\n', rows));
        // Keeps the selected row pointing at the same row after a removal, using the selected
        // index held in the document. Example: selected 3 and removed 1 gives "2"; selected equal
        // to removed gives "", which clears the selection; a selection before the removed row is
        // left alone.
        if (removedIndex is { } removed)
        {
            var selected = _designer.SelectedControl;
            if (selected is not null &&
                int.TryParse(MobileInitialProperties.ValueFor(selected, "SelectedRowIndex"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedIndex) &&
                selectedIndex >= removed)
            {
                Edit("SelectedRowIndex", selectedIndex == removed ? "" : (selectedIndex - 1).ToString(CultureInfo.InvariantCulture));
            }
        }
        return true;
    }

    internal void DiscardRowsEdit()
    {
        // A staged Rows edit is undone by discarding every staged edit, not only the Rows one.
        if (_edits.ContainsKey("Rows"))
        {
            Discard();
            return;
        }
        // With no staged Rows edit, only a Rows error, such as the blank-row rejection, is
        // cleared.
        if (ErrorFieldKey == "Rows")
        {
            _error = null;
        }
    }

    internal bool Commit()
    {
        if (_edits.Count == 0)
        {
            return true;
        }
        var document = _designer.Document;
        if (document is null)
        {
            // Without a document the edits stay staged and the commit reports failure.
            return false;
        }
        // A requested name that matches another control's name, compared trimmed and ignoring
        // case, makes the whole commit fail. Only the Name edit is dropped; the other edits stay
        // staged, and Reload rebuilds only if none remain.
        if (_edits.TryGetValue("Name", out var requestedName))
        {
            var selected = _designer.SelectedControl;
            if (selected is not null && document.Controls.Values.Any(control =>
                    control.Id != selected.Id &&
                    control.Name.Equals(requestedName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                _edits.Remove("Name");
                _error = null;
                _designer.SetPendingInspectorEdit(_edits.Count > 0);
                Reload();
                return false;
            }
        }
        // All changes go to a deep clone, so a failure part-way leaves the designer's document
        // untouched.
        var draft = document.DeepClone();
        // The field blamed for an error; before any field is applied it is the first key the
        // dictionary enumerates.
        var offendingFieldKey = _edits.Keys.First();
        try
        {
            // Edits are applied in field-list order, not in the order they were typed. Numeric
            // fields first have expressions evaluated to plain numbers.
            foreach (var field in Fields)
            {
                if (_edits.TryGetValue(field.Key, out var text))
                {
                    offendingFieldKey = field.Key;
                    field.Apply(draft, EvaluateNumericInput(field.Kind, text));
                }
            }
            // Validation failures cover the whole draft, so they are blamed on the first staged
            // key rather than on the last field applied.
            offendingFieldKey = _edits.Keys.First();
            draft.EnsureValid();
        }
        catch (Exception error) when (error is FormatException or ArgumentException or MobileLayoutFormatException or KeyNotFoundException)
        {
            // Layout validation errors are joined into one sentence list. Example: errors "A" and
            // "B" give "A. B.".
            var message = error is MobileLayoutFormatException formatted
                ? string.Join(". ", formatted.Errors.Select(error => error.Message)) + "."
                : error.Message;
            _error = (message, offendingFieldKey);
            return false;
        }
        _committing = true;
        // The pending flag is cleared before the designer takes the draft and is restored if the
        // draft is rejected, so a rejection keeps the edits staged.
        _designer.SetPendingInspectorEdit(false);
        try
        {
            if (!_designer.CommitInspectorDocument(draft))
            {
                _error = (_designer.CommitRejection, offendingFieldKey);
                _designer.SetPendingInspectorEdit(true);
                return false;
            }
            // Edits are cleared only after the designer accepts the draft; ClearEdits also resets
            // the previews.
            ClearEdits();
        }
        finally
        {
            _committing = false;
        }
        // Runs after _committing is reset and the edits are cleared, so this Reload does rebuild
        // from the new document.
        Reload();
        return true;
    }

    internal void Discard()
    {
        ClearEdits();
        _designer.SetPendingInspectorEdit(false);
        Reload();
    }

    private void ClearEdits()
    {
        // Each edited field with a preview is told to show its document value again before the
        // staged text is forgotten.
        foreach (var field in Fields.Where(field => _edits.ContainsKey(field.Key)))
        {
            field.Preview?.Invoke(null);
        }
        _edits.Clear();
        _error = null;
    }

    /// <summary>
    /// Returns the staged text if there is any, otherwise the field's document value.
    /// </summary>
    internal string ValueFor(MobileInspectorField field) => _edits.GetValueOrDefault(field.Key, field.Value);

    /// <summary>Refreshes the compatible class choices offered for the selected control.</summary>
    internal void RefreshControlClasses()
    {
        var control = _designer.SelectedControl;
        if (control is null)
        {
            return;
        }
        // Replaces only the Super field's choices and keeps every other field and all staged
        // edits; Changed is not raised.
        Fields = Fields
            .Select(field => field.Key == "Super"
                ? field with { Choices = [.. _designer.CompatibleControlClasses(control)] }
                : field)
            .ToArray();
    }

    private void Reload()
    {
        // Rebuilding while committing or while edits are staged would discard or misplace staged
        // text, so both cases return at once.
        if (_committing || _edits.Count > 0)
        {
            return;
        }
        var fields = new List<MobileInspectorField>();
        // Fields points at the new list before it is filled; Changed is raised once filling ends.
        Fields = fields;
        if (_designer.Document is not { } document)
        {
            Changed?.Invoke();
            return;
        }

        // Selected ids are split by which document dictionary holds them: rows, columns or
        // controls.
        var selectedRows = _designer.SelectedControlIds
            .Where(document.Rows.ContainsKey)
            .Select(id => document.Rows[id])
            .ToArray();
        var selectedColumns = _designer.SelectedControlIds
            .Where(document.Columns.ContainsKey)
            .Select(id => document.Columns[id])
            .ToArray();
        var ids = _designer.SelectedControlIds.Where(document.Controls.ContainsKey).ToArray();
        var controls = ids.Select(id => document.Controls[id]).ToArray();
        // Sizing fields are disabled when any selected row, column or control is designer-locked.
        var sizingEnabled = controls.All(control => !control.IsDesignerLocked) &&
            selectedRows.All(row => !row.IsDesignerLocked) &&
            selectedColumns.All(column => !column.IsDesignerLocked);

        // A single row on its own gets only row fields and returns early.
        if (selectedRows.Length == 1 && selectedColumns.Length == 0 && controls.Length == 0)
        {
            var row = selectedRows[0];
            var rowId = row.Id;
            fields.Add(new MobileInspectorField(
                "Name", "Name", "Control", row.Name,
                (draft, value) =>
                {
                    var requested = value.Trim();
                    if (!TelsarenIdentifierNameRules.IsValid(requested))
                    {
                        throw new FormatException("Enter a valid row name.");
                    }
                    draft.Rows[rowId].Name = requested;
                }));
            AddLock();
            // "Automatic" stores null columns; any other choice is parsed as an integer.
            fields.Add(new MobileInspectorField(
                "Columns", "Columns", "Layout", row.Sizing.Columns?.ToString() ?? "Automatic",
                (draft, value) => draft.Rows[rowId].Sizing = draft.Rows[rowId].Sizing with
                {
                    Columns = value == "Automatic" ? null : int.Parse(value)
                }, ["Automatic", "2", "3", "4", "5", "6"], sizingEnabled));
            AddRowNumber("ChildSpacing", "Child spacing", sizing => sizing.ChildSpacing, (sizing, value) => sizing with { ChildSpacing = value });
            AddRowNumber("LineSpacing", "Line spacing", sizing => sizing.LineSpacing, (sizing, value) => sizing with { LineSpacing = value });
            Changed?.Invoke();
            return;

            void AddRowNumber(string key, string label, Func<MobileRowSizing, double> get, Func<MobileRowSizing, double, MobileRowSizing> set)
            {
                fields.Add(new MobileInspectorField(
                    key, label, "Layout", Number(get(row.Sizing)),
                    (draft, text) => draft.Rows[rowId].Sizing = set(draft.Rows[rowId].Sizing, ParseNumber(text)),
                    IsEnabled: sizingEnabled, Kind: MobileInitialPropertyKind.Number));
            }
        }
        // A single column on its own gets column fields; a section column gets a header and footer
        // in place of Fill height.
        if (selectedColumns.Length == 1 && selectedRows.Length == 0 && controls.Length == 0)
        {
            var column = selectedColumns[0];
            var columnId = column.Id;
            fields.Add(new MobileInspectorField(
                "Name", "Name", "Control", column.Name,
                (draft, value) =>
                {
                    var requested = value.Trim();
                    if (!TelsarenIdentifierNameRules.IsValid(requested))
                    {
                        throw new FormatException(column.IsSection ? "Enter a valid section name." : "Enter a valid column name.");
                    }
                    draft.Columns[columnId].Name = requested;
                }));
            AddLock();
            fields.Add(new MobileInspectorField(
                "Spacing", "Child spacing", "Layout", Number(column.Sizing.Spacing),
                (draft, text) => draft.Columns[columnId].Sizing =
                    draft.Columns[columnId].Sizing with { Spacing = ParseNumber(text) },
                IsEnabled: sizingEnabled, Kind: MobileInitialPropertyKind.Number));
            if (column.Section is { } section)
            {
                fields.Add(new MobileInspectorField(
                    "SectionHeader", "Header", "Section", section.Header,
                    (draft, value) => draft.Columns[columnId].Section =
                        draft.Columns[columnId].Section with { Header = value }));
                fields.Add(new MobileInspectorField(
                    "SectionFooter", "Footer", "Section", section.Footer,
                    (draft, value) => draft.Columns[columnId].Section =
                        draft.Columns[columnId].Section with { Footer = value }));
            }
            else
            {
                fields.Add(new MobileInspectorField(
                    "FillHeight", "Fill height", "Layout", column.Sizing.FillHeight ? "True" : "False",
                    (draft, value) => draft.Columns[columnId].Sizing =
                        draft.Columns[columnId].Sizing with { FillHeight = bool.Parse(value) },
                    ["False", "True"], sizingEnabled));
            }
            Changed?.Invoke();
            return;
        }
        // Naming is offered only for a single control; mixed selections continue without a Name
        // field.
        if (controls.Length == 1)
        {
            fields.Add(new MobileInspectorField(
                "Name", "Name", "Control", controls[0].Name,
                (draft, value) =>
                {
                    var requested = value.Trim();
                    if (!TelsarenIdentifierNameRules.IsValid(requested))
                    {
                        throw new FormatException("Enter a valid control name.");
                    }
                    draft.Controls[ids[0]].Name = requested;
                }));
        }

        var structuralSelection = selectedRows.Length > 0 || selectedColumns.Length > 0;
        var containsNonVisual = controls.Any(control => control.IsNonVisual);
        // Class and scope appear only when controls are selected without any row or column.
        if (controls.Length > 0 && !structuralSelection)
        {
            // Class and scope mutate only attached metadata, so those semantic
            // changes remain valid while safety forbids resizing the subject.
            if (controls.Length == 1 && !containsNonVisual)
            {
                // Super is applied only if the chosen class resolves to a palette control of the
                // same control type, and it is stored as the control's instance class.
                fields.Add(new MobileInspectorField(
                    "Super", "Super", "Control", controls[0].ClassName,
                    (draft, value) =>
                    {
                        if (!_designer.TryResolvePaletteControl(value, out var type, out var compatible) ||
                            type != draft.Controls[ids[0]].Type)
                        {
                            throw new FormatException("Choose an available compatible Mobile control class with a public constructor callable without arguments.");
                        }
                        draft.Controls[ids[0]].InstanceClass = compatible;
                    },
                    [.. _designer.CompatibleControlClasses(controls[0])]));
            }
            fields.Add(new MobileInspectorField(
                "Scope", "Scope", "Control", Common(controls.Select(control => control.Scope)),
                (draft, value) =>
                {
                    // TryParse alone accepts numeric text such as "0"; the IsDefined and ToString
                    // checks keep only text that is exactly a member name.
                    if (!Enum.TryParse<MobileControlScope>(value, out var scope) ||
                        !Enum.IsDefined(scope) || scope.ToString() != value)
                    {
                        throw new FormatException("Choose Public, Protected or Private scope.");
                    }
                    foreach (var id in ids)
                    {
                        draft.Controls[id].Scope = scope;
                    }
                },
                Enum.GetNames<MobileControlScope>(),
                IsMixed: controls.Select(control => control.Scope).Distinct().Count() > 1));
        }

        // Lock is offered for any selection that holds no non-visual control.
        if (!containsNonVisual)
        {
            if (structuralSelection || controls.Length > 0)
            {
                AddLock();
            }
        }
        if (controls.Length > 0)
        {
            // An expander on its own also gets its content spacing.
            if (controls.Length == 1 && controls[0].IsExpander)
            {
                var expanderId = ids[0];
                fields.Add(new MobileInspectorField(
                    "ContentSpacing", "Content spacing", "Layout",
                    Number(controls[0].ExpanderSizing.ChildSpacing),
                    (draft, text) => draft.Controls[expanderId].ExpanderSizing =
                        draft.Controls[expanderId].ExpanderSizing with { ChildSpacing = ParseNumber(text) },
                    IsEnabled: sizingEnabled, Kind: MobileInitialPropertyKind.Number));
            }
            // The selected-time field appears only when every selected control is a time picker.
            // An unset time is shown as "", so unset and set pickers together make the field
            // mixed.
            if (controls.All(control => control.Type == MobileLayoutControlType.TimePicker))
            {
                var choices = controls
                    .Select(MobileInitialProperties.TimePickerInitialTime)
                    .Select(time => time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? "")
                    .Distinct()
                    .ToArray();
                fields.Add(new MobileInspectorField(
                    "SelectedTime", "Selected time", "Content",
                    Common(choices),
                    (draft, text) =>
                    {
                        TimeOnly? time = null;
                        if (text.Length > 0)
                        {
                            // Example: "09:30" stores Hour "9" and Minute "30". Empty text removes
                            // both, and the error message says that means the current time.
                            if (!TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var parsed))
                            {
                                throw new FormatException("Enter a time as HH:mm, or leave it empty for the current time.");
                            }
                            time = parsed;
                        }
                        foreach (var id in ids)
                        {
                            var properties = draft.Controls[id].InitialProperties;
                            if (time is { } selected)
                            {
                                properties["Hour"] = selected.Hour.ToString(CultureInfo.InvariantCulture);
                                properties["Minute"] = selected.Minute.ToString(CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                properties.Remove("Hour");
                                properties.Remove("Minute");
                            }
                        }
                    },
                    IsMixed: choices.Length > 1, Kind: MobileInitialPropertyKind.Time));
            }
            var textAreaIds = controls
                .Where(control => control.Type == MobileLayoutControlType.TextArea)
                .Select(control => control.Id)
                .ToArray();
            // Offers the first control's initial properties, excluding Hour and Minute for time
            // pickers because Selected time covers them, and keeping only those that every
            // selected control's type also defines with the same name and kind.
            foreach (var property in MobileInitialProperties.ForType(controls[0].Type)
                         .Where(property => controls[0].Type != MobileLayoutControlType.TimePicker ||
                             property.Name is not ("Hour" or "Minute"))
                         .Where(property => controls.All(control =>
                             MobileInitialProperties.ForType(control.Type).Any(candidate =>
                                 candidate.Name == property.Name && candidate.Kind == property.Kind))))
            {
                var values = controls.Select(control => MobileInitialProperties.ValueFor(control, property))
                    .Distinct()
                    .ToArray();
                // Image choices start with "", then list catalogue paths plus values already in
                // use, without blanks, distinct and ordered ignoring case, so a path missing from
                // the catalogue can still be chosen.
                var choices = property.Kind == MobileInitialPropertyKind.Image
                    ? new[] { "" }.Concat(_designer.EffectiveImageAssets.Select(asset => asset.LogicalPath)
                        .Concat(controls.Select(control => MobileInitialProperties.ValueFor(control, property)))
                        .Where(value => value.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
                        .ToArray()
                    : property.Choices;
                var multiline = property.Kind is MobileInitialPropertyKind.MultilineText or MobileInitialPropertyKind.TextList ||
                    property.Name == "MarkdownText" ||
                    (property.Name == "Text" && controls.All(control =>
                        control.Type is MobileLayoutControlType.Label or MobileLayoutControlType.TextArea));
                fields.Add(new MobileInspectorField(
                    property.Name, property.Label, property.Section, Common(values),
                    (draft, text) =>
                    {
                        var value = property.Canonicalise(text);
                        foreach (var id in ids)
                        {
                            // A default value removes the stored property unless the control has
                            // an instance class. For TextColour, a default value is always
                            // removed.
                            if (value == property.DefaultValue && (draft.Controls[id].InstanceClass is null || property.Name == "TextColour"))
                            {
                                draft.Controls[id].InitialProperties.Remove(property.Name);
                            }
                            else
                            {
                                draft.Controls[id].InitialProperties[property.Name] = value;
                            }
                        }
                    },
                    choices, Multiline: multiline, IsMixed: values.Length > 1, Kind: property.Kind,
                    Preview: property is { Name: "Text" } && textAreaIds.Length > 0
                        ? text => _designer.Measurements.PreviewTextAreaText(textAreaIds, text)
                        : null));
            }
            // Non-visual controls get no sizing fields, so the field list ends here.
            if (containsNonVisual)
            {
                Changed?.Invoke();
                return;
            }
            // When any selected control sits in a row, the row owns its widths, so the Alignment
            // field is left out.
            var ownsColumnWidths = ids.Any(id => document.RowOf(id) is not null);

            fields.Add(new MobileInspectorField(
                "WidthMode", "Width", "Layout", Common(controls.Select(control => control.Sizing.WidthMode)),
                (draft, value) =>
                {
                    var width = Enum.Parse<MobileWidthMode>(value);
                    foreach (var id in ids)
                    {
                        var sizing = draft.Controls[id].Sizing;
                        var control = draft.Controls[id];
                        var changed = sizing with { WidthMode = width };
                        // Width and alignment are kept consistent. Fill width forces Fill
                        // alignment, and leaving Fill turns a Fill alignment into Leading.
                        changed.HorizontalAlignment = width == MobileWidthMode.Fill
                            ? MobileHorizontalAlignment.Fill
                            : sizing.HorizontalAlignment == MobileHorizontalAlignment.Fill
                                ? MobileHorizontalAlignment.Leading
                                : sizing.HorizontalAlignment;
                        // A new Fixed width keeps any preferred width, or else 160 clamped to the
                        // control's limits. Example: min 200 and max 400 give 200. Math.Clamp
                        // throws ArgumentException when min exceeds max, which Commit reports as a
                        // field error.
                        changed.PreferredWidth = width == MobileWidthMode.Fixed
                            ? sizing.PreferredWidth ?? Math.Clamp(160, sizing.MinimumWidth, sizing.MaximumWidth)
                            : null;
                        control.Sizing = changed;
                    }
                }, Enum.GetNames<MobileWidthMode>(), sizingEnabled));
            if (!ownsColumnWidths)
            {
                fields.Add(new MobileInspectorField(
                    "Alignment", "Alignment", "Layout",
                    Common(controls.Select(control => control.Sizing.HorizontalAlignment)),
                    (draft, value) =>
                    {
                        var alignment = Enum.Parse<MobileHorizontalAlignment>(value);
                        foreach (var id in ids)
                        {
                            var sizing = draft.Controls[id].Sizing;
                            var control = draft.Controls[id];
                            // Mirrors the width field: Fill alignment forces Fill width, leaving
                            // Fill width turns it into ContentFit, and a preferred width survives
                            // only in Fixed mode.
                            var width = alignment == MobileHorizontalAlignment.Fill
                                ? MobileWidthMode.Fill
                                : sizing.WidthMode == MobileWidthMode.Fill
                                    ? MobileWidthMode.ContentFit
                                    : sizing.WidthMode;
                            var changed = sizing with { WidthMode = width, HorizontalAlignment = alignment };
                            changed.PreferredWidth = width == MobileWidthMode.Fixed ? sizing.PreferredWidth : null;
                            control.Sizing = changed;
                        }
                    }, Enum.GetNames<MobileHorizontalAlignment>(), sizingEnabled));
            }
            AddControlNumber("MinimumWidth", "Minimum width", size => size.MinimumWidth,
                (size, value) => size with { MinimumWidth = value });
            AddControlNumber("MaximumWidth", "Maximum width", size => size.MaximumWidth,
                (size, value) => size with { MaximumWidth = value });
            // Preferred width is listed only when every selected control is in Fixed mode.
            if (controls.All(control => control.Sizing.WidthMode == MobileWidthMode.Fixed))
            {
                AddControlNumber("PreferredWidth", "Preferred width", size => size.PreferredWidth!.Value,
                    (size, value) => size with { PreferredWidth = value });
            }
            if (controls.All(control => control.Type == MobileLayoutControlType.AsyncImage))
            {
                // An unset maximum image height is shown as 240.
                AddControlNumber("ImageMaximumHeight", "Maximum image height", size => size.ImageMaximumHeight ?? 240,
                    (size, value) => size with { ImageMaximumHeight = value });
            }
        }
        // Page header, title style and spacing appear whenever no control and no group are
        // selected, including a multi-row or mixed row and column selection that did not return
        // earlier.
        if (controls.Length == 0 && _designer.SelectedInspectorGroup is null)
        {
            fields.Add(new MobileInspectorField("PageHeader", "Header", "Page", document.Header,
                (draft, value) => draft.Header = value.Trim()));
            fields.Add(new MobileInspectorField("PageTitleStyle", "Title style", "Page", document.TitleStyle.ToString(),
                (draft, value) => draft.TitleStyle = Enum.Parse<MobilePageTitleStyle>(value),
                Enum.GetNames<MobilePageTitleStyle>()));
            AddPageNumber("PaddingTop", "Top padding", spacing => spacing.PaddingTop,
                (spacing, value) => spacing with { PaddingTop = value });
            AddPageNumber("PaddingLeading", "Leading padding", spacing => spacing.PaddingLeading,
                (spacing, value) => spacing with { PaddingLeading = value });
            AddPageNumber("PaddingBottom", "Bottom padding", spacing => spacing.PaddingBottom,
                (spacing, value) => spacing with { PaddingBottom = value });
            AddPageNumber("PaddingTrailing", "Trailing padding", spacing => spacing.PaddingTrailing,
                (spacing, value) => spacing with { PaddingTrailing = value });
            AddPageNumber("RowSpacing", "Control spacing", spacing => spacing.RowSpacing,
                (spacing, value) => spacing with { RowSpacing = value });
            AddPageNumber("InterGroupGap", "Group gap", spacing => spacing.InterGroupGap,
                (spacing, value) => spacing with { InterGroupGap = value });
        }
        if (controls.Length == 0 && _designer.SelectedInspectorGroup is { } slot)
        {
            var current = document.GroupSizeForSlot(slot);
            // Group fields are keyed with the slot as prefix, for example
            // "Primary.MinimumColumnWidth", and use the slot name as their section.
            AddGroupNumber("MinimumColumnWidth", "Minimum column width", current.MinimumColumnWidth,
                (group, value) => group with { MinimumColumnWidth = value });
            AddGroupNumber("PreferredMaximumWidth", "Preferred maximum width", current.PreferredMaximumWidth,
                (group, value) => group with { PreferredMaximumWidth = value });
        }
        Changed?.Invoke();

        void AddGroupNumber(string key, string label, double current, Func<MobileLayoutGroupSize, double, MobileLayoutGroupSize> set)
        {
            fields.Add(new MobileInspectorField(
                $"{slot}.{key}", label, slot.ToString(), Number(current),
                (draft, text) =>
                {
                    var size = set(draft.GroupSizeForSlot(slot), ParseNumber(text));
                    // Any slot other than Primary writes the secondary group size.
                    if (slot == MobileLayoutGroupSlot.Primary)
                    {
                        draft.PrimaryGroupSize = size;
                    }
                    else
                    {
                        draft.SecondaryGroupSize = size;
                    }
                }, Kind: MobileInitialPropertyKind.Number));
        }

        void AddLock()
        {
            // An empty common value means the selected items are not all locked or all unlocked,
            // so the field is shown as mixed.
            var lockedValue = Common(
                selectedRows.Select(row => row.IsDesignerLocked)
                    .Concat(selectedColumns.Select(column => column.IsDesignerLocked))
                    .Concat(controls.Select(control => control.IsDesignerLocked)));
            fields.Add(new MobileInspectorField(
                "Locked", "Locked", "Control", lockedValue,
                (draft, value) =>
                {
                    var locked = bool.Parse(value);
                    // The chosen lock state goes to every selected row, column and control.
                    foreach (var row in selectedRows)
                    {
                        draft.Rows[row.Id].IsDesignerLocked = locked;
                    }
                    foreach (var column in selectedColumns)
                    {
                        draft.Columns[column.Id].IsDesignerLocked = locked;
                    }
                    foreach (var id in ids)
                    {
                        draft.Controls[id].IsDesignerLocked = locked;
                    }
                }, ["False", "True"], IsMixed: lockedValue.Length == 0));
        }

        void AddControlNumber(string key, string label, Func<MobileControlSizing, double> get, Func<MobileControlSizing, double, MobileControlSizing> set)
        {
            fields.Add(new MobileInspectorField(
                key, label, "Layout", Common(controls.Select(control => get(control.Sizing))),
                (draft, text) =>
                {
                    // The number is parsed once and the same value is written to every selected
                    // control.
                    var value = ParseNumber(text);
                    foreach (var id in ids)
                    {
                        draft.Controls[id].Sizing = set(draft.Controls[id].Sizing, value);
                    }
                }, IsEnabled: sizingEnabled, Kind: MobileInitialPropertyKind.Number));
        }

        void AddPageNumber(string key, string label, Func<MobileLayoutSpacing, double> get, Func<MobileLayoutSpacing, double, MobileLayoutSpacing> set)
        {
            fields.Add(new MobileInspectorField(
                key, label, "Page spacing", Number(get(document.Spacing)),
                (draft, text) => draft.Spacing = set(draft.Spacing, ParseNumber(text)),
                Kind: MobileInitialPropertyKind.Number));
        }
    }

    /// <summary>
    /// Returns the invariant text of the single distinct value, or "" when the values differ or
    /// there are none. Booleans become "True" or "False", which match the choice lists.
    /// </summary>
    private static string Common<T>(IEnumerable<T> values)
    {
        var distinct = values.Distinct().ToArray();
        return distinct.Length == 1
            ? Convert.ToString(distinct[0], CultureInfo.InvariantCulture) ?? ""
            : "";
    }

    /// <summary>
    /// Integer and Number fields accept expressions that are evaluated to invariant text. Text that
    /// does not evaluate passes through unchanged for the field's Apply to reject.
    /// </summary>
    private static string EvaluateNumericInput(MobileInitialPropertyKind kind, string text)
    {
        return kind switch
        {
            MobileInitialPropertyKind.Integer when
                InspectorNumericExpressionEvaluator.TryEvaluateInteger(text, out var value) =>
                value.ToString(CultureInfo.InvariantCulture),
            MobileInitialPropertyKind.Number when
                InspectorNumericExpressionEvaluator.TryEvaluate(text, out var value) =>
                Number(value),
            _ => text,
        };
    }

    private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses invariant text and rejects NaN and infinity. Example: "1e3" gives 1000.
    /// </summary>
    private static double ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : throw new FormatException("Enter a finite number in logical points.");

    /// <summary>
    /// Unsubscribes first, so clearing the edits does not trigger a Reload. Then it resets previews
    /// and tells the designer nothing is pending.
    /// </summary>
    public void Dispose()
    {
        _designer.SelectionChanged -= Reload;
        _designer.LayoutChanged -= Reload;
        _designer.ImageAssetCatalogueChanged -= Reload;
        ClearEdits();
        _designer.SetPendingInspectorEdit(false);
    }
}
