/*
 * Declares a nested enum, part of the NavigatorTabView class, that names three kinds of external
 * drop: image assets, resources and plugins.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView : UserControl
{
    internal enum ExternalDropKind
    {
        ImageAssets,
        Resources,
        Plugins
    }
}
