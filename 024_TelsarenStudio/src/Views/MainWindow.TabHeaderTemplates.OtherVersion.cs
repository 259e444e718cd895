/*
 * Builds the document tab header in code, with reflection bindings resolved by name at runtime
 * against each tab's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Profiler;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
#pragma warning disable KS0416
{
    public partial class MainWindow : Window, IApplicationShutdownParticipant
    {
        // Header shown for every document tab: the tab title followed by a close button.
        private static Control BuildTabHeader()
        {
            // Spacing stays zero because the children's margins set the gaps: 8 before the title,
            // 4 between title and button, 4 after the button.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            header.Bind(ToolTip.TipProperty, new ReflectionBinding("TabToolTip"));

            var title = new TextBlock
            {
                Margin = new Thickness(8, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("TabHeader"));
            header.Children.Add(title);

            var close = new Button
            {
                Content = "×",
                Margin = new Thickness(0, 0, 4, 0),
            };
            close.Classes.Add("tabClose");
            // The leading # resolves the element named RootWindow, so the command comes from the
            // window's data context rather than the tab's own.
            close.Bind(Button.CommandProperty, new ReflectionBinding("#RootWindow.DataContext.CloseTabCommand"));
            // With no path, this binding passes the tab's own data context as the parameter,
            // telling the shared command which tab to close.
            close.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            header.Children.Add(close);

            return header;
        }
    }
}
#pragma warning restore KS0416
