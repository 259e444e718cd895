using Avalonia.Controls;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Hover tooltip content: type/signature header, deprecation
/// callout, and the host-rendered markdown description. XAML lives in
/// <c>HoverInfoView.axaml</c>.
/// </summary>
public partial class HoverInfoView : UserControl
{
    /// <summary>
    /// Parameterless constructor lets the XAML loader and designer create the view; DataContext
    /// stays unset until assigned.
    /// </summary>
    public HoverInfoView() => InitializeComponent();

    /// <summary>
    /// Chains to this() so InitializeComponent runs before DataContext is set.
    /// </summary>
    public HoverInfoView(HoverInfoContent content) : this() => DataContext = content;
}
