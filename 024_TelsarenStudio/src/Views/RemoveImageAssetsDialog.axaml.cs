/*
 * Asks the user to confirm removing image assets, building its message text from an
 * ImageAssetRemovalConfirmation; the caller reads Confirmed once the window closes, and only the
 * Remove button sets it true.
 */
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class RemoveImageAssetsDialog : Window
{
    public bool Confirmed { get; private set; }

    public RemoveImageAssetsDialog() => InitializeComponent();

    internal RemoveImageAssetsDialog(ImageAssetRemovalConfirmation confirmation)
        : this()
    {
        // The singular form is used only for exactly one asset, so a count of 0 reads "0 image
        // assets".
        var noun = confirmation.ImageAssetCount == 1 ? "image asset" : "image assets";
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"Remove {confirmation.ImageAssetCount} {noun} from {confirmation.ScopeDescription}? This can be undone.";

        // The layout-usage line is filled in and made visible only when at least one removed asset
        // is referenced; otherwise that control is left untouched.
        if (confirmation.DesignerLayoutReferenceCount > 0)
        {
            var reference = confirmation.DesignerLayoutReferenceCount == 1 ? "asset is" : "assets are";
            var text = this.FindControl<TextBlock>("DesignerUsageText")!;
            text.Text = $"{confirmation.DesignerLayoutReferenceCount} removed image {reference} used by window layouts.";
            text.IsVisible = true;
        }

        this.FindControl<Button>("RemoveButton")!.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };
    }
}
