using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The window's menu bar and toolbar as the designer previews them: the window's layout names a menu
/// bar and a toolbar of the project (DesignerMenuBar, DesignerToolbar); a name that matches none
/// hides its preview. Also the tab-order mode's reset.
/// </summary>
public partial class WindowDesignerView
{
    private SourceFile? FindProjectSource(ItemTabViewModel viewModel, SourceKind kind, string name) =>
        string.IsNullOrEmpty(name)
            ? null
            : viewModel.Project?.Sources.FirstOrDefault(source =>
                source.Kind == kind && source.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void RebuildMenuBarPreview(ItemTabViewModel viewModel)
    {
        MenuBarItems.Children.Clear();
        MacMenuBarItems.Children.Clear();
        var source = FindProjectSource(viewModel, SourceKind.MenuBar, viewModel.DesignerMenuBar);
        // On macOS the menu bar sits at the top of the screen, so it is previewed above the window
        // frame instead of inside it.
        var isMac = (viewModel.DesignerPlatform ?? DesignerPlatformHelper.Current) == DesignerPlatform.MacOS;
        MenuBarPreview.IsVisible = source is not null && !isMac;
        MacMenuBarPreview.IsVisible = source is not null && isMac;
        if (source is null) return;
        var items = isMac ? MacMenuBarItems : MenuBarItems;
        foreach (var node in MenuBarSerializer.Deserialize(source.Layout, source.Name).Nodes)
        {
            items.Children.Add(new TextBlock
            {
                Text = node.Text,
                Margin = new Thickness(8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
    }

    private void RebuildToolbarPreview(ItemTabViewModel viewModel)
    {
        var source = FindProjectSource(viewModel, SourceKind.Toolbar, viewModel.DesignerToolbar);
        ToolbarPreview.Child = source is null
            ? null
            : new ToolbarCommandBarPreview(
                ToolbarSerializer.Deserialize(source.Layout, source.Name),
                viewModel.DesignerWindowWidth);
        ToolbarPreview.IsVisible = ToolbarPreview.Child is { IsVisible: true };
    }

    /// <summary>
    /// Tab-order mode's reset: the controls of the current scope (the selected control's container,
    /// or the window when nothing is selected) drop their assigned TabIndex, as one undoable step, and
    /// follow the automatic order again.
    /// </summary>
    private void ResetCurrentTabOrderScope(ItemTabViewModel viewModel)
    {
        var scope = viewModel.SelectedDesignerControl?.ParentControlName ?? "";
        var assigned = viewModel.DesignerControls
            .Where(control => control.TabIndex != 0
                && string.Equals(control.ParentControlName ?? "", scope, StringComparison.OrdinalIgnoreCase))
            .Select(control => (Control: control, TabIndex: control.TabIndex))
            .ToList();
        if (assigned.Count == 0) return;
        foreach (var (control, _) in assigned)
            control.TabIndex = 0;
        viewModel.PushPropertyUndoAction(
            () => { foreach (var (control, tabIndex) in assigned) control.TabIndex = tabIndex; },
            () => { foreach (var (control, _) in assigned) control.TabIndex = 0; });
        UpdateSelectionVisuals(viewModel);
    }
}
