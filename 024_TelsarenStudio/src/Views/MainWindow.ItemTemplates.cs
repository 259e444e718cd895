/*
 * Supplies the item templates for the main window's document tabs, breakpoint list and location
 * list, each building a fresh horizontal row of controls in code whenever Avalonia asks for one.
 * Every template ignores its arguments and binds its text by property path to whatever item
 * becomes the DataContext, so the paths must match properties on the bound items. Colours come
 * from live resource lookups rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views
{
    public partial class MainWindow : Window, Telsaren.Studio.Services.IApplicationShutdownParticipant
    {
        private static class ItemTemplates
        {
            /// <summary>
            /// The two tab templates are separate instances but produce identical headers, since
            /// both call the same builder.
            /// </summary>
            public static readonly FuncDataTemplate<object> DocumentTab = new((_, _) => BuildTabHeader());

            public static readonly FuncDataTemplate<object> SecondaryDocumentTab = new((_, _) => BuildTabHeader());

            public static readonly FuncDataTemplate<object> BreakpointRow = new((_, _) => BuildBreakpointRow());

            public static readonly FuncDataTemplate<object> LocationRow = new((_, _) => BuildLocationRow());

            /// <summary>
            /// Paths are resolved by reflection at run time, so a misspelt path is not caught at
            /// build time; the text simply stays empty.
            /// </summary>
            private static ReflectionBinding BindTo(string path) => new ReflectionBinding { Path = path };

            private static void UseResourceBrush(TextBlock block, string key)
            {
                // Binding to the resource observable, rather than reading the brush once, lets the
                // colour follow a later change to that resource key, such as a theme switch.
                block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable(key));
            }

            private static TextBlock SmallText(string path)
            {
                // Every text built here shares this 12-point size.
                var block = new TextBlock { FontSize = 12 };
                block.Bind(TextBlock.TextProperty, BindTo(path));
                return block;
            }

            // Tab header: title plus a close button that sends the tab's item to the window's close command.
            private static Control BuildTabHeader()
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Bind(ToolTip.TipProperty, BindTo("TabToolTip"));

                var header = SmallText("TabHeader");
                header.Margin = new Thickness(8, 0, 4, 0);
                header.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(header);

                var close = new Button
                {
                    Content = "×",
                    Margin = new Thickness(0, 0, 4, 0)
                };
                close.Classes.Add("tabClose");
                // Inside a tab the DataContext is the item, so the command is looked up on the
                // window that shows the strip (a name is not found from inside the item template),
                // up the logical tree, which leads out of the overflow list's flyout too.
                close.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.CloseTabCommand")
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Logical } });
                // A binding with no path yields the DataContext itself, so the close command
                // receives the tab's own item.
                close.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                panel.Children.Add(close);

                return panel;
            }

            private static Control BuildBreakpointRow()
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

                panel.Children.Add(SmallText("File"));

                var member = SmallText("Member");
                // Hides the member text when Member is null or empty, so rows without a member
                // show only file, line and condition.
                member.Bind(Visual.IsVisibleProperty, new ReflectionBinding
                {
                    Path = "Member",
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                panel.Children.Add(member);

                var line = new TextBlock { FontSize = 12 };
                line.Bind(TextBlock.TextProperty, new ReflectionBinding { Path = "Line", StringFormat = "Line {0}" });
                UseResourceBrush(line, "SecondaryText");
                panel.Children.Add(line);

                var condition = SmallText("Condition");
                UseResourceBrush(condition, "SecondaryText");
                panel.Children.Add(condition);

                return panel;
            }

            private static Control BuildLocationRow()
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

                var file = SmallText("File");
                // Semi-bold sets the file name apart from the quieter texts that follow it.
                file.FontWeight = FontWeight.SemiBold;
                panel.Children.Add(file);

                var member = SmallText("DisplayMemberName");
                UseResourceBrush(member, "CursorPositionText");
                panel.Children.Add(member);

                var line = SmallText("DisplayLineText");
                // Visibility follows the item's own flag rather than a converter on the text, so
                // the item decides when a line number is shown.
                line.Bind(Visual.IsVisibleProperty, BindTo("HasDisplayLine"));
                UseResourceBrush(line, "SecondaryText");
                panel.Children.Add(line);

                // The context line keeps the default foreground, unlike the member and line texts
                // beside it.
                panel.Children.Add(SmallText("ContextLine"));

                return panel;
            }
        }
    }
}
