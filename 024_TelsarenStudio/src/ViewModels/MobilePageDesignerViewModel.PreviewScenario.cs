/*
 * Drives the mobile designer's preview scenario: device presets, window modes, orientation,
 * keyboard, safe insets, exclusions, text scale, direction and zoom, all written into the single
 * Session.EditingScenario object. Preset-backed changes copy a stored snapshot in through
 * MobileDesignerScenarioPresets.ApplyTo and then re-apply the remembered text-scale and direction
 * choices. Hand edits of geometry call BecomeCustom, which drops the preset identity. Keyboard
 * rectangles come from the current snapshot via CurrentSnapshot when one exists, otherwise from
 * DeriveKeyboardRectangle. Most mutators end in NotifyScenarioChanged. The file also rebuilds the
 * notice list and keeps a cloned document for live width sizing.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    // Round-trips through the exact rotated snapshot of the device's other known
    // orientation so the label, width/height, safe area, exclusions AND keyboard
    // rectangle all rotate together — never just the width (RPT-0020 F-10).
    public void RotateEditingOrientation()
    {
        // A scenario still tied to a known preset rotates by loading that preset's snapshot for
        // the other orientation through SetOrientation. SetOrientation's preset branch never calls
        // back here, so the two methods cannot loop.
        var scenario = Session.EditingScenario;
        if (scenario.PresetId is { } presetId &&
            MobileDesignerScenarioPresets.Find(presetId) is { } preset)
        {
            SetOrientation(IsLandscape ? "Portrait" : "Landscape");
            return;
        }
        // Custom scenarios are rotated by hand. The old dimensions are captured first because the
        // viewport is only swapped at the end, and RotateRect measures against these copies.
        var oldWidth = scenario.ViewportWidth;
        var oldHeight = scenario.ViewportHeight;
        MobileLayoutRect RotateRect(MobileLayoutRect rect)
        {
            // Maps a rectangle into the rotated viewport. The new X is the distance from the
            // rectangle's bottom edge to the old bottom, the new Y is its old X, and width and
            // height trade places. Example: in a 400x800 viewport, (10, 700, 380, 100) becomes (0,
            // 10, 100, 380).
            var rotated = new MobileLayoutRect(
                oldHeight - rect.Y - rect.Height, rect.X, rect.Height, rect.Width);
            // The result is clipped to the rotated viewport, whose width is oldHeight and height
            // is oldWidth. A rectangle lying wholly outside ends with zero width or height rather
            // than a negative size.
            var x0 = Math.Max(0, rotated.X);
            var y0 = Math.Max(0, rotated.Y);
            var x1 = Math.Min(oldHeight, rotated.X + rotated.Width);
            var y1 = Math.Min(oldWidth, rotated.Y + rotated.Height);
            return new MobileLayoutRect(
                x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
        }
        (scenario.SafeInsetTop, scenario.SafeInsetLeading,
         scenario.SafeInsetBottom, scenario.SafeInsetTrailing) =
            (scenario.SafeInsetLeading, scenario.SafeInsetBottom,
             scenario.SafeInsetTrailing, scenario.SafeInsetTop);
        // The safe insets were already turned the same way as RotateRect: old bottom becomes
        // leading, old leading becomes top, and so on. Each exclusion rectangle is now rewritten
        // in place.
        for (var i = 0; i < scenario.SystemExclusions.Count; i++)
            scenario.SystemExclusions[i] = RotateRect(scenario.SystemExclusions[i]);
        // Keyboards with no classification or no height are left as they are.
        if (scenario.KeyboardClassification != MobileKeyboardClassification.NotPresented &&
            scenario.KeyboardHeight > 0)
        {
            // A docked keyboard is re-anchored instead of rotated, using the insets swapped above.
            // It spans the new width between the leading and trailing insets and sits on the new
            // bottom inset, with its height capped by the room above that inset. Example: 400x800
            // with a 300-high keyboard and a new bottom inset of 0 gives height 300 and Y = 400 -
            // 300 = 100.
            if (scenario.KeyboardClassification == MobileKeyboardClassification.Docked)
            {
                var newHeight = Math.Min(scenario.KeyboardHeight,
                    Math.Max(0, oldWidth - scenario.SafeInsetBottom));
                scenario.KeyboardX = scenario.SafeInsetLeading;
                scenario.KeyboardWidth = Math.Max(0,
                    oldHeight - scenario.SafeInsetLeading - scenario.SafeInsetTrailing);
                scenario.KeyboardY = Math.Max(0, oldWidth - scenario.SafeInsetBottom) - newHeight;
                scenario.KeyboardHeight = newHeight;
            }
            else
            {
                // A floating keyboard is rotated and clipped the same way as an exclusion.
                var rotated = RotateRect(new MobileLayoutRect(
                    scenario.KeyboardX, scenario.KeyboardY,
                    scenario.KeyboardWidth, scenario.KeyboardHeight));
                scenario.KeyboardX = rotated.X;
                scenario.KeyboardY = rotated.Y;
                scenario.KeyboardWidth = rotated.Width;
                scenario.KeyboardHeight = rotated.Height;
            }
        }
        // The viewport swap comes last, and IsLandscape is read only after it, so the label
        // follows the swapped state.
        scenario.ViewportWidth = oldHeight;
        scenario.ViewportHeight = oldWidth;
        scenario.OrientationLabel = IsLandscape ? "Landscape" : "Portrait";
        // Only EditingScenario and IsLandscape are raised here, not the full NotifyScenarioChanged
        // set; rotation never changes the keyboard classification.
        OnPropertyChanged(nameof(EditingScenario));
        OnPropertyChanged(nameof(IsLandscape));
        ScenarioChanged?.Invoke();
    }

    /// <summary>
    /// Builds a detached view model for previewing. It has a throwaway source file named Preview,
    /// its own UndoManager, and a new scenario object filled field by field from the current one.
    /// Later edits to the copy therefore do not write into this view model's scenario instance.
    /// </summary>
    internal MobilePageDesignerViewModel CreatePreviewScenarioOwner()
    {
        var source = EditingScenario;
        var owner = new MobilePageDesignerViewModel(new SourceFile { Name = "Preview", Kind = SourceKind.MobilePage }, null, new UndoManager(), null);
        owner.Session.EditingScenario = new Telsaren.Studio.Models.MobileDesigner.MobileDesignerScenario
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
        // Exclusion rectangles are appended to the new scenario's own collection rather than
        // sharing the source list. The private preview state is copied so keyboard, window-mode,
        // text-scale and direction choices behave the same in the copy.
        owner.EditingScenario.SystemExclusions.AddRange(source.SystemExclusions);
        owner._appliedWindowMode = _appliedWindowMode;
        owner._keyboardPreviewLabel = _keyboardPreviewLabel;
        owner._previewTextScaleToken = _previewTextScaleToken;
        owner._previewDirection = _previewDirection;
        return owner;
    }

    public static IReadOnlyList<MobileDesignerScenarioPreset> AvailablePresets =>
        MobileDesignerScenarioPresets.DeviceCatalogue;

    public bool ApplyPreset(string presetId)
    {
        // Returns false for an unknown preset id and leaves the scenario untouched.
        var preset = MobileDesignerScenarioPresets.Find(presetId);
        if (preset is null) return false;
        var scenario = Session.EditingScenario;
        // The keyboard label is captured before ApplyTo overwrites the scenario, so a keyboard
        // that was showing can be brought back afterwards in the new device's geometry.
        string? previousKeyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
        MobileDesignerScenarioPresets.ApplyTo(scenario, preset.InitialSnapshot);
        // Preview options are re-applied after ApplyTo so the user's text scale and direction
        // survive a device switch. ApplyDirection may swap the snapshot's leading and trailing
        // insets.
        ApplyPreviewOptions(scenario);
        scenario.PresetId = preset.PresetId;
        scenario.DisplayName = preset.DisplayName;
        scenario.IsQualifiedCapture = preset.IsQualified;
        // Presets are the uncaptured interactive/edit layout. When a keyboard
        // is added, use the preset's typical keyboard size rather than the
        // arbitrary viewport-derived rectangle; exactly captured keyboard
        // snapshots remain unchanged.
        scenario.KeyboardClassification = MobileKeyboardClassification.NotPresented;
        scenario.KeyboardX = scenario.KeyboardY = scenario.KeyboardWidth = scenario.KeyboardHeight = 0d;
        // Clearing the window mode makes CurrentSnapshot fall back to the new preset's orientation
        // or initial snapshot.
        _appliedWindowMode = "";
        // SetKeyboardModeFriendly restores the keyboard from the new preset's snapshot or a
        // derived rectangle, and when that changes the keyboard it raises the notifications
        // itself.
        if (previousKeyboardLabel is not null)
            SetKeyboardModeFriendly(previousKeyboardLabel);
        else
            NotifyScenarioChanged();
        // Raised only on success, and only here, not by ApplyWindowMode.
        DevicePresetApplied?.Invoke(preset.PresetId);
        return true;
    }

    public bool ApplyWindowMode(string presetId, string modeName)
    {
        // Fails when either the preset or its named mode is unknown. A non-null mode implies the
        // preset was found, which preset! below relies on.
        var preset = MobileDesignerScenarioPresets.Find(presetId);
        var mode = preset?.WindowModeFor(modeName);
        if (mode is null) return false;
        var scenario = Session.EditingScenario;
        string? previousKeyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
        MobileDesignerScenarioPresets.ApplyTo(scenario, mode.Snapshot);
        ApplyPreviewOptions(scenario);
        scenario.PresetId = preset!.PresetId;
        scenario.DisplayName = preset.DisplayName;
        // Window-mode snapshots are always marked as qualified captures, whereas ApplyPreset
        // copies the preset's own flag. The mode name is stored so CurrentSnapshot takes keyboard
        // rectangles from this mode.
        scenario.IsQualifiedCapture = true;
        scenario.KeyboardClassification = MobileKeyboardClassification.NotPresented;
        scenario.KeyboardX = scenario.KeyboardY = scenario.KeyboardWidth = scenario.KeyboardHeight = 0d;
        _appliedWindowMode = mode.ModeName;
        if (previousKeyboardLabel is not null)
            SetKeyboardModeFriendly(previousKeyboardLabel);
        else
            NotifyScenarioChanged();
        return true;
    }

    public string AppliedWindowMode => _appliedWindowMode;

    public void SetKeyboardMode(MobileKeyboardClassification classification)
    {
        var scenario = Session.EditingScenario;
        // Removing the keyboard goes through SetKeyboard, which calls BecomeCustom, so it also
        // detaches the scenario from its preset.
        if (classification == MobileKeyboardClassification.NotPresented)
        {
            SetKeyboard(classification, 0, 0, 0, 0);
            return;
        }

        // Prefers the snapshot's stored rectangle for the requested kind; this path keeps the
        // preset.
        var stored = classification == MobileKeyboardClassification.Docked
            ? CurrentSnapshot?.DockedKeyboard
            : CurrentSnapshot?.FloatingKeyboard;
        if (stored is { } rect)
        {
            scenario.KeyboardClassification = classification;
            scenario.KeyboardX = rect.X;
            scenario.KeyboardY = rect.Y;
            scenario.KeyboardWidth = rect.Width;
            scenario.KeyboardHeight = rect.Height;
            NotifyScenarioChanged();
        }
        else
        {
            // Without a stored rectangle, the current keyboard rectangle is reused under the new
            // classification, and SetKeyboard makes the scenario custom.
            SetKeyboard(classification, scenario.KeyboardX, scenario.KeyboardY,
                scenario.KeyboardWidth, scenario.KeyboardHeight);
        }
    }

    private MobileDesignerScenarioSnapshot? CurrentSnapshot
    {
        get
        {
            // Picks the stored snapshot that keyboard rectangles come from. It is null when the
            // scenario has no preset or an unknown one, and the applied window mode's snapshot
            // when that mode still exists. Otherwise it is the snapshot for the current
            // orientation label, falling back to the preset's initial snapshot.
            var scenario = Session.EditingScenario;
            if (scenario.PresetId is not { } presetId ||
                MobileDesignerScenarioPresets.Find(presetId) is not { } preset)
            {
                return null;
            }

            if (_appliedWindowMode.Length > 0 &&
                preset.WindowModeFor(_appliedWindowMode) is { } mode)
            {
                return mode.Snapshot;
            }

            return preset.SnapshotFor(scenario.OrientationLabel) ?? preset.InitialSnapshot;
        }
    }

    public string CurrentKeyboardLabel
    {
        get
        {
            // When no choice matches the classification, the default element's Label is null and
            // the text falls back to No keyboard.
            var classification = Session.EditingScenario.KeyboardClassification;
            return KeyboardChoices.FirstOrDefault(choice => choice.Classification == classification).Label
                   ?? "No keyboard";
        }
    }

    private void ApplyPreviewOptions(Telsaren.Studio.Models.MobileDesigner.MobileDesignerScenario scenario)
    {
        // Only options the user has set are applied; a null token or direction leaves the
        // snapshot's value.
        if (_previewTextScaleToken is not null) scenario.TextScaleToken = _previewTextScaleToken;
        if (_previewDirection is { } direction) ApplyDirection(scenario, direction);
    }

    public bool IsKeyboardShown =>
        EditingScenario.KeyboardClassification != MobileKeyboardClassification.NotPresented;

    /// <summary>
    /// While the keyboard is hidden, this returns the remembered style label, which may be null if
    /// none has been chosen.
    /// </summary>
    public string? KeyboardPreviewLabel => IsKeyboardShown ? CurrentKeyboardLabel : _keyboardPreviewLabel;

    public void SetKeyboardShown(bool shown)
    {
        // No-op when already in the requested state. The current label is remembered first, so
        // hiding and then showing again restores the same keyboard style.
        if (shown == IsKeyboardShown) return;
        var label = KeyboardPreviewLabel;
        _keyboardPreviewLabel = label;
        SetKeyboardModeFriendly(shown ? label! : "No keyboard");
    }

    public void SetKeyboardPreviewMode(string label)
    {
        // Only the two exact style labels are accepted; anything else, including No keyboard, is
        // ignored.
        if (label is not ("Docked keyboard" or "Floating keyboard")) return;
        if (KeyboardPreviewLabel == label) return;
        _keyboardPreviewLabel = label;
        // With the keyboard hidden, only the remembered style changes, and ScenarioChanged is
        // raised without touching the scenario. The choice is then used the next time the keyboard
        // is shown.
        if (IsKeyboardShown)
            SetKeyboardModeFriendly(label);
        else
            ScenarioChanged?.Invoke();
    }

    // Display labels and executable values are separate; no command parses a
    // template label to recover the stored enum.
    public bool SetKeyboardModeFriendly(string label)
    {
        // Labels are matched ordinally, so case must agree. An unknown label leaves everything
        // unchanged and returns false.
        var choice = KeyboardChoices.FirstOrDefault(candidate => candidate.Label.Equals(label, StringComparison.Ordinal));
        if (choice.Label is null) return false;
        var scenario = Session.EditingScenario;
        // The conditional operator binds more loosely than ??, so an absent keyboard always gets
        // the zero rectangle. The other kinds try the current snapshot's stored rectangle and only
        // then one derived from the viewport.
        var rect = choice.Classification == MobileKeyboardClassification.NotPresented
            ? new MobileLayoutRect(0, 0, 0, 0)
            : (choice.Classification == MobileKeyboardClassification.Docked
                ? CurrentSnapshot?.DockedKeyboard
                : CurrentSnapshot?.FloatingKeyboard)
            ?? DeriveKeyboardRectangle(choice.Classification);
        // Only real keyboard styles are remembered, so hiding does not overwrite the style to
        // restore.
        if (choice.Classification != MobileKeyboardClassification.NotPresented)
            _keyboardPreviewLabel = choice.Label;
        // An identical result returns true without raising notifications.
        if (scenario.KeyboardClassification == choice.Classification &&
            scenario.KeyboardX == rect.X && scenario.KeyboardY == rect.Y &&
            scenario.KeyboardWidth == rect.Width && scenario.KeyboardHeight == rect.Height)
        {
            return true;
        }
        // A known keyboard preset is still an uncaptured scenario. It may reveal
        // window-mode chips, but it must not become qualified capture evidence.
        scenario.KeyboardClassification = choice.Classification;
        // Unlike SetKeyboard, this path never calls BecomeCustom, so the preset id and display
        // name stay.
        scenario.KeyboardX = rect.X;
        scenario.KeyboardY = rect.Y;
        scenario.KeyboardWidth = rect.Width;
        scenario.KeyboardHeight = rect.Height;
        NotifyScenarioChanged();
        return true;
    }

    // No snapshot for this orientation (a standalone device preset): derive a
    // sensible rectangle from the current viewport rather than reusing portrait
    // coordinates in a landscape viewport.
    internal MobileLayoutRect DeriveKeyboardRectangle(MobileKeyboardClassification classification)
    {
        var scenario = Session.EditingScenario;
        // Negative viewport sizes are treated as zero.
        var viewportWidth = Math.Max(0, scenario.ViewportWidth);
        var viewportHeight = Math.Max(0, scenario.ViewportHeight);
        // A docked keyboard takes 36% of the viewport height, held between 120 and 430, spans the
        // width between the side insets and rests on the bottom inset. Example: 400x800 with
        // bottom inset 34 gives height 288 and Y = 800 - 34 - 288 = 478. A 200-high viewport with
        // no bottom inset gets the 120 minimum at Y = 80.
        if (classification == MobileKeyboardClassification.Docked)
        {
            var height = Math.Clamp(viewportHeight * 0.36, 120d, 430d);
            var width = Math.Max(0, viewportWidth - scenario.SafeInsetLeading - scenario.SafeInsetTrailing);
            return new MobileLayoutRect(
                scenario.SafeInsetLeading,
                Math.Max(0, viewportHeight - scenario.SafeInsetBottom - height),
                width,
                height);
        }
        // A floating keyboard takes 55% of the width up to 360 and 30% of the height up to 280. It
        // sits 24 in from the trailing side and 24 above the bottom inset, but never left of the
        // leading inset nor above the top inset. Example: 400x800 with top 47, bottom 34 and
        // leading 0 gives 220x240 at (156, 502).
        var floatingWidth = Math.Min(viewportWidth * 0.55, 360d);
        var floatingHeight = Math.Min(viewportHeight * 0.3, 280d);
        // The upper bound is raised to at least the leading inset because Math.Clamp throws when
        // its minimum exceeds its maximum.
        var x = Math.Clamp(viewportWidth - floatingWidth - 24, scenario.SafeInsetLeading,
            Math.Max(scenario.SafeInsetLeading, Math.Max(0, viewportWidth - floatingWidth)));
        var y = Math.Max(scenario.SafeInsetTop, viewportHeight - scenario.SafeInsetBottom - floatingHeight - 24);
        return new MobileLayoutRect(x, y, floatingWidth, floatingHeight);
    }

    /// <summary>
    /// An unmatched token shows Default.
    /// </summary>
    public string CurrentTextScaleLabel => TextScaleChoices.FirstOrDefault(
        choice => choice.Token == Session.EditingScenario.TextScaleToken).Label ?? "Default";

    // A floating keyboard is movable within the viewport: clamping is
    // automatic (never an error).
    public void MoveFloatingKeyboard(double x, double y)
    {
        var scenario = Session.EditingScenario;
        // Only a floating keyboard with a positive size can be moved; other states ignore the
        // call.
        if (scenario.KeyboardClassification != MobileKeyboardClassification.Floating ||
            scenario.KeyboardWidth <= 0 || scenario.KeyboardHeight <= 0)
        {
            return;
        }
        // The position is clamped to the full viewport, not the safe area, so the whole keyboard
        // stays inside it. Example: viewport width 400 and keyboard width 220 allow X from 0 to
        // 180, so a request of 300 lands at 180.
        scenario.KeyboardX = Math.Clamp(x, 0, Math.Max(0, scenario.ViewportWidth - scenario.KeyboardWidth));
        scenario.KeyboardY = Math.Clamp(y, 0, Math.Max(0, scenario.ViewportHeight - scenario.KeyboardHeight));
        NotifyScenarioChanged();
    }

    public bool SetOrientation(string orientationLabel)
    {
        var scenario = Session.EditingScenario;
        // Returns false without change when the label already matches, ignoring case, or when
        // Landscape is asked for while the viewport is already landscape.
        if (scenario.OrientationLabel.Equals(orientationLabel, StringComparison.OrdinalIgnoreCase) ||
            (orientationLabel.Equals("Landscape", StringComparison.OrdinalIgnoreCase) && IsLandscape))
        {
            return false;
        }
        if (scenario.PresetId is { } presetId &&
            MobileDesignerScenarioPresets.Find(presetId) is { } preset)
        {
            // A preset scenario switches to that preset's stored snapshot for the requested label.
            // It fails when the preset has none, leaving the scenario as it was.
            var snapshot = preset.SnapshotFor(orientationLabel);
            if (snapshot is null) return false;
            string? previousKeyboardLabel = IsKeyboardShown ? KeyboardPreviewLabel : null;
            MobileDesignerScenarioPresets.ApplyTo(scenario, snapshot);
            ApplyPreviewOptions(scenario);
            // Clears the window mode so keyboard rectangles come from the orientation snapshot.
            // The keyboard shown before is restored in that snapshot's geometry.
            _appliedWindowMode = "";
            if (previousKeyboardLabel is not null)
                SetKeyboardModeFriendly(previousKeyboardLabel);
            // Notification runs unconditionally here, so the orientation change is announced even
            // when no keyboard was restored.
            NotifyScenarioChanged();
            return true;
        }

        // Custom scenarios only know portrait versus landscape. Any label containing Landscape
        // counts as landscape and everything else as portrait, and rotation happens only when that
        // differs from the current state.
        var shouldBeLandscape = orientationLabel.Contains("Landscape", StringComparison.OrdinalIgnoreCase);
        if (shouldBeLandscape == IsLandscape) return false;
        RotateEditingOrientation();
        return true;
    }

    // Setting explicit dimensions leaves any device preset: the scenario becomes a
    // custom display size.
    public void SetCustomDimensions(double width, double height)
    {
        var scenario = Session.EditingScenario;
        // Each side is clamped to 0 through 4096, and an unchanged size returns early and keeps
        // any preset. Safe insets, exclusions and the keyboard are not adjusted to the new size.
        var w = Math.Clamp(width, 0, 4096);
        var h = Math.Clamp(height, 0, 4096);
        if (scenario.ViewportWidth == w && scenario.ViewportHeight == h) return;
        BecomeCustom();
        scenario.ViewportWidth = w;
        scenario.ViewportHeight = h;
        NotifyScenarioChanged();
    }

    public void SetSafeInsets(double top, double leading, double bottom, double trailing)
    {
        var scenario = Session.EditingScenario;
        // Negative insets become zero; equal values return early without leaving the preset.
        var t = Math.Max(0, top);
        var l = Math.Max(0, leading);
        var b = Math.Max(0, bottom);
        var tr = Math.Max(0, trailing);
        if (scenario.SafeInsetTop == t && scenario.SafeInsetLeading == l &&
            scenario.SafeInsetBottom == b && scenario.SafeInsetTrailing == tr)
        {
            return;
        }
        BecomeCustom();
        scenario.SafeInsetTop = t;
        scenario.SafeInsetLeading = l;
        scenario.SafeInsetBottom = b;
        scenario.SafeInsetTrailing = tr;
        NotifyScenarioChanged();
    }

    public void SetKeyboard(MobileKeyboardClassification classification, double x, double y, double width, double height)
    {
        var scenario = Session.EditingScenario;
        var cx = 0d; var cy = 0d; var cw = 0d; var ch = 0d;
        // For NotPresented the rectangle is forced to zeros whatever was passed. Otherwise
        // negative values become zero, with no bound against the viewport.
        if (classification != MobileKeyboardClassification.NotPresented)
        {
            cx = Math.Max(0, x);
            cy = Math.Max(0, y);
            cw = Math.Max(0, width);
            ch = Math.Max(0, height);
        }
        if (scenario.KeyboardClassification == classification &&
            scenario.KeyboardX == cx && scenario.KeyboardY == cy &&
            scenario.KeyboardWidth == cw && scenario.KeyboardHeight == ch)
        {
            return;
        }
        // Any real change detaches the scenario from its preset.
        BecomeCustom();
        scenario.KeyboardClassification = classification;
        scenario.KeyboardX = cx;
        scenario.KeyboardY = cy;
        scenario.KeyboardWidth = cw;
        scenario.KeyboardHeight = ch;
        NotifyScenarioChanged();
    }

    public void SetTextScaleToken(string token)
    {
        // A null token is stored as an empty string.
        var canonical = token ?? "";
        var scenario = Session.EditingScenario;
        if (scenario.TextScaleToken == canonical) return;
        // The token is remembered as a preview option, so ApplyPreviewOptions re-applies it after
        // preset, window-mode and orientation snapshots are loaded. Text scale does not make the
        // scenario custom.
        _previewTextScaleToken = canonical;
        scenario.TextScaleToken = canonical;
        NotifyScenarioChanged();
    }

    private static void ApplyDirection(Telsaren.Studio.Models.MobileDesigner.MobileDesignerScenario scenario, MobileLayoutDirection direction)
    {
        // Leading and trailing insets trade places only when the direction actually changes and
        // the navigation bar placement is something other than None.
        if (scenario.Direction != direction && scenario.NavigationBarPlacement != MobileNavigationBarPlacement.None)
            (scenario.SafeInsetLeading, scenario.SafeInsetTrailing) = (scenario.SafeInsetTrailing, scenario.SafeInsetLeading);
        scenario.Direction = direction;
    }

    public void SetDirection(MobileLayoutDirection direction)
    {
        var scenario = Session.EditingScenario;
        if (scenario.Direction == direction) return;
        // Also remembered for ApplyPreviewOptions; like text scale, it keeps the preset.
        _previewDirection = direction;
        ApplyDirection(scenario, direction);
        NotifyScenarioChanged();
    }

    public void SetDarkMode(bool isDark)
    {
        // Always notifies, even when the value is unchanged. Dark mode is neither remembered as a
        // preview option nor treated as leaving the preset.
        Session.EditingScenario.IsDarkMode = isDark;
        NotifyScenarioChanged();
    }

    public void SetSystemExclusions(IReadOnlyList<MobileLayoutRect> exclusions)
    {
        // A null list is treated as empty. The count test short-circuits SequenceEqual, and an
        // equal sequence returns early and keeps the preset.
        var normalized = (exclusions ?? Array.Empty<MobileLayoutRect>()).ToList();
        var scenario = Session.EditingScenario;
        if (scenario.SystemExclusions.Count == normalized.Count &&
            scenario.SystemExclusions.SequenceEqual(normalized))
        {
            return;
        }
        BecomeCustom();
        scenario.SystemExclusions.Clear();
        foreach (var rect in normalized)
            scenario.SystemExclusions.Add(rect);
        NotifyScenarioChanged();
    }

    // Presentation-only authoring zoom: the session value the canvas reads back.
    // It never touches the scenario/document, so the designed proportions and the
    // undo history are untouched and identical at every zoom.
    public double? ZoomPercent => Session.ZoomPercent;

    /// <summary>
    /// When no choice has the exact percent, the label is Fit.
    /// </summary>
    public string CurrentZoomLabel => ZoomChoices.FirstOrDefault(
        choice => choice.Percent == Session.ZoomPercent).Label ?? "Fit";

    public void SetZoom(double? percent)
    {
        // A fixed percent is clamped to 25 through 200, and null means fit to window. Example: 300
        // becomes 200.
        double? clamped = percent is { } p ? Math.Clamp(p, 25, 200) : null;
        if (Session.ZoomPercent == clamped) return;
        Session.ZoomPercent = clamped;
        OnPropertyChanged(nameof(ZoomPercent));
        OnPropertyChanged(nameof(CurrentZoomLabel));
        // Only the canvas transform changes: no scenario churn, no arrangement.
        ScenarioChanged?.Invoke();
    }

    // Fit-to-window base scale: the largest scale whose scaled device bitmap
    // still fits the available host box, capped at natural size. A fixed
    // requested percentage overrides it.
    public static double ComputeDisplayScale(
        double availableWidth, double availableHeight,
        double deviceWidth, double deviceHeight,
        double? percent)
    {
        // A fixed percent wins outright and is only divided by 100, so 150 gives 1.5 even above
        // natural size. Any non-positive size yields 1. Otherwise, for example, an 800x600 box and
        // a 400x900 device give min(1, min(2, 0.667)) = 0.667.
        if (percent is { } p) return p / 100.0;
        if (deviceWidth <= 0 || deviceHeight <= 0 || availableWidth <= 0 || availableHeight <= 0) return 1;
        return Math.Min(1, Math.Min(availableWidth / deviceWidth, availableHeight / deviceHeight));
    }

    private Telsaren.Studio.Models.MobileDesigner.MobileDesignerScenario BecomeCustom()
    {
        var scenario = Session.EditingScenario;
        // Idempotent: a scenario that already has no preset is returned untouched. Clearing
        // PresetId also makes CurrentSnapshot return null, so later keyboard rectangles are
        // derived from the viewport.
        if (scenario.PresetId is null) return scenario;
        scenario.PresetId = null;
        scenario.DisplayName = "Custom";
        return scenario;
    }

    private void NotifyScenarioChanged()
    {
        // Raises these five property notifications, then ScenarioChanged.
        OnPropertyChanged(nameof(EditingScenario));
        OnPropertyChanged(nameof(IsLandscape));
        OnPropertyChanged(nameof(IsKeyboardShown));
        OnPropertyChanged(nameof(KeyboardPreviewLabel));
        OnPropertyChanged(nameof(CurrentKeyboardLabel));
        ScenarioChanged?.Invoke();
    }


    public bool SelectControlFromNotice(int noticeIndex)
    {
        // Out-of-range indexes and notices without a control id return false; otherwise the result
        // is whatever SelectControl returns.
        if (noticeIndex < 0 || noticeIndex >= CurrentNotices.Count) return false;
        return CurrentNotices[noticeIndex].ControlId is { } id && SelectControl(id);
    }

    private void RefreshNotices()
    {
        // Without an arrangement or a document, the list is emptied.
        if (_lastArrangement is null || _document is null)
        {
            CurrentNotices = Array.Empty<MobileDesignerNoticeText>();
            return;
        }

        // Arrangement diagnostics are de-duplicated by code and control id and given friendly
        // text, then measurement notices are appended unchanged. This order sets the indexes that
        // SelectControlFromNotice uses.
        CurrentNotices = _lastArrangement.Diagnostics
            .DistinctBy(notice => (notice.Code, notice.ControlId))
            .Select(notice => new MobileDesignerNoticeText(FriendlyNotice(notice), notice.ControlId))
            .Concat(Measurements.Notices.Select(notice => new MobileDesignerNoticeText(notice.Message, notice.ControlId)))
            .ToArray();
    }

    internal bool BeginSizingPreview()
    {
        // Refuses when there is no document or a preview is already in progress, so repeated calls
        // keep the first clone. The deep clone lets width updates land on _previewDocument instead
        // of _document.
        if (_document is null || _previewDocument is not null) return false;
        _previewDocument = _document.DeepClone();
        return true;
    }

    internal void UpdateSizingPreviewWidth(IReadOnlyCollection<Guid> ids, double width)
    {
        // Ignored when no preview has begun or the width is NaN or infinite; ids missing from the
        // clone are skipped.
        if (_previewDocument is null || !double.IsFinite(width)) return;
        foreach (var id in ids.Where(_previewDocument.Controls.ContainsKey))
        {
            var current = _previewDocument.Controls[id].Sizing;
            // Each control becomes fixed width at the clamped value. A stretched control switches
            // to leading alignment, and other alignments are kept.
            _previewDocument.Controls[id].Sizing = current with
            {
                WidthMode = MobileWidthMode.Fixed,
                HorizontalAlignment = current.HorizontalAlignment == MobileHorizontalAlignment.Stretch
                    ? MobileHorizontalAlignment.Leading
                    : current.HorizontalAlignment,
                PreferredWidth = ClampAuthoredWidth(width, current),
            };
        }
    }
}
