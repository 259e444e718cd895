using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Studio.Views;

public partial class ThemeEditorView : UserControl
{
    // The theme editor has no markup: its named parts are built here, registered in one name
    // scope so FindControl finds them, and kept in fields for the pieces that name them directly.
    private TextBox ThemeName = null!;
    private ComboBox ProjectThemePicker = null!;
    private ComboBox BasePicker = null!;
    private ComboBox VariantPicker = null!;
    private ListBox Categories = null!;
    private TextBox Search = null!;
    private TextBox CategorySearch = null!;
    private ComboBox PartPicker = null!;
    private ComboBox VisualVariantPicker = null!;
    private Button DefaultButton = null!;
    private Button DuplicateButton = null!;
    private Button ResetButton = null!;
    private Button ExportButton = null!;
    private Button ImportButton = null!;
    private ComboBox PreviewModePicker = null!;
    private TextBlock PreviewHelp = null!;
    private TextBlock EditingFamily = null!;
    private TextBlock EditingTarget = null!;
    private TextBlock SelectedSample = null!;
    private Border PreviewSurface = null!;
    private StackPanel Gallery = null!;
    private Canvas SelectionLayer = null!;
    private Border SelectionOutline = null!;
    private Border InspectOverlay = null!;

    /// <summary>
    /// Left: the theme's identity, the control families and the value rows. Right: the preview
    /// gallery, with the inspect overlay and the selection outline above it.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        T Named<T>(T control, string name) where T : Control
        {
            scope.Register(name, control);
            return control;
        }
        static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 6, 0, 2) };

        ProjectThemePicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ProjectThemePicker");
        var projectThemePanel = Named(new StackPanel(), "ProjectThemePickerPanel");
        projectThemePanel.Children.Add(Label("Theme"));
        projectThemePanel.Children.Add(ProjectThemePicker);

        ThemeName = Named(new TextBox(), "ThemeName");
        BasePicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "BasePicker");
        VariantPicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "VariantPicker");

        DefaultButton = Named(new Button { Content = "Set as Default" }, "DefaultButton");
        DuplicateButton = Named(new Button { Content = "Duplicate" }, "DuplicateButton");
        ResetButton = Named(new Button { Content = "Reset" }, "ResetButton");
        ExportButton = Named(new Button { Content = "Export…" }, "ExportButton");
        ImportButton = Named(new Button { Content = "Import…" }, "ImportButton");
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var button in new[] { DefaultButton, DuplicateButton, ResetButton, ExportButton, ImportButton })
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            buttons.Children.Add(button);
        }

        CategorySearch = Named(new TextBox { Watermark = "Filter control families" }, "CategorySearch");
        Categories = Named(new ListBox { MaxHeight = 240 }, "Categories");

        PartPicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "PartPicker");
        VisualVariantPicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "VisualVariantPicker");
        var recipeSelectors = Named(new StackPanel(), "RecipeSelectors");
        recipeSelectors.Children.Add(Label("Part"));
        recipeSelectors.Children.Add(PartPicker);
        recipeSelectors.Children.Add(Label("Variant"));
        recipeSelectors.Children.Add(VisualVariantPicker);
        recipeSelectors.Children.Add(Label("State"));
        recipeSelectors.Children.Add(Named(new WrapPanel(), "StateFlags"));

        Search = Named(new TextBox { Watermark = "Search values" }, "Search");

        var editor = new StackPanel { Margin = new Thickness(12) };
        editor.Children.Add(projectThemePanel);
        editor.Children.Add(Named(Label("Name"), "ThemeNameLabel"));
        editor.Children.Add(ThemeName);
        editor.Children.Add(Label("Based on"));
        editor.Children.Add(BasePicker);
        editor.Children.Add(Label("Appearance"));
        editor.Children.Add(VariantPicker);
        editor.Children.Add(buttons);
        editor.Children.Add(Label("Control families"));
        editor.Children.Add(CategorySearch);
        editor.Children.Add(Categories);
        editor.Children.Add(recipeSelectors);
        editor.Children.Add(Label("Values"));
        editor.Children.Add(Search);
        editor.Children.Add(Named(new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) }, "Values"));
        editor.Children.Add(Named(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }, "Message"));
        var editorScroll = new ScrollViewer { Content = editor, Width = 340 };

        PreviewModePicker = Named(new ComboBox { MinWidth = 120 }, "PreviewModePicker");
        PreviewHelp = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) }, "PreviewHelp");
        EditingFamily = Named(new TextBlock(), "EditingFamily");
        EditingTarget = Named(new TextBlock(), "EditingTarget");
        SelectedSample = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "SelectedSample");
        var modeBar = new StackPanel { Orientation = Orientation.Horizontal };
        modeBar.Children.Add(PreviewModePicker);
        modeBar.Children.Add(PreviewHelp);
        var header = new StackPanel { Margin = new Thickness(12, 12, 12, 6), Spacing = 2 };
        header.Children.Add(modeBar);
        header.Children.Add(EditingFamily);
        header.Children.Add(EditingTarget);
        header.Children.Add(SelectedSample);
        DockPanel.SetDock(header, Dock.Top);

        Gallery = Named(new StackPanel { Spacing = 12, Margin = new Thickness(12) }, "Gallery");
        PreviewSurface = Named(new Border { Child = new ScrollViewer { Content = Gallery } }, "PreviewSurface");
        SelectionOutline = Named(new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.DodgerBlue,
            IsVisible = false,
        }, "SelectionOutline");
        SelectionLayer = Named(new Canvas { IsHitTestVisible = false }, "SelectionLayer");
        SelectionLayer.Children.Add(SelectionOutline);
        InspectOverlay = Named(new Border { Background = Brushes.Transparent, Focusable = true, IsVisible = false }, "InspectOverlay");
        var previewLayers = new Grid();
        previewLayers.Children.Add(PreviewSurface);
        previewLayers.Children.Add(InspectOverlay);
        previewLayers.Children.Add(SelectionLayer);
        var previewScope = Named(new ThemeVariantScope { Child = previewLayers }, "PreviewScope");

        var preview = new DockPanel();
        preview.Children.Add(header);
        preview.Children.Add(previewScope);

        var layout = new DockPanel();
        DockPanel.SetDock(editorScroll, Dock.Left);
        layout.Children.Add(editorScroll);
        layout.Children.Add(preview);
        Content = layout;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
