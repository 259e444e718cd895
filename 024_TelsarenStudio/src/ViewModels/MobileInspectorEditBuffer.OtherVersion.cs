/*
 * Keeps uncommitted inspector edits for a mobile page designer. It builds editable fields from the
 * current selection and holds typed text per field key, then applies every edit at once to a deep
 * clone of the document. Reload rebuilds the fields whenever the designer reports a selection,
 * layout or image-asset change, but it does nothing while edits are pending so typed values
 * survive. Edit records or drops a value and reports to the designer whether anything is pending.
 * Commit applies, validates and hands over the draft, and Discard drops everything. Dispose must
 * be called to unhook the designer events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

internal sealed class MobileInspectorEditBuffer : IDisposable
{
    /// <summary>
    /// Source of the document and selection, and the receiver of the pending flag and of committed
    /// drafts.
    /// </summary>
    private readonly MobilePageDesignerViewModel _designer;
    /// <summary>
    /// Raw text keyed by field key. It holds a value only when it differs from the shown value or
    /// the field is mixed. While it is non-empty, Reload returns early.
    /// </summary>
    private readonly Dictionary<string, string> _edits = new();
    /// <summary>
    /// The last failure message paired with the key of the field it is shown against, or null when
    /// there is no error.
    /// </summary>
    private (string Message, string FieldKey)? _error;
    /// <summary>
    /// True only while the designer is taking a committed draft, so a Reload raised during that
    /// call returns early.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Starts empty. Reload assigns a new list and fills it, and RefreshControlClasses swaps in a
    /// rebuilt copy.
    /// </summary>
    internal IReadOnlyList<MobileInspectorField> Fields { get; private set; } = Array.Empty<MobileInspectorField>();
    internal string Error => _error?.Message ?? "";
    internal string? ErrorFieldKey => _error?.FieldKey;
    /// <summary>
    /// Raised at the end of every Reload that rebuilds, including the case with no document.
    /// </summary>
    internal event Action? Changed;
    /// <summary>
    /// Subscribes Reload to three designer events and loads once, so Fields is ready before the
    /// first Edit.
    /// </summary>
    internal MobileInspectorEditBuffer(MobilePageDesignerViewModel designer)
    {
        _designer = designer;
        designer.SelectionChanged += Reload;
        designer.LayoutChanged += Reload;
        designer.ImageAssetCatalogueChanged += Reload;
        Reload();
    }
    /// <summary>
    /// Single throws when no field, or more than one field, has the key, so the key must come from
    /// the current Fields.
    /// </summary>
    internal void Edit(string key, string value)
    {
        var field = Fields.Single(field => field.Key == key);
        if (!field.IsEnabled)
            return;
        // Typing back the shown value of a non-mixed field drops the edit and clears its error. A
        // mixed field shows empty text for differing values, so any text typed there, even empty,
        // is stored as a real choice.
        if (value == field.Value && !field.IsMixed)
        {
            _edits.Remove(key);
            if (ErrorFieldKey == key)
                _error = null;
        }
        else
            _edits[key] = value;
        // The pending flag is recomputed after every edit, whether it was added or removed.
        _designer.SetPendingInspectorEdit(_edits.Count > 0);
    }
    /// <summary>
    /// Returns true when nothing is pending or the draft was accepted. Returns false when there is
    /// no document, the name is a duplicate, applying or validating fails, or the designer rejects
    /// the draft.
    /// </summary>
    internal bool Commit()
    {
        if (_edits.Count == 0)
            return true;
        var original = _designer.Document;
        if (original is null)
            return false;
        // The requested name is trimmed and compared case-insensitively with every other control's
        // name. On a clash the name edit alone is dropped and no error is set. Reload then
        // rebuilds only if no other edits remain.
        if (_edits.TryGetValue("Name", out var requestedName) && _designer.SelectedControl is { } selected
            && original.Controls.Values.Any(control =>
                control.Id != selected.Id &&
                control.Name.Equals(requestedName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            _edits.Remove("Name");
            _error = null;
            _designer.SetPendingInspectorEdit(_edits.Count > 0);
            Reload();
            return false;
        }
        // Edits go into a clone, so a failure partway through leaves the designer's document
        // unchanged.
        var draft = original.DeepClone();
        // The error key starts at the first edited key and then follows each field being applied,
        // so an Apply exception is shown against that field. It is reset before EnsureValid, whose
        // errors belong to no single field.
        var firstKey = _edits.Keys.First();
        string failedFieldKey = firstKey;
        try
        {
            // Walking Fields rather than _edits applies values in field order. An edit whose key
            // matches no field is skipped.
            foreach (var field in Fields)
            {
                if (!_edits.TryGetValue(field.Key, out var value))
                    continue;
                failedFieldKey = field.Key;
                field.Apply(draft, value);
            }
            failedFieldKey = firstKey;
            draft.EnsureValid();
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or MobileLayoutFormatException or KeyNotFoundException)
        {
            var message = exception is MobileLayoutFormatException validation
                ? string.Join(". ", validation.Errors.Select(error => error.Message)) + "."
                : exception.Message;
            _error = (message, failedFieldKey);
            return false;
        }

        // The pending flag is cleared before the draft is handed over and set again if the
        // designer rejects it.
        _committing = true;
        _designer.SetPendingInspectorEdit(false);
        try
        {
            if (!_designer.CommitInspectorDocument(draft))
            {
                // A rejection has no field of its own, so it is shown against the first edited
                // key. The edits are kept so the user can amend them.
                _error = (_designer.CommitRejection, firstKey);
                _designer.SetPendingInspectorEdit(true);
                return false;
            }
            // Edits must be cleared before Reload, otherwise Reload would return early and the
            // fields would keep stale values.
            _edits.Clear();
            _error = null;
        }
        finally { _committing = false; }
        // Runs after the finally block, when _committing is false again, so the rebuild is not
        // skipped.
        Reload();
        return true;
    }
    /// <summary>
    /// Drops every edit and the error, clears the pending flag and rebuilds from the document.
    /// </summary>
    internal void Discard()
    {
        _edits.Clear();
        _error = null;
        _designer.SetPendingInspectorEdit(false);
        Reload();
    }
    /// <summary>
    /// Returns the pending text when there is one, otherwise the field's current value.
    /// </summary>
    internal string ValueFor(MobileInspectorField field) => _edits.GetValueOrDefault(field.Key, field.Value);
    /// <summary>
    /// Recomputes only the Super choices for the selected control. Other fields and edits are kept,
    /// and Changed is not raised.
    /// </summary>
    internal void RefreshControlClasses()
    {
        var control = _designer.SelectedControl;
        if (control is null)
            return;
        Fields = Fields.Select(field => field.Key == "Super"
            ? field with { Choices = _designer.CompatibleControlClasses(control).ToArray() }
            : field).ToArray();
    }
    /// <summary>
    /// The guard keeps typed values from being replaced while edits are pending or a commit is
    /// running.
    /// </summary>
    private void Reload()
    {
        if (_committing || _edits.Count > 0)
            return;
        var fields = new List<MobileInspectorField>();
        Fields = fields;
        if (_designer.Document is not { } document)
        {
            Changed?.Invoke();
            return;
        }

        // Selected ids are sorted into rows, columns and controls by which document map holds each
        // one. An id found in none of the maps is ignored.
        var selectedRows = _designer.SelectedControlIds.Where(document.Rows.ContainsKey).Select(id => document.Rows[id]).ToArray();
        var selectedColumns = _designer.SelectedControlIds.Where(document.Columns.ContainsKey).Select(id => document.Columns[id]).ToArray();
        var ids = _designer.SelectedControlIds.Where(document.Controls.ContainsKey).ToArray();
        var controls = ids.Select(id => document.Controls[id]).ToArray();
        // Layout fields are disabled when any selected item is locked. Lock fields stay enabled so
        // items can be unlocked.
        var sizingEnabled = controls.All(control => !control.IsDesignerLocked)
            && selectedRows.All(row => !row.IsDesignerLocked)
            && selectedColumns.All(column => !column.IsDesignerLocked);
        // Exactly one row and nothing else gives row-only fields and returns.
        if (selectedRows.Length == 1 && selectedColumns.Length == 0 && controls.Length == 0)
        {
            var row = selectedRows[0];
            var rowId = row.Id;
            // The name is trimmed and checked against the identifier rules. The FormatException it
            // throws is turned into an error by Commit.
            fields.Add(new MobileInspectorField("Name", "Name", "Control", row.Name, (draft, value) =>
            {
                var text = value.Trim();
                if (!TelsarenIdentifierNameRules.IsValid(text))
                    throw new FormatException("Enter a valid row name.");
                draft.Rows[rowId].Name = text;
            }));
            fields.Add(new MobileInspectorField("Locked", "Locked", "Control", row.IsDesignerLocked.ToString(), (draft, value)
                => draft.Rows[rowId].IsDesignerLocked = bool.Parse(value), new[] { "False", "True" }));
            // "Automatic" maps to null, and the other choices parse as int. The sizing record is
            // copied with an empty with before Columns is set, so the instance read from the draft
            // is not changed in place.
            fields.Add(new MobileInspectorField("Columns", "Columns", "Layout", row.Sizing.Columns?.ToString() ?? "Automatic", (draft, value) =>
            {
                var rowDraft = draft.Rows[rowId];
                var sizing = rowDraft.Sizing with { };
                sizing.Columns = value == "Automatic" ? null : int.Parse(value);
                rowDraft.Sizing = sizing;
            }, new[] { "Automatic", "2", "3", "4", "5", "6" }, sizingEnabled));
            RowNumber("ChildSpacing", "Child spacing", sizing => sizing.ChildSpacing, (sizing, value) => sizing with { ChildSpacing = value });
            RowNumber("LineSpacing", "Line spacing", sizing => sizing.LineSpacing, (sizing, value) => sizing with { LineSpacing = value });
            Changed?.Invoke();
            return;

            // Shows the number from the selected row's sizing and writes the parsed value back to
            // the same row in the draft.
            void RowNumber(string key, string label, Func<MobileRowSizing, double> get, Func<MobileRowSizing, double, MobileRowSizing> set)
                => fields.Add(new MobileInspectorField(key, label, "Layout", Number(get(row.Sizing)), (draft, text)
                    => draft.Rows[rowId].Sizing = set(draft.Rows[rowId].Sizing, ParseNumber(text)), null, sizingEnabled));
        }

        // Exactly one column and nothing else gives column-only fields and returns.
        if (selectedColumns.Length == 1 && selectedRows.Length == 0 && controls.Length == 0)
        {
            var column = selectedColumns[0];
            var columnId = column.Id;
            fields.Add(new MobileInspectorField("Name", "Name", "Control", column.Name, (draft, value) =>
            {
                var text = value.Trim();
                if (!TelsarenIdentifierNameRules.IsValid(text))
                    throw new FormatException("Enter a valid column name.");
                draft.Columns[columnId].Name = text;
            }));
            fields.Add(new MobileInspectorField("Locked", "Locked", "Control", column.IsDesignerLocked.ToString(), (draft, value) =>
                draft.Columns[columnId].IsDesignerLocked = bool.Parse(value), new[] { "False", "True" }));
            fields.Add(new MobileInspectorField("Spacing", "Child spacing", "Layout", Number(column.Sizing.Spacing),
                (draft, text) => draft.Columns[columnId].Sizing = draft.Columns[columnId].Sizing with { Spacing = ParseNumber(text) }, null, sizingEnabled));
            fields.Add(new MobileInspectorField("FillHeight", "Fill height", "Layout", column.Sizing.FillHeight ? "True" : "False", (draft, value)
                => draft.Columns[columnId].Sizing = draft.Columns[columnId].Sizing with { FillHeight = bool.Parse(value) }, new[] { "False", "True" }, sizingEnabled));
            Changed?.Invoke();
            return;
        }
        // A mix, or several rows or columns, gets one shared lock field. It shows a common state
        // only when no controls are selected and empty otherwise. Its Apply sets every selected
        // row, column and control.
        if (selectedRows.Length > 0 || selectedColumns.Length > 0)
        {
            var lockedState = controls.Length == 0
                ? Common(selectedRows.Select(row => row.IsDesignerLocked).Concat(selectedColumns.Select(column => column.IsDesignerLocked)))
                : "";
            fields.Add(new MobileInspectorField("Locked", "Locked", "Control", lockedState, (draft, value) =>
            {
                var locked = bool.Parse(value);
                foreach (var row in selectedRows)
                    draft.Rows[row.Id].IsDesignerLocked = locked;
                foreach (var column in selectedColumns)
                    draft.Columns[column.Id].IsDesignerLocked = locked;
                foreach (var id in ids)
                    draft.Controls[id].IsDesignerLocked = locked;
            }, new[] { "False", "True" }));
        }
        // A single control gets a name field even when rows or columns are also selected.
        if (controls.Length == 1)
            fields.Add(new MobileInspectorField("Name", "Name", "Control", controls[0].Name, (draft, value) =>
            {
                var text = value.Trim();
                if (!TelsarenIdentifierNameRules.IsValid(text))
                    throw new FormatException("Enter a valid control name.");
                draft.Controls[ids[0]].Name = text;
            }));
        if (controls.Length > 0)
        {
            // Super and Scope appear only when the selection holds controls alone.
            if (selectedRows.Length == 0 && selectedColumns.Length == 0)
            {
                if (controls.Length == 1)
                    fields.Add(new MobileInspectorField("Super", "Super", "Control", controls[0].ClassName,
                        (draft, value) =>
                        {
                            // The chosen class must resolve to the control's current type;
                            // otherwise FormatException is thrown.
                            if (!_designer.TryResolvePaletteControl(value, out var type, out var className) || type != draft.Controls[ids[0]].Type)
                                throw new FormatException("Choose an available compatible Mobile control class with a public constructor callable without arguments.");
                            draft.Controls[ids[0]].InstanceClass = className;
                        }, _designer.CompatibleControlClasses(controls[0]).ToArray()));
                fields.Add(new MobileInspectorField("Scope", "Scope", "Control", Common(controls.Select(control => control.Scope)),
                    (draft, value) =>
                    {
                        // Three checks accept only an exact member name. Text such as "2" parses
                        // as a number but fails the name comparison, and undefined values fail
                        // IsDefined.
                        if (!Enum.TryParse<MobileControlScope>(value, out var parsed) || !Enum.IsDefined(parsed) || parsed.ToString() != value)
                            throw new FormatException("Choose Public, Protected or Private scope.");
                        foreach (var id in ids)
                            draft.Controls[id].Scope = parsed;
                    }, Enum.GetNames<MobileControlScope>(), Multiple: controls.Select(control => control.Scope).Distinct().Count() > 1));
            }
            // When rows or columns are also selected, the shared lock field above already covers
            // these controls.
            if (selectedRows.Length == 0 && selectedColumns.Length == 0)
            fields.Add(new MobileInspectorField("Locked", "Locked", "Control", Common(controls.Select(control => control.IsDesignerLocked)),
                (draft, value) =>
                {
                    var locked = bool.Parse(value);
                    foreach (var id in ids)
                        draft.Controls[id].IsDesignerLocked = locked;
                },
                new[] { "False", "True" }));
            // Only a single expander gets the content spacing field.
            if (controls.Length == 1 && controls[0].IsExpander)
            {
                var expanderId = ids[0];
                fields.Add(new MobileInspectorField("ContentSpacing", "Content spacing", "Layout", Number(controls[0].ExpanderSizing.ChildSpacing),
                    (draft, text) => draft.Controls[expanderId].ExpanderSizing =
                        draft.Controls[expanderId].ExpanderSizing with { ChildSpacing = ParseNumber(text) }, null, sizingEnabled));
            }
            // Time pickers edit Hour and Minute through one time field. Empty text removes both
            // properties, and "07:30" stores Hour "7" and Minute "30".
            if (controls.All(control => control.Type == MobileLayoutControlType.TimePicker))
            {
                var times = controls.Select(control => MobileInitialProperties.TimePickerInitialTime(control)?.ToString("hh\\:mm", CultureInfo.InvariantCulture) ?? "").Distinct().ToArray();
                fields.Add(new MobileInspectorField("SelectedTime", "Selected time", "Content", Common(times),
                    (draft, text) =>
                    {
                        TimeOnly? selected = null;
                        if (text.Length > 0)
                        {
                            if (!TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                                throw new FormatException("Enter a time as HH:mm, or leave it empty for the current time.");
                            selected = parsed;
                        }
                        foreach (var id in ids)
                        {
                            var properties = draft.Controls[id].InitialProperties;
                            if (selected is { } value)
                            {
                                properties["Hour"] = value.Hour.ToString(CultureInfo.InvariantCulture);
                                properties["Minute"] = value.Minute.ToString(CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                properties.Remove("Hour");
                                properties.Remove("Minute");
                            }
                        }
                    }, Multiple: times.Length > 1, Kind: MobileInitialPropertyKind.Time));
            }
            // Uses the first control's property list, minus Hour and Minute for time pickers. It
            // keeps only properties that every selected control has with the same name and kind.
            foreach (var property in MobileInitialProperties.ForType(controls[0].Type)
                .Where(property => controls[0].Type != MobileLayoutControlType.TimePicker || property.Name is not ("Hour" or "Minute"))
                .Where(property => controls.All(control => MobileInitialProperties.ForType(control.Type).Any(candidate => candidate.Name == property.Name && candidate.Kind == property.Kind))))
            {
                var values = controls.Select(control => MobileInitialProperties.ValueFor(control, property)).Distinct().ToArray();
                // Image choices put empty first, then asset paths plus current values. Non-empty
                // entries are deduplicated and sorted case-insensitively.
                string[] choices = property.Kind == MobileInitialPropertyKind.ImagePath
                    ? new[] { "" }.Concat(_designer.EffectiveImageAssets.Select(asset => asset.LogicalPath)
                        .Concat(controls.Select(control => MobileInitialProperties.ValueFor(control, property))).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase)).ToArray()
                    : property.Choices;
                // Multi-line text, string lists, and Text on Label or TextArea controls are edited
                // as multiple lines.
                var multiline = property.Kind is MobileInitialPropertyKind.MultilineText or MobileInitialPropertyKind.StringList
                    || property.Name == "Text" && controls.All(control => control.Type is MobileLayoutControlType.Label or MobileLayoutControlType.TextArea);
                // A value equal to the default removes the property. A control with an
                // InstanceClass keeps the default value stored explicitly, except for TextColour.
                fields.Add(new MobileInspectorField(property.Name, property.Label, property.Section, Common(values), (draft, text) =>
                {
                    var parsed = property.Canonicalise(text);
                    foreach (var id in ids)
                    {
                        if (parsed == property.DefaultValue
                            && !(draft.Controls[id].InstanceClass is not null && property.Name != "TextColour"))
                        {
                            draft.Controls[id].InitialProperties.Remove(property.Name);
                            continue;
                        }
                        draft.Controls[id].InitialProperties[property.Name] = parsed;
                    }
                },
                    choices, true, multiline, Multiple: values.Length > 1, Kind: property.Kind));
            }
            // When any control sits in a row, the alignment field is omitted.
            var anyInRow = ids.Any(id => document.RowOf(id) is not null);
            // Tile forces Fill alignment, and leaving Tile moves Fill to Leading. Preferred keeps
            // any existing width or uses 160 clamped to the minimum and maximum, so 200..400 gives
            // 200. Math.Clamp throws ArgumentException when the minimum exceeds the maximum, and
            // Commit catches it. Other modes clear the preferred width.
            fields.Add(new MobileInspectorField("WidthMode", "Width", "Layout", Common(controls.Select(control => control.Sizing.WidthMode)), (draft, value) =>
            {
                var widthMode = Enum.Parse<MobileWidthMode>(value);
                foreach (var id in ids)
                {
                    var sizing = draft.Controls[id].Sizing;
                    draft.Controls[id].Sizing = sizing with { WidthMode = widthMode, HorizontalAlignment = widthMode == MobileWidthMode.Tile ? MobileHorizontalAlignment.Fill : sizing.HorizontalAlignment == MobileHorizontalAlignment.Fill ? MobileHorizontalAlignment.Leading : sizing.HorizontalAlignment,
                        PreferredWidth = widthMode == MobileWidthMode.Preferred ? sizing.PreferredWidth ?? Math.Clamp(160, sizing.MinimumWidth, sizing.MaximumWidth) : null };
                }
            }, Enum.GetNames<MobileWidthMode>(), sizingEnabled));
            if (!anyInRow)
            {
                // This mirrors the width rule: Fill forces Tile, and leaving Fill moves Tile to
                // Automatic.
                fields.Add(new MobileInspectorField("Alignment", "Alignment", "Layout", Common(controls.Select(control => control.Sizing.HorizontalAlignment)), (draft, value) =>
                {
                    var alignment = Enum.Parse<MobileHorizontalAlignment>(value);
                    foreach (var id in ids)
                    {
                        var sizing = draft.Controls[id].Sizing;
                        var widthMode = alignment == MobileHorizontalAlignment.Fill ? MobileWidthMode.Tile
                            : sizing.WidthMode == MobileWidthMode.Tile ? MobileWidthMode.Automatic : sizing.WidthMode;
                        draft.Controls[id].Sizing = sizing with { WidthMode = widthMode, HorizontalAlignment = alignment,
                            PreferredWidth = widthMode == MobileWidthMode.Preferred ? sizing.PreferredWidth : null };
                    }
                }, Enum.GetNames<MobileHorizontalAlignment>(), sizingEnabled));
            }
            Sizing("MinimumWidth", "Minimum width", size => size.MinimumWidth, (size, value) => size with { MinimumWidth = value });
            Sizing("MaximumWidth", "Maximum width", size => size.MaximumWidth, (size, value) => size with { MaximumWidth = value });
            // Shown only when every control uses Preferred width.
            if (controls.All(control => control.Sizing.WidthMode == MobileWidthMode.Preferred))
                Sizing("PreferredWidth", "Preferred width", size => size.PreferredWidth!.Value, (size, value) => size with { PreferredWidth = value });
            // Shows 240 when no image height is stored.
            if (controls.All(control => control.Type == MobileLayoutControlType.Image))
                Sizing("ImageMaximumHeight", "Maximum image height", size => size.ImageMaximumHeight ?? 240,
                    (size, value) => size with { ImageMaximumHeight = value });
        }
        // Page fields appear when no controls are selected and no group slot is chosen. Row or
        // column mixes reach this point too.
        if (controls.Length == 0 && _designer.SelectedInspectorGroup is null)
        {
            fields.Add(new MobileInspectorField("PageHeader", "Header", "Page", document.Header, (draft, value)
                => draft.Header = value.Trim()));
            Spacing("PaddingTop", "Top padding", space => space.PaddingTop, (space, value) => space with { PaddingTop = value });
            Spacing("PaddingLeading", "Leading padding", space => space.PaddingLeading, (space, value) => space with { PaddingLeading = value });
            Spacing("PaddingBottom", "Bottom padding", space => space.PaddingBottom, (space, value) => space with { PaddingBottom = value });
            Spacing("PaddingTrailing", "Trailing padding", space => space.PaddingTrailing, (space, value) => space with { PaddingTrailing = value });
            Spacing("RowSpacing", "Control spacing", space => space.RowSpacing, (space, value) => space with { RowSpacing = value });
            Spacing("InterGroupGap", "Group gap", space => space.InterGroupGap, (space, value) => space with { InterGroupGap = value });
        }
        // Group fields use keys such as "Primary.MinimumColumnWidth" and are sectioned by slot
        // name.
        if (controls.Length == 0 && _designer.SelectedInspectorGroup is { } slot)
        {
            var group = document.GroupSizeForSlot(slot);
            GroupNumber("MinimumColumnWidth", "Minimum column width", group.MinimumColumnWidth,
                (group, value) => group with { MinimumColumnWidth = value });
            GroupNumber("PreferredMaximumWidth", "Preferred maximum width", group.PreferredMaximumWidth,
                (group, value) => group with { PreferredMaximumWidth = value });
        }
        Changed?.Invoke();

        // Shows a common number for all controls and writes one parsed value to every control.
        void Sizing(string key, string label, Func<MobileControlSizing, double> get, Func<MobileControlSizing, double, MobileControlSizing> set)
            => fields.Add(new MobileInspectorField(key, label, "Layout", Common(controls.Select(control => get(control.Sizing))), (draft, text) =>
            {
                var value = ParseNumber(text);
                foreach (var id in ids)
                    draft.Controls[id].Sizing = set(draft.Controls[id].Sizing, value);
            }, null, sizingEnabled));
        void GroupNumber(string key, string label, double current, Func<MobileLayoutGroupSize, double, MobileLayoutGroupSize> set)
            => fields.Add(new MobileInspectorField($"{slot}.{key}", label, slot.ToString(), Number(current), (draft, text) =>
            {
                // The edited size is written back to whichever slot property it came from.
                var group = set(draft.GroupSizeForSlot(slot), ParseNumber(text));
                if (slot == MobileLayoutGroupSlot.Primary)
                    draft.PrimaryGroupSize = group;
                else
                    draft.SecondaryGroupSize = group;
            }));
        // Reads page spacing from the document and replaces the draft's spacing record.
        void Spacing(string key, string label, Func<MobileLayoutSpacing, double> get, Func<MobileLayoutSpacing, double, MobileLayoutSpacing> set)
            => fields.Add(new MobileInspectorField(key, label, "Page spacing", Number(get(document.Spacing)), (draft, text)
                => draft.Spacing = set(draft.Spacing, ParseNumber(text))));
    }
    /// <summary>
    /// Returns the invariant text of the single distinct value, otherwise empty. [true, true] gives
    /// "True", [true, false] gives "", and no values gives "".
    /// </summary>
    private static string Common<T>(IEnumerable<T> values)
    {
        var distinct = values.Distinct().ToArray();
        return distinct.Length == 1 ? Convert.ToString(distinct[0], CultureInfo.InvariantCulture) ?? "" : "";
    }
    private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Input that parses as infinity or NaN fails the IsFinite check, so it throws like unparseable
    /// text.
    /// </summary>
    private static double ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
        ? value : throw new FormatException("Enter a finite number in logical points.");
    /// <summary>
    /// Unhooks the three events and clears the pending flag. Pending edits are not committed.
    /// </summary>
    public void Dispose()
    {
        _designer.SelectionChanged -= Reload;
        _designer.LayoutChanged -= Reload;
        _designer.ImageAssetCatalogueChanged -= Reload;
        _designer.SetPendingInspectorEdit(false);
    }
}
