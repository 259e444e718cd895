/*
 * Builds the solution chooser window entirely in code. A category list is docked on the left,
 * three overlapping panes on the right take their visibility from the view model, and Cancel and
 * primary buttons sit along the bottom. The chosen category is pushed to the view model by a
 * handler, while the name, the selected recent or example item, and the primary button's text and
 * enabled state flow through bindings on the DataContext.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The solution chooser: a category list (the new application kinds, recent solutions and
/// examples), the choice for the selected category, and the primary button that carries it out
/// through its ChooseSolutionViewModel.
/// </summary>
public class ChooseSolutionWindow : Window
{
    /// <summary>
    /// Display order of the list. The window finds the initially selected row by searching this
    /// table for the view model's category.
    /// </summary>
    private static readonly (ChooserCategory Category, string Label)[] Categories =
    [
        (ChooserCategory.CommandLine, "Command Line"),
        (ChooserCategory.Desktop, "Desktop"),
        (ChooserCategory.Web, "Web"),
        (ChooserCategory.Mobile, "Mobile"),
        (ChooserCategory.RecentSolutions, "Recent Solutions"),
        (ChooserCategory.Examples, "Examples"),
    ];

    public ChooseSolutionWindow(ChooseSolutionViewModel viewModel, IReadOnlyList<RecentProject> recentProjects)
    {
        DataContext = viewModel;
        // The loading feedback of an open looks its overlay host up by name in this window.
        NameScope.SetNameScope(this, new NameScope());
        Title = "Choose a Solution";
        Width = 720;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var categories = new ListBox { Width = 180, ItemsSource = Categories, ItemTemplate = new FuncDataTemplate<(ChooserCategory Category, string Label)>((item, _) => new TextBlock { Text = item.Label }) };
        // FindIndex gives -1 when the view model's category is not in the table, which leaves the
        // list with no selection.
        categories.SelectedIndex = Array.FindIndex(Categories, item => item.Category == viewModel.SelectedCategory);
        categories.SelectionChanged += (_, _) =>
        {
            // ItemsSource holds value tuples, so SelectedItem is a boxed ValueTuple. Tuple element
            // names are not part of the runtime type, so it matches and is read through Item1.
            if (categories.SelectedItem is ValueTuple<ChooserCategory, string> item)
                viewModel.SelectedCategory = item.Item1;
        };

        var nameBox = new TextBox { Watermark = "Application name" };
        // The two-way binding writes typed text back to ApplicationName.
        nameBox.Bind(TextBox.TextProperty, new Binding(nameof(ChooseSolutionViewModel.ApplicationName)) { Mode = BindingMode.TwoWay });
        var newProject = new StackPanel
        {
            Spacing = 8,
            Children = { new TextBlock { Text = "Name" }, nameBox },
        };
        newProject.Bind(IsVisibleProperty, new Binding(nameof(ChooseSolutionViewModel.IsNewProjectSelected)));

        var recent = new ListBox
        {
            ItemsSource = recentProjects,
            ItemTemplate = new FuncDataTemplate<RecentProject>((project, _) => new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = project?.Name, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = project?.FilePath, FontSize = 11, Opacity = 0.7 },
                },
            }),
        };
        // The selection is bound two-way, and a double tap opens the tapped recent solution
        // directly without the primary button.
        recent.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(ChooseSolutionViewModel.SelectedRecentProject)) { Mode = BindingMode.TwoWay });
        recent.DoubleTapped += (_, _) =>
        {
            if (recent.SelectedItem is RecentProject project)
                viewModel.OpenRecentProject(project);
        };
        recent.Bind(IsVisibleProperty, new Binding(nameof(ChooseSolutionViewModel.IsRecentSelected)));

        var examples = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<StudioExample>((example, _) => new TextBlock { Text = example?.Title }),
        };
        examples.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(ChooseSolutionViewModel.SelectedExample)) { Mode = BindingMode.TwoWay });
        examples.Bind(IsVisibleProperty, new Binding(nameof(ChooseSolutionViewModel.IsExamplesSelected)));

        // IsCancel ties the button to Escape, and IsDefault below ties the primary button to
        // Enter.
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => viewModel.Cancel();
        var primary = new Button { IsDefault = true };
        primary.Bind(ContentProperty, new Binding(nameof(ChooseSolutionViewModel.PrimaryButtonText)));
        primary.Bind(IsEnabledProperty, new Binding(nameof(ChooseSolutionViewModel.CanExecutePrimary)));
        primary.Click += (_, _) => viewModel.ExecutePrimary();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, primary },
        };
        // The Grid has no row or column definitions, so all three panes share one cell, and only
        // their bound visibility keeps more than one from showing.
        var choice = new Grid { Children = { newProject, recent, examples } };
        var right = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
        // A DockPanel gives its last child the remaining space, so the buttons are docked and
        // added before the choice pane. The root below likewise adds the categories list before
        // the right side.
        DockPanel.SetDock(buttons, Dock.Bottom);
        right.Children.Add(buttons);
        right.Children.Add(choice);

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(categories, Dock.Left);
        root.Children.Add(categories);
        root.Children.Add(right);
        Content = root;
    }
}
