/*
 * Builds the inspector rows that attach a shared navigation bar to a page and that edit the items
 * of a navigation bar control. For a page, the chosen bar definition is read to offer a current
 * item, a placement and a sidebar width, and refused changes show the view model's message in one
 * shared warning row. For a bar, a tree, action buttons and property rows each send one edit
 * through CommitNavigationEdit as a delegate over the code and XML text. Which item is edited
 * comes from the view model's InspectedNavigationItemId, and every button's enabled state is fixed
 * when the rows are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Drag formats created in-process, so their string payloads identify slots and navigation
    /// items only while dragging within this application.
    /// </summary>
    private static readonly DataFormat<string> SlotDragFormat = DataFormat.CreateInProcessFormat<string>("dev.telsaren.studio.web-slot");
    private static readonly DataFormat<string> NavigationDragFormat = DataFormat.CreateInProcessFormat<string>("dev.telsaren.studio.web-navigation-item");

    /// <summary>
    /// Creates PropertyPanel inside a vertically scrolling ScrollViewer; horizontal scrolling is
    /// disabled so rows are laid out at the view's width. This must run before any row is added to
    /// PropertyPanel.
    /// </summary>
    public void InitializeComponent()
    {
        PropertyPanel = new StackPanel
        {
            Name = "PropertyPanel",
            Margin = new Thickness(8, 4, 8, 4),
            Spacing = 2
        };
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = PropertyPanel
        };
    }

    /// <summary>
    /// Both extra-wide handlers pass straight to the view model, which owns the customise and reset
    /// logic.
    /// </summary>
    private void CustomiseExtraWideClicked(object? sender, RoutedEventArgs e)
    {
        _vm.CustomiseExtraWide();
    }

    private void ResetExtraWideClicked(object? sender, RoutedEventArgs e)
    {
        _vm.ResetExtraWide();
    }

    private void AddNavigationAssignment()
    {
        // A navigation definition is itself a bar, so it gets no bar assignment rows.
        if (_vm.IsNavigationDefinition)
        {
            return;
        }

        AddSectionHeader("Navigation");
        var available = _vm.AvailableNavigationBars;
        // Index 0 is the empty id meaning no bar, so picker positions are one past the bar list;
        // with two bars the choices hold three entries and index 2 is the second bar.
        var choices = new (string Id, string Label)[] { ("", "None") }
            .Concat(available.Select(source => (Id: source.Id, Label: source.Name)))
            .ToArray();
        var assigned = available.FirstOrDefault(source => string.Equals(source.Id, _vm.Document.NavigationBarSourceId, StringComparison.Ordinal));
        var picker = new ComboBox
        {
            Name = "PageNavigationBar",
            ItemsSource = choices.Select(choice => choice.Label).ToArray(),
            SelectedIndex = Array.FindIndex(choices, choice => string.Equals(choice.Id, _vm.Document.NavigationBarSourceId, StringComparison.Ordinal)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // One warning text serves every row in this section and is added after all of them.
        var error = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = GetWarningBrush()
        };
        picker.SelectionChanged += (_, _) =>
        {
            // Clamping maps a cleared selection (-1) to index 0, so it is sent as None; the text
            // is only set when the change is refused and a message came back.
            if (!_vm.SetNavigationAssignment(choices[Math.Clamp(picker.SelectedIndex, 0, choices.Length - 1)].Id, null, out var message) && message is not null)
            {
                error.Text = message;
            }
        };
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Navigation Bar", picker, false, InspectorLabelColumnWidth));
        if (assigned is not null)
        {
            try
            {
                // Reading the shared definition can throw WebLayoutFormatException; the catch
                // below shows its message, and rows already added before the throw stay in place.
                var document = WebNavigationDefinition.Read(assigned);
                var navigation = document.Controls[0];
                // Only items a page can stand on are listed: separators and actions are dropped,
                // and a group with children needs its own URL. A leaf with an empty URL is kept; a
                // group with children and no URL is not.
                var items = navigation.NavigationItemsPreOrder()
                    .Where(item => !item.IsSeparator && !item.IsAction && (item.URL.Length > 0 || item.Children.Count == 0))
                    .ToArray();
                // The None entry has a null id so FindIndex matches a page whose current item is
                // unset.
                var current = new (Guid? Id, string Label)[] { (null, "None") }
                    .Concat(items.Select(item => (Id: (Guid?)item.Id, Label: $"{item.Text} ({item.Name})")))
                    .ToArray();
                var selection = new ComboBox
                {
                    Name = "PageCurrentNavigationItem",
                    ItemsSource = current.Select(item => item.Label).ToArray(),
                    SelectedIndex = Array.FindIndex(current, item => item.Id == _vm.Document.CurrentNavigationItemId),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                selection.SelectionChanged += (_, _) =>
                {
                    // On refusal the picker is set back to the stored item, which raises
                    // SelectionChanged again with the stored value; the SelectedIndex >= 0 check
                    // leaves a cleared picker alone.
                    if (!_vm.SetNavigationAssignment(_vm.Document.NavigationBarSourceId, current[Math.Clamp(selection.SelectedIndex, 0, current.Length - 1)].Id, out var message) && selection.SelectedIndex >= 0)
                    {
                        selection.SelectedIndex = Array.FindIndex(current, item => item.Id == _vm.Document.CurrentNavigationItemId);
                        error.Text = message ?? "";
                    }
                };
                RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Current Item", selection, false, InspectorLabelColumnWidth));
                // Picker positions match this enum array, so IndexOf and indexing convert between
                // the two.
                var placements = Enum.GetValues<Telsaren.StdLib.Web.NavigationBar.WebNavigationPlacement>();
                var placement = new ComboBox
                {
                    Name = "PageNavigationPlacement",
                    ItemsSource = placements.Select(value => value.ToString()).ToArray(),
                    SelectedIndex = Array.IndexOf(placements, _vm.Document.NavigationPlacement),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                placement.SelectionChanged += (_, _) =>
                {
                    // Changing placement resends the current sidebar width unchanged, since one
                    // call sets both.
                    if (!_vm.SetNavigationLayout(placements[Math.Clamp(placement.SelectedIndex, 0, placements.Length - 1)], _vm.Document.NavigationSidebarWidth, out var message) && placement.SelectedIndex >= 0)
                    {
                        placement.SelectedIndex = Array.IndexOf(placements, _vm.Document.NavigationPlacement);
                        error.Text = message ?? "";
                    }
                };
                RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("Placement", placement, false, InspectorLabelColumnWidth));
                // A bar on top has no sidebar, so the width row is shown only for the side
                // placements. The value is limited to 160–480 px.
                if (_vm.Document.NavigationPlacement != Telsaren.StdLib.Web.NavigationBar.WebNavigationPlacement.Top)
                {
                    // The lambda keeps the current placement, casts the value to int and hands
                    // SetNavigationLayout's result to AddIntegerRow, discarding its message.
                    AddIntegerRow("Sidebar Width (px)",
                        _vm.Document.NavigationSidebarWidth,
                        160,
                        480,
                        value => _vm.SetNavigationLayout(_vm.Document.NavigationPlacement, (int)value, out _),
                        null);
                }
                AddSubtext("Edit the shared Navigation Bar project item to change its design. This page keeps its own current item and runtime state.");
            }
            catch (WebLayoutFormatException exception)
            {
                error.Text = exception.Message;
            }
        }
        else if (_vm.Document.NavigationBarSourceId.Length > 0)
        {
            // A stored id that is non-empty but not among the available bars means the definition
            // was removed; an empty id is plain None and shows nothing.
            error.Text = "The assigned Navigation Bar is missing. Choose another definition or None.";
        }

        RowsTarget.Children.Add(error);
    }

    /// <summary>
    /// Builds the item editor for a navigation bar control: item tree, structural actions, the
    /// bar's SelectedItem, then rows for the inspected item.
    /// </summary>
    private void AddNavigationEditor(WebDesignerItemViewModel control)
    {
        AddSectionHeader("Items");
        var bar = control.Model;
        // Hidden until ShowNavigationError puts a message in it.
        var error = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = GetWarningBrush(),
            IsVisible = false
        };
        RowsTarget.Children.Add(error);
        // Every item edit is one undoable page edit; a refused one shows its reason above the tree.
        bool Navigation(Func<string, string, WebLayoutEdit> operation)
        {
            if (_vm!.CommitNavigationEdit(operation, out var message)) return true;
            ShowNavigationError(error, message);
            return false;
        }
        // Applies a property change to the item with this id within this bar, as one committed
        // edit.
        bool Update(Guid id, Action<WebNavigationBarItemModel> change) =>
            Navigation((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(code, xml, bar.Id, id, change));
        // A pre-order flat list used to find the selected item, its parent and grandparent, and
        // the SelectedItem choices.
        var all = bar.NavigationItemsPreOrder().ToArray();
        // If the inspected id is not in this bar, selected is null and only the tree, actions and
        // SelectedItem rows appear.
        var selected = all.FirstOrDefault(item => item.Id == _vm!.InspectedNavigationItemId);
        var tree = new TreeView { Name = "NavigationItemsTree", MaxHeight = 240 };
        var treeNodes = new Dictionary<Guid, TreeViewItem>();
        tree.ItemsSource = bar.NavigationItems.Select(item => CreateNavigationTreeNode(item, treeNodes)).ToArray();
        if (selected is not null)
        {
            // The indexer throws KeyNotFoundException if building the tree registered no node for
            // this id.
            tree.SelectedItem = treeNodes[selected.Id];
        }

        tree.SelectionChanged += (_, _) =>
        {
            // Only nodes tagged with an item model change the inspected item.
            if (tree.SelectedItem is TreeViewItem { Tag: WebNavigationBarItemModel navigationItem })
            {
                _vm!.InspectNavigationItem(bar.Id, navigationItem.Id);
            }
        };
        RowsTarget.Children.Add(tree);
        var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };

        // Adds a button whose enabled state is computed now, from the selection at build time.
        void NavigationAction(string label, Action action, bool enabled = true)
        {
            var button = new Button { Content = label, IsEnabled = enabled };
            button.Click += (_, _) => action();
            actions.Children.Add(button);
        }

        NavigationAction("Add Action", () => Navigation((code, xml) => WebLayoutModelEditor.AddNavigationItem(code, xml, bar.Id, null, false, true)));
        NavigationAction("Add Item", () =>
        {
            Navigation((code, xml) => WebLayoutModelEditor.AddNavigationItem(code, xml, bar.Id, null, false));
        });
        NavigationAction("Add Child Item", () =>
        {
            // Enabled only for a top-level plain item with no target page, so children are added
            // just one level below the top.
            Navigation((code, xml) => WebLayoutModelEditor.AddNavigationItem(code, xml, bar.Id, selected!.Id, false));
        }, selected is not null && !selected.IsSeparator && !selected.IsAction && selected.TargetWebPageSourceId.Length == 0 && bar.NavigationItems.Contains(selected));
        NavigationAction("Add Separator", () =>
        {
            Navigation((code, xml) => WebLayoutModelEditor.AddNavigationItem(code, xml, bar.Id, null, true));
        });
        NavigationAction("Delete", () =>
        {
            Navigation((code, xml) => WebLayoutModelEditor.DeleteNavigationItem(code, xml, bar.Id, selected!.Id));
        }, selected is not null);
        if (selected is not null)
        {
            // The parent is found by searching every item's children; a top-level item has none,
            // and its siblings are then the bar's own list.
            var parent = all.FirstOrDefault(item => item.Children.Contains(selected));
            var siblings = parent?.Children ?? bar.NavigationItems;
            var index = siblings.IndexOf(selected);
            // Moves keep the same parent and shift the index by one; with three siblings and the
            // item at index 2, Move Up targets 1 and Move Down is disabled.
            NavigationAction("Move Up", () => Navigation((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected.Id, parent?.Id, index - 1)), index > 0);
            NavigationAction("Move Down", () => Navigation((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected.Id, parent?.Id, index + 1)), index < siblings.Count - 1);
            // Indent makes the preceding sibling the new parent.
            var previous = index > 0 ? siblings[index - 1] : null;
            NavigationAction("Indent", () =>
            {
                // The item goes to the end of the previous sibling's children. Indent is enabled
                // only for a top-level item without children whose previous sibling is a plain
                // item with no target page, which keeps the tree at most two levels deep.
                Navigation((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected.Id, previous!.Id, previous.Children.Count));
            }, parent is null && previous is not null && !previous.IsSeparator && !previous.IsAction && previous.TargetWebPageSourceId is { Length: 0 } && selected.Children.Count == 0);
            NavigationAction("Outdent", () =>
            {
                // The grandparent is looked up at click time. For a top-level parent it is null,
                // so the item goes into the bar's list just after its former parent: a parent at
                // index 1 puts it at index 2.
                var grandparent = all.FirstOrDefault(item => item.Children.Contains(parent!));
                Navigation((code, xml) => WebLayoutModelEditor.MoveNavigationItem(code, xml, bar.Id, selected.Id, grandparent?.Id, (grandparent?.Children ?? bar.NavigationItems).IndexOf(parent!) + 1));
            }, parent is not null);
        }

        RowsTarget.Children.Add(actions);

        // Same filter as the page's Current Item list, with a null Nothing entry first.
        var choices = new (Guid? Id, string Label)[] { (null, "Nothing") }
            .Concat(all.Where(item => !item.IsSeparator && !item.IsAction && (item.URL.Length > 0 || item.Children.Count == 0)).Select(item => (Id: (Guid?)item.Id, Label: $"{item.Text} ({item.Name})")))
            .ToArray();
        var picker = new ComboBox
        {
            ItemsSource = choices.Select(choice => choice.Label).ToArray(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = Array.FindIndex(choices, choice => choice.Id == bar.SelectedNavigationItemId)
        };
        picker.SelectionChanged += (_, _) =>
        {
            if (!Navigation((code, xml) => WebLayoutModelEditor.SelectNavigationItem(code, xml, bar.Id, choices[Math.Clamp(picker.SelectedIndex, 0, choices.Length - 1)].Id)) && picker.SelectedIndex >= 0)
            {
                // After a refused edit the picker returns to the bar's SelectedNavigationItemId as
                // read when the rows were built.
                picker.SelectedIndex = Array.FindIndex(choices, choice => choice.Id == bar.SelectedNavigationItemId);
            }
        };
        RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("SelectedItem", picker, false, InspectorLabelColumnWidth));
        AddSubtext("Choose a WebPage to open inside this app, or a URL to navigate in the browser. Groups open their children. Action items run a shared Pressed handler.");
        // Item rows need a selection; separators stop after the shared rows and actions stop after
        // the Pressed button.
        if (selected is null) return;
        AddSectionHeader("Selected Item");
        AddTextRow("Name", selected.Name, value => Update(selected.Id, item => item.Name = value));
        AddBoolRow("Visible", value => Update(selected.Id, item => item.Visible = value), selected.Visible);
        AddBoolRow("Enabled", value => Update(selected.Id, item => item.Enabled = value), selected.Enabled);
        AddTextRow("Tag", selected.Tag ?? "", value => Update(selected.Id, item => item.Tag = value));
        if (selected.IsSeparator) return;
        AddTextRow("Text", selected.Text, value => Update(selected.Id, item => item.Text = value));
        if (!selected.IsAction) AddTextRow("URL", selected.URL, value => Update(selected.Id, item => item.URL = value));
        AddTextRow("AccessibleName", selected.AccessibleName, value => Update(selected.Id, item => item.AccessibleName = value));
        var symbol = new SystemSymbolInspectorField { Label = "Symbol", LabelPlacement = SystemSymbolLabelPlacement.Left, Symbol = selected.Symbol };
        symbol.SelectionConfirmed += (_, e) =>
        {
            var valueEqual = string.Equals(e.Symbol, selected.Symbol, StringComparison.Ordinal);
            // When the confirmed symbol equals the current one, the picker just closes and no edit
            // is committed.
            if ((e.Symbol.Length == 0 && selected.Symbol.Length == 0) || (e.Symbol.Length > 0 && selected.Symbol.Length > 0 && valueEqual))
            {
                symbol.Symbol = e.Symbol;
                symbol.IsPickerOpen = false;
                return;
            }
            // A refused edit restores the field's symbol and leaves the picker open; a committed
            // one closes it.
            if (!Update(selected.Id, item => item.Symbol = e.Symbol))
            {
                symbol.Symbol = selected.Symbol;
            }
            else
            {
                symbol.IsPickerOpen = false;
            }
        };
        RowsTarget.Children.Add(symbol);
        if (!selected.IsAction) AddBoolRow("Open In New Tab", value => Update(selected.Id, item => item.OpenInNewTab = value), selected.OpenInNewTab);
        if (selected.IsAction)
        {
            var pressedButton = new Button { Content = "Pressed..." };
            // Actions share one Pressed handler; the view model opens it and a failure shows its
            // message above the tree.
            pressedButton.Click += (_, _) => { if (!_vm!.OpenNavigationActionHandler(bar.Id, selected.Id, out var message)) ShowNavigationError(error, message); };
            RowsTarget.Children.Add(pressedButton);
            return;
        }

        // Only leaf items can open a WebPage; groups open their children.
        if (selected.Children.Count == 0)
        {
            var pages = _vm!.NavigationPageChoices(selected).ToArray();
            var targetPage = new ComboBox
            {
                Name = "TargetWebPage",
                ItemsSource = pages.Select(choice => choice.Name).ToArray(),
                SelectedIndex = Array.FindIndex(pages, choice => string.Equals(choice.Id, selected.TargetWebPageSourceId, StringComparison.Ordinal)),
                IsEnabled = selected.URL.Length == 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            targetPage.SelectionChanged += (_, _) =>
            {
                // Starts as null because short-circuiting can skip the call that would set it.
                string? message = null;
                // Parsed as URL set OR (refused AND index >= 0): with a URL the picker always
                // reverts and a null message is passed on; otherwise it reverts only on a refusal
                // with a real selection.
                if (selected.URL.Length > 0 || !_vm!.SetNavigationPageDestination(bar.Id, selected.Id, pages[Math.Clamp(targetPage.SelectedIndex, 0, pages.Length - 1)].Id, out message) && targetPage.SelectedIndex >= 0)
                {
                    targetPage.SelectedIndex = Array.FindIndex(pages, choice => string.Equals(choice.Id, selected.TargetWebPageSourceId, StringComparison.Ordinal));
                    ShowNavigationError(error, message);
                }
            };
            RowsTarget.Children.Add(InspectorVisualContract.CreatePropertyRow("WebPage", targetPage, false, InspectorLabelColumnWidth));
            AddSubtext("The saved WebPage opens inside this app. No handler is needed. Choose None to use a URL instead.");
        }
    }

    /// <summary>
    /// Identifies a slot by the control that owns it and its position in that control.
    /// </summary>
    private sealed record SlotDragTarget(Guid ControlId, int SlotIndex);
}
