using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>Designer command view model for the visual .telsaren editor.</summary>
public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>Makes the selection order match its on-screen reading order.</summary>
    private void NormaliseSelectionToCompactOrder()
    {
        if (_document == null) return;
        // Re-orders by the reading order of the whole document and keeps only ids still selected.
        // Any selected id that SelectionOrderIds does not yield is dropped.
        var ordered = SelectionOrderIds(_document).Where(Session.SelectedControlIds.Contains).ToList();
        Session.SelectedControlIds.Clear();
        Session.SelectedControlIds.AddRange(ordered);
    }

    /// <summary>True when <paramref name="id"/> still names something on the canvas — control, row,
    /// or column — which are the three ids a canvas selection can hold.</summary>
    private bool ItemIsSelectable(Guid id) =>
        _document!.Controls.ContainsKey(id) || _document.Rows.ContainsKey(id) ||
        _document.Columns.ContainsKey(id);

    /// <summary>
    /// Uses the same three-way id test as ItemIsSelectable, but it tolerates a null document: it
    /// returns false and leaves the selection alone. It returns true only when at least one id was
    /// removed.
    /// </summary>
    private bool PruneSelection() => _document is { } d && Session.SelectedControlIds.RemoveAll(
            id => !d.Controls.ContainsKey(id) && !d.Rows.ContainsKey(id) && !d.Columns.ContainsKey(id)) > 0;

    /// <summary>Flips portrait↔landscape — or, on a baked window-mode capture, switches to that
    /// window mode's own variant — regardless of which preset is applied.</summary>
    public void RotateEditingOrientation()
    {
        var scenario = Session.EditingScenario;

        // Device presets and window modes both carry matched per-orientation snapshots —
        // ApplyPreset resolves the one for the *other* orientation, so every preset offers a
        // portrait/landscape flip. Presetless scenarios fall through to geometry rotation.
        if (scenario.PresetId != null
            && MobileDesignerScenarioPresets.Find(scenario.PresetId) is not null)
        {
            // A preset never reaches geometry rotation. SetOrientation checks its own no-op guard
            // and may return false when the preset has no snapshot for the requested orientation.
            SetOrientation(IsLandscape ? "Portrait" : "Landscape");
            return;
        }

        double oldW = scenario.ViewportWidth, oldH = scenario.ViewportHeight;
        MobileLayoutRect Rotate(MobileLayoutRect r)
        {
            // Quarter-turn mapping from the old frame (oldW × oldH) into the new one (oldH ×
            // oldW): new X = oldH − bottom edge, new Y = old X, and width and height swap. Example
            // with oldW=390, oldH=844, rect (10, 800, 100, 44): rotated to (0, 10, 44, 100).
            var rotated = new MobileLayoutRect(
                oldH - r.Y - r.Height,
                r.X,
                r.Height,
                r.Width);
            // The result is clipped to the rotated viewport, which is oldH wide and oldW tall.
            // Parts that fall outside are cut off, and a rect wholly outside collapses to zero
            // size rather than a negative one.
            double left = Math.Max(0, rotated.X), top = Math.Max(0, rotated.Y);
            double right = Math.Min(oldH, rotated.X + rotated.Width);
            double bottom = Math.Min(oldW, rotated.Y + rotated.Height);
            return new MobileLayoutRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        (scenario.SafeInsetTop, scenario.SafeInsetLeading,
         scenario.SafeInsetBottom, scenario.SafeInsetTrailing) =
            (scenario.SafeInsetLeading, scenario.SafeInsetBottom,
             scenario.SafeInsetTrailing, scenario.SafeInsetTop);
        for (int i = 0; i < scenario.SystemExclusions.Count; i++)
            scenario.SystemExclusions[i] = Rotate(scenario.SystemExclusions[i]);

        if (scenario.KeyboardClassification != MobileKeyboardClassification.None && scenario.KeyboardHeight > 0)
        {
            if (scenario.KeyboardClassification == MobileKeyboardClassification.Docked)
            {
                // Geometry-derived keyboard height/width must survive an orientation
                // toggle: the docked keyboard's width spans the available viewport,
                // so after rotation it should span the new (now wider) viewport, and
                // the previous height is re-clamped to the new available height.
                double newHeight = Math.Min(
                    scenario.KeyboardHeight,
                    Math.Max(0, oldW - scenario.SafeInsetBottom));
                scenario.KeyboardX = scenario.SafeInsetLeading;
                scenario.KeyboardWidth = Math.Max(
                    0,
                    oldH - scenario.SafeInsetLeading - scenario.SafeInsetTrailing);
                // Keeps the docked keyboard resting on the rotated bottom safe inset. Example from
                // above: Y = 369 − 300 = 69.
                scenario.KeyboardY = Math.Max(0, oldW - scenario.SafeInsetBottom) - newHeight;
                scenario.KeyboardHeight = newHeight;
            }
            else
            {
                // A floating keyboard has no edge to follow, so it turns with the same mapping as
                // the exclusion rects.
                var kb = Rotate(new MobileLayoutRect(
                    scenario.KeyboardX,
                    scenario.KeyboardY,
                    scenario.KeyboardWidth,
                    scenario.KeyboardHeight));
                scenario.KeyboardX = kb.X;
                scenario.KeyboardY = kb.Y;
                scenario.KeyboardWidth = kb.Width;
                scenario.KeyboardHeight = kb.Height;
            }
        }

        // The viewport swap comes last because Rotate and the docked branch both read the
        // pre-rotation oldW and oldH captured above.
        scenario.ViewportWidth = oldH;
        scenario.ViewportHeight = oldW;
        // This reads IsLandscape before the notifications are raised, so the label becomes the
        // opposite of the current orientation.
        scenario.OrientationLabel = IsLandscape ? "Portrait" : "Landscape";
        OnPropertyChanged(nameof(EditingScenario));
        OnPropertyChanged(nameof(IsLandscape));
        ScenarioChanged?.Invoke();
    }

    internal MobilePageDesignerViewModel CreatePreviewScenarioOwner()
    {
        // Preview owns an independent scenario. Editing in the dialog must not
        // write back into this designer's canvas scenario.
        var owner = new MobilePageDesignerViewModel(new SourceFile { Name = "Preview", Kind = SourceKind.MobileDesigner }, null, new UndoManager(), null);
        var source = EditingScenario;
        // Each field is copied one by one into a new scenario object, so edits made in the preview
        // never reach this designer's Session.EditingScenario.
        owner.Session.EditingScenario = new MobileDesignerScenario
        {
            PresetId = source.PresetId,
            DisplayName = source.DisplayName,
            IsQualifiedCapture = source.IsQualifiedCapture,
            ViewportWidth = source.ViewportWidth,
            ViewportHeight = source.ViewportHeight,
            OrientationLabel = source.OrientationLabel,
            NavigationBarPlacement = source.NavigationBarPlacement,
            SafeInsetTop = source.SafeInsetTop,
            SafeInsetLeading = source.SafeInsetLeading,
            SafeInsetBottom = source.SafeInsetBottom,
            SafeInsetTrailing = source.SafeInsetTrailing,
            Direction = source.Direction,
            TextScaleToken = source.TextScaleToken,
            IsDarkMode = source.IsDarkMode,
            Interaction = source.Interaction,
            KeyboardClassification = source.KeyboardClassification,
            KeyboardX = source.KeyboardX,
            KeyboardY = source.KeyboardY,
            KeyboardWidth = source.KeyboardWidth,
            KeyboardHeight = source.KeyboardHeight,
            DisplayScale = source.DisplayScale,
        };
        // The exclusion list is filled separately because the new scenario brings its own list
        // instance. Rect values are added to that list, not shared with the source list.
        owner.EditingScenario.SystemExclusions.AddRange(source.SystemExclusions);
        // The remembered preview state is copied too, so keyboard toggles and preset re-applies in
        // the preview act like the canvas did.
        owner._appliedWindowMode = _appliedWindowMode;
        owner._keyboardPreviewLabel = _keyboardPreviewLabel;
        owner._previewTextScaleToken = _previewTextScaleToken;
        owner._previewDirection = _previewDirection;
        return owner;
    }

    /// <summary>The device presets offered in the Device menu.</summary>
    public static IReadOnlyList<MobileDesignerScenarioPreset> AvailablePresets => MobileDesignerScenarioPresets.DeviceCatalogue;

    /// <summary>
    /// Applies a device preset to the editing scenario. Returns false (and leaves
    /// the scenario untouched) only when <paramref name="presetId"/> is unknown. The change
    /// is not recorded in the undo history.
    /// </summary>
    public bool ApplyPreset(string presetId)
    {
        var preset = MobileDesignerScenarioPresets.Find(presetId);
        if (preset is null) return false;

        var scenario = Session.EditingScenario;
        // A preset switch clears any applied catalogue window mode — that mode belongs to the
        // previous device and is meaningless (or wrongly-dimensioned) against the new preset.
        string? keyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
        MobileDesignerScenarioPresets.ApplyTo(scenario, preset.InitialSnapshot);
        ApplyPreviewOptions(scenario);
        scenario.PresetId = preset.PresetId;
        scenario.DisplayName = preset.DisplayName;
        scenario.IsQualifiedCapture = preset.IsQualified;
        // Keyboard geometry is zeroed so that SetKeyboardModeFriendly sees a change and re-derives
        // the geometry from the new device's snapshot.
        scenario.KeyboardClassification = MobileKeyboardClassification.None;
        scenario.KeyboardX = scenario.KeyboardY = scenario.KeyboardWidth = scenario.KeyboardHeight = 0;
        // Cleared before the keyboard is re-applied, so that CurrentSnapshot resolves to the new
        // preset's orientation snapshot and not a stale mode.
        _appliedWindowMode = "";
        // SetKeyboardModeFriendly raises its own notification only when the geometry differs, so
        // the else branch makes sure that a preset applied with no keyboard still notifies.
        if (keyboardLabel is not null) SetKeyboardModeFriendly(keyboardLabel);
        else NotifyScenarioChanged();
        DevicePresetApplied?.Invoke(preset.PresetId);
        return true;
    }

    /// <summary>
    /// Applies a catalogue window mode (e.g. a Stage Manager window size) on top of a device
    /// preset: the mode's own evidence-backed snapshot wins, then the preview options and the
    /// keyboard arrangement are re-imposed.
    /// </summary>
    public bool ApplyWindowMode(string presetId, string modeName)
    {
        var preset = MobileDesignerScenarioPresets.Find(presetId);
        var mode = preset?.WindowModeFor(modeName);
        if (mode is null) return false;

        var scenario = Session.EditingScenario;
        string? keyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
        MobileDesignerScenarioPresets.ApplyTo(scenario, mode.Snapshot);
        ApplyPreviewOptions(scenario);
        scenario.PresetId = preset!.PresetId;
        scenario.DisplayName = preset.DisplayName;
        scenario.IsQualifiedCapture = true; // mode snapshots are always reference evidence
        scenario.KeyboardClassification = MobileKeyboardClassification.None;
        scenario.KeyboardX = scenario.KeyboardY = scenario.KeyboardWidth = scenario.KeyboardHeight = 0;
        // Set before the keyboard is re-applied, so that CurrentSnapshot returns this mode's
        // snapshot and the keyboard takes the mode's recorded geometry.
        _appliedWindowMode = mode.ModeName;
        if (keyboardLabel is not null) SetKeyboardModeFriendly(keyboardLabel);
        else NotifyScenarioChanged();
        return true;
    }

    /// <summary>
    /// The window mode currently applied on top of the device preset ("" = none).
    /// </summary>
    public string AppliedWindowMode => _appliedWindowMode;

    // ── Device → keyboard cross-link ───────────────────────────

    /// <summary>Sets the keyboard mode directly from menu/button commands.</summary>
    public void SetKeyboardMode(MobileKeyboardClassification classification)
    {
        var scenario = Session.EditingScenario;
        if (classification == MobileKeyboardClassification.None)
        {
            SetKeyboard(classification, 0, 0, 0, 0);
            return;
        }

        // Preset geometry goes straight in without BecomeCustom, so choosing a keyboard keeps the
        // preset identity. The SetKeyboard fallback, by contrast, turns the scenario into a custom
        // one.
        var geometry = classification == MobileKeyboardClassification.Docked
            ? CurrentSnapshot?.DockedKeyboard
            : CurrentSnapshot?.FloatingKeyboard;
        if (geometry is { } g)
        {
            scenario.KeyboardClassification = classification;
            scenario.KeyboardX = g.X;
            scenario.KeyboardY = g.Y;
            scenario.KeyboardWidth = g.Width;
            scenario.KeyboardHeight = g.Height;
            NotifyScenarioChanged();
        }
        else
        {
            SetKeyboard(classification, scenario.KeyboardX, scenario.KeyboardY,
                scenario.KeyboardWidth, scenario.KeyboardHeight);
        }
    }

    /// <summary>The evidence snapshot for the current device + window mode (if a device preset
    /// is applied).</summary>
    private MobileDesignerScenarioSnapshot? CurrentSnapshot
    {
        get
        {
            var scenario = Session.EditingScenario;
            if (scenario.PresetId is not { } id
                || MobileDesignerScenarioPresets.Find(id) is not { } preset) return null;
            // A stored mode name that this preset does not know falls through to the orientation
            // snapshot.
            if (_appliedWindowMode.Length > 0 && preset.WindowModeFor(_appliedWindowMode) is { } mode)
                return mode.Snapshot;
            // If no snapshot matches the orientation label, it falls back to the preset's initial
            // snapshot.
            return preset.SnapshotFor(scenario.OrientationLabel) ?? preset.InitialSnapshot;
        }
    }

    /// <summary>Friendly label of the current keyboard mode (CurrentKeyboardLabel).</summary>
    public string CurrentKeyboardLabel =>
        KeyboardChoices.FirstOrDefault(c => c.Classification == Session.EditingScenario.KeyboardClassification)
            .Label ?? "No keyboard";

    /// <summary>Re-applies the user-chosen render options (text scale, direction) on top of a
    /// freshly built scenario.</summary>
    private void ApplyPreviewOptions(MobileDesignerScenario scenario)
    {
        if (_previewTextScaleToken is not null)
            scenario.TextScaleToken = _previewTextScaleToken;
        if (_previewDirection is { } direction)
            ApplyDirection(scenario, direction);
    }

    public bool IsKeyboardShown => EditingScenario.KeyboardClassification != MobileKeyboardClassification.None;

    /// <summary>Label of the keyboard arrangement currently in effect — the committed mode when
    /// a keyboard is shown, otherwise the remembered preview arrangement.</summary>
    public string KeyboardPreviewLabel
    {
        get
        {
            if (IsKeyboardShown) return CurrentKeyboardLabel;
            return _keyboardPreviewLabel;
        }
    }

    /// <summary>
    /// Toggles software keyboard display as a <b>committed</b> edit:
    /// turning it on applies the current keyboard label, turning it off sets
    /// <c>KeyboardClassification.None</c>. The last keyboard arrangement that was on is
    /// remembered as a label so the toggle restores it.
    /// </summary>
    public void SetKeyboardShown(bool shown)
    {
        // This toggle is a no-op when the state already matches, so the remembered label is
        // overwritten only on a real change.
        if (shown == IsKeyboardShown) return;
        string label = KeyboardPreviewLabel;

        // Remember the arrangement so the toggle restores it.
        _keyboardPreviewLabel = label;

        // When shown is false, the label passed in is the current one. Because it is saved before
        // the switch to "No keyboard", the next toggle restores this arrangement.
        SetKeyboardModeFriendly(shown ? label : "No keyboard");
    }

    /// <summary>
    /// Changes the remembered keyboard arrangement. While no keyboard is shown the choice takes
    /// effect the next time the toggle shows the keyboard; a shown keyboard is switched at once.
    /// `label` must be KeyboardChoices' "Docked keyboard" or "Floating keyboard"; any other value
    /// is ignored.
    /// </summary>
    public void SetKeyboardPreviewMode(string label)
    {
        bool valid = label is "Docked keyboard" or "Floating keyboard";
        if (!valid) return;
        if (KeyboardPreviewLabel == label) return;

        // A keyboard already shown means changing the arrangement is a committed keyboard edit;
        // otherwise remember it for the next toggle.
        _keyboardPreviewLabel = label;
        if (IsKeyboardShown) SetKeyboardModeFriendly(label);
        else ScenarioChanged?.Invoke();
    }

    /// <summary>
    /// Sets the scenario's keyboard mode from its friendly label, applying evidence-backed
    /// geometry when a device preset is applied and deriving plausible rectangles from the
    /// viewport otherwise. Returns false (scenario untouched) for unknown labels.
    /// </summary>
    public bool SetKeyboardModeFriendly(string label)
    {
        var choice = KeyboardChoices.FirstOrDefault(
            candidate => candidate.Label.Equals(label, StringComparison.Ordinal));
        // A miss yields the default struct, and its null Label marks an unknown label.
        if (choice.Label is null) return false;

        var scenario = Session.EditingScenario;
        MobileLayoutRect geometry = choice.Classification != MobileKeyboardClassification.None
            ? (choice.Classification == MobileKeyboardClassification.Docked
                ? CurrentSnapshot?.DockedKeyboard
                : CurrentSnapshot?.FloatingKeyboard)
              ?? DeriveKeyboardRectangle(choice.Classification)
            : default;

        // Only a real keyboard label is remembered, so choosing "No keyboard" keeps the last
        // arrangement for the next toggle.
        if (choice.Classification != MobileKeyboardClassification.None)
            _keyboardPreviewLabel = choice.Label;

        // An unchanged scenario skips notification and returns true. True means the label was
        // known, not that anything changed.
        if (scenario.KeyboardClassification == choice.Classification
            && scenario.KeyboardX == geometry.X && scenario.KeyboardY == geometry.Y
            && scenario.KeyboardWidth == geometry.Width && scenario.KeyboardHeight == geometry.Height)
            return true;

        scenario.KeyboardClassification = choice.Classification;
        scenario.KeyboardX = geometry.X;
        scenario.KeyboardY = geometry.Y;
        scenario.KeyboardWidth = geometry.Width;
        scenario.KeyboardHeight = geometry.Height;
        NotifyScenarioChanged();
        return true;
    }

    /// <summary>A viewport-relative keyboard rectangle for a classification — the fallback when
    /// no evidence snapshot supplies real geometry (custom mode, no preset applied yet).</summary>
    internal MobileLayoutRect DeriveKeyboardRectangle(MobileKeyboardClassification classification)
    {
        var scenario = Session.EditingScenario;
        double w = Math.Max(0, scenario.ViewportWidth), h = Math.Max(0, scenario.ViewportHeight);
        if (classification == MobileKeyboardClassification.Docked)
        {
            // The docked height is 36% of the viewport height, held between 120 and 430. Example:
            // h=844 → 303.84. It is anchored above the bottom inset and spans the width between
            // the leading and trailing insets.
            double height = Math.Clamp(h * 0.36, 120, 430);
            return new MobileLayoutRect(
                scenario.SafeInsetLeading,
                Math.Max(0, h - scenario.SafeInsetBottom - height),
                Math.Max(0, w - scenario.SafeInsetLeading - scenario.SafeInsetTrailing),
                height);
        }
        // The floating keyboard uses 55% of the width, up to 360, and 30% of the height, up to
        // 280. It is placed 24 in from the lower right corner. Example: w=390, h=844 → 214.5 ×
        // 253.2 at x=151.5.
        double fw = Math.Min(w * 0.55, 360), fh = Math.Min(h * 0.3, 280);
        // The upper bound is never below zero or the leading inset, so Clamp's range stays valid
        // even when the leading inset is larger than w − fw.
        double x = Math.Clamp(w - fw - 24, scenario.SafeInsetLeading, Math.Max(scenario.SafeInsetLeading, Math.Max(0, w - fw)));
        double y = Math.Max(scenario.SafeInsetTop, h - scenario.SafeInsetBottom - fh - 24);
        return new MobileLayoutRect(x, y, fw, fh);
    }

    /// <summary>Friendly label of the current Dynamic Type token (CurrentTextScaleLabel).</summary>
    public string CurrentTextScaleLabel =>
        TextScaleChoices.FirstOrDefault(c => c.Token == Session.EditingScenario.TextScaleToken).Label ?? "Default";

    public void MoveFloatingKeyboard(double x, double y)
    {
        var scenario = Session.EditingScenario;
        if (scenario.KeyboardClassification != MobileKeyboardClassification.Floating ||
            scenario.KeyboardWidth <= 0 || scenario.KeyboardHeight <= 0)
        {
            return;
        }
        // The keyboard is kept fully inside the viewport. When the keyboard is larger than the
        // viewport, the upper bound is floored at 0 so Clamp's range stays valid.
        scenario.KeyboardX = Math.Clamp(x, 0, Math.Max(0, scenario.ViewportWidth - scenario.KeyboardWidth));
        scenario.KeyboardY = Math.Clamp(y, 0, Math.Max(0, scenario.ViewportHeight - scenario.KeyboardHeight));
        NotifyScenarioChanged();
    }

    // ── File ▸ Orientation ──────────────────────────────────────

    /// <summary>
    /// Sets the scenario's orientation ("Portrait"/"Landscape"). A preset with a snapshot for
    /// the requested orientation swaps to that snapshot's evidence-backed geometry; a preset
    /// without one leaves the scenario unchanged. Without a preset (custom mode) the scenario's
    /// geometry is rotated manually.
    /// </summary>
    public bool SetOrientation(string orientationLabel)
    {
        var scenario = Session.EditingScenario;
        // Checks both the exact label and IsLandscape, so a landscape request is a no-op whenever
        // the geometry already reads as landscape.
        if (scenario.OrientationLabel.Equals(orientationLabel, StringComparison.OrdinalIgnoreCase)
            || orientationLabel.Equals("Landscape", StringComparison.OrdinalIgnoreCase) && IsLandscape)
            return false;

        if (scenario.PresetId is not null
            && MobileDesignerScenarioPresets.Find(scenario.PresetId) is { } preset)
        {
            // A device preset dispatches uniformly to its snapshot for either orientation —
            // portrait and landscape are both catalogue evidence, so there is no
            // geometry-rotation path for presets.
            var snapshot = preset.SnapshotFor(orientationLabel);
            // Returns false with the scenario untouched when the preset has no snapshot for that
            // orientation.
            if (snapshot is null) return false;

            string? keyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
            // A plain orientation flip returns the device to its clear Home Screen — any applied
            // catalogue window mode belonged to the previous orientation's variant.
            MobileDesignerScenarioPresets.ApplyTo(scenario, snapshot);
            ApplyPreviewOptions(scenario);
            _appliedWindowMode = "";
            if (keyboardLabel is not null) SetKeyboardModeFriendly(keyboardLabel);
            // The call here is unconditional, even after SetKeyboardModeFriendly may already have
            // notified, so the view sees the new snapshot every time.
            NotifyScenarioChanged();
            return true;
        }

        // Custom scenario: manual rotation is the fallback, and an orientation that is already
        // the horizontal one — whatever its own dimensions — is a no-op.
        bool isLandscape = IsLandscape;
        // This is a substring test, so any label containing "Landscape" counts as landscape, and
        // everything else counts as portrait.
        if (orientationLabel.Contains("Landscape", StringComparison.OrdinalIgnoreCase) == isLandscape)
            return false;
        RotateEditingOrientation();
        return true;
    }

    // ── Frame row ──────────────────────────────────────────────

    public void SetCustomDimensions(double width, double height)
    {
        var scenario = Session.EditingScenario;
        // Each dimension is clamped to 0 through 4096. An unchanged result returns early, so the
        // preset identity is kept.
        double clampedW = Math.Clamp(width, 0, 4096), clampedH = Math.Clamp(height, 0, 4096);
        if (scenario.ViewportWidth == clampedW && scenario.ViewportHeight == clampedH) return;
        BecomeCustom();
        scenario.ViewportWidth = clampedW;
        scenario.ViewportHeight = clampedH;
        NotifyScenarioChanged();
    }

    // ── Safe insets + keyboard rows ────────────────────────────

    public void SetSafeInsets(double top, double leading, double bottom, double trailing)
    {
        var scenario = Session.EditingScenario;
        // Negative insets become 0. Only an actual change drops the preset identity.
        double t = Math.Max(0, top), l = Math.Max(0, leading), b = Math.Max(0, bottom), r = Math.Max(0, trailing);
        if (scenario.SafeInsetTop == t && scenario.SafeInsetLeading == l
            && scenario.SafeInsetBottom == b && scenario.SafeInsetTrailing == r) return;
        BecomeCustom();
        scenario.SafeInsetTop = t;
        scenario.SafeInsetLeading = l;
        scenario.SafeInsetBottom = b;
        scenario.SafeInsetTrailing = r;
        NotifyScenarioChanged();
    }

    public void SetKeyboard(MobileKeyboardClassification classification, double x, double y,
        double width, double height)
    {
        var scenario = Session.EditingScenario;
        // Under None every coordinate is forced to 0, so a hidden keyboard always compares equal
        // to the reset state.
        double cx = 0, cy = 0, cw = 0, ch = 0;
        if (classification != MobileKeyboardClassification.None)
        {
            cx = Math.Max(0, x);
            cy = Math.Max(0, y);
            cw = Math.Max(0, width);
            ch = Math.Max(0, height);
        }
        if (scenario.KeyboardClassification == classification && scenario.KeyboardX == cx
            && scenario.KeyboardY == cy && scenario.KeyboardWidth == cw
            && scenario.KeyboardHeight == ch) return;
        BecomeCustom();
        scenario.KeyboardClassification = classification;
        scenario.KeyboardX = cx;
        scenario.KeyboardY = cy;
        scenario.KeyboardWidth = cw;
        scenario.KeyboardHeight = ch;
        NotifyScenarioChanged();
    }

    // ── Appearance row ────────────────────────────────────────

    public void SetTextScaleToken(string token)
    {
        var scenario = Session.EditingScenario;
        // A null token is stored as empty. It is also remembered, so later preset applications
        // re-impose it.
        string normalised = token ?? string.Empty;
        if (scenario.TextScaleToken == normalised) return;
        _previewTextScaleToken = normalised;
        scenario.TextScaleToken = normalised;
        NotifyScenarioChanged();
    }

    /// <summary>Sets the scenario direction, swapping the leading/trailing safe insets when a
    /// navigation bar is placed.</summary>
    private static void ApplyDirection(MobileDesignerScenario scenario, MobileLayoutDirection direction)
    {
        // Leading and trailing insets are swapped only when a navigation bar is placed and the
        // direction really changes. Calling this twice with the same direction does not swap
        // twice.
        if (scenario.Direction != direction && scenario.NavigationBarPlacement != MobileNavigationBarPlacement.None)
        {
            (scenario.SafeInsetLeading, scenario.SafeInsetTrailing) =
                (scenario.SafeInsetTrailing, scenario.SafeInsetLeading);
        }
        scenario.Direction = direction;
    }

    public void SetDirection(MobileLayoutDirection direction)
    {
        var scenario = Session.EditingScenario;
        if (scenario.Direction == direction) return;
        _previewDirection = direction;
        ApplyDirection(scenario, direction);
        NotifyScenarioChanged();
    }

    public void SetDarkMode(bool isDark)
    {
        // Always notifies, even when the value is unchanged, and it does not drop the preset
        // identity.
        Session.EditingScenario.IsDarkMode = isDark;
        NotifyScenarioChanged();
    }

    // ── Areas row ──────────────────────────────────────────────

    public void SetSystemExclusions(IReadOnlyList<MobileLayoutRect> exclusions)
    {
        var normalised = (exclusions ?? Array.Empty<MobileLayoutRect>()).ToList();
        var scenario = Session.EditingScenario;
        // The Count check short-circuits the element-by-element SequenceEqual. A null input is
        // treated as an empty list.
        if (scenario.SystemExclusions.Count == normalised.Count
            && scenario.SystemExclusions.SequenceEqual(normalised)) return;
        BecomeCustom();
        scenario.SystemExclusions.Clear();
        foreach (var rect in normalised) scenario.SystemExclusions.Add(rect);
        NotifyScenarioChanged();
    }

    // ── Zoom (design-toolbar) ──

    /// <summary>null = Fit (shrink-to-fit, the default).</summary>
    public double? ZoomPercent => Session.ZoomPercent;
    public string CurrentZoomLabel =>
        ZoomChoices.FirstOrDefault(choice => choice.Percent == Session.ZoomPercent).Label ?? "Fit";

    public void SetZoom(double? percent)
    {
        // Manual zoom is clamped to 25–200%, and null means Fit. Example: 300 → 200.
        double? normalised = percent.HasValue ? Math.Clamp(percent.Value, 25, 200) : null;
        if (Session.ZoomPercent == normalised) return;
        Session.ZoomPercent = normalised;
        OnPropertyChanged(nameof(ZoomPercent));
        OnPropertyChanged(nameof(CurrentZoomLabel));
        ScenarioChanged?.Invoke();
    }

    /// <summary>The device→pixel scale the view uses: manual zoom wins; otherwise shrink-to-fit
    /// (never above 1:1).</summary>
    public static double ComputeDisplayScale(
        double availableWidth, double availableHeight,
        double deviceWidth, double deviceHeight, double? percent)
    {
        // Manual zoom ignores the available space. Example: 150 → 1.5.
        if (percent is { } manual) return manual / 100.0;
        // Zero or negative sizes give 1:1, which avoids division by zero and negative scales.
        if (deviceWidth <= 0 || deviceHeight <= 0 || availableWidth <= 0 || availableHeight <= 0)
            return 1.0;
        // Example: an area of 600×800 with a device of 390×844 → min(1.538, 0.948) = 0.948.
        return Math.Min(1.0, Math.Min(availableWidth / deviceWidth, availableHeight / deviceHeight));
    }

    /// <summary>Custom scenarios need no extra bookkeeping; preset scenarios lose preset identity
    /// once their geometry is hand-edited.</summary>
    private MobileDesignerScenario BecomeCustom()
    {
        var scenario = Session.EditingScenario;
        if (scenario.PresetId is null) return scenario;
        scenario.PresetId = null;
        scenario.DisplayName = "Custom";
        return scenario;
    }

    /// <summary>Raises the property notifications the view observes after a scenario change.
    /// Does NOT touch the undo journal: scenario edits are design-variant state that must not
    /// land in code undo history.</summary>
    private void NotifyScenarioChanged()
    {
        OnPropertyChanged(nameof(EditingScenario));
        OnPropertyChanged(nameof(IsLandscape));
        OnPropertyChanged(nameof(IsKeyboardShown));
        OnPropertyChanged(nameof(KeyboardPreviewLabel));
        OnPropertyChanged(nameof(CurrentKeyboardLabel));
        ScenarioChanged?.Invoke();
    }

    public bool SelectControlFromNotice(int noticeIndex)
    {
        // An out-of-range index or a notice without a control returns false and does not change
        // the selection.
        if (noticeIndex < 0 || noticeIndex >= CurrentNotices.Count) return false;
        return CurrentNotices[noticeIndex].ControlId is { } id && SelectControl(id);
    }

    private void RefreshNotices()
    {
        if (_lastArrangement is null || _document is null)
        {
            CurrentNotices = Array.Empty<MobileDesignerNoticeText>();
            return;
        }
        // Duplicate layout diagnostics with the same code and control collapse to the first one.
        // Measurement notices are appended after them without de-duplication.
        CurrentNotices = _lastArrangement.Diagnostics
            .DistinctBy(notice => (notice.Code, notice.ControlId))
            .Select(notice => new MobileDesignerNoticeText(DescribeLayoutNotice(notice), notice.ControlId))
            .Concat(Measurements.Notices.Select(notice => new MobileDesignerNoticeText(notice.Item2, notice.Item1)))
            .ToArray();
    }

    internal bool BeginSizingPreview()
    {
        // Returns false while a sizing preview is already open, so an existing preview copy is
        // never replaced.
        if (_document is null || _previewDocument is not null)
            return false;
        _previewDocument = _document.DeepClone();
        return true;
    }
}
