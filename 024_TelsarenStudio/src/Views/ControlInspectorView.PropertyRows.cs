/*
 * Builds inspector rows for button colours, inherited-aware designer properties and numeric range
 * values, and records undo for the edits made through them. Each edit handler captures the
 * control's state, writes the new value and compares the two states; only a real change pushes an
 * undo/redo pair to `_subscribedVm`, and when there is no subscribed VM the edit is applied with
 * no undo entry. Colour rows add a refresh callback to `_refreshColourRows` so they can re-show
 * the effective colour later. Range rows register their TextBox in `_liveTextBoxes`. After a
 * commit, `SyncRangeTextBoxes` rewrites the Value, Minimum and Maximum boxes with `_suppressSync`
 * set, and the commit handlers skip all work while that flag is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Adds the button background colour row. The row shows the effective colour (custom or theme
    /// default) and wires three edit paths: a direct edit, a transaction for multi-step edits, and
    /// a "Custom"/"Default" status click that drops the custom colour. All three write through
    /// `SetButtonBackgroundAppearance` so the colour and its flag change together.
    /// </summary>
    internal void AddButtonBackgroundColourRow(DesignerControlViewModel control)
    {
        var update = AddColourRow(
            nameof(DesignerControlViewModel.BackgroundColour),
            EffectiveButtonBackgroundColour(control),
            v =>
            {
                // The captured state includes the flag, so picking a colour equal to the stored
                // value still counts as a change when the flag was off. For example, stored (0,
                // false) picked as 0 becomes (0, true) and pushes an undo entry.
                var old = (control.BackgroundColour, control.HasBackgroundColour);
                SetButtonBackgroundAppearance(control, v, hasBackgroundColour: true);
                var next = (BackgroundColour: v, HasBackgroundColour: true);
                if (old != next)
                {
                    // Undo and redo restore both the colour and the HasBackgroundColour flag, so
                    // undoing a first custom pick returns the row to "Default".
                    _subscribedVm?.PushPropertyUndoAction(
                        () => SetButtonBackgroundAppearance(control, old.BackgroundColour, old.HasBackgroundColour),
                        () => SetButtonBackgroundAppearance(control, next.BackgroundColour, next.HasBackgroundColour));
                }
            },
            omitDefault: false,
            transaction: () =>
            {
                // The old state is captured when the transaction is created, not at each write.
                // The commit therefore compares against the state before the whole edit rather
                // than against the last intermediate value.
                var old = (control.BackgroundColour, control.HasBackgroundColour);
                // The first delegate only writes the value. The second writes it, records undo,
                // and returns whether an undo entry was pushed.
                return new ColourEditTransaction(
                    v => SetButtonBackgroundAppearance(control, v, hasBackgroundColour: true),
                    v =>
                    {
                        var next = (v, hasBackgroundColour: true);
                        SetButtonBackgroundAppearance(control, next.v, next.hasBackgroundColour);
                        // Returns false when the final state equals the captured one, so an edit
                        // that ends where it started leaves no undo entry.
                        if (old.BackgroundColour == next.v && old.HasBackgroundColour == next.hasBackgroundColour)
                        {
                            return false;
                        }

                        _subscribedVm?.PushPropertyUndoAction(
                            () => SetButtonBackgroundAppearance(control, old.BackgroundColour, old.HasBackgroundColour),
                            () => SetButtonBackgroundAppearance(control, next.v, next.hasBackgroundColour));
                        return true;
                    });
            },
            seed: () => EffectiveButtonBackgroundColour(control),
            resetValue: 0,
            resetAlpha: 0,
            resetIsSet: false,
            hide: ColourPaletteToolTipMode.NativeDisplayName,
            customLabelColumnWidth: InspectorLabelColumnWidth,
            chromeIde72: true,
            secondaryStatusText: () => control.HasBackgroundColour ? "Custom" : "Default",
            secondaryStatusClick: () =>
            {
                // Clicking the status while it reads "Default" does nothing; only a custom colour
                // can be reset.
                if (!control.HasBackgroundColour)
                    return;
                int old = control.BackgroundColour;
                // Resetting stores colour 0 with the flag off; the undo action reinstates the
                // previous custom colour with the flag on.
                SetButtonBackgroundAppearance(control, 0, hasBackgroundColour: false);
                _subscribedVm?.PushPropertyUndoAction(
                    () => SetButtonBackgroundAppearance(control, old, true),
                    () => SetButtonBackgroundAppearance(control, 0, false));
            });

        // The refresh callback recomputes the effective colour each time it runs, so a row showing
        // a theme default follows the current theme and any outside edits to the control.
        _refreshColourRows.Add(() => update.Invoke(new ColourRowState(
            EffectiveButtonBackgroundColour(control),
            false
        )));
    }

    /// <summary>
    /// An explicit colour wins. Otherwise a control with `IsDefault` set takes the preview theme's
    /// ControlBackground forced to alpha 255, and other buttons take the runtime default button
    /// background for the variant.
    /// </summary>
    private int EffectiveButtonBackgroundColour(DesignerControlViewModel control)
    {
        if (control.HasBackgroundColour)
        {
            return control.BackgroundColour;
        }

        // Any variant other than Dark, including custom variants, is treated as Light.
        ThemeVariant variant = ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Dark
            : ThemeVariant.Light;
        return control.IsDefault
            ? PackedColour.WithAlpha(
                PackedColour.FromAvaloniaColor(
                    _desktopPreviewFluentTheme.GetThemeColour(
                        variant,
                        ThemeColourRole.ControlBackground)),
                255)
            : PackedColour.FromAvaloniaColor(
                DesktopRuntimeTheme.GetDefaultButtonBackgroundColour(variant));
    }

    /// <summary>
    /// Sole writer of the background pair, shared by the edit, transaction, reset, undo and redo
    /// paths so the two fields never drift apart.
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
    /// Same structure as the background row. The difference is that the status reset writes the
    /// per-type default text colour instead of 0, so the stored value stays meaningful while the
    /// flag is off.
    /// </summary>
    internal void AddButtonTextColourRow(DesignerControlViewModel control)
    {
        var update = AddColourRow(
            nameof(DesignerControlViewModel.TextColour),
            EffectiveButtonTextColour(control),
            v =>
            {
                var old = (control.TextColour, control.HasTextColour);
                SetButtonTextAppearance(control, v, hasTextColour: true);
                var next = (TextColour: v, HasTextColour: true);
                if (old != next)
                {
                    _subscribedVm?.PushPropertyUndoAction(
                        () => SetButtonTextAppearance(control, old.TextColour, old.HasTextColour),
                        () => SetButtonTextAppearance(control, next.TextColour, next.HasTextColour));
                }
            },
            omitDefault: false,
            transaction: () =>
            {
                var old = (control.TextColour, control.HasTextColour);
                return new ColourEditTransaction(
                    v => SetButtonTextAppearance(control, v, hasTextColour: true),
                    v =>
                    {
                        var next = (v, hasTextColour: true);
                        SetButtonTextAppearance(control, next.v, next.hasTextColour);
                        if (old.TextColour == next.v && old.HasTextColour == next.hasTextColour)
                        {
                            return false;
                        }

                        _subscribedVm?.PushPropertyUndoAction(
                            () => SetButtonTextAppearance(control, old.TextColour, old.HasTextColour),
                            () => SetButtonTextAppearance(control, next.v, next.hasTextColour));
                        return true;
                    });
            },
            seed: () => EffectiveButtonTextColour(control),
            resetValue: 0,
            resetAlpha: 0,
            resetIsSet: false,
            hide: ColourPaletteToolTipMode.NativeDisplayName,
            customLabelColumnWidth: InspectorLabelColumnWidth,
            chromeIde72: true,
            secondaryStatusText: () => control.HasTextColour ? "Custom" : "Default",
            secondaryStatusClick: () =>
            {
                if (!control.HasTextColour)
                    return;
                int old = control.TextColour;
                // The type default is computed once and captured by the redo action, so redo
                // writes the same value as the reset did.
                int inactiveDefault = DesignerControlViewModel.DefaultTextColourForType(control.BaseControlType);
                SetButtonTextAppearance(control, inactiveDefault, hasTextColour: false);
                _subscribedVm?.PushPropertyUndoAction(
                    () => SetButtonTextAppearance(control, old, true),
                    () => SetButtonTextAppearance(control, inactiveDefault, false));
            });

        _refreshColourRows.Add(() => update.Invoke(new ColourRowState(
            EffectiveButtonTextColour(control),
            false
        )));
    }

    /// <summary>
    /// Resolves the text colour in this order: an explicit colour; then a contrast foreground
    /// derived from a custom background; then white for controls with `IsDefault` set, or the
    /// theme's LabelText at full alpha for other buttons.
    /// </summary>
    private int EffectiveButtonTextColour(DesignerControlViewModel control)
    {
        if (control.HasTextColour)
        {
            return control.TextColour;
        }

        if (control.HasBackgroundColour)
        {
            // Only a custom background is fed to the state derivation. If its result does not ask
            // for contrast, the code falls through to the theme defaults below.
            var states = DesktopRuntimeTheme.DeriveButtonBackgroundStateColours(
                PackedColour.ToAvaloniaColor(control.BackgroundColour));
            if (states.UseContrastForeground)
            {
                return PackedColour.FromAvaloniaColor(states.Foreground);
            }
        }

        return control.IsDefault
            ? PackedColour.FromAvaloniaColor(Avalonia.Media.Colors.White)
            : PackedColour.WithAlpha(
                PackedColour.FromAvaloniaColor(
                    _desktopPreviewFluentTheme.GetThemeColour(
                        ActualThemeVariant == ThemeVariant.Dark
                            ? ThemeVariant.Dark
                            : ThemeVariant.Light,
                        ThemeColourRole.LabelText)),
                255);
    }

    /// <summary>
    /// Sole writer of the text colour pair, used by every text edit, reset, undo and redo path.
    /// </summary>
    private static void SetButtonTextAppearance(
        DesignerControlViewModel control,
        int colour,
        bool hasTextColour)
    {
        control.TextColour = colour;
        control.HasTextColour = hasTextColour;
    }

    /// <summary>
    /// Chooses the colour the picker opens on. A value counts as inherited when the property is
    /// explicit on the control or the VM reports an inherited value; the inherited value itself is
    /// discarded. Without a subscribed VM, only the explicit flag counts.
    /// </summary>
    private int ResolveDesignerColourPickerSeed(
        DesignerControlViewModel control,
        string propertyName,
        int value)
    {
        bool hasInheritedValue = control.HasExplicitDesignerProperty(propertyName)
            || (_subscribedVm?.TryGetInheritedDesignerPropertyValue(
                control,
                propertyName,
                out int _) ?? false);

        // An unset chart background reads as the theme's surface, the window background it sits on.
        if (!hasInheritedValue
            && value == 0
            && propertyName == nameof(DesignerControlViewModel.BackgroundColour)
            && control.BaseControlType.Equals("Chart", StringComparison.OrdinalIgnoreCase))
        {
            // Chart special case: the window background at full alpha is returned in place of the
            // raw 0.
            return PackedColour.WithAlpha(
                PackedColour.FromAvaloniaColor(_desktopPreviewFluentTheme.GetThemeColour(
                    ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Dark : ThemeVariant.Light,
                    ThemeColourRole.WindowBackground)),
                255);
        }

        // All other cases pass the raw value and the inherited flag to
        // `PackedColour.InspectorPickerSeed`.
        return PackedColour.InspectorPickerSeed(value, hasInheritedValue);
    }

    /// <summary>
    /// The getter is read once for the row's initial state; each toggle then goes through
    /// `CommitInheritedAwareDesignerProperty` so override tracking and undo apply.
    /// </summary>
    internal void AddInheritedAwareBoolRow(
        string label,
        DesignerControlViewModel control,
        string propertyName,
        Func<bool> getter,
        Action<bool> setter)
    {
        AddBoolRow(label, getter(), value =>
            CommitInheritedAwareDesignerProperty(control, propertyName, getter, setter, value));
    }

    /// <summary>
    /// Snapshots value plus explicit flag, applies the new value, and snapshots again. Undo is
    /// pushed only if either part changed. For example, re-choosing the inherited value on a
    /// property that is already not explicit changes nothing and records nothing.
    /// </summary>
    internal void CommitInheritedAwareDesignerProperty<T>(
        DesignerControlViewModel control,
        string propertyName,
        Func<T> getter,
        Action<T> setter,
        T value)
    {
        // The explicit flag is part of the snapshot so undo can return a property to "inherited"
        // and not merely to the same value.
        var oldState = CaptureDesignerPropertyOverrideState(control, propertyName, getter);
        ApplyInheritedAwareDesignerProperty(control, propertyName, setter, value);
        var newState = CaptureDesignerPropertyOverrideState(control, propertyName, getter);
        if (EqualityComparer<T>.Default.Equals(oldState.Value, newState.Value)
            && oldState.IsExplicit == newState.IsExplicit)
        {
            return;
        }

        _subscribedVm?.PushPropertyUndoAction(
            () => RestoreDesignerPropertyOverrideState(control, propertyName, setter, oldState),
            () => RestoreDesignerPropertyOverrideState(control, propertyName, setter, newState));
    }

    private DesignerPropertyOverrideState<T> CaptureDesignerPropertyOverrideState<T>(
        DesignerControlViewModel control,
        string propertyName,
        Func<T> getter) =>
        new(getter(), control.HasExplicitDesignerProperty(propertyName));

    /// <summary>
    /// Choosing a value equal to the inherited one clears the override instead of marking it
    /// explicit. The setter then runs through `RunWithoutDesignerPropertyTracking`, the same
    /// pairing `RestoreDesignerPropertyOverrideState` uses for non-explicit state.
    /// </summary>
    private void ApplyInheritedAwareDesignerProperty<T>(
        DesignerControlViewModel control,
        string propertyName,
        Action<T> setter,
        T value)
    {
        // Without a subscribed VM the inherited lookup yields false, so every value takes the
        // explicit path below.
        if ((_subscribedVm?.TryGetInheritedDesignerPropertyValue(
                control,
                propertyName,
                out T inheritedValue) ?? false)
            && EqualityComparer<T>.Default.Equals(value, inheritedValue))
        {
            control.ClearExplicitDesignerProperty(propertyName);
            control.RunWithoutDesignerPropertyTracking(() => setter(inheritedValue));
            _subscribedVm?.NotifyDesignerOverrideStateChanged();
            return;
        }

        // The value is written before the property is marked explicit.
        setter(value);
        control.MarkExplicitDesignerProperty(propertyName);
        _subscribedVm?.NotifyDesignerOverrideStateChanged();
    }

    /// <summary>
    /// Replays a snapshot using its stored explicit flag rather than re-comparing with the
    /// inherited value, so undo and redo reproduce the captured override state exactly. Both
    /// branches notify the VM afterwards.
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
    /// Label text colour uses the generic designer colour row over a one-element control list.
    /// </summary>
    internal void AddLabelTextColourRow(DesignerControlViewModel control)
    {
        AddDesignerColourRow(
            nameof(DesignerControlViewModel.TextColour),
            [control],
            nameof(DesignerControlViewModel.TextColour),
            pickerToolTipMode: default,
            labelColumnWidth: InspectorLabelColumnWidth);
    }

    /// <summary>
    /// An explicit value is returned unchanged. Otherwise the colour comes from the resolved tag
    /// palette: TagBackgroundColour maps to ChipSurface and any other property name to ChipText,
    /// both forced to alpha 255.
    /// </summary>
    private int ResolveTagColourPickerSeed(int value, bool isExplicit, string propertyName)
    {
        if (isExplicit)
        {
            return value;
        }

        TagFieldPalette palette = TagFieldPalette.Resolve(this);
        Avalonia.Media.Color inherited = propertyName == nameof(DesignerControlViewModel.TagBackgroundColour)
            ? palette.ChipSurface
            : palette.ChipText;
        return PackedColour.WithAlpha(PackedColour.FromAvaloniaColor(inherited), 255);
    }

    /// <summary>
    /// Builds the label text colour transaction through the same generic designer path as the row
    /// above, for a single control.
    /// </summary>
    internal ColourEditTransaction CreateLabelTextColourEditTransaction(DesignerControlViewModel control) =>
        CreateDesignerColourEditTransaction([control], ColourProperty(nameof(DesignerControlViewModel.TextColour)));

    /// <summary>
    /// Captures the value once at creation. The commit always writes the final value, then returns
    /// false when it equals the captured one or when neither `undoVm` nor `_subscribedVm` is
    /// available. A supplied `undoVm` takes precedence over the subscribed VM.
    /// </summary>
    private ColourEditTransaction CreateSingleColourEditTransaction(
        Func<int> getter,
        Action<int> setter,
        ItemTabViewModel? undoVm = null)
    {
        int oldCol = getter();
        return new ColourEditTransaction(
            setter,
            v =>
            {
                setter(v);
                if (oldCol == v)
                {
                    return false;
                }

                ItemTabViewModel? target = undoVm ?? _subscribedVm;
                if (target is null)
                {
                    return false;
                }

                target.PushPropertyUndoAction(
                    () => setter(oldCol),
                    () => setter(v));
                return true;
            });
    }

    /// <summary>
    /// Returns the colour as an int built from its 32-bit ARGB value. Unlike the other helpers, the
    /// variant is passed through as-is, without mapping to Light or Dark.
    /// </summary>
    private int ResolveGaugePreviewColour(ThemeColourRole role)
    {
        // Prefer the VM's designer preview theme over the IDE's own theme.
        var variant = _subscribedVm?.DesignerPreviewThemeVariant ?? ActualThemeVariant;
        return (int)_desktopPreviewFluentTheme.GetThemeColour(variant, role).ToUInt32();
    }

    /// <summary>
    /// Adds a label-plus-TextBox row for one range property. A commit evaluates the text as a
    /// numeric expression, writes it, and compares the control's whole range state before and after
    /// for undo. It then shows the stored value and refreshes the sibling range boxes.
    /// </summary>
    internal void AddRangeDoubleRow(
        string label, string propertyName,
        DesignerControlViewModel control,
        Func<DesignerControlViewModel, double> getter,
        Action<DesignerControlViewModel, double> setter)
    {
        var grid = new Grid
        {
            ColumnDefinitions = InspectorVisualContract.CreatePropertyColumnDefinitions(false, InspectorLabelColumnWidth),
            Margin = new Thickness(0, 2)
        };

        var lbl = new TextBlock
        {
            Text = label,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12,
        };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);

        var box = new TextBox
        {
            Text = FormatInspectorDouble(getter(control)),
            FontSize = 12,
            Padding = new Thickness(4, 2)
        };
        Grid.SetColumn(box, 1);

        // Keep a live handle so range edits can refresh this box without rebuilding the inspector.
        _liveTextBoxes[propertyName] = box;

        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            // While `_suppressSync` is set, the handler neither writes values nor flags validation
            // errors, so the programmatic rewrites done by `SyncRangeTextBoxes` have no effect
            // here.
            if (!_suppressSync
                && InspectorNumericExpressionEvaluator.TryEvaluate(box.Text, out double v))
            {
                // The full range state is captured, not just this property, so undo restores every
                // field the setter may have changed.
                var oldState = control.GetRangeState();
                setter(control, v);
                var newState = control.GetRangeState();
                if (!oldState.Equals(newState))
                {
                    _subscribedVm?.PushPropertyUndoAction(
                        () => control.SetRangeState(oldState),
                        () => control.SetRangeState(newState));
                }
                // Re-reads the stored value so the box shows what was kept rather than what was
                // typed; an expression such as "2*5" is replaced by its formatted result.
                box.Text = FormatInspectorDouble(getter(control));
                SyncRangeTextBoxes(control);
                ClearNumericValidationError(box);
            }
            else if (!_suppressSync)
            {
                // Text that does not evaluate leaves the control unchanged and only marks the box
                // as invalid.
                SetNumericValidationError(box, NumericExpressionValidationMessage);
            }
        });

        grid.Children.Add(box);
        RowsTarget.Children.Add(grid);
    }

    // ── Multi-select min/max/value range row ──────────────────────────────────
    //
    // Shows a fan-out TextBox when multiple controls are selected. When all
    // selected controls share the same value the box displays that value;
    // when they differ the box is empty with a "Mixed" placeholder. Committing
    // a value writes it to every selected control.

    internal void AddMultiRangeDoubleRow(
        string label, string propertyName,
        IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, double> getter,
        Action<DesignerControlViewModel, double> setter)
    {
        // Distinct values decide the display: values 5, 5, 7 give {5, 7}, which shows empty text
        // with the Mixed placeholder. An empty selection gives zero distinct values, so the box is
        // empty with no placeholder.
        var distinctVals = controls.Select(getter).Distinct().ToList();
        string displayText = distinctVals.Count == 1
            ? FormatInspectorDouble(distinctVals[0])
            : "";

        var grid = new Grid
        {
            ColumnDefinitions = InspectorVisualContract.CreatePropertyColumnDefinitions(false, InspectorLabelColumnWidth),
            Margin = new Thickness(0, 2)
        };

        var lbl = new TextBlock
        {
            Text = label,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12,
        };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);

        var box = new TextBox
        {
            Text = displayText,
            PlaceholderText = distinctVals.Count > 1 ? TimePickerMixedText : null,
            FontSize = 12,
            Padding = new Thickness(4, 2)
        };
        Grid.SetColumn(box, 1);

        _liveTextBoxes[propertyName] = box;

        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            if (!_suppressSync
                && InspectorNumericExpressionEvaluator.TryEvaluate(box.Text, out double v))
            {
                // Capture per-control state before writing so undo can restore
                // each control independently.
                var oldStates = controls
                    .Select(c => (c, state: c.GetRangeState())).ToArray();

                // Every selected control receives the same value.
                foreach (var c in controls) setter(c, v);

                var newStates = controls
                    .Select(c => (c, state: c.GetRangeState())).ToArray();

                // Push a single undo entry that restores every control's range.
                if (!oldStates.Select(e => e.state).SequenceEqual(
                        newStates.Select(e => e.state)))
                {
                    _subscribedVm?.PushPropertyUndoAction(
                        () => RestoreRangeStates(oldStates),
                        () => RestoreRangeStates(newStates));
                }

                // Show the agreed value, or the Mixed placeholder if values still differ.
                var newVals = controls.Select(getter).Distinct().ToList();
                box.Text = newVals.Count == 1
                    ? FormatInspectorDouble(newVals[0])
                    : "";
                box.PlaceholderText = newVals.Count > 1 ? TimePickerMixedText : null;
                // Refreshes the other range boxes from the whole selection, using the list
                // overload of `SetLiveRangeText`.
                SyncRangeTextBoxes(controls);
                ClearNumericValidationError(box);
            }
            else if (!_suppressSync)
            {
                SetNumericValidationError(box, NumericExpressionValidationMessage);
            }
        });

        grid.Children.Add(box);
        RowsTarget.Children.Add(grid);
    }

    /// <summary>
    /// Writes each stored state back to its own control; the same method serves both undo and redo.
    /// </summary>
    private static void RestoreRangeStates(
        IEnumerable<(DesignerControlViewModel control, DesignerControlViewModel.RangeState state)> states)
    {
        foreach (var (c, state) in states)
        {
            c.SetRangeState(state);
        }
    }

    /// <summary>
    /// Rewrites the Value, Minimum and Maximum boxes from one control with `_suppressSync` on. The
    /// finally block clears the flag even if a write throws, so later commits are not left
    /// disabled.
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

    /// <summary>
    /// Multi-select version: passes each property's distinct values across the selection to the
    /// list overload of `SetLiveRangeText`.
    /// </summary>
    private void SyncRangeTextBoxes(IReadOnlyList<DesignerControlViewModel> controls)
    {
        _suppressSync = true;
        try
        {
            SetLiveRangeText(
                nameof(DesignerControlViewModel.Value),
                controls.Select(c => c.Value).Distinct().ToList());
            SetLiveRangeText(
                nameof(DesignerControlViewModel.Minimum),
                controls.Select(c => c.Minimum).Distinct().ToList());
            SetLiveRangeText(
                nameof(DesignerControlViewModel.Maximum),
                controls.Select(c => c.Maximum).Distinct().ToList());
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Only boxes already registered in `_liveTextBoxes` are updated. The placeholder is cleared
    /// because a single known value replaces any Mixed state.
    /// </summary>
    private void SetLiveRangeText(string propertyName, double value)
    {
        if (_liveTextBoxes.TryGetValue(propertyName, out var box))
        {
            box.Text = FormatInspectorDouble(value);
            box.PlaceholderText = null;
        }
    }
}
