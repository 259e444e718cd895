/*
 * Builds the window's data templates and the tab-strip panel in code. Each template creates new
 * controls for every item it renders and binds them by reflection to properties such as Name,
 * DisplayName, TabHeader and TabToolTip on whatever object it receives. The closable tab header
 * sends its close button to a command found on the window's own data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    public partial class MainWindow : Window, IApplicationShutdownParticipant
    {
        /// <summary>
        /// Prefixes the bound Name with a label, so an item whose Name is "Alpha" shows "Project:
        /// Alpha". Long text is cut off with an ellipsis instead of widening the control.
        /// </summary>
        private static readonly IDataTemplate ProjectNameTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("Name") { StringFormat = "Project: {0}" },
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        /// <summary>
        /// Same layout as the project template, so an item named "Alpha" shows "Application:
        /// Alpha".
        /// </summary>
        private static readonly IDataTemplate ApplicationNameTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("Name") { StringFormat = "Application: {0}" },
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        /// <summary>
        /// Shows DisplayName as it is, with no prefix. The property is looked up by name at run
        /// time, so a renamed property is not caught at compile time.
        /// </summary>
        private static readonly IDataTemplate DisplayNameTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        /// <summary>
        /// Builds the same TextBlock and binding as the display-name template above.
        /// </summary>
        private static readonly IDataTemplate SecondaryDisplayNameTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        /// <summary>
        /// Also matches the display-name template, so changing one of these three templates leaves
        /// the other two as they were.
        /// </summary>
        private static readonly IDataTemplate TertiaryDisplayNameTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

        /// <summary>
        /// The text comes from TabHeader and the tooltip from TabToolTip, both read from the tab's
        /// item.
        /// </summary>
        private static readonly IDataTemplate TabHeaderTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("TabHeader"),
                [!ToolTip.TipProperty] = new ReflectionBinding("TabToolTip"),
                FontSize = 12,
                Margin = new Thickness(4, 2, 4, 2)
            });

        /// <summary>
        /// Lays tabs out left to right in a single row with no wrapping.
        /// </summary>
        private static readonly ITemplate<Panel?> TabStripItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal
            });

        /// <summary>
        /// The tooltip is set on the outer panel, so it appears anywhere over the header, not just
        /// over the text.
        /// </summary>
        private static readonly IDataTemplate OverflowTabHeaderTemplate =
            new FuncDataTemplate<object>((_, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                [!ToolTip.TipProperty] = new ReflectionBinding("TabToolTip"),
                Children =
                {
                    new TextBlock
                    {
                        // The header text has 8 units of space on each side, and this header has
                        // no close button.
                        [!TextBlock.TextProperty] = new ReflectionBinding("TabHeader"),
                        Margin = new Thickness(8, 2, 8, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12
                    }
                }
            });

        /// <summary>
        /// Each tab's header pairs its title with a close button that uses the "tabClose" style
        /// class.
        /// </summary>
        private static readonly IDataTemplate ClosableTabHeaderTemplate =
            new FuncDataTemplate<object>((_, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                [!ToolTip.TipProperty] = new ReflectionBinding("TabToolTip"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // The right margin of 4 leaves a gap before the close button. The button's
                        // command is found by the element name RootWindow. The empty binding
                        // passes the tab's own data context as the command parameter.
                        [!TextBlock.TextProperty] = new ReflectionBinding("TabHeader"),
                        Margin = new Thickness(8, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12
                    },
                    new Button
                    {
                        Classes = { "tabClose" },
                        Content = "×",
                        [!Button.CommandProperty] = new ReflectionBinding("#RootWindow.DataContext.CloseTabCommand"),
                        [!Button.CommandParameterProperty] = new ReflectionBinding(),
                        Margin = new Thickness(0, 0, 4, 0)
                    }
                }
            });
    }
}
