/*
 * Builds inspector rows for button background and text colours, inherited-aware designer
 * properties, tag and chart colour picker seeds, and numeric range fields, and ties each edit into
 * the subscribed tab's undo stack. Every commit path follows the same order: snapshot the old
 * state, apply the new value, snapshot again, and push an undo/redo pair only when the snapshots
 * differ. Colour rows register refresh closures in `_refreshColourRows` so their swatches can be
 * recomputed later. Range rows share `_liveTextBoxes` and the `_suppressSync` flag, so one
 * committed edit can rewrite the sibling Value, Minimum and Maximum boxes without re-triggering
 * their own commit handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Adds the button background colour row; it shows the effective colour rather than the stored
    /// one, any pick makes the colour explicit, and reset returns the button to its theme default.
    /// </summary>
    internal void AddButtonBackgroundColourRow(DesignerControlViewModel control)
    {
        // Holds the repaint callback that `AddColourRow` returns; the refresh closure added at the
        // end of the method captures it.
        Action<ColourRowState> update = null!;
        update = AddColourRow(
            nameof(DesignerControlViewModel.BackgroundColour),
            EffectiveButtonBackgroundColour(control),
            value =>
            {
                // The snapshot includes the flag, so picking the stored colour while it was still
                // implicit counts as a change: for example, old (0, false) against next (0, true)
                // differs and pushes an undo entry.
                var old = (control.BackgroundColour, control.HasBackgroundColour);
                SetButtonBackgroundAppearance(control, value, hasBackgroundColour: true);
                var next = (value, true);
                if (old != next)
                    _subscribedVm?.PushPropertyUndoAction(
                        () => SetButtonBackgroundAppearance(control, old.Item1, old.Item2),
                        () => SetButtonBackgroundAppearance(control, next.Item1, next.Item2));
            },
            colourExplicit: false,
            createTransaction: () =>
            {
                // The old state is captured once, when the transaction starts, so live previews
                // through the first delegate push nothing; only the commit delegate compares
                // against this snapshot.
                var old = (control.BackgroundColour, control.HasBackgroundColour);
                return new ColourEditTransaction(
                    value => SetButtonBackgroundAppearance(control, value, hasBackgroundColour: true),
                    value =>
                    {
                        var next = (value, true);
                        SetButtonBackgroundAppearance(control, next.Item1, next.Item2);
                        // Returning false tells the caller that no undo entry was pushed because
                        // the committed value matches the starting state.
                        if (old == next)
                            return false;
                        _subscribedVm?.PushPropertyUndoAction(
                            () => SetButtonBackgroundAppearance(control, old.Item1, old.Item2),
                            () => SetButtonBackgroundAppearance(control, next.Item1, next.Item2));
                        return true;
                    });
            },
            resolveSeed: () => EffectiveButtonBackgroundColour(control),
            isChildRow: false,
            tip: ColourPaletteToolTipMode.None,
            labelWidth: InspectorLabelColumnWidth,
            allowReset: true,
            getResetState: () => control.HasBackgroundColour ? "Custom" : "Default",
            onReset: () =>
            {
                // Resetting an already-default background does nothing, so no empty undo entry is
                // recorded.
                if (!control.HasBackgroundColour) return;
                var old = control.BackgroundColour;
                // The implicit state stores 0 with the flag cleared; undo restores the previous
                // colour with the flag set again.
                SetButtonBackgroundAppearance(control, 0, hasBackgroundColour: false);
                _subscribedVm?.PushPropertyUndoAction(
                    () => SetButtonBackgroundAppearance(control, old, hasBackgroundColour: true),
                    () => SetButtonBackgroundAppearance(control, 0, hasBackgroundColour: false));
            });
        // Refreshing recomputes the effective colour, so a theme switch or a reset elsewhere
        // updates the swatch.
        _refreshColourRows.Add(() => update(new ColourRowState(
            EffectiveButtonBackgroundColour(control),
            false)));
    }

    /// <summary>
    /// Picks the displayed background in this order: the explicit colour if set; otherwise the
    /// runtime theme's default button background for non-default buttons; otherwise the preview
    /// theme's ButtonBackground, forced fully opaque.
    /// </summary>
    private int EffectiveButtonBackgroundColour(DesignerControlViewModel control)
    {
        if (control.HasBackgroundColour)
            return control.BackgroundColour;
        // Any variant other than Dark, including Default, is treated as Light.
        var variant = ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        if (!control.IsDefault)
            return PackedColour.FromAvaloniaColor(DesktopRuntimeTheme.GetDefaultButtonBackgroundColour(variant));
        return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(_desktopPreviewFluentTheme.GetThemeColour(
            variant,
            ThemeColourRole.ButtonBackground)), 255);
    }

    /// <summary>
    /// Colour and flag are always written together, so undo and redo restore both halves of the
    /// state at once.
    /// </summary>
    private static void SetButtonBackgroundAppearance(
        DesignerControlViewModel control,
        int colour,
        bool hasBackgroundColour)
    {
        control.BackgroundColour = colour;
        control.HasBackgroundColour = hasBackgroundColour;
    }

    /// <summary>
    /// Text colour counterpart of the background row; the flow is the same, but reset stores the
    /// type's default text colour instead of 0.
    /// </summary>
    internal void AddButtonTextColourRow(DesignerControlViewModel control)
    {
        Action<ColourRowState> update = null!;
        update = AddColourRow(
            nameof(DesignerControlViewModel.TextColour),
            EffectiveButtonTextColour(control),
            value =>
            {
                var old = (control.TextColour, control.HasTextColour);
                SetButtonTextAppearance(control, value, hasTextColour: true);
                var next = (value, true);
                if (old != next)
                    _subscribedVm?.PushPropertyUndoAction(
                        () => SetButtonTextAppearance(control, old.Item1, old.Item2),
                        () => SetButtonTextAppearance(control, next.Item1, next.Item2));
            },
            colourExplicit: false,
            createTransaction: () =>
            {
                var old = (control.TextColour, control.HasTextColour);
                return new ColourEditTransaction(
                    value => SetButtonTextAppearance(control, value, hasTextColour: true),
                    value =>
                    {
                        var next = (value, true);
                        SetButtonTextAppearance(control, next.Item1, next.Item2);
                        if (old == next)
                            return false;
                        _subscribedVm?.PushPropertyUndoAction(
                            () => SetButtonTextAppearance(control, old.Item1, old.Item2),
                            () => SetButtonTextAppearance(control, next.Item1, next.Item2));
                        return true;
                    });
            },
            resolveSeed: () => EffectiveButtonTextColour(control),
            isChildRow: false,
            tip: ColourPaletteToolTipMode.None,
            labelWidth: InspectorLabelColumnWidth,
            allowReset: true,
            getResetState: () => control.HasTextColour ? "Custom" : "Default",
            onReset: () =>
            {
                if (!control.HasTextColour) return;
                var old = control.TextColour;
                // The inactive stored value is the control type's default text colour, so the
                // stored colour stays meaningful while the flag is false.
                var inactiveDefault = DesignerControlViewModel.DefaultTextColourForType(control.BaseControlType);
                SetButtonTextAppearance(control, inactiveDefault, hasTextColour: false);
                _subscribedVm?.PushPropertyUndoAction(
                    () => SetButtonTextAppearance(control, old, hasTextColour: true),
                    () => SetButtonTextAppearance(control, inactiveDefault, hasTextColour: false));
            });
        _refreshColourRows.Add(() => update(new ColourRowState(
            EffectiveButtonTextColour(control),
            false)));
    }

    /// <summary>
    /// Resolves the displayed text colour in this order: the explicit colour; then, if a custom
    /// background's derived state colours ask for a contrast foreground, that foreground; then
    /// white for default buttons; otherwise the preview theme's AccentForeground at full alpha.
    /// </summary>
    private int EffectiveButtonTextColour(DesignerControlViewModel control)
    {
        if (control.HasTextColour)
            return control.TextColour;
        // The background is consulted only when it is explicit; with an implicit background this
        // step is skipped entirely.
        if (control.HasBackgroundColour)
        {
            var states = DesktopRuntimeTheme.DeriveButtonBackgroundStateColours(
                PackedColour.ToAvaloniaColor(control.BackgroundColour));
            if (states.UseContrastForeground)
                return PackedColour.FromAvaloniaColor(states.Foreground);
        }
        if (control.IsDefault)
            return PackedColour.FromAvaloniaColor(Colors.White);
        var variant = ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(_desktopPreviewFluentTheme.GetThemeColour(
            variant,
            ThemeColourRole.AccentForeground)), 255);
    }

    private static void SetButtonTextAppearance(
        DesignerControlViewModel control,
        int colour,
        bool hasTextColour)
    {
        control.TextColour = colour;
        control.HasTextColour = hasTextColour;
    }

    /// <summary>
    /// Computes the colour a picker opens on. A property counts as having a value if it is explicit
    /// or inherited through the subscribed tab; with no tab, only the explicit check applies.
    /// </summary>
    private int ResolveDesignerColourPickerSeed(
        DesignerControlViewModel control,
        string propertyName,
        int value)
    {
        var hasEffectiveValue = control.HasExplicitDesignerProperty(propertyName) ||
                                (_subscribedVm?.TryGetInheritedDesignerPropertyValue(
                                    control,
                                    propertyName,
                                    out int _) ?? false);
        // A Chart background that has no effective value and a stored 0 opens on the theme's
        // Surface colour at full alpha; every other case is handed to `InspectorPickerSeed`.
        if (!hasEffectiveValue && value == 0 &&
            propertyName == nameof(DesignerControlViewModel.BackgroundColour) &&
            control.BaseControlType.Equals("Chart", StringComparison.OrdinalIgnoreCase))
        {
            var variant = ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
            return PackedColour.WithAlpha(
                PackedColour.FromAvaloniaColor(_desktopPreviewFluentTheme.GetThemeColour(
                    variant,
                    ThemeColourRole.Surface)),
                255);
        }
        return PackedColour.InspectorPickerSeed(value, hasEffectiveValue);
    }

    /// <summary>
    /// Adds a checkbox row whose initial state comes from the getter; each toggle goes through the
    /// inherited-aware commit, so it can create or remove an override.
    /// </summary>
    internal void AddInheritedAwareBoolRow(
        string label,
        DesignerControlViewModel control,
        string propertyName,
        Func<bool> getter,
        Action<bool> setter)
    {
        AddBoolRow(label, getter(), value => CommitInheritedAwareDesignerProperty(
            control,
            propertyName,
            getter,
            setter,
            value));
    }

    /// <summary>
    /// A change is recorded if either the value or the explicit flag changed. For example, setting
    /// an explicit property to the value it would inherit leaves the value equal but flips
    /// IsExplicit from true to false, so an undo entry is still pushed.
    /// </summary>
    internal void CommitInheritedAwareDesignerProperty<T>(
        DesignerControlViewModel control,
        string propertyName,
        Func<T> getter,
        Action<T> setter,
        T value)
    {
        var oldState = CaptureDesignerPropertyOverrideState(control, propertyName, getter);
        ApplyInheritedAwareDesignerProperty(control, propertyName, setter, value);
        var newState = CaptureDesignerPropertyOverrideState(control, propertyName, getter);
        if (EqualityComparer<T>.Default.Equals(oldState.Value, newState.Value) &&
            oldState.IsExplicit == newState.IsExplicit)
            return;
        _subscribedVm?.PushPropertyUndoAction(
            () => RestoreDesignerPropertyOverrideState(control, propertyName, setter, oldState),
            () => RestoreDesignerPropertyOverrideState(control, propertyName, setter, newState));
    }

    /// <summary>
    /// Pairs the current getter value with whether the property is currently marked explicit on the
    /// control.
    /// </summary>
    private DesignerPropertyOverrideState<T> CaptureDesignerPropertyOverrideState<T>(
        DesignerControlViewModel control,
        string propertyName,
        Func<T> getter) =>
        new(getter(), control.HasExplicitDesignerProperty(propertyName));

    /// <summary>
    /// If the new value equals the inherited one, the override is dropped rather than stored.
    /// Otherwise the value is set and marked explicit. Both branches notify the tab that the
    /// override state changed.
    /// </summary>
    private void ApplyInheritedAwareDesignerProperty<T>(
        DesignerControlViewModel control,
        string propertyName,
        Action<T> setter,
        T value)
    {
        // This condition is true only when `_subscribedVm` is non-null, which is why the branch
        // body dereferences it directly.
        if (_subscribedVm?.TryGetInheritedDesignerPropertyValue(
                control,
                propertyName,
                out T inheritedValue) == true &&
            EqualityComparer<T>.Default.Equals(value, inheritedValue))
        {
            // The explicit marker is cleared before the inherited value is written, and that write
            // runs under `RunWithoutDesignerPropertyTracking`.
            control.ClearExplicitDesignerProperty(propertyName);
            control.RunWithoutDesignerPropertyTracking(() => setter(inheritedValue));
            _subscribedVm.NotifyDesignerOverrideStateChanged();
            return;
        }
        // The value is set first and then marked explicit, so the marker stays in place even if it
        // was newly added.
        setter(value);
        control.MarkExplicitDesignerProperty(propertyName);
        _subscribedVm?.NotifyDesignerOverrideStateChanged();
    }

    /// <summary>
    /// Replays a captured snapshot using the same two paths as the apply step, so undo can move a
    /// property either back to an override or back to inheritance.
    /// </summary>
    private void RestoreDesignerPropertyOverrideState<T>(
        DesignerControlViewModel control,
        string propertyName,
        Action<T> setter,
        DesignerPropertyOverrideState<T> state)
    {
        if (state.IsExplicit)
        {
            setter(state.Value);
            control.MarkExplicitDesignerProperty(propertyName);
        }
        else
        {
            control.ClearExplicitDesignerProperty(propertyName);
            control.RunWithoutDesignerPropertyTracking(() => setter(state.Value));
        }
        _subscribedVm?.NotifyDesignerOverrideStateChanged();
    }

    /// <summary>
    /// Builds the label's text colour row through the shared designer colour row path, with a
    /// one-element control list.
    /// </summary>
    internal void AddLabelTextColourRow(DesignerControlViewModel control)
    {
        AddDesignerColourRow(
            nameof(DesignerControlViewModel.TextColour),
            [control],
            nameof(DesignerControlViewModel.TextColour),
            0,
            0,
            false,
            ColourPaletteToolTipMode.None,
            InspectorLabelColumnWidth,
            false);
    }

    /// <summary>
    /// Explicit tag colours seed the picker as stored. Otherwise the palette supplies the chip
    /// surface for "TagBackgroundColour" and the chip text colour for any other name, forced
    /// opaque.
    /// </summary>
    private int ResolveTagColourPickerSeed(
        int value,
        bool isExplicit,
        string propertyName)
    {
        if (isExplicit)
            return value;
        var palette = TagFieldPalette.Resolve(this);
        return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(
            propertyName == "TagBackgroundColour"
                ? palette.ChipSurface
                : palette.ChipText), 255);
    }

    /// <summary>
    /// Wraps the label's text colour in the shared multi-control transaction with a single control.
    /// </summary>
    internal ColourEditTransaction CreateLabelTextColourEditTransaction(DesignerControlViewModel control)
    {
        return CreateDesignerColourEditTransaction(
            [control],
            ColourProperty(nameof(DesignerControlViewModel.TextColour), false));
    }

    /// <summary>
    /// Creates a transaction whose old value is read at creation. The commit writes the value, then
    /// returns false if nothing changed or no tab is available, and otherwise pushes undo to
    /// `undoVm` or, if that is null, to `_subscribedVm`.
    /// </summary>
    private ColourEditTransaction CreateSingleColourEditTransaction(
        Func<int> getter,
        Action<int> setter,
        ItemTabViewModel? undoVm = null)
    {
        var old = getter();
        return new ColourEditTransaction(setter, value =>
        {
            setter(value);
            if (old == value)
                return false;
            var target = undoVm ?? _subscribedVm;
            if (target == null)
                return false;
            target.PushPropertyUndoAction(
                () => setter(old),
                () => setter(value));
            return true;
        });
    }

    /// <summary>
    /// Uses the subscribed tab's preview theme variant when present and falls back to the control's
    /// actual variant; the colour is returned as its 32-bit packed value.
    /// </summary>
    private int ResolveGaugePreviewColour(ThemeColourRole role)
    {
        return (int)_desktopPreviewFluentTheme
            .GetThemeColour(_subscribedVm?.DesignerPreviewThemeVariant ?? ActualThemeVariant, role)
            .ToUInt32();
    }

    /// <summary>
    /// Adds a text row for one value of a range. Input is evaluated as a numeric expression, and
    /// the whole range state is snapshotted around the setter, so undo restores every field the
    /// setter touched, not only the edited one.
    /// </summary>
    internal void AddRangeDoubleRow(
        string label,
        string propertyName,
        DesignerControlViewModel control,
        Func<DesignerControlViewModel, double> getter,
        Action<DesignerControlViewModel, double> setter)
    {
        var row = new Grid
        {
            ColumnDefinitions = CreateInspectorPropertyColumnDefinitions(isChildRow: false),
            Margin = new Thickness(0, 2)
        };
        row.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            [Grid.ColumnProperty] = 0
        });
        var editor = new TextBox
        {
            Text = FormatInspectorDouble(getter(control)),
            FontSize = 12,
            Padding = new Thickness(4, 2),
            [Grid.ColumnProperty] = 1
        };
        // The box is registered under its property name so range syncs can find it; a later row
        // with the same name replaces the entry.
        _liveTextBoxes[propertyName] = editor;
        AttachInspectorTextCommitHandlers(editor, () =>
        {
            // The `_suppressSync` check stops this handler from acting while a sync is writing
            // text into the box.
            if (!_suppressSync && InspectorNumericExpressionEvaluator.TryEvaluate(editor.Text, out var value))
            {
                // Comparing full range states means an edit that changes nothing records no undo
                // entry.
                var oldState = control.GetRangeState();
                setter(control, value);
                var newState = control.GetRangeState();
                if (!oldState.Equals(newState))
                    _subscribedVm?.PushPropertyUndoAction(
                        () => control.SetRangeState(oldState),
                        () => control.SetRangeState(newState));
                // The box is rewritten from the getter, so an entry such as "2+3" shows its
                // formatted result, and any adjustment made by the setter becomes visible.
                editor.Text = FormatInspectorDouble(getter(control));
                SyncRangeTextBoxes(control);
                ClearNumericValidationError(editor);
            }
            else if (!_suppressSync)
            {
                // Text that does not evaluate leaves the model unchanged and marks the box with
                // the validation message.
                SetNumericValidationError(editor, NumericExpressionValidationMessage);
            }
        }, updateBindingOnTextChanged: false);
        row.Children.Add(editor);
        RowsTarget.Children.Add(row);
    }

    /// <summary>
    /// Multi-selection version: a single shared value is shown as text; differing values leave the
    /// box empty with the mixed placeholder; an empty list gives empty text with no placeholder.
    /// </summary>
    internal void AddMultiRangeDoubleRow(
        string label,
        string propertyName,
        IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, double> getter,
        Action<DesignerControlViewModel, double> setter)
    {
        var distinct = controls.Select(getter).Distinct().ToList();
        var text = distinct.Count == 1 ? FormatInspectorDouble(distinct[0]) : "";
        var row = new Grid
        {
            ColumnDefinitions = CreateInspectorPropertyColumnDefinitions(isChildRow: false),
            Margin = new Thickness(0, 2)
        };
        row.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            [Grid.ColumnProperty] = 0
        });
        var editor = new TextBox
        {
            Text = text,
            PlaceholderText = distinct.Count > 1 ? TimePickerMixedText : null,
            FontSize = 12,
            Padding = new Thickness(4, 2),
            [Grid.ColumnProperty] = 1
        };
        _liveTextBoxes[propertyName] = editor;
        AttachInspectorTextCommitHandlers(editor, () =>
        {
            if (!_suppressSync && InspectorNumericExpressionEvaluator.TryEvaluate(editor.Text, out var value))
            {
                // Each control is paired with its own state, so undo restores each control
                // individually rather than applying one shared value.
                var oldStates = controls.Select(c => (c, c.GetRangeState())).ToArray();
                foreach (var c in controls)
                    setter(c, value);
                var newStates = controls.Select(c => (c, c.GetRangeState())).ToArray();
                // States are compared in selection order; any control whose state changed triggers
                // a single undo entry for the whole batch.
                if (!oldStates.Select(e => e.Item2).SequenceEqual(newStates.Select(e => e.Item2)))
                    _subscribedVm?.PushPropertyUndoAction(
                        () => RestoreRangeStates(oldStates),
                        () => RestoreRangeStates(newStates));
                // The display is recomputed after the setters run, because the controls may still
                // disagree afterwards.
                var post = controls.Select(getter).Distinct().ToList();
                editor.Text = post.Count == 1 ? FormatInspectorDouble(post[0]) : "";
                editor.PlaceholderText = post.Count > 1 ? TimePickerMixedText : null;
                SyncRangeTextBoxes(controls);
                ClearNumericValidationError(editor);
            }
            else if (!_suppressSync)
            {
                SetNumericValidationError(editor, NumericExpressionValidationMessage);
            }
        }, updateBindingOnTextChanged: false);
        row.Children.Add(editor);
        RowsTarget.Children.Add(row);
    }

    /// <summary>
    /// Applies each stored state back to the control it was captured from.
    /// </summary>
    private static void RestoreRangeStates(IEnumerable<(DesignerControlViewModel ControlViewModel, DesignerControlViewModel.RangeState State)> states)
    {
        foreach (var (c, state) in states)
            c.SetRangeState(state);
    }

    /// <summary>
    /// Rewrites the Value, Minimum and Maximum boxes from the control while the suppression flag is
    /// set; the finally block clears the flag even if a write throws.
    /// </summary>
    private void SyncRangeTextBoxes(DesignerControlViewModel control)
    {
        _suppressSync = true;
        try
        {
            SetLiveRangeText(nameof(DesignerControlViewModel.Value), control.Value);
            SetLiveRangeText(nameof(DesignerControlViewModel.Minimum), control.Minimum);
            SetLiveRangeText(nameof(DesignerControlViewModel.Maximum), control.Maximum);
        }
        finally
        {
            _suppressSync = false;
        }
    }

    private void SyncRangeTextBoxes(IReadOnlyList<DesignerControlViewModel> controls)
    {
        _suppressSync = true;
        try
        {
            // Passes each property's distinct values, so every box can show either one value or
            // the mixed state.
            SetLiveRangeText(nameof(DesignerControlViewModel.Value), controls.Select(c => c.Value).Distinct().ToList());
            SetLiveRangeText(nameof(DesignerControlViewModel.Minimum), controls.Select(c => c.Minimum).Distinct().ToList());
            SetLiveRangeText(nameof(DesignerControlViewModel.Maximum), controls.Select(c => c.Maximum).Distinct().ToList());
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Properties without a registered box are skipped. A single value clears any mixed placeholder
    /// left over from a multi-selection.
    /// </summary>
    private void SetLiveRangeText(string propertyName, double value)
    {
        if (!_liveTextBoxes.TryGetValue(propertyName, out var box))
            return;
        box.Text = FormatInspectorDouble(value);
        box.PlaceholderText = null;
    }
}
