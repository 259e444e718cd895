/*
 * Supplies get and set methods for typography and image properties across the selected controls.
 * Getters ask the view for the theme-effective value, passing the property name and the control's
 * own value, then cast the boxed result. Setters hand the controls, the name and accessor lambdas
 * to the subscribed view model, so nothing changes when none is subscribed. Image assets are the
 * exception: they are written here directly.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    private sealed partial class SelectionSetters {
        internal void SetChartLegendFontSize(double v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "ChartLegendFontSize", (DesignerControlViewModel c) => c.ChartLegendFontSize, (c, n) => c.ChartLegendFontSize = n, v);
        }

        internal string GetImageAssetSelection(DesignerControlViewModel c) {
            return catalogue._view.GetImageAssetSelection(c.ImageAsset);
        }

        internal void SetImageAsset(string v) {
            // The "(None)" choice becomes an empty string; any other choice is normalised first,
            // so every selected control receives the same logical path.
            var newValue = v == "(None)" ? "" : ImageAssetPathHelper.NormalizeLogicalPath(v);
            // Old values are captured per control before assigning, so undo restores each
            // control's own asset even when the selection held different ones.
            var oldValues = controls.Select(c => (c, c.ImageAsset)).ToArray();
            foreach (var c in controls) c.ImageAsset = newValue;
            // The assignment above runs whether or not a view model is subscribed; only the undo
            // entry depends on it, and redo reapplies the same normalised value.
            catalogue._subscribedVm?.PushPropertyUndoAction(
                () => { foreach (var (c, oldValue) in oldValues) c.ImageAsset = oldValue; },
                () => { foreach (var c in controls) c.ImageAsset = newValue; });
        }

        internal double GetTabFontSize(DesignerControlViewModel c) {
            // EffectiveThemeTypography returns a boxed object, so each getter casts it to its
            // editor's type: double here, string and bool below.
            return (double)catalogue._view.EffectiveThemeTypography(c, "TabFontSize", c.TabFontSize);
        }

        internal void SetTabFontSize(double v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "TabFontSize", (DesignerControlViewModel c) => c.TabFontSize, (c, value) => c.TabFontSize = value, v);
        }

        internal void ResetTypography() {
            // Resetting is left entirely to the view model; with none subscribed nothing is reset.
            catalogue._subscribedVm?.ResetDesignerTypography(controls);
        }

        internal double GetFontSize(DesignerControlViewModel c) {
            return (double)catalogue._view.EffectiveThemeTypography(c, "FontSize", c.FontSize);
        }

        internal void SetFontSize(double v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "FontSize", (DesignerControlViewModel c) => c.FontSize, (c, n) => c.FontSize = n, v);
        }

        internal string GetFontName(DesignerControlViewModel c) {
            return (string)catalogue._view.EffectiveThemeTypography(c, "FontName", c.FontName);
        }

        internal void SetFontName(string v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "FontName", (DesignerControlViewModel c) => c.FontName, (c, n) => c.FontName = n, v);
        }

        internal bool GetBold(DesignerControlViewModel c) {
            return (bool)catalogue._view.EffectiveThemeTypography(c, "Bold", c.Bold);
        }

        internal void SetBold(bool v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "Bold", (DesignerControlViewModel c) => c.Bold, (c, n) => c.Bold = n, v);
        }

        internal bool GetItalic(DesignerControlViewModel c) {
            return (bool)catalogue._view.EffectiveThemeTypography(c, "Italic", c.Italic);
        }

        internal void SetItalic(bool v) {
            catalogue._subscribedVm?.ChangeDesignerTypography(controls, "Italic", (DesignerControlViewModel c) => c.Italic, (c, n) => c.Italic = n, v);
        }
    }
}
