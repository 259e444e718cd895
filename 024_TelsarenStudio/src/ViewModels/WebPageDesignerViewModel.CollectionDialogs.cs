/*
 * Opens modal editors for list-valued control properties and applies the returned text only when
 * the dialog gives back a changed value.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class WebPageDesignerViewModel
{
    // The collection dialogs open over the Studio's main window; their result replaces the property's text.
    private static Window? DialogOwner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// The dialog gets the current text and a flag that is true only for the "Thresholds" property.
    /// A cancelled dialog (null) or unchanged text returns false without an edit.
    /// </summary>
    public async Task<bool> EditMeterCollectionPropertyAsync(WebDesignerItemViewModel control, string propertyName)
    {
        if (DialogOwner is not { } owner) return false;
        var value = await new MeterBarItemsDialog(control.GetString(propertyName), propertyName == "Thresholds").ShowDialog<string?>(owner);
        return value is not null && value != control.GetString(propertyName) && SetControlPropertyOn(control, propertyName, value);
    }

    /// <summary>
    /// The dialog also gets a multiple-selection flag and the logical paths of the effective image
    /// assets. The result is written to "Segments" only if it differs from the current text.
    /// </summary>
    public async Task<bool> EditSegmentedButtonItemsAsync(WebDesignerItemViewModel control)
    {
        if (DialogOwner is not { } owner) return false;
        var value = await new SegmentedButtonItemsDialog(control.GetString("Segments"), control.GetString("SelectionMode") == "Multiple",
            EffectiveImageAssets.Select(asset => asset.LogicalPath)).ShowDialog<string?>(owner);
        return value is not null && value != control.GetString("Segments") && SetControlPropertyOn(control, "Segments", value);
    }
}
