/*
 * Builds, in code, the visual tree for one file-association entry in the project settings window.
 * The tree is a bordered card holding a header with a Remove button, a two-column grid of six
 * labelled text fields, and a default-association checkbox. BuildFileAssociation receives the
 * service provider given to a template factory and recovers the owning ProjectSettingsWindow
 * through IRootObjectProvider, so the Remove button's click can reach that window. AddField fills
 * one grid row with a label, a bound text box and a hint. CreateHint makes the small wrapped text
 * placed under each input and under the checkbox.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using AvaloniaEdit;
namespace Telsaren.Studio.Views
{
    public partial class ProjectSettingsWindow : Window
    {
        private partial class TemplateBuilders
        {
            public static object BuildFileAssociation(global::System.IServiceProvider param)
            {
                // The chain yields null when the provider has no IRootObjectProvider or its root
                // is not a ProjectSettingsWindow; the card is still built, but the Remove button
                // is left unwired.
                var window = (param.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ProjectSettingsWindow;

                var border = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(10, 10, 10, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // Binding to the resource observable, rather than looking the brush up once, lets
                // the border colour follow later resource or theme changes.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SplitterBackground"));

                var content = new StackPanel { Spacing = 8 };
                border.Child = content;

                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8
                };
                content.Children.Add(header);
                header.Children.Add(new TextBlock
                {
                    Text = "Association",
                    FontWeight = FontWeight.SemiBold
                });

                var removeButton = new Button { Content = "Remove" };
                header.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 1);
                ToolTip.SetTip(removeButton, "Remove this document type from the project\'s desktop integration metadata.");
                // A binding with no path targets the data context itself, so each Remove button
                // carries in its Tag the association item its card was built for.
                removeButton.Bind(Control.TagProperty, new ReflectionBinding());
                // The handler is attached only when the owning window was found.
                if (window != null)
                {
                    removeButton.Click += window.OnRemoveFileAssociationClick;
                }

                // The six Auto rows match the six AddField calls for rows 0 to 5. A seventh field
                // would need another Auto entry here to get a row of its own.
                var fields = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
                    ColumnSpacing = 10,
                    RowSpacing = 8
                };
                content.Children.Add(fields);

                // Arguments are the label, the label tooltip, the binding path, the placeholder
                // (null here, so none is set), the input tooltip and the hint text.
                AddField(fields, 0, "Name",
                    "A human-readable name for this document type, such as Shared Document or Invoice File.",
                    "Name", null,
                    "Shown in platform metadata as the label for this document type.",
                    "A human-readable name for this document type.");
                AddField(fields, 1, "Role",
                    "Use Editor if the app creates or changes these files, Viewer if it only opens them, or Shell if it mainly passes them to another workflow.",
                    "Role", "Editor, Viewer, Shell",
                    "Describes what this app does with the file type.",
                    "What this app does with files of this type.");
                // Extensions are bound as a single comma-separated string through ExtensionsText,
                // not as separate items.
                AddField(fields, 2, "Extensions",
                    "Enter the filename extensions this app wants to handle. A leading dot is optional.",
                    "ExtensionsText", ".telsaren, .myapp",
                    "Comma-separated extensions such as .telsaren, .shared, or report.",
                    "Comma-separated file extensions such as .telsaren or .shared.");
                AddField(fields, 3, "MIME Type",
                    "A content-type identifier for the file format, used mainly by Linux and Windows packaging.",
                    "MimeType", "application/x-myapp-document",
                    "Optional. Identifies the file format independently of its extension.",
                    "Optional content type, mainly useful for Linux and Windows packaging.");
                AddField(fields, 4, "Icon Path",
                    "Optional path to the icon used for this document type.",
                    "IconPath", "Assets/Icons/Document.png",
                    "Use this when files of this type should have their own icon.",
                    "Optional path to the icon used for this document type.");
                AddField(fields, 5, "UTI",
                    "UTI stands for Uniform Type Identifier. macOS uses it to describe document types and connect extensions, icons, and handlers.",
                    "MacUniformTypeIdentifier", "com.example.myapp.document",
                    "Optional macOS document type identifier, such as com.example.myapp.document.",
                    "Optional macOS type identifier, such as com.example.myapp.document.");

                var defaultPanel = new StackPanel { Spacing = 2 };
                content.Children.Add(defaultPanel);

                var defaultCheckBox = new CheckBox { Content = "Default association" };
                defaultPanel.Children.Add(defaultCheckBox);
                // The checkbox binds to IsDefault on the same data context as the text fields.
                defaultCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsDefault"));
                ToolTip.SetTip(defaultCheckBox, "Marks this as the app\'s primary definition for the file type where the platform supports a preferred handler.");

                defaultPanel.Children.Add(CreateHint("Marks this as the app\'s primary definition for the file type."));

                // The border is the template's root, and everything else hangs beneath it.
                return border;
            }

            /// <summary>
            /// Places a label in column 0 and, in column 1, a stack of a text box with its hint,
            /// both at the given row. The label is vertically centred against that stack.
            /// </summary>
            private static void AddField(Grid grid, int row, string label, string labelTip, string bindingPath, string placeholder, string inputTip, string hint)
            {
                var labelBlock = new TextBlock
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(labelBlock);
                Grid.SetRow(labelBlock, row);
                ToolTip.SetTip(labelBlock, labelTip);

                var panel = new StackPanel { Spacing = 2 };
                grid.Children.Add(panel);
                Grid.SetRow(panel, row);
                Grid.SetColumn(panel, 1);

                var input = new TextBox();
                panel.Children.Add(input);
                // TextBox.Text binds two-way by default, so edits are written back to the property
                // named by bindingPath on the row's data context.
                input.Bind(TextBox.TextProperty, new ReflectionBinding(bindingPath));
                // A null placeholder leaves the TextBox's own default placeholder untouched.
                if (placeholder != null)
                {
                    input.PlaceholderText = placeholder;
                }
                ToolTip.SetTip(input, inputTip);

                panel.Children.Add(CreateHint(hint));
            }

            /// <summary>
            /// Font size 12 and wrapping keep long hints inside the narrow second column instead of
            /// widening the card.
            /// </summary>
            private static TextBlock CreateHint(string text)
            {
                var hintBlock = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                // The foreground comes from the SecondaryText resource, resolved from wherever the
                // hint ends up in the tree.
                hintBlock.Bind(TextBlock.ForegroundProperty, hintBlock.GetResourceObservable("SecondaryText"));
                return hintBlock;
            }
        }
    }
}
