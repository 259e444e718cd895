/*
 * Builds the toolbar editor's property inspector and, for toolbar items that carry a menu, a
 * nested editor for that menu's tree. RebuildInspector empties the inspector panel and refills it
 * with rows for the toolbar document when nothing resolves as selected, or with rows that depend
 * on the selected item's kind. Embedded menu edits capture a toolbar item id and a menu node id
 * and go through UpdateItem and UpdateMenuNode, which look the node up again in the item's Menu
 * tree. The recursive static helpers move or remove nodes in that tree. Creating a localisation
 * key builds an undoable action, runs it once, pushes it onto the view model's undo stack and then
 * rebuilds the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Controls;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
{
    /// <summary>
    /// Resolves a project image asset by logical path, compared case-insensitively, and picks one
    /// variant. SVG variants sort first because true orders before false under a descending sort.
    /// Next comes the scale nearest 1.0, and then the smaller scale. For example, PNG 1.0, PNG 2.0
    /// and SVG 2.0 give the SVG. PNGs at 0.5 and 1.5 are both 0.5 away from 1.0, so the tie goes to
    /// 0.5.
    /// </summary>
    private IImage? TryCreateProjectImage(string? logicalPath)
    {
        if (_subscribedVm == null || string.IsNullOrWhiteSpace(logicalPath)) return null;
        var asset = _subscribedVm.EffectiveImageAssets.FirstOrDefault(
            candidate => candidate.LogicalPath.Equals(logicalPath, StringComparison.OrdinalIgnoreCase));
        var variant = asset?.Variants
            .OrderByDescending(candidate => SvgImageSupport.IsSvgPath(candidate.RelativePath))
            .ThenBy(candidate => Math.Abs(candidate.Scale - 1.0))
            .ThenBy(candidate => candidate.Scale)
            .FirstOrDefault();
        // A missing variant, or one with null or empty data, gives null without trying to build a
        // preview.
        return variant?.Data is { Length: > 0 }
            ? SvgImageSupport.TryCreatePreviewImage(variant.Data, variant.RelativePath)
            : null;
    }

    /// <summary>Opens the segments dialog for a segmented button; a cancelled dialog leaves the segments as they are.</summary>
    private async System.Threading.Tasks.Task EditSegmentsAsync(ToolbarNode item)
    {
        // The dialog needs an owning Window, so when the view is hosted under any other top level
        // the button does nothing.
        if (TopLevel.GetTopLevel(this) is not Window window)
            return;
        // The "Multiple" string test matches the values offered by the SelectionMode combo row.
        // When no view model is subscribed, the asset path list passed in is null.
        var selected = await new SegmentedButtonItemsDialog(
            item.Segments,
            item.SelectionMode == "Multiple",
            _subscribedVm?.EffectiveImageAssets.Select(asset => asset.LogicalPath)).ShowDialog<string?>(window);
        // The result is applied through UpdateItem by id rather than by writing to the captured
        // item directly.
        if (selected != null)
            UpdateItem(item.Id, node => node.Segments = selected);
    }

    /// <summary>
    /// Discards every inspector row and builds them again from the current document and selection,
    /// so each call reflects the latest state.
    /// </summary>
    private void RebuildInspector()
    {
        if (_inspector == null) return;
        _inspector.Children.Clear();
        // A selected id that no longer resolves to an item falls back to the toolbar-level rows.
        var item = _selectedItemId == null ? null : _document.FindItem(_selectedItemId);
        if (item == null)
        {
            AddHeading("Toolbar");
            AddBoolRow("Visible", _document.Visible, value => _document.Visible = value);
            // Enum rows show the member names and turn the chosen name back into the value with
            // Enum.Parse.
            AddComboRow("Density", _document.Density.ToString(), Enum.GetNames<ToolbarDocumentDensity>(),
                value => _document.Density = Enum.Parse<ToolbarDocumentDensity>(value));
            AddComboRow("LabelPosition", _document.LabelPosition.ToString(), Enum.GetNames<ToolbarDocumentLabelPosition>(),
                value => _document.LabelPosition = Enum.Parse<ToolbarDocumentLabelPosition>(value));
            AddComboRow("OverflowButtonVisibility", _document.OverflowButtonVisibility.ToString(),
                Enum.GetNames<ToolbarDocumentOverflowButtonVisibility>(),
                value => _document.OverflowButtonVisibility = Enum.Parse<ToolbarDocumentOverflowButtonVisibility>(value));
            // The root handler rows cover the Opening and OverflowOpening events.
            AddRootHandlerInspector("Opening");
            AddRootHandlerInspector("OverflowOpening");
            return;
        }
        AddHeading(FormatKind(item.Kind));
        // A name that is no valid identifier, or that another toolbar or menu item has, is marked
        // while typing and reverted on commit, so an item never ends up with an empty or shared name.
        AddStringRow("Name", item.Name, value => item.Name = value, value =>
            GetToolbarItemNameValidationMessage(value, item.Id));
        AddBoolRow("Visible", item.Visible, value => item.Visible = value);
        AddStringRow("Tag", item.Tag, value => item.Tag = value);
        // Text, enablement, tooltip, image and overflow rows appear only for items that have
        // content.
        if (item.HasContent)
        {
            AddStringRow("Text", item.Text, value => item.Text = value);
            AddBoolRow("Enabled", item.Enabled, value => item.Enabled = value);
            AddStringRow("Tooltip", item.Tooltip, value => item.Tooltip = value);
            if (item.IsAction)
            {
                AddSystemSymbolRow(item);
                // "(None)" is a sentinel that stands for no image. Blank asset paths are left out,
                // and the rest are sorted case-insensitively after it.
                var options = new List<string> { "(None)" };
                if (_subscribedVm != null)
                {
                    options.AddRange(_subscribedVm.EffectiveImageAssets
                        .Select(asset => asset.LogicalPath)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
                }
                // A null or empty IconAsset is shown as "(None)", and choosing "(None)" stores
                // null again.
                AddComboRow("Image Asset", string.IsNullOrEmpty(item.IconAsset) ? "(None)" : item.IconAsset,
                    options, value => item.IconAsset = value == "(None)" ? null : value);
            }

            AddComboRow("Overflow", item.Overflow.ToString(), Enum.GetNames<ToolbarDocumentItemOverflow>(),
                value => item.Overflow = Enum.Parse<ToolbarDocumentItemOverflow>(value));
            AddIntegerRow("OverflowPriority", item.OverflowPriority, value => item.OverflowPriority = value);
        }

        if (item.Kind == ToolbarNodeKind.ToggleButton)
            AddBoolRow("Pressed", item.Pressed, value => item.Pressed = value);
        // Width is edited only for search fields and menu buttons.
        if (item.Kind is ToolbarNodeKind.SearchField or ToolbarNodeKind.MenuButton)
            AddDoubleRow("Width", item.Width, value => item.Width = value);

        if (item.Kind == ToolbarNodeKind.SegmentedButton)
        {
            AddComboRow("SelectionMode", item.SelectionMode, new[] { "Single", "Multiple" }, value => item.SelectionMode = value);
            AddBoolRow("AllowEmptySelection", item.AllowEmptySelection, value => item.AllowEmptySelection = value);
            AddBoolRow("EqualSegmentWidths", item.EqualSegmentWidths, value => item.EqualSegmentWidths = value);
            var edit = new Button { Content = "Edit Segments…", Name = "EditToolbarSegments" };
            // The handler captures this item instance, and EditSegmentsAsync writes the result
            // back through its id.
            edit.Click += async (_, _) => await EditSegmentsAsync(item);
            _inspector.Children.Add(edit);
        }

        if (item.Kind == ToolbarNodeKind.SearchField)
        {
            AddStringRow("PlaceholderText", item.PlaceholderText, value => item.PlaceholderText = value);
            AddBoolRow("ReadOnly", item.ReadOnly, value => item.ReadOnly = value);
            AddBoolRow("HasClearButton", item.HasClearButton, value => item.HasClearButton = value);
            AddIntegerRow("MaximumCharactersAllowed", item.MaximumCharactersAllowed, value => item.MaximumCharactersAllowed = value);
        }

        if (item.HasMenu)
            AddEmbeddedMenuInspector(item);

        // Adds one handler row for each event name the item reports.
        foreach (var eventName in item.EventNames)
            AddHandlerInspector(item, eventName);
    }
    /// <summary>
    /// Shows a Create Menu button when the item has no menu yet; otherwise shows the recursive
    /// editor from the root at depth 0.
    /// </summary>
    private void AddEmbeddedMenuInspector(ToolbarNode toolbarItem)
    {
        AddSection("Menu");
        if (toolbarItem.Menu == null)
        {
            var button = new Button
            {
                Content = "Create Menu",
                Padding = new Thickness(8, 4),
                FontSize = 11
            };
            button.Click += (_, _) =>
            {
                // The unique name is generated before UpdateItem, outside its callback.
                var name = GenerateUniqueMenuNodeName("menu");
                // The new root menu copies the item's text, or uses "Menu" when that is blank. An
                // item with text "File" gets a menu captioned "File"; an item with empty text gets
                // "Menu".
                UpdateItem(toolbarItem.Id, item =>
                    item.Menu = new MenuNode
                    {
                        Kind = MenuNodeKind.Menu,
                        Name = name,
                        Text = string.IsNullOrWhiteSpace(item.Text) ? "Menu" : item.Text
                    });
            };
            _inspector.Children.Add(button);
            return;
        }

        var rootNode = toolbarItem.Menu;
        _inspector.Children.Add(CreateEmbeddedMenuNodeEditor(toolbarItem, rootNode, 0, isRoot: true));
    }

    /// <summary>
    /// Builds one bordered panel per menu node and recurses into submenu children at depth + 1.
    /// Each child's border sits inside its parent's panel, so the 10-unit left margin adds up with
    /// each nesting level. Every field captures the toolbar item id and node id, and all edits go
    /// through UpdateMenuNode rather than writing to the captured node directly.
    /// </summary>
    private Control CreateEmbeddedMenuNodeEditor(ToolbarNode toolbarItem, MenuNode node, int depth, bool isRoot)
    {
        var panel = new StackPanel { Spacing = 5 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The heading icon is shown only for leaf items whose symbol is non-empty and is not
        // "None", compared case-insensitively.
        if (node.IsLeafItem && !string.IsNullOrEmpty(node.Symbol) &&
            !node.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            heading.Children.Add(new SystemSymbolIcon
            {
                Symbol = node.Symbol,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // The root label wins over the node's kind, so the root menu always reads "Root Menu".
        heading.Children.Add(new TextBlock
        {
            Text = isRoot ? "Root Menu" : node.IsSeparator ? "Separator" : node.IsMenu ? "Submenu" : "Menu Item",
            FontWeight = FontWeight.SemiBold,
            Foreground = GetBrush("MenuEditorText", Brushes.Black)
        });
        panel.Children.Add(heading);

        // Separators get no editable fields. Only the move and remove buttons below apply to them.
        if (!node.IsSeparator)
        {
            // The typed name is passed to NormaliseUniqueMenuNodeName along with the node's id and
            // a fallback prefix chosen by kind: "menu" for submenus, "menuItem" otherwise.
            AddEmbeddedTextField(panel, "Name", node.Name, value =>
                UpdateMenuNode(toolbarItem.Id, node.Id, selected =>
                    selected.Name = NormaliseUniqueMenuNodeName(value, selected.Id,
                        selected.IsMenu ? "menu" : "menuItem")));
            AddEmbeddedTextField(panel, "Text", node.Text, value =>
                UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Text = value));
            // Picking an existing key only sets LocalisationKey. Creating a key goes through
            // CreateMenuLocalisationKey, which records undo.
            panel.Children.Add(new MenuLocalisationField(node, _subscribedVm?.Project,
                key => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.LocalisationKey = key),
                key => CreateMenuLocalisationKey(node, key)));
            // Action, shortcut, check state and symbol are leaf-only settings.
            if (node.IsLeafItem)
            {
                AddEmbeddedComboField(panel, "Action", node.Action, MenuBarSerializer.ActionNames,
                    value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Action = value));
                AddEmbeddedTextField(panel, "Shortcut", node.Shortcut,
                    value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Shortcut = value));
                AddEmbeddedCheckBox(panel, "Checked", node.Checked,
                    value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Checked = value));
                AddEmbeddedSystemSymbolField(panel, node.Symbol,
                    value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Symbol = value));
            }

            AddEmbeddedCheckBox(panel, "Enabled", node.Enabled,
                value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Enabled = value));
            AddEmbeddedCheckBox(panel, "Visible", node.Visible,
                value => UpdateMenuNode(toolbarItem.Id, node.Id, selected => selected.Visible = value));
            AddEmbeddedMenuHandlerControls(toolbarItem, node, panel);
        }

        // The root cannot be moved or removed, so it gets no action row.
        if (!isRoot)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // Earlier and Later swap the node with its neighbour among its siblings. At either end
            // the move is refused and the tree is unchanged.
            actions.Children.Add(CreateEmbeddedMenuAction("Earlier",
                () => UpdateItem(toolbarItem.Id, item => MoveMenuNode(item.Menu, node.Id, -1))));
            actions.Children.Add(CreateEmbeddedMenuAction("Later",
                () => UpdateItem(toolbarItem.Id, item => MoveMenuNode(item.Menu, node.Id, 1))));
            actions.Children.Add(CreateEmbeddedMenuAction("Remove",
                () => UpdateItem(toolbarItem.Id, item => RemoveMenuNode(item.Menu, node.Id))));
            panel.Children.Add(actions);
        }

        // Only menu nodes can hold children, so the add buttons and the recursion into children
        // are limited to them.
        if (node.IsMenu)
        {
            var children = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            children.Children.Add(CreateEmbeddedMenuAction("+ Item",
                () => AddEmbeddedMenuChild(toolbarItem.Id, node.Id, MenuNodeKind.MenuItem)));
            children.Children.Add(CreateEmbeddedMenuAction("+ Submenu",
                () => AddEmbeddedMenuChild(toolbarItem.Id, node.Id, MenuNodeKind.Menu)));
            children.Children.Add(CreateEmbeddedMenuAction("+ Separator",
                () => AddEmbeddedMenuChild(toolbarItem.Id, node.Id, MenuNodeKind.Separator)));
            panel.Children.Add(children);

            foreach (var child in node.Children)
                panel.Children.Add(CreateEmbeddedMenuNodeEditor(toolbarItem, child, depth + 1, false));
        }

        var border = new Border
        {
            Margin = new Thickness(depth == 0 ? 0 : 10, 4, 0, 2),
            Padding = new Thickness(7),
            BorderBrush = GetBrush("MenuEditorSubtleBorder", Brushes.LightGray),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = panel
        };
        return border;
    }

    /// <summary>
    /// Does nothing without a project or with a blank key. Otherwise it snapshots deep clones of
    /// the localisation tables before the change and asks WithCaptionKey for the tables after it,
    /// seeded with the node's current text.
    /// </summary>
    private void CreateMenuLocalisationKey(MenuNode node, string key)
    {
        var project = _subscribedVm?.Project;
        if (project == null || string.IsNullOrWhiteSpace(key)) return;
        var file = _subscribedVm!.SourceFile;
        var originalLayout = file.Layout;
        var beforeTables = project.LocalisedStrings.Select(table => table.DeepClone()).ToList();
        var afterTables = ChangeMenuLocalisationAction.WithCaptionKey(project, key, node.Text);
        // Zip stops at the shorter list, so the count check is needed to catch an added or removed
        // table. With an unchanged key, equal counts and pairwise-equal contents, no undo entry is
        // made.
        var displayedSourceChanged = node.LocalisationKey != key || beforeTables.Count != afterTables.Count ||
            beforeTables.Zip(afterTables).Any(pair => !pair.First.ContentEquals(pair.Second));
        if (!displayedSourceChanged) return;
        // The key is set on the node before serialising, so the layout captured by the action
        // already contains the new key.
        node.LocalisationKey = key;
        // The main window view model is null when the view is not inside a Window.
        var action = new ChangeMenuLocalisationAction((TopLevel.GetTopLevel(this) as Window)?.DataContext as MainWindowViewModel,
            project, file, originalLayout, ToolbarSerializer.Serialize(_document), beforeTables, afterTables);
        // The action is applied once through Redo and then pushed, so the undo stack holds a
        // change that has already taken effect. RebuildAll then redraws from the updated state.
        action.Redo();
        _subscribedVm.PushUndoAction(action);
        RebuildAll();
    }

    /// <summary>
    /// The setter runs only when the confirmed symbol differs from the value the field was built
    /// with.
    /// </summary>
    private void AddEmbeddedSystemSymbolField(Panel panel, string value, Action<string> setter)
    {
        var field = new SystemSymbolInspectorField { Label = "System Symbol", Symbol = value };
        field.SelectionConfirmed += (_, args) =>
        {
            if (args.Symbol != value) setter(args.Symbol);
        };
        panel.Children.Add(field);
    }

    private void AddEmbeddedTextField(Panel panel, string label, string value, Action<string> setter)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray)
        });
        panel.Children.Add(CreateInlineTextBox(value, setter));
    }

    private void AddEmbeddedComboField(Panel panel, string label, string value, IEnumerable<string> options,
        Action<string> setter)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray)
        });
        // SelectedItem is set before the handler is attached, so building the combo does not fire
        // the setter. Reselecting the original value is also ignored.
        var combo = new ComboBox { ItemsSource = options.ToArray(), SelectedItem = value };
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is string selectedValue && selectedValue != value)
                setter(selectedValue);
        };
        panel.Children.Add(combo);
    }

    private void AddEmbeddedCheckBox(Panel panel, string label, bool value, Action<bool> setter)
    {
        var checkBox = new CheckBox { Content = label, IsChecked = value, FontSize = 10 };
        // An indeterminate (null) state is written as false. Every toggle calls the setter, with
        // no comparison to the starting value.
        checkBox.IsCheckedChanged += (_, _) => setter(checkBox.IsChecked ?? false);
        panel.Children.Add(checkBox);
    }

    private static Button CreateEmbeddedMenuAction(string text, Action action)
    {
        var button = new Button { Content = text, FontSize = 9, Padding = new Thickness(5, 2) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Separators get an empty name and empty text. Other kinds get a generated unique name,
    /// created before UpdateItem runs, and the default text "Submenu" or "Menu Item".
    /// </summary>
    private void AddEmbeddedMenuChild(string toolbarItemId, string parentNodeId, MenuNodeKind kind)
    {
        var nodeName = kind == MenuNodeKind.Separator ? "" :
            GenerateUniqueMenuNodeName(kind == MenuNodeKind.Menu ? "menu" : "menuItem");
        UpdateItem(toolbarItemId, item =>
        {
            var parent = FindMenuNode(item.Menu, parentNodeId);
            // A parent that has disappeared or is not a menu leaves the tree unchanged.
            if (parent == null || !parent.IsMenu) return;
            parent.Children.Add(new MenuNode
            {
                Kind = kind,
                Name = nodeName,
                Text = kind == MenuNodeKind.Separator ? "" : kind == MenuNodeKind.Menu ? "Submenu" : "Menu Item"
            });
        });
    }

    /// <summary>
    /// Looks the node up again by id inside the item handed back by UpdateItem. An id that no
    /// longer resolves makes the edit a no-op.
    /// </summary>
    private void UpdateMenuNode(string toolbarItemId, string menuNodeId, Action<MenuNode> update)
    {
        UpdateItem(toolbarItemId, item =>
        {
            var node = FindMenuNode(item.Menu, menuNodeId);
            if (node != null) update(node);
        });
    }

    /// <summary>
    /// Searches depth-first for the node with this id among the root's descendants and removes the
    /// first match. The root itself is never removed. Any stops at the first subtree that reports a
    /// removal, and false means no match was found.
    /// </summary>
    private static bool RemoveMenuNode(MenuNode? root, string id)
    {
        if (root == null) return false;
        var index = root.Children.FindIndex(child => child.Id == id);
        if (index >= 0)
        {
            root.Children.RemoveAt(index);
            return true;
        }

        return root.Children.Any(child => RemoveMenuNode(child, id));
    }

    /// <summary>
    /// Swaps the matching node with the sibling delta places away. With children [A, B, C], moving
    /// B by -1 gives [B, A, C]. Moving C by +1 gives destination 3, which is not below the count of
    /// 3, so nothing changes and false is returned.
    /// </summary>
    private static bool MoveMenuNode(MenuNode? root, string id, int delta)
    {
        if (root == null) return false;
        var index = root.Children.FindIndex(child => child.Id == id);
        if (index >= 0)
        {
            var destination = index + delta;
            if (destination < 0 || destination >= root.Children.Count) return false;
            (root.Children[index], root.Children[destination]) = (root.Children[destination], root.Children[index]);
            return true;
        }

        // When the node is not a direct child, each child's subtree is searched in order until one
        // reports a successful move.
        return root.Children.Any(child => MoveMenuNode(child, id, delta));
    }
}
