using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib.Web;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView
{
    // The navigation preview's captured state: the text colour and the previewed bar with its theme.
    private sealed partial class NavigationPreview
    {
        public IBrush foreground;
        public (WebDesignerItemViewModel item, WebThemeTokens tokens) bar;
    }

    private static TextBlock CreateNavigationPreviewText(WebDesignerItemViewModel item, WebThemeTokens tokens, IBrush foreground, string text, bool selected) =>
        new NavigationPreview { foreground = foreground, bar = (item, tokens) }.CreateNavigationText(text, selected);
}
