using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView
{
    // The panel InitializeComponent builds in code (the view has no XAML file).
    private StackPanel PropertyPanel;

    private static void ShowNavigationError(TextBlock error, string? message)
    {
        if (message is null) return;
        error.Text = message;
        error.IsVisible = true;
    }

    // One tree node per navigation item, its children nested; each is registered by item id.
    private static TreeViewItem CreateNavigationTreeNode(WebNavigationBarItemModel item, Dictionary<Guid, TreeViewItem> nodes)
    {
        var node = new TreeViewItem
        {
            Header = $"{item.Text} ({item.Name})",
            Tag = item,
            IsExpanded = true,
            ItemsSource = item.Children.Select(child => CreateNavigationTreeNode(child, nodes)).ToArray()
        };
        nodes[item.Id] = node;
        return node;
    }
}
