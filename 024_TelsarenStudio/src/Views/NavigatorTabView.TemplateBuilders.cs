/*
 * Builds in code the visual row that the navigator tree shows for each item: a horizontal panel
 * with three icon forms, the item's name, four change dots and two scope dots. Each element reads
 * the row's data context through reflection bindings. A few view-wide switches come from the
 * DataContext of the nearest enclosing UserControl. Brushes are looked up as resources by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class NavigatorTabView : UserControl
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// Returns the finished panel. Children are added left to right, so the order of the
            /// Add calls below is the order shown on screen.
            /// </summary>
            public static object BuildTreeRow(IServiceProvider param)
            {
                static ReflectionBinding PathBinding(string path) => new ReflectionBinding { Path = path };

                // FindAncestor walks up from the bound element to the first ancestor of the given
                // type. A path such as "DataContext.ShowHoverInfo" then reads a property of that
                // ancestor's view model rather than of the row item.
                static ReflectionBinding AncestorBinding(string path, Type ancestorType) => new ReflectionBinding
                {
                    Path = path,
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
                };

                static Ellipse Dot(string brushKey)
                {
                    var dot = new Ellipse
                    {
                        Width = 7d,
                        Height = 7d,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Binding Fill to the resource observable, not reading the brush once, keeps
                    // the dot following the resource if the resource changes later.
                    dot.Bind(Shape.FillProperty, dot.GetResourceObservable(brushKey));
                    return dot;
                }

                static Ellipse GitIndicator(string brushKey, string flagPath)
                {
                    var dot = Dot(brushKey);
                    dot.Bind(ToolTip.TipProperty, PathBinding("GitChangeToolTip"));
                    // Visibility is decided by the GitIndicatorVisible converter from two values:
                    // first the item's own change flag, then the view-level
                    // ShowGitChangeIndicators switch.
                    dot.Bind(Visual.IsVisibleProperty, new MultiBinding
                    {
                        Converter = NavigatorToolTipConverters.GitIndicatorVisible,
                        Bindings =
                        {
                            PathBinding(flagPath),
                            AncestorBinding("DataContext.ShowGitChangeIndicators", typeof(UserControl))
                        }
                    });
                    return dot;
                }

                static Ellipse ScopeDot(string brushKey, IMultiValueConverter converter)
                {
                    var dot = Dot(brushKey);
                    // The caller picks the converter. It receives whether the containing
                    // TreeViewItem is selected and the item's DeclarationScope, in that order.
                    dot.Bind(Visual.IsVisibleProperty, new MultiBinding
                    {
                        Converter = converter,
                        Bindings =
                        {
                            AncestorBinding("IsSelected", typeof(TreeViewItem)),
                            PathBinding("DeclarationScope")
                        }
                    });
                    return dot;
                }

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4d
                };
                // The whole row's tooltip is built by the ScopeToolTip converter from the item's
                // ScopeToolTip text and the view's ShowHoverInfo switch.
                panel.Bind(ToolTip.TipProperty, new MultiBinding
                {
                    Converter = NavigatorToolTipConverters.ScopeToolTip,
                    Bindings =
                    {
                        PathBinding("ScopeToolTip"),
                        AncestorBinding("DataContext.ShowHoverInfo", typeof(UserControl))
                    }
                });

                // The filled and stroked paths share IconGeometry. The HasFilledVectorIcon and
                // HasStrokedVectorIcon flags pick which one is visible, so one geometry can be
                // painted either solid or as an outline.
                var filledIcon = new Path
                {
                    Width = 14d,
                    Height = 14d,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                filledIcon.Bind(Path.DataProperty, PathBinding("IconGeometry"));
                filledIcon.Bind(Shape.FillProperty, filledIcon.GetResourceObservable("IconStroke"));
                filledIcon.Bind(Visual.IsVisibleProperty, PathBinding("HasFilledVectorIcon"));
                panel.Children.Add(filledIcon);

                var strokedIcon = new Path
                {
                    StrokeThickness = 1.2,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Width = 14d,
                    Height = 14d,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                strokedIcon.Bind(Path.DataProperty, PathBinding("IconGeometry"));
                strokedIcon.Bind(Shape.StrokeProperty, strokedIcon.GetResourceObservable("IconStroke"));
                strokedIcon.Bind(Visual.IsVisibleProperty, PathBinding("HasStrokedVectorIcon"));
                panel.Children.Add(strokedIcon);

                // The host is held at 14 by 14, the same size as the vector icons. The image
                // inside is 22 by 22 and centred on it.
                var libraryIconHost = new Grid
                {
                    Width = 14d,
                    Height = 14d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                libraryIconHost.Bind(Visual.IsVisibleProperty, PathBinding("HasControlLibraryIcon"));
                var libraryIcon = new Image
                {
                    Width = 22d,
                    Height = 22d,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                libraryIcon.Bind(Image.SourceProperty, PathBinding("ControlLibraryIconImage"));
                libraryIconHost.Children.Add(libraryIcon);
                panel.Children.Add(libraryIconHost);

                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, PathBinding("Name"));
                nameText.Bind(ToolTip.TipProperty, PathBinding("PluginDetails"));
                nameText.Bind(TextBlock.FontWeightProperty, PathBinding("NameFontWeight"));
                // The pluginMissing style class is on the name while IsPluginMissing is true, so a
                // style selecting that class can restyle the name. The null argument passes no
                // converter.
                nameText.BindClass("pluginMissing", PathBinding("IsPluginMissing"), null);
                panel.Children.Add(nameText);

                // Four change dots follow the name, in this order: added, modified, deleted,
                // renamed. Each pairs a brush resource key with the item's flag of the same kind.
                panel.Children.Add(GitIndicator("GitAddedIndicator", "IsGitAdded"));
                panel.Children.Add(GitIndicator("GitModifiedIndicator", "IsGitModified"));
                panel.Children.Add(GitIndicator("GitDeletedIndicator", "IsGitDeleted"));
                panel.Children.Add(GitIndicator("GitRenamedIndicator", "IsGitRenamed"));

                // The two scope dots come last, after the change dots.
                panel.Children.Add(ScopeDot("ScopePrivateIndicator", ScopeDotConverters.IsPrivateSelected));
                panel.Children.Add(ScopeDot("ScopeProtectedIndicator", ScopeDotConverters.IsProtectedSelected));

                return panel;
            }
        }
    }
}
