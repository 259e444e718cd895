/*
 * Declares a user control with no logic of its own; its content comes from its paired XAML markup.
 */
namespace Telsaren.Studio.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

public partial class IdeScriptToolbarView : UserControl
{
    public IdeScriptToolbarView()
    {
        // Builds the markup's content during construction, so its child controls exist once the
        // constructor returns.
        this.InitializeComponent(loadXaml: true);
    }
}
