namespace Telsaren.Studio.Models.MobileDesigner;

using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;

/// <summary>
/// One safe-area, viewport and device-direction snapshot.
/// </summary>
/// <param name="OrientationLabel">Designer tab and screenshot orientation label.</param>
/// <param name="ViewportWidth">Logical viewport width in points.</param>
/// <param name="ViewportHeight">Logical viewport height in points.</param>
/// <param name="SafeInsetTop">Top safe-area inset in points.</param>
/// <param name="SafeInsetLeading">Leading safe-area inset in points.</param>
/// <param name="SafeInsetBottom">Bottom safe-area inset in points.</param>
/// <param name="SafeInsetTrailing">Trailing safe-area inset in points.</param>
/// <param name="TextScaleToken">Accessibility text-size token captured from the native environment.</param>
/// <param name="DisplayScale">Device pixel ratio reported by the platform.</param>
/// <param name="Direction">Device layout direction used for this snapshot.</param>
/// <param name="SystemExclusions">System edge and gesture rectangles in logical points.</param>
/// <param name="DockedKeyboard">Keyboard rectangle occupying the viewport edge.</param>
/// <param name="FloatingKeyboard">Keyboard rectangle inset from the viewport edge.</param>
/// <param name="NavigationBarPlacement">Compatibility reservation used when no fixed top bar is active.</param>
public sealed record MobileDesignerScenarioSnapshot(
    string OrientationLabel,
    double ViewportWidth,
    double ViewportHeight,
    double SafeInsetTop,
    double SafeInsetLeading,
    double SafeInsetBottom,
    double SafeInsetTrailing,
    string TextScaleToken,
    double DisplayScale,
    MobileLayoutDirection Direction,
    IReadOnlyList<MobileLayoutRect> SystemExclusions,
    MobileLayoutRect? DockedKeyboard = null,
    MobileLayoutRect? FloatingKeyboard = null,
    MobileNavigationBarPlacement NavigationBarPlacement = default);

/// <summary>
/// A named device-mode capture point such as a window width breakpoint.
/// </summary>
public sealed record MobileDesignerWindowMode(string ModeName, MobileDesignerScenarioSnapshot Snapshot);

/// <summary>
/// Device presets expected by the mobile designer and its evidence ledger.
/// </summary>
/// <param name="PresetId">Stable screenshot-inventory identifier.</param>
/// <param name="DisplayName">Human-readable device family name.</param>
/// <param name="CaptureSource">Which native host produced the evidence.</param>
/// <param name="Snapshots">Required portrait and landscape captures.</param>
/// <param name="WindowModes">Optional compact and regular window captures.</param>
/// <param name="IsQualified">Whether the preset counts as a qualified capture.</param>
/// <param name="SimulatorDeviceTypeId">Simulator device type identifier, when one applies.</param>
/// <param name="MaximumOSVersion">Highest OS version the preset applies to.</param>
public sealed record MobileDesignerScenarioPreset(
    string PresetId,
    string DisplayName,
    string CaptureSource,
    IReadOnlyList<MobileDesignerScenarioSnapshot> Snapshots,
    IReadOnlyList<MobileDesignerWindowMode>? WindowModes = null,
    bool IsQualified = true,
    string? SimulatorDeviceTypeId = null,
    string MaximumOSVersion = "65535.255.255")
{
    /// <summary>
    /// Returns the snapshot for an orientation label, falling back to any landscape snapshot when requested.
    /// </summary>
    public MobileDesignerScenarioSnapshot? SnapshotFor(string orientationLabel)
    {
        // Labels are matched case-insensitively, so "portrait" and "Portrait" find the same
        // snapshot; with duplicate labels the first in list order wins.
        var exact = Snapshots.FirstOrDefault(snapshot =>
            snapshot.OrientationLabel.Equals(orientationLabel, StringComparison.OrdinalIgnoreCase));
        // An exact label always takes priority, so a preset that has a plain "Landscape" entry
        // returns it before any prefixed variant is considered.
        if (exact is not null)
        {
            return exact;
        }

        // Only the bare "Landscape" request falls back: it takes the first label starting with
        // "Landscape", such as "Landscape Left". A request for "Landscape Left" with no exact
        // match returns null rather than substituting another landscape side.
        return orientationLabel.Equals("Landscape", StringComparison.OrdinalIgnoreCase)
            ? Snapshots.FirstOrDefault(snapshot => snapshot.OrientationLabel.StartsWith("Landscape", StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>First snapshot used when switching to a preset.</summary>
    public MobileDesignerScenarioSnapshot InitialSnapshot => Snapshots[0];

    /// <summary>
    /// Finds the compact or regular mode captured by the host-backed preview.
    /// </summary>
    public MobileDesignerWindowMode? WindowModeFor(string modeName)
    {
        // A preset without window modes returns null instead of throwing, and the mode name is
        // compared case-insensitively, so "compact" matches "Compact".
        return WindowModes?.FirstOrDefault(mode =>
            mode.ModeName.Equals(modeName, StringComparison.OrdinalIgnoreCase));
    }
}
