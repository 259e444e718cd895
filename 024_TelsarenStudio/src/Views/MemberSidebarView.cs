/*
 * Keeps a tree of the tab's members in step with the tab in both directions. A change of
 * ParsedSource rebuilds the tree. ActiveDocumentChanged moves the selection to the tab's
 * CurrentMemberInfo. A user's selection of a member node writes SelectedMemberNode back to the
 * tab. The _synchronising flag marks the view's own changes to the tree, so they are not echoed
 * back to the tab as user selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Styling;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The sidebar of a code tab, docked by the main window beside the tab's ItemContentView (its
/// DataContext is the ItemTabViewModel): the tab's title over its members, by category, with
/// overloads grouped (ItemTabViewModel.AddCategoryChildren). Selecting a member sets the tab's
/// SelectedMemberNode, which loads it into the editor; copy and cut of members go through
/// MemberClipboardTransfer on the focused sidebar's tab.
/// </summary>
public class MemberSidebarView : UserControl
{
    private readonly TreeView _tree;
    /// <summary>
    /// Roots of the tree, one header node per non-empty category, refilled in place so the tree's
    /// ItemsSource never changes.
    /// </summary>
    private readonly ObservableCollection<MemberNodeViewModel> _categories = [];
    private ItemTabViewModel? _tab;
    /// <summary>
    /// True while the view itself changes the tree's items or selection; the SelectionChanged
    /// handler then ignores the change.
    /// </summary>
    private bool _synchronising;

    public MemberSidebarView()
    {
        var title = new TextBlock { Margin = new Avalonia.Thickness(8, 6), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("TabHeader"));
        DockPanel.SetDock(title, Dock.Top);
        // Each row binds the node's Name and sets bold by NodeKind through the converter; a node's
        // children come from its Children.
        _tree = new TreeView
        {
            ItemsSource = _categories,
            ItemTemplate = new FuncTreeDataTemplate<MemberNodeViewModel>((_, _) =>
            {
                var row = new TextBlock { Margin = new Avalonia.Thickness(2, 1) };
                row.Bind(TextBlock.TextProperty, new Binding(nameof(MemberNodeViewModel.Name)));
                row.Bind(TextBlock.FontWeightProperty, new Binding(nameof(MemberNodeViewModel.NodeKind)) { Converter = MemberNodeKindConverters.ToBold });
                return row;
            }, node => node.Children)
        };
        // Categories and overload groups start expanded, so every member shows.
        _tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, true) }
        });
        // Only nodes with a MemberInfo reach the tab; selecting a node without one, such as a
        // category header, changes nothing.
        _tree.SelectionChanged += (_, _) =>
        {
            if (!_synchronising && _tab is not null && _tree.SelectedItem is MemberNodeViewModel { MemberInfo: not null } node)
                _tab.SelectedMemberNode = node;
        };
        Content = new DockPanel { Children = { title, _tree } };
        Focusable = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers move from the old tab to the new one, so a replaced DataContext stops driving
        // this view; a DataContext that is not a tab leaves no subscription and an empty tree.
        if (_tab is not null)
        {
            _tab.PropertyChanged -= OnTabPropertyChanged;
            _tab.ActiveDocumentChanged -= SelectCurrentMember;
        }
        _tab = DataContext as ItemTabViewModel;
        if (_tab is not null)
        {
            _tab.PropertyChanged += OnTabPropertyChanged;
            _tab.ActiveDocumentChanged += SelectCurrentMember;
        }
        RebuildMembers();
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a new parse changes the member list; other property changes are ignored.
        if (e.PropertyName == nameof(ItemTabViewModel.ParsedSource))
            RebuildMembers();
    }

    /// <summary>Lists the parsed source's members under their categories, sorted by name.</summary>
    private void RebuildMembers()
    {
        _synchronising = true;
        try
        {
            _categories.Clear();
            // With no parsed source the tree stays empty and the method returns before
            // reselecting; the finally block still clears the flag.
            if (_tab?.ParsedSource is not { } parsed)
                return;
            foreach (var (header, kinds) in Categories)
            {
                var category = new MemberNodeViewModel { Name = header, NodeKind = MemberNodeKind.CategoryHeader };
                var direct = new List<MemberNodeViewModel>();
                // Methods are grouped by name ignoring case, so "Load" and "load" fall into one
                // overload group; all other kinds go directly under the category.
                var overloadable = new Dictionary<string, List<MemberNodeViewModel>>(StringComparer.OrdinalIgnoreCase);
                // Type declarations are left out even when their kind belongs to the category.
                foreach (var member in parsed.Members.Where(member => kinds.Contains(member.Kind) && !member.IsTypeDeclaration))
                {
                    var node = new MemberNodeViewModel { Name = member.Name, NodeKind = ToNodeKind(member), MemberInfo = member };
                    if (member is MethodMemberInfo)
                    {
                        if (!overloadable.TryGetValue(member.Name, out var group))
                            overloadable[member.Name] = group = [];
                        group.Add(node);
                    }
                    else
                    {
                        direct.Add(node);
                    }
                }
                ItemTabViewModel.AddCategoryChildren(category, direct, overloadable);
                // Categories that end up with no children are not shown.
                if (category.Children.Count == 0)
                    continue;
                ItemTabViewModel.SortNodeAndChildren(category);
                _categories.Add(category);
            }
        }
        finally
        {
            _synchronising = false;
        }
        // Runs after the flag is cleared, because SelectCurrentMember sets and clears the flag
        // itself around its own change.
        SelectCurrentMember();
    }

    /// <summary>Shows the member the tab has loaded (a new member, a member chosen elsewhere) as selected.</summary>
    private void SelectCurrentMember()
    {
        var current = _tab?.CurrentMemberInfo;
        // Matched by reference, so a MemberInfo object that is not in the current tree, or a null
        // one, clears the selection.
        var node = current is null ? null : Flatten(_categories).FirstOrDefault(candidate => ReferenceEquals(candidate.MemberInfo, current));
        // Skips the assignment when the right node is already selected.
        if (ReferenceEquals(_tree.SelectedItem, node))
            return;
        _synchronising = true;
        try
        {
            _tree.SelectedItem = node;
        }
        finally
        {
            _synchronising = false;
        }
    }

    /// <summary>
    /// Depth-first, each node listed before its children.
    /// </summary>
    private static IEnumerable<MemberNodeViewModel> Flatten(IEnumerable<MemberNodeViewModel> nodes) =>
        nodes.SelectMany(node => new[] { node }.Concat(Flatten(node.Children)));

    /// <summary>
    /// Order of the categories in the tree; members of kinds not listed here never show.
    /// </summary>
    private static readonly (string Header, MemberKind[] Kinds)[] Categories =
    [
        ("Constants", [MemberKind.Constant]),
        ("Properties", [MemberKind.Property, MemberKind.ComputedProperty]),
        ("Methods", [MemberKind.Sub, MemberKind.Function, MemberKind.Constructor, MemberKind.Destructor]),
        ("Events", [MemberKind.Event]),
        ("Enumerations", [MemberKind.Enumeration]),
    ];

    /// <summary>
    /// Events split by CloserText: non-empty gives EventHandler, empty gives EventDefinition. Sub
    /// and any kind not listed fall to Sub.
    /// </summary>
    private static MemberNodeKind ToNodeKind(MemberInfo member) => member.Kind switch
    {
        MemberKind.Constant => MemberNodeKind.Constant,
        MemberKind.Property => MemberNodeKind.Property,
        MemberKind.ComputedProperty => MemberNodeKind.ComputedProperty,
        MemberKind.Function => MemberNodeKind.Function,
        MemberKind.Constructor => MemberNodeKind.Constructor,
        MemberKind.Destructor => MemberNodeKind.Destructor,
        MemberKind.Event => member.CloserText.Length > 0 ? MemberNodeKind.EventHandler : MemberNodeKind.EventDefinition,
        MemberKind.Enumeration => MemberNodeKind.Enumeration,
        _ => MemberNodeKind.Sub
    };
}
