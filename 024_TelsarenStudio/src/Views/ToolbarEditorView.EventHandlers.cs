/*
 * Handles the toolbar editor's UI events, builds its inspector rows and sends every edit through
 * one mutation path. The add and move commands hand a node kind or a direction to AddItem and
 * MoveSelected. Inspector rows wrap their setters in ApplyInspectorEdit, which sets a flag that
 * ApplyMutation reads. ApplyMutation runs the edit on the in-memory document, serializes it,
 * writes the text to the source file's Layout only when it changed, and pushes an undo action
 * before rebuilding. The naming helpers put toolbar item names and menu node names in one
 * case-insensitive set, so a name is unique across both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
{
    /// <summary>
    /// One hand cursor is created for the type and shared by every editor instance.
    /// </summary>
    private static readonly Cursor ReorderDragCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Tries the alignment as soon as the command bar's template is applied, using that template's
    /// name scope; the result records whether it worked, so SourceFilePropertyChanged can try again
    /// later.
    /// </summary>
    private void AlignActionCommandBarOverflow(object? sender, TemplateAppliedEventArgs e)
    {
        _actionCommandsAligned =
            ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(e.NameScope);
    }

    /// <summary>
    /// Retries the leading-edge alignment on later source file changes until one attempt succeeds;
    /// after that the flag makes this handler return at once.
    /// </summary>
    private void SourceFilePropertyChanged(object? sender, EventArgs args)
    {
        if (_actionCommandsAligned)
            return;

        _actionCommandsAligned =
            ToolbarCommandBarLayout.AlignPrimaryCommandsToLeadingEdge(_actionCommandBar);
    }

    /// <summary>
    /// Clears the selected item id, then rebuilds every part of the view from that state.
    /// </summary>
    private void ShowToolbarProperties()
    {
        _selectedItemId = null;
        RebuildAll();
    }

    /// <summary>
    /// Each Add method only picks the node kind that AddItem receives.
    /// </summary>
    private void AddButtonItem()
    {
        AddItem(ToolbarNodeKind.Button);
    }

    private void AddToggleItem()
    {
        AddItem(ToolbarNodeKind.ToggleButton);
    }

    private void AddMenuItem()
    {
        AddItem(ToolbarNodeKind.MenuButton);
    }

    private void AddSplitButtonItem()
    {
        AddItem(ToolbarNodeKind.SplitButton);
    }

    private void AddSegmentedButtonItem()
    {
        AddItem(ToolbarNodeKind.SegmentedButton);
    }

    private void AddLabelItem()
    {
        AddItem(ToolbarNodeKind.Label);
    }

    private void AddSearchFieldItem()
    {
        AddItem(ToolbarNodeKind.SearchField);
    }

    private void AddSeparatorItem()
    {
        AddItem(ToolbarNodeKind.Separator);
    }

    private void AddFixedSpaceItem()
    {
        AddItem(ToolbarNodeKind.FixedSpace);
    }

    private void AddFlexibleSpaceItem()
    {
        AddItem(ToolbarNodeKind.FlexibleSpace);
    }

    /// <summary>
    /// The offsets -1 and +1 tell MoveSelected which way to move the selected item.
    /// </summary>
    private void MoveSelectedEarlier()
    {
        MoveSelected(-1);
    }

    private void MoveSelectedLater()
    {
        MoveSelected(1);
    }

    /// <summary>
    /// The event fires for every slider property, so anything other than Value is ignored.
    /// </summary>
    private void PreviewWidthSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property != RangeBase.ValueProperty)
            return;

        RebuildPreview();
        // The preview always rebuilds, but the width is kept as a preference only when the
        // suppress flag is off and preferences have already been applied, so a value set at other
        // times is not saved back.
        if (!_suppressPreviewPreference && _previewPreferencesApplied)
        {
            _preferredPreviewWidth = _previewWidthSlider.Value;
            SavePreviewWidthPreference();
        }
    }

    /// <summary>
    /// The slider's maximum follows the preview host's new width.
    /// </summary>
    private void PreviewHostSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        UpdatePreviewWidthMaximum(args.NewSize.Width);
    }

    private void ShowOverflowChanged(object? sender, RoutedEventArgs e)
    {
        RebuildPreview();
    }

    /// <summary>
    /// Losing pointer capture ends the drag through the same FinishDrag call.
    /// </summary>
    private void DragPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        FinishDrag();
    }

    private void SelectItemRow(ToolbarNode item)
    {
        SelectItem(item.Id);
    }

    /// <summary>
    /// Deletes the Sub named methodName from the window source named ownerName, with both names
    /// compared case-insensitively. With no project, no such window or no such Sub, only
    /// removeBindingOnly runs and no code is touched. An open tab showing the same source object is
    /// reused; otherwise a new tab is created with the view model's undo manager and given the
    /// project.
    /// </summary>
    private void RemoveWindowHandler(string ownerName, string methodName, Action removeBindingOnly)
    {
        if (_subscribedVm?.Project is null)
        {
            removeBindingOnly();
            return;
        }

        var owner = _subscribedVm.Project.Sources.FirstOrDefault(source =>
            source.Kind == SourceKind.Window &&
            source.Name.Equals(ownerName, StringComparison.OrdinalIgnoreCase));
        if (owner is null)
        {
            removeBindingOnly();
            return;
        }

        // Tabs are matched by reference to the same source file object, not by name.
        var tab = _mainVm?.OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(candidate =>
            ReferenceEquals(candidate.SourceFile, owner));
        if (tab is null)
        {
            tab = new ItemTabViewModel(owner, _subscribedVm.UndoManager);
            tab.SetProject(_subscribedVm.Project);
        }

        var member = tab.ParsedSource?.Members.FirstOrDefault(candidate =>
            candidate.Kind == MemberKind.Sub &&
            candidate.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase));
        if (member is null)
        {
            removeBindingOnly();
            return;
        }

        // When the member is found, only DeleteMember runs; removeBindingOnly is not called on
        // this path.
        tab.DeleteMember(member);
    }

    private void NavigateToHandler(ToolbarHandlerBinding handler)
    {
        NavigateToHandler(handler.OwnerName, handler.MethodName);
    }

    private void NavigateToHandler(string ownerName, string methodName)
    {
        _mainVm?.NavigateToMember(ownerName, methodName, MemberKind.Sub);
    }
    /// <summary>
    /// Menus bind their handler to MenuOpening and menu items to Pressed; any other node kind has
    /// no handler event and gets null.
    /// </summary>
    private static string? GetMenuHandlerEventName(MenuNode node)
    {
        return node.Kind switch
        {
            MenuNodeKind.Menu => "MenuOpening",
            MenuNodeKind.MenuItem => "Pressed",
            _ => null
        };
    }

    /// <summary>
    /// Depth-first search that checks a node before its children and returns the first match; a
    /// null root or no match gives null.
    /// </summary>
    private static MenuNode? FindMenuNode(MenuNode? root, string id)
    {
        if (root is null)
            return null;
        if (root.Id == id)
            return root;

        foreach (var child in root.Children)
        {
            var found = FindMenuNode(child, id);
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// No node is excluded for a new name, and the base name is also passed to the normaliser as
    /// its fallback.
    /// </summary>
    private string GenerateUniqueMenuNodeName(string baseName)
    {
        return NormaliseUniqueMenuNodeName(baseName, null, baseName);
    }


    /// <summary>
    /// Builds a name unique across toolbar items and all menu nodes, skipping the entry whose id is
    /// excludedId so a renamed node does not clash with itself. Matching ignores case, and when the
    /// name is taken a counter starting at 1 is appended: with "open" and "Open1" taken, "Open"
    /// becomes "Open2".
    /// </summary>
    private string NormaliseUniqueMenuNodeName(string value, string? excludedId, string fallbackName)
    {
        var baseName = TelsarenIdentifierNameRules.Normalise(value, fallbackName);
        var names = new HashSet<string>(
            _document.Items
                .Where(item => item.Id != excludedId && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name),
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in _document.Items)
            CollectMenuNodeNames(item.Menu, names, excludedId);

        if (!names.Contains(baseName))
            return baseName;

        // The loop has no bound; it ends because the set is finite, so some suffix is always free.
        for (var index = 1;; index++)
        {
            var candidate = $"{baseName}{index}";
            if (!names.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Adds every non-blank name in the tree, skipping the node with excludedId by name only; its
    /// children are still visited.
    /// </summary>
    private static void CollectMenuNodeNames(MenuNode? node, ISet<string> names, string? excludedId)
    {
        if (node is null)
            return;
        if (node.Id != excludedId && !string.IsNullOrWhiteSpace(node.Name))
            names.Add(node.Name);

        foreach (var child in node.Children)
            CollectMenuNodeNames(child, names, excludedId);
    }

    /// <summary>
    /// Same scheme as the menu version, but only the toolbar item with itemId is excluded; every
    /// menu node name is collected, and "toolbarItem" is the normaliser's fallback.
    /// </summary>
    private string NormaliseUniqueToolbarItemName(string value, string itemId)
    {
        var baseName = TelsarenIdentifierNameRules.Normalise(value, "toolbarItem");
        var names = new HashSet<string>(
            _document.Items
                .Where(item => item.Id != itemId && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name),
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in _document.Items)
            CollectMenuNodeNames(item.Menu, names, null);
        if (!names.Contains(baseName))
            return baseName;

        for (var index = 1;; index++)
        {
            var candidate = $"{baseName}{index}";
            if (!names.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Checks the raw value, not a normalised one, and returns an empty string when it is valid and
    /// unused; CreateInlineTextBox treats any non-empty result as an error.
    /// </summary>
    private string GetToolbarItemNameValidationMessage(string value, string itemId)
    {
        if (!TelsarenIdentifierNameRules.IsValid(value))
            return "Enter a valid toolbar item name.";

        var names = new HashSet<string>(
            _document.Items
                .Where(item => item.Id != itemId && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name),
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in _document.Items)
            CollectMenuNodeNames(item.Menu, names, null);

        return names.Contains(value)
            ? $"A toolbar or menu item named '{value}' already exists."
            : "";
    }

    /// <summary>
    /// The item is looked up inside the mutation, so the edit applies to the current document; an
    /// unknown id leaves the document unchanged. The id is also the selection to restore.
    /// </summary>
    private void UpdateItem(string id, Action<ToolbarNode> update)
    {
        ApplyMutation(() =>
        {
            var item = _document.FindItem(id);
            if (item is not null)
                update(item);
        }, id);
    }

    /// <summary>
    /// Edits to the whole document keep the current selection.
    /// </summary>
    private void UpdateDocument(Action<ToolbarDocument> update)
    {
        ApplyMutation(() => update(_document), _selectedItemId);
    }

    /// <summary>
    /// Turns one edit of the in-memory document into one undo step on the source file. With no
    /// subscribed view model, nothing runs at all, not even the mutation.
    /// </summary>
    private void ApplyMutation(Action mutation, string? selectionAfter,
        IReadOnlyList<ToolbarHandlerCodeChange>? handlerChanges = null)
    {
        if (_subscribedVm is null)
            return;

        // The stored layout before the edit serves both to detect an edit that changes nothing and
        // as the undo action's before state.
        var before = _subscribedVm.SourceFile.Layout ?? "";
        mutation();
        // The document name is copied from the source file on every mutation, so the serialized
        // text carries the file's current name.
        _document.Name = _subscribedVm.SourceFile.Name;
        _selectedItemId = selectionAfter;
        // If the chosen item no longer exists, selection falls to the first item, or to null when
        // there are none.
        if (_selectedItemId is not null && _document.FindItem(_selectedItemId) is null)
            _selectedItemId = _document.Items.FirstOrDefault()?.Id;

        var after = ToolbarSerializer.Serialize(_document);
        // When the serialized text matches the stored layout, the file, its dirty flag and the
        // undo stack stay unchanged and no rebuild happens.
        if (after == before)
            return;

        // The flag is set only around the write; finally clears it even if setting Layout or
        // IsDirty throws.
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

        // Edits that also change handler code use DeleteToolbarItemAction, and its Redo is called
        // once here before it is pushed; plain layout edits push ChangeToolbarLayoutAction without
        // running it.
        if (handlerChanges is { Count: > 0 })
        {
            var action = new DeleteToolbarItemAction(
                _mainVm,
                _subscribedVm.SourceFile,
                before,
                after,
                handlerChanges);
            action.Redo();
            _subscribedVm.PushUndoAction(action);
        }
        else
        {
            _subscribedVm.PushUndoAction(new ChangeToolbarLayoutAction(
                _subscribedVm.SourceFile,
                before,
                after));
        }

        _subscribedVm.NotifyCompilationSourceChanged();
        // The partial refresh updates the commands, preview and item rows but leaves the inspector
        // panel as it was built.
        if (_preserveInspectorDuringMutation)
        {
            UpdateActionCommands();
            RebuildPreview();
            RebuildItemRows();
        }
        else
        {
            RebuildAll();
        }
    }

    /// <summary>
    /// Selecting rebuilds the whole view and gives keyboard focus to the editor, marked as pointer
    /// navigation.
    /// </summary>
    private void SelectItem(string id)
    {
        _selectedItemId = id;
        RebuildAll();
        Focus(NavigationMethod.Pointer);
    }

    /// <summary>
    /// The inspector helpers append to _inspector and do nothing when it is null.
    /// </summary>
    private void AddHeading(string text)
    {
        _inspector?.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = GetBrush("MenuEditorText", Brushes.Black)
        });
    }

    private void AddSection(string text)
    {
        _inspector?.Children.Add(new Separator { Margin = new Thickness(0, 6) });
        _inspector?.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            Foreground = GetBrush("MenuEditorText", Brushes.Black)
        });
    }

    /// <summary>
    /// The optional validator both marks errors while typing and blocks the commit of invalid text.
    /// </summary>
    private void AddStringRow(string label, string value, Action<string> setter,
        Func<string, string>? getValidationMessage = null)
    {
        var row = new StackPanel { Spacing = 3 };
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray)
        });
        row.Children.Add(CreateInlineTextBox(value, text => ApplyInspectorEdit(() => setter(text), preserveInspector: true), getValidationMessage));
        _inspector?.Children.Add(row);
    }

    /// <summary>
    /// An inspector row's edit is one undoable edit of the toolbar document, written to the layout.
    /// A text row keeps the inspector while it applies, so the focus can move on to the next row;
    /// a check box or choice is shown again from the edited item.
    /// </summary>
    private void ApplyInspectorEdit(Action edit, bool preserveInspector = false)
    {
        // The flag lasts for this single mutation; finally resets it even when the edit throws, so
        // later edits rebuild fully.
        _preserveInspectorDuringMutation = preserveInspector;
        try
        {
            ApplyMutation(edit, _selectedItemId);
        }
        finally
        {
            _preserveInspectorDuringMutation = false;
        }
    }

    /// <summary>
    /// The box commits on Enter or when it loses focus. committedValue is the last text sent to
    /// setter: invalid text reverts to it, and unchanged text is not sent again, so Enter followed
    /// by losing focus commits only once.
    /// </summary>
    private TextBox CreateInlineTextBox(string value, Action<string> setter,
        Func<string, string>? getValidationMessage = null)
    {
        var text = new TextBox { Text = value };
        string committedValue = value;

        void Commit()
        {
            if (getValidationMessage is not null && getValidationMessage(text.Text ?? "").Length > 0)
            {
                text.Text = committedValue;
                return;
            }

            if (text.Text != committedValue)
            {
                setter(text.Text ?? "");
                committedValue = text.Text ?? "";
            }
        }

        void UpdateValidation()
        {
            var message = getValidationMessage?.Invoke(text.Text ?? "") ?? "";
            if (message.Length == 0)
                DataValidationErrors.ClearErrors(text);
            else
                DataValidationErrors.SetErrors(text, [message]);
        }

        if (getValidationMessage is not null)
        {
            // Validation runs once now for the starting text and again on every keystroke, but the
            // document changes only in Commit.
            text.TextChanged += (_, _) => UpdateValidation();
            UpdateValidation();
        }

        text.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                Commit();
                args.Handled = true;
            }
        };
        text.LostFocus += (_, _) => Commit();
        return text;
    }

    private void AddBoolRow(string label, bool value, Action<bool> setter)
    {
        var check = new CheckBox
        {
            Content = label,
            IsChecked = value,
            Foreground = GetBrush("MenuEditorText", Brushes.Black)
        };
        // Each check change is one edit that rebuilds the whole view, inspector included.
        check.IsCheckedChanged += (_, _) => ApplyInspectorEdit(() => setter(check.IsChecked == true));
        _inspector?.Children.Add(check);
    }

    private void AddComboRow(string label, string value, IEnumerable<string> options,
        Action<string> setter)
    {
        var row = new StackPanel { Spacing = 3 };
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray)
        });
        var combo = new ComboBox
        {
            ItemsSource = options.ToArray(),
            SelectedItem = value
        };
        // The handler is attached after SelectedItem has been set, and choosing the original value
        // again is ignored, so neither makes an edit.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is string selected && selected != value)
                ApplyInspectorEdit(() => setter(selected));
        };
        row.Children.Add(combo);
        _inspector?.Children.Add(row);
    }

    /// <summary>
    /// Confirmed symbols are written through UpdateItem; any symbol other than "None", compared
    /// case-insensitively, also clears the item's icon asset.
    /// </summary>
    private void AddSystemSymbolRow(ToolbarNode item)
    {
        var field = new SystemSymbolInspectorField { Symbol = item.Symbol };
        field.SelectionConfirmed += (_, args) =>
            UpdateItem(item.Id, node =>
            {
                node.Symbol = args.Symbol;
                if (!args.Symbol.Equals("None", StringComparison.OrdinalIgnoreCase))
                    node.IconAsset = "";
            });
        _inspector?.Children.Add(field);
    }

    /// <summary>
    /// Text that does not parse as an int is passed on but ignored by this setter, so the item's
    /// value stays as it was.
    /// </summary>
    private void AddIntegerRow(string label, int value, Action<int> setter)
    {
        AddStringRow(label, value.ToString(), text =>
        {
            if (int.TryParse(text, out var parsed))
                setter(parsed);
        });
    }

    /// <summary>
    /// Formatting and parsing both use the invariant culture, so "1.5" round-trips whatever the
    /// user's locale.
    /// </summary>
    private void AddDoubleRow(string label, double value, Action<double> setter)
    {
        AddStringRow(label, value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            text =>
            {
                if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    setter(parsed);
            });
    }

    /// <summary>
    /// Looks the key up for the current theme variant; a missing key, or a resource that is not a
    /// brush, gives the fallback.
    /// </summary>
    private IBrush GetBrush(string key, IBrush fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var resource) &&
               resource as IBrush is { } brush
            ? brush
            : fallback;
    }
    /// <summary>
    /// Multi-word kinds get display names with spaces; any other kind shows its enum name
    /// unchanged.
    /// </summary>
    private static string FormatKind(ToolbarNodeKind kind)
    {
        return kind switch
        {
            ToolbarNodeKind.SegmentedButton => "Segmented Button",
            ToolbarNodeKind.SearchField => "Search Field",
            ToolbarNodeKind.ToggleButton => "Toggle Button",
            ToolbarNodeKind.MenuButton => "Menu Button",
            ToolbarNodeKind.SplitButton => "Split Button",
            ToolbarNodeKind.FixedSpace => "Fixed Space",
            ToolbarNodeKind.FlexibleSpace => "Flexible Space",
            _ => kind.ToString()
        };
    }
}
