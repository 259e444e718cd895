/*
 * Builds the tab header controls in code instead of markup. Both headers show the bound tab title
 * with a tooltip, and the closable one adds a close button. That button closes its own tab by
 * calling a command on the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Utils;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

#pragma warning disable CS0168 // Variable is declared but never used
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS0642 // Possible mistaken empty statement
namespace Telsaren.Studio.Views;
/// <summary>
/// MainWindow
/// </summary>
public partial class MainWindow : Window, IApplicationShutdownParticipant
{
    private static class TabHeaderTemplates
    {
        /// <summary>
        /// Every call returns a fresh panel, so each tab gets its own header instance rather than
        /// sharing one control.
        /// </summary>
        public static Control BuildTabHeader()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0d
            };
            // ReflectionBinding looks up the property by name on the header's DataContext at
            // runtime, so the tab's item only needs a matching property.
            panel.Bind(ToolTip.TipProperty, new ReflectionBinding("TabToolTip"));

            var header = new TextBlock();
            panel.Children.Add(header);
            header.Bind(TextBlock.TextProperty, new ReflectionBinding("TabHeader"));
            header.Margin = new Thickness(8d, 2d, 8d, 2d);
            header.VerticalAlignment = VerticalAlignment.Center;
            header.FontSize = 12d;

            return panel;
        }

        public static Control BuildClosableTabHeader()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0d
            };
            panel.Bind(ToolTip.TipProperty, new ReflectionBinding("TabToolTip"));
            panel.VerticalAlignment = VerticalAlignment.Center;

            var header = new TextBlock();
            panel.Children.Add(header);
            header.Bind(TextBlock.TextProperty, new ReflectionBinding("TabHeader"));
            // The right margin here is 4, not the 8 used in the plain header, leaving a small gap
            // before the close button.
            header.Margin = new Thickness(8d, 0d, 4d, 0d);
            header.VerticalAlignment = VerticalAlignment.Center;
            header.FontSize = 12d;

            var closeButton = new Button();
            panel.Children.Add(closeButton);
            // The "tabClose" class lets window styles target this button separately from other
            // buttons.
            closeButton.Classes.Add("tabClose");
            closeButton.Content = "×";
            // The "#RootWindow" prefix takes the command from the named window's DataContext,
            // because this button's own DataContext is the tab item.
            closeButton.Bind(Button.CommandProperty, new ReflectionBinding("#RootWindow.DataContext.CloseTabCommand"));
            // A binding with no path passes the current DataContext, the tab item itself, so the
            // close command knows which tab to close.
            closeButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            closeButton.Margin = new Thickness(0d, 0d, 4d, 0d);

            return panel;
        }
    }
}
