/*
 * Edits a menu bar that is kept as text in the source file's Layout. The text is deserialized into
 * a MenuBarDocument held in _document. Every command and inspector field changes that document
 * through ApplyMutation, which serializes it back into Layout, records an undo action holding the
 * text before and after, and rebuilds the tree and the inspector. A Layout change from outside,
 * such as an undo, reloads the document. The selection is kept as a node id, because the tree and
 * the inspector are rebuilt from scratch after each change.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The editor of a menu bar file, shown by the main window across the whole content area (its
/// DataContext is the ItemTabViewModel): the menus and their items as a tree, commands that add,
/// nest, move and remove them, and the selected entry's properties. Every edit is one undoable
/// change of the file's layout, written through MenuBarSerializer, as the toolbar editor writes
/// its toolbar.
/// </summary>
public class MenuBarEditorView : UserControl
{
    private readonly TreeView _tree = new() { MinWidth = 260 };
    private readonly StackPanel _inspector = new() { Spacing = 6, Margin = new Thickness(10) };
    /// <summary>
    /// The tab whose SourceFile is watched, kept so its handler can be removed when the DataContext
    /// changes.
    /// </summary>
    private ItemTabViewModel? _subscribedVm;
    private MenuBarDocument _document = new();
    /// <summary>
    /// Id of the selected entry; it outlives every rebuild, and the tree item and the inspector's
    /// entry are found again by it.
    /// </summary>
    private string? _selectedNodeId;
    /// <summary>
    /// Set while ApplyMutation writes Layout, so this view's own write does not come back as a
    /// reload.
    /// </summary>
    private bool _suppressSourceReload;
    /// <summary>
    /// Set while RebuildTree replaces the items, so the tree's selection changes during that time
    /// leave _selectedNodeId alone.
    /// </summary>
    private bool _rebuildingTree;

    public MenuBarEditorView()
    {
        var commands = new WrapPanel { Margin = new Thickness(6, 4) };
        // The Add commands differ only in the kind of entry they add; Earlier and Later move the
        // selection by -1 and +1.
        foreach (var (text, action) in new (string, Action)[]
                 {
                     ("Add Menu", AddMenu),
                     ("Add Item", () => AddChild(MenuNodeKind.MenuItem)),
                     ("Add Submenu", () => AddChild(MenuNodeKind.Menu)),
                     ("Add Separator", () => AddChild(MenuNodeKind.Separator)),
                     ("Earlier", () => MoveSelected(-1)),
                     ("Later", () => MoveSelected(1)),
                     ("Remove", RemoveSelected),
                 })
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 3) };
            button.Click += (_, _) => action();
            commands.Children.Add(button);
        }
        _tree.SelectionChanged += (_, _) =>
        {
            // Items without a string Tag are ignored.
            if (_rebuildingTree || _tree.SelectedItem is not TreeViewItem { Tag: string id }) return;
            _selectedNodeId = id;
            RebuildInspector();
        };
        DockPanel.SetDock(commands, Dock.Top);
        var inspectorHost = new ScrollViewer { Content = _inspector, Width = 300 };
        DockPanel.SetDock(inspectorHost, Dock.Right);
        // The tree is the last child, so it fills the space left by the command bar and the
        // 300-wide inspector.
        Content = new DockPanel { Children = { commands, inspectorHost, _tree } };
        Focusable = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The SourceFile handler moves from the old tab to the new one before the document is
        // reloaded for the new tab.
        if (_subscribedVm is not null) _subscribedVm.SourceFile.PropertyChanged -= OnSourceFilePropertyChanged;
        _subscribedVm = DataContext as ItemTabViewModel;
        if (_subscribedVm is not null) _subscribedVm.SourceFile.PropertyChanged += OnSourceFilePropertyChanged;
        LoadDocument();
        RebuildAll();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Save commits the field being edited first (it commits on losing focus), as the toolbar
        // editor's does.
        if (MainWindow.IsSaveGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS())
            && TopLevel.GetTopLevel(this)?.DataContext is MainWindowViewModel main)
        {
            e.Handled = true;
            // Moving focus to the view makes the text box lose focus, which commits its field
            // before the save starts; the save task is not awaited.
            if (e.Source is TextBox) Focus();
            _ = main.SaveSolutionCommand.ExecuteAsync(null);
            return;
        }
        // Delete removes the selected entry unless a text field has the key.
        if (e.Key is Key.Delete && e.KeyModifiers == KeyModifiers.None && e.Source is not TextBox && _selectedNodeId is not null)
        {
            RemoveSelected();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>An undo or redo puts back the file's layout; the editor shows it again.</summary>
    private void OnSourceFilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Layout changes reload, and not while this view is writing Layout itself.
        if (_suppressSourceReload || e.PropertyName != nameof(SourceFile.Layout)) return;
        LoadDocument();
        RebuildAll();
    }

    private void LoadDocument()
    {
        if (_subscribedVm is null) return;
        // The selection is remembered as a path in the old document and looked up in the new one,
        // so it follows the same entry even when the reloaded nodes carry different ids. If the
        // path is gone, the first root is selected, or nothing when the bar is empty.
        var selectedPath = _selectedNodeId is null ? null : _document.GetPathString(_selectedNodeId);
        _document = MenuBarSerializer.Deserialize(_subscribedVm.SourceFile.Layout, _subscribedVm.SourceFile.Name);
        _selectedNodeId = (selectedPath is null ? null : _document.FindNodeByPath(selectedPath))?.Id
            ?? _document.Nodes.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Applies one edit to the menu bar document as one undoable change of the file's layout; an
    /// edit that serializes to the same text records nothing.
    /// </summary>
    private void ApplyMutation(Action mutation, string? selectionAfter)
    {
        if (_subscribedVm is null) return;
        // The text before the edit is read before the mutation runs, since the mutation changes
        // _document in place; a null Layout counts as empty text.
        var before = _subscribedVm.SourceFile.Layout ?? "";
        mutation();
        // If the edit removed the requested entry, the selection falls back to the first root, or
        // to none.
        _selectedNodeId = selectionAfter is not null && _document.FindNode(selectionAfter) is not null
            ? selectionAfter
            : _document.Nodes.FirstOrDefault()?.Id;
        var after = MenuBarSerializer.Serialize(_document);
        // Setting a field to its current value serializes to the same text, so no undo step is
        // recorded and the file is not marked dirty; the tree and inspector are still rebuilt.
        if (after != before)
        {
            // Without the flag, setting Layout would raise OnSourceFilePropertyChanged and reload
            // _document in the middle of this edit.
            _suppressSourceReload = true;
            try
            {
                _subscribedVm.SourceFile.Layout = after;
                _subscribedVm.SourceFile.IsDirty = true;
            }
            finally
            {
                _suppressSourceReload = false;
            }
            // The undo step is pushed only for a real change and carries the whole layout text
            // from before and after this edit.
            _subscribedVm.PushUndoAction(new ChangeToolbarLayoutAction(_subscribedVm.SourceFile, before, after));
            _subscribedVm.NotifyCompilationSourceChanged();
        }
        RebuildAll();
    }

    private void AddMenu()
    {
        // A new root menu gets a unique name built from "menu" and becomes the selection.
        var menu = new MenuNode { Kind = MenuNodeKind.Menu, Name = _document.GenerateUniqueName("menu"), Text = "Menu" };
        ApplyMutation(() => _document.AddRoot(menu), menu.Id);
    }

    /// <summary>
    /// Adds an entry inside the selected menu, or beside the selected item (in its menu); an item
    /// or a separator needs a menu to go in, so with none selected only Add Menu adds.
    /// </summary>
    private void AddChild(MenuNodeKind kind)
    {
        var selected = _selectedNodeId is null ? null : _document.FindNode(_selectedNodeId);
        // A selected menu receives the new entry itself, while a selected item or separator passes
        // it to its parent menu. For example, with "menuItem1" selected under "File", Add
        // Separator puts the separator in File. With nothing selected, or an entry without a
        // parent, nothing is added.
        var parent = selected is { IsMenu: true } ? selected : selected is null ? null : _document.FindParent(selected.Id);
        if (parent is null) return;
        var node = new MenuNode
        {
            Kind = kind,
            Name = kind == MenuNodeKind.Separator ? "" : _document.GenerateUniqueName(kind == MenuNodeKind.Menu ? "menu" : "menuItem"),
            Text = kind switch { MenuNodeKind.Menu => "Submenu", MenuNodeKind.MenuItem => "Menu Item", _ => "" }
        };
        ApplyMutation(() => _document.AddChild(parent.Id, node), node.Id);
    }

    private void MoveSelected(int delta)
    {
        // The moved entry stays selected; a move that leaves the serialized text unchanged records
        // nothing.
        if (_selectedNodeId is { } id) ApplyMutation(() => _document.MoveNode(id, delta), id);
    }

    private void RemoveSelected()
    {
        if (_selectedNodeId is not { } id) return;
        // The parent is looked up before the removal, while the entry still exists. A root menu
        // has no parent, so the selection falls back to the first remaining root.
        var next = _document.FindParent(id)?.Id;
        ApplyMutation(() => _document.RemoveNode(id), next);
    }

    private void RebuildAll()
    {
        RebuildTree();
        RebuildInspector();
    }

    private void RebuildTree()
    {
        _rebuildingTree = true;
        try
        {
            TreeViewItem? selected = null;
            // A local recursive builder: each node's children become its items, all expanded, and
            // the item whose Tag matches _selectedNodeId is remembered so it can be selected after
            // the whole tree is built.
            TreeViewItem Create(MenuNode node)
            {
                var item = new TreeViewItem
                {
                    Header = node.IsSeparator ? "———" : $"{node.DisplayText}   ({node.Name})",
                    Tag = node.Id,
                    IsExpanded = true,
                    ItemsSource = node.Children.Select(Create).ToArray()
                };
                if (node.Id == _selectedNodeId) selected = item;
                return item;
            }
            _tree.ItemsSource = _document.Nodes.Select(Create).ToArray();
            // Set while _rebuildingTree is still true, so the selection change does not run the
            // SelectionChanged handler's update.
            _tree.SelectedItem = selected;
        }
        finally
        {
            _rebuildingTree = false;
        }
    }

    private void RebuildInspector()
    {
        _inspector.Children.Clear();
        var node = _selectedNodeId is null ? null : _document.FindNode(_selectedNodeId);
        if (node is null)
        {
            _inspector.Children.Add(new TextBlock { Text = "Add a menu to start the menu bar.", TextWrapping = TextWrapping.Wrap });
            return;
        }
        _inspector.Children.Add(new TextBlock
        {
            Text = node.IsSeparator ? "Separator" : node.IsMenu ? "Menu" : "Menu Item",
            FontWeight = FontWeight.Bold,
            FontSize = 14
        });
        // Separators have only their heading and no editable fields.
        if (node.IsSeparator) return;
        // The setters capture the id rather than the node, because a reload of the document
        // replaces its nodes and Update looks the entry up again by id.
        var id = node.Id;
        AddTextRow("Name", node.Name, value => Update(id, selected => selected.Name = value), value => GetNameValidationMessage(value, id));
        AddTextRow("Text", node.Text, value => Update(id, selected => selected.Text = value));
        // Shortcut, Action and Checked apply only to leaf items, not to menus.
        if (node.IsLeafItem)
        {
            AddTextRow("Shortcut", node.Shortcut, value => Update(id, selected => selected.Shortcut = value));
            var action = new ComboBox { ItemsSource = MenuBarSerializer.ActionNames, SelectedItem = node.Action, HorizontalAlignment = HorizontalAlignment.Stretch };
            action.SelectionChanged += (_, _) =>
            {
                // Only a different action is written; picking the current one again records
                // nothing.
                if (action.SelectedItem is string value && value != node.Action) Update(id, selected => selected.Action = value);
            };
            AddRow("Action", action);
            AddCheckRow("Checked", node.Checked, value => Update(id, selected => selected.Checked = value));
        }
        AddCheckRow("Enabled", node.Enabled, value => Update(id, selected => selected.Enabled = value));
        AddCheckRow("Visible", node.Visible, value => Update(id, selected => selected.Visible = value));
        // Menus take MenuOpening handlers and items take Pressed handlers.
        AddHandlerRows(node, node.IsMenu ? "MenuOpening" : "Pressed");
    }

    /// <summary>
    /// The entry's handlers in the windows that show this menu bar, each with Open and Remove, and
    /// Add Window Handler for a window that has none yet (as the toolbar editor's inspector offers).
    /// </summary>
    private void AddHandlerRows(MenuNode node, string eventName)
    {
        // With no tab the owner list is empty, which leaves Add Window Handler disabled.
        var owners = _subscribedVm?.FindWindowsUsingMenuBar(_subscribedVm.SourceFile.Name) ?? [];
        _inspector.Children.Add(new TextBlock { Text = $"{eventName} Handler", FontSize = 11, Opacity = 0.75 });
        foreach (var handler in node.Handlers.Where(handler => handler.OwnerKind == MenuHandlerOwnerKind.Window
                     && handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
        {
            var open = new Button { Content = "Open", Padding = new Thickness(5, 2) };
            open.Click += (_, _) => Main?.NavigateToMember(handler.OwnerName, handler.MethodName, MemberKind.Sub);
            var remove = new Button { Content = "Remove", Padding = new Thickness(5, 2) };
            remove.Click += (_, _) => RemoveHandler(node.Id, handler);
            _inspector.Children.Add(new WrapPanel { ItemSpacing = 4, LineSpacing = 2, Children =
                { new TextBlock { Text = $"{handler.OwnerName} → {handler.MethodName}()", VerticalAlignment = VerticalAlignment.Center }, open, remove } });
        }
        // Free windows show the menu bar but have no window handler for this event on this entry;
        // names are compared ignoring case. For example, with windows Main and Tools and a Pressed
        // handler in Main, only Tools is free, and the button reads "Add Window Handler" and adds
        // without asking.
        var free = owners.Where(owner => !node.Handlers.Any(handler => handler.OwnerKind == MenuHandlerOwnerKind.Window
            && handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
            && handler.OwnerName.Equals(owner.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        var add = new Button { Content = free.Count == 1 ? "Add Window Handler" : "Add Window Handler…", IsEnabled = free.Count > 0, Padding = new Thickness(8, 4) };
        // The free list is the one computed when this inspector was built.
        add.Click += async (_, _) => await AddHandlerAsync(node.Id, eventName, free);
        _inspector.Children.Add(add);
    }

    /// <summary>
    /// The main window's view model, or null while the view's top level has no such DataContext.
    /// </summary>
    private MainWindowViewModel? Main => TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;

    /// <summary>
    /// Binds the entry to a Sub named after it in the chosen window (asked for when several show the
    /// menu bar), writes that Sub into the window's code and opens it.
    /// </summary>
    private async Task AddHandlerAsync(string id, string eventName, List<SourceFile> owners)
    {
        // A single free window becomes the owner directly. With several, the dialog's choice
        // replaces it, and a cancelled dialog leaves no owner, so nothing is added.
        var owner = owners.FirstOrDefault();
        if (owners.Count > 1 && TopLevel.GetTopLevel(this) is Window window)
        {
            var dialog = new MenuHandlerOwnerPickerDialog("Choose which window should own this menu handler.",
                [.. owners.Select(source => new MenuHandlerOwnerChoice { OwnerName = source.Name, Label = source.Name, Description = $"Adds a {eventName} handler to {source.Name}." })]);
            await dialog.ShowDialog(window);
            owner = dialog.Confirmed ? owners.FirstOrDefault(source => source.Name == dialog.SelectedOwner?.OwnerName) : null;
        }
        // The entry is looked up again after the dialog, because the document may have been
        // reloaded while the dialog was open.
        if (owner is null || _document.FindNode(id) is not { } node || Main is not { } main) return;
        // The Sub's name joins the entry's name and the event, for example "menuItem1_Pressed" for
        // an item named menuItem1.
        var method = node.Name + "_" + eventName;
        // The binding is stored first, as one undoable layout change. Then the window is opened,
        // the Sub is written through the tab that is active after OpenFile, and the editor moves
        // to that Sub.
        Update(id, selected => selected.Handlers.Add(new MenuHandlerBinding
            { EventName = eventName, OwnerKind = MenuHandlerOwnerKind.Window, OwnerName = owner.Name, MethodName = method }));
        main.OpenFile(owner);
        (main.ActiveTab as ItemTabViewModel)?.AddToolbarEventHandler(node.Name, eventName);
        main.NavigateToMember(owner.Name, method, MemberKind.Sub);
    }

    /// <summary>Takes the binding out of the menu bar and its Sub out of the window, as one undoable step.</summary>
    private void RemoveHandler(string id, MenuHandlerBinding handler)
    {
        if (_subscribedVm?.Project is not { } project) return;
        // The layout text before the change is read before the binding leaves _document.
        var before = _subscribedVm.SourceFile.Layout ?? "";
        var owner = project.Sources.FirstOrDefault(source => source.Kind == SourceKind.Window
            && source.Name.Equals(handler.OwnerName, StringComparison.OrdinalIgnoreCase));
        // An open tab of the window is reused. Otherwise a tab model is made for the window here,
        // sharing this tab's undo manager so the deletion lands in the same undo history.
        var tab = owner is null ? null : Main?.OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(candidate => ReferenceEquals(candidate.SourceFile, owner));
        if (owner is not null && tab is null)
        {
            tab = new ItemTabViewModel(owner, _subscribedVm.UndoManager);
            tab.SetProject(project);
        }
        var member = tab?.ParsedSource?.Members.FirstOrDefault(candidate => candidate.Kind == MemberKind.Sub
            && candidate.Name.Equals(handler.MethodName, StringComparison.OrdinalIgnoreCase));
        // When the window or its Sub is not found, only the binding is removed, as an ordinary
        // layout change.
        if (tab is null || member is null)
        {
            Update(id, selected => selected.Handlers.RemoveAll(binding => binding.OwnerName == handler.OwnerName && binding.MethodName == handler.MethodName));
            return;
        }
        // Otherwise the binding leaves the document directly, without ApplyMutation.
        // DeleteMenuHandler then receives the Sub together with the layout text before and after,
        // so both changes go through that one call.
        _document.FindNode(id)?.Handlers.RemoveAll(binding => binding.OwnerName == handler.OwnerName && binding.MethodName == handler.MethodName);
        tab.DeleteMenuHandler(member, _subscribedVm.SourceFile, before, MenuBarSerializer.Serialize(_document));
        _subscribedVm.NotifyCompilationSourceChanged();
    }

    /// <summary>
    /// The entry is found by id when the mutation runs, so an id no longer in the document changes
    /// nothing; that id is still passed as the selection.
    /// </summary>
    private void Update(string id, Action<MenuNode> update) =>
        ApplyMutation(() => { if (_document.FindNode(id) is { } node) update(node); }, id);

    /// <summary>Empty when the name is a valid identifier no other entry of the menu bar has.</summary>
    private string GetNameValidationMessage(string value, string id)
    {
        if (!TelsarenIdentifierNameRules.IsValid(value)) return "Enter a valid menu item name.";
        bool taken = false;
        void Visit(MenuNode node)
        {
            // Names are compared ignoring case across the whole tree, skipping the entry itself.
            // So renaming "File" to "file" is accepted, but naming another item "FILE" while a
            // menu File exists is not.
            if (node.Id != id && node.Name.Equals(value, StringComparison.OrdinalIgnoreCase)) taken = true;
            foreach (var child in node.Children) Visit(child);
        }
        foreach (var node in _document.Nodes) Visit(node);
        return taken ? $"A menu item named '{value}' already exists." : "";
    }

    /// <summary>
    /// A text field that commits on Enter or when it loses focus; text that fails validation is
    /// marked while typing and reverted on commit.
    /// </summary>
    private void AddTextRow(string label, string value, Action<string> setter, Func<string, string>? validate = null)
    {
        var box = new TextBox { Text = value };
        void Commit()
        {
            var text = box.Text ?? "";
            // value holds the last committed text, so a commit on Enter followed by one on losing
            // focus runs the setter only once.
            if (text == value) return;
            if (validate?.Invoke(text) is { Length: > 0 })
            {
                // Invalid text is replaced by the last committed value and nothing is written.
                box.Text = value;
                return;
            }
            value = text;
            setter(text);
        }
        if (validate is not null)
            box.TextChanged += (_, _) =>
            {
                // Validation while typing only marks the box; nothing is written until a commit.
                var message = validate(box.Text ?? "");
                if (message.Length == 0) DataValidationErrors.ClearErrors(box);
                else DataValidationErrors.SetErrors(box, [message]);
            };
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Commit();
            e.Handled = true;
        };
        box.LostFocus += (_, _) => Commit();
        AddRow(label, box);
    }

    private void AddCheckRow(string label, bool value, Action<bool> setter)
    {
        var check = new CheckBox { Content = label, IsChecked = value };
        // Every toggle goes through Update; ApplyMutation records it only if the serialized layout
        // changes.
        check.IsCheckedChanged += (_, _) => setter(check.IsChecked == true);
        _inspector.Children.Add(check);
    }

    private void AddRow(string label, Control editor)
    {
        _inspector.Children.Add(new TextBlock { Text = label, FontSize = 11, Opacity = 0.75 });
        _inspector.Children.Add(editor);
    }
}
