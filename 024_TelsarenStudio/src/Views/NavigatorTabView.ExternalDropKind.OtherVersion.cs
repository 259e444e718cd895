/*
 * Defines three categories of external drop: image assets, resources and plugins.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    internal enum ExternalDropKind { ImageAssets, Resources, Plugins }
}
