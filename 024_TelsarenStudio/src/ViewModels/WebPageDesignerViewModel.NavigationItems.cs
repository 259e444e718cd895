/*
 * Copies, pastes and duplicates navigation bar items, creates handlers for action items, and sets
 * a page's NavigationBar assignment, placement and item page destinations. Item edits go through
 * CommitNavigationEdit, which runs an operation on the current page code and layout XML, validates
 * the result and commits the before and after snapshot. Assignment and layout changes instead
 * clone the document, change the clone, check that it resolves, and commit a serialised snapshot
 * only when it differs. Source lists come from ResolveEffectiveSourceFiles when it is set, and
 * from the project otherwise.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Returns null when no item is selected. Otherwise it serialises a clone of the control that
    /// owns the item, reduced to that single item, together with the page's handler methods for the
    /// item.
    /// </summary>
    public string? CopyNavigationItem()
    {
        WebNavigationBarItemModel? item = SelectedNavigationItem;
        if (item is null) return null;
        // Copy the complete owner control only to satisfy the text schema; paste uses its sole (new) NavigationItem.
        WebControlModel owner = _document.ControlsPreOrder().First(control => control.NavigationItemsPreOrder()
            .Any(candidate => candidate.Id == item.Id)).DeepClone();
        owner.NavigationItems.Clear();
        owner.NavigationItems.Add(item.DeepClone());
        // The clone now holds only the copied item, so its selection is cleared.
        owner.SelectedNavigationItemId = null;
        // Handlers are gathered for the item and all its descendants, so handlers of nested
        // children travel with the clipboard text.
        var handlers = WebHandlerSource.ExtractHandlerMethods(
            _page.Code, [.. item.SelfAndDescendants().Select(node => (node.Name, node.Type))]);
        return WebDesignerClipboardText.TrySerialise([owner], [], handlers);
    }

    /// <summary>
    /// Returns false with a null error unless this is a navigation definition and the text parses
    /// to exactly one NavigationBar root, no components and exactly one item. A null parentId
    /// targets the bar's top-level list.
    /// </summary>
    public bool PasteNavigationItem(string text, Guid? parentId, int index, out string? error)
    {
        error = null;
        if (!IsNavigationDefinition ||
            !WebDesignerClipboardText.TryParse(text, out var roots, out var components, out var handlers) ||
            components.Count != 0 || roots.Count != 1 || roots[0].Type != "NavigationBar" ||
            roots[0].NavigationItems.Count != 1)
            return false;
        try
        {
            // The ordinary control paste produces the item and the page code with the merged
            // handlers. names[0] is the name given to the pasted root, which is used to find the
            // item in the resulting layout.
            var pasted = WebLayoutModelEditor.PasteControlsIntoSurface(_page.Code, CurrentLayoutXml, roots,
                CurrentBreakpoint, null, out var names, out error, handlers);
            if (pasted is null) return false;
            WebNavigationBarItemModel pastedItem =
                WebLayoutSerializer.Deserialize(pasted.After.LayoutXml).FindControlByName(names[0]).NavigationItems[0];
            // The first top-level control of the definition is taken as the bar that receives the
            // item.
            Guid barId = _document.Controls[0].Id;
            if (!CommitNavigationEdit((code, xml) => WebLayoutModelEditor.EditNavigation(
                code, xml, barId, (_, bar, _) =>
                {
                    // A parentId that matches no item throws, and the catch below turns that into
                    // the error text.
                    var list = parentId is Guid parent
                        ? bar.NavigationItemsPreOrder().FirstOrDefault(candidate => candidate.Id == parent)?.Children
                            ?? throw new ArgumentException("The destination navigation item no longer exists.")
                        : bar.NavigationItems;
                    // An index equal to Count appends, so a list of 3 accepts 0 to 3.
                    if (index < 0 || index > list.Count)
                        throw new ArgumentException("Invalid navigation destination index.");
                    list.Insert(index, pastedItem);
                    // Returning the paste's page code commits the handler methods it merged.
                    return pasted.After.PageCode;
                }), out error)) return false;
            // Runs only after the commit succeeds, so the new item becomes the inspected one.
            InspectNavigationItem(barId, pastedItem.Id);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or WebLayoutFormatException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Duplicate the selected navigation item in place as its next sibling.</summary>
    public bool DuplicateNavigationItem()
    {
        WebNavigationBarItemModel? item = SelectedNavigationItem;
        if (item is null) return false;
        // The parent is the item whose Children contains the selection. When none is found, the
        // item is top-level. The insert index is one past the original, so an item at 2 is
        // duplicated to 3. CopyNavigationItem cannot return null here because an item is selected.
        WebControlModel bar = _document.Controls[0];
        WebNavigationBarItemModel? parent = bar.NavigationItemsPreOrder()
            .FirstOrDefault(candidate => candidate.Children.Contains(item));
        return PasteNavigationItem(CopyNavigationItem()!, parent?.Id,
            (parent?.Children ?? bar.NavigationItems).IndexOf(item) + 1, out _);
    }

    /// <summary>
    /// Returns ["Pressed"] only when the events include Pressed in any letter case, no method named
    /// name_Pressed exists yet, and some NavigationBar has an action item with that name. The first
    /// bar with a match decides the result.
    /// </summary>
    private IReadOnlyList<string> AddNavigationActionEventHandlers(string name, IEnumerable<string> events)
    {
        if (!events.Contains("Pressed", StringComparer.OrdinalIgnoreCase) ||
            WebHandlerSource.DeclaredMethodNames(_page.Code).Contains(name + "_Pressed"))
            return [];
        foreach (var control in _document.ControlsPreOrder().Where(control => control.Type == "NavigationBar"))
        {
            var item = control.NavigationItemsPreOrder().FirstOrDefault(item =>
                item.IsAction && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item is not null) return OpenNavigationActionHandler(control.Id, item.Id, out _) ? ["Pressed"] : [];
        }
        return [];
    }

    /// <summary>
    /// Finds the item by bar and item id and returns false for a missing or non-action item.
    /// </summary>
    public bool OpenNavigationActionHandler(Guid barId, Guid itemId, out string? error)
    {
        error = null;
        WebNavigationBarItemModel? item = _document.ControlsPreOrder().FirstOrDefault(control => control.Id == barId)
            ?.NavigationItemsPreOrder().FirstOrDefault(item => item.Id == itemId);
        if (item is not { IsAction: true }) return false;
        CommitNavigationEdit((code, xml) => WebLayoutModelEditor.CreateNavigationActionHandler(code, xml, barId, itemId), out error);
        // Only the error is checked. An unchanged edit makes CommitNavigationEdit return false
        // with a null error, and that still reaches the event and code view below.
        if (error is not null) return false;
        ControlEventHandlerAdded?.Invoke(item.Name, "Pressed");
        RequestCodeView();
        return true;
    }

    /// <summary>
    /// Yields an empty list when there is no project.
    /// </summary>
    public IReadOnlyList<SourceFile> AvailableNavigationBars => _project?.Sources
        .Where(source => source.Kind == SourceKind.NavigationBar).OrderBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
        .ToArray() ?? [];
    /// <summary>
    /// The list starts with "None", which has an empty id, and then lists the WebPages sorted by
    /// source key name. A target id that matches none of them, in any letter case, is appended as a
    /// placeholder so the current value stays selectable.
    /// </summary>
    public IReadOnlyList<(string Id, string Name)> NavigationPageChoices(WebNavigationBarItemModel item)
    {
        IReadOnlyList<SourceFile> sources = ResolveEffectiveSourceFiles?.Invoke() ?? _project?.Sources.ToArray() ?? [];
        var names = TelsarenSolution.BuildSourceKeyMap(sources);
        var choices = new List<(string Id, string Name)> { ("", "None") };
        choices.AddRange(sources.Where(source => source.Kind == SourceKind.WebPage)
            .Select(source => (source.Id, Name: names[source])).OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase));
        if (item.TargetWebPageSourceId.Length != 0 && !choices.Any(choice =>
                choice.Id.Equals(item.TargetWebPageSourceId, StringComparison.OrdinalIgnoreCase)))
            choices.Add((item.TargetWebPageSourceId, "Missing WebPage (choose a replacement)"));
        return choices;
    }
    /// <summary>
    /// An empty sourceId means None. Any other value must be the id of an existing WebPage,
    /// compared ignoring case, before the item is updated.
    /// </summary>
    public bool SetNavigationPageDestination(Guid barId, Guid itemId, string sourceId, out string? error)
    {
        IReadOnlyList<SourceFile> sources = ResolveEffectiveSourceFiles?.Invoke() ?? _project?.Sources.ToArray() ?? [];
        if (sourceId.Length != 0 && !sources.Any(source => source.Kind == SourceKind.WebPage &&
            source.Id.Equals(sourceId, StringComparison.OrdinalIgnoreCase)))
        {
            error = "Choose an existing WebPage destination or None.";
            return false;
        }
        return CommitNavigationEdit((code, xml) => WebLayoutModelEditor.UpdateNavigationItem(
            code, xml, barId, itemId, item => item.TargetWebPageSourceId = sourceId), out error);
    }

    /// <summary>The assigned NavigationBar member resolution, or null for a global container. Unlike opening the
    /// assignment editor, this is deliberately non-mutating and therefore cannot silently restore/default anything.</summary>
    public WebNavigationResolution? AssignedNavigationResolution
    {
        get
        {
            // Returns null inside a definition file or when no bar is assigned. A layout that
            // fails to resolve also yields null instead of throwing.
            if (IsNavigationDefinition || _document.NavigationBarSourceId.Length == 0) return null;
            try { return WebNavigationDefinition.Resolve(_document, _page, _project?.Sources.ToArray() ?? []); }
            catch (WebLayoutFormatException) { return null; }
        }
    }

    /// <summary>Change only the assigned NavigationBar's direct container placement/dock width as one undoable snapshot.</summary>
    public bool SetNavigationLayout(Telsaren.StdLib.Web.NavigationBar.WebNavigationPlacement placement, int sidebarWidth, out string? error)
    {
        // Returns false with a null error for definition files and pages with no assigned bar.
        error = null;
        if (IsNavigationDefinition || IsContainerDefinition || _document.NavigationBarSourceId.Length == 0) return false;
        try
        {
            var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
            var doc = _document.DeepClone();
            doc.NavigationPlacement = placement;
            doc.NavigationSidebarWidth = sidebarWidth;
            string xml = WebLayoutSerializer.Serialize(doc);
            // The result is discarded. The call is there so that an invalid combination throws
            // before anything is committed.
            _ = WebNavigationDefinition.Resolve(doc, _page, _project?.Sources.ToArray() ?? []);
            var after = new WebLayoutSnapshot(_page.Code, xml);
            // An edit that changes nothing returns false and adds no undo step.
            return before != after && Commit(new WebLayoutEdit(before, after), null);
        }
        catch (Exception ex) when (ex is ArgumentException or WebLayoutFormatException) { error = ex.Message; return false; }
    }

    /// <summary>Add, remove, or change a page's NavigationBar assignment. Assigning an empty ID restores a complete
    /// global-container model (including the default container width). Selection is hierarchy UI state, not undone.</summary>
    public bool SetNavigationAssignment(string sourceId, Guid? currentItemId, out string? error)
    {
        error = null;
        if (IsNavigationDefinition || IsContainerDefinition) return false;
        try
        {
            var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
            var doc = _document.DeepClone();
            doc.NavigationBarSourceId = sourceId;
            doc.CurrentNavigationItemId = sourceId.Length == 0 ? null : currentItemId;
            // Clearing the assignment resets the placement to its default and the sidebar width to
            // 240.
            if (sourceId.Length == 0) { doc.NavigationPlacement = default; doc.NavigationSidebarWidth = 240; }
            // Checks the changed clone before committing, so a bad sourceId surfaces as an error
            // message.
            _ = WebNavigationDefinition.Resolve(doc, _page, _project?.Sources.ToArray() ?? []);
            var after = new WebLayoutSnapshot(_page.Code, WebLayoutSerializer.Serialize(doc));
            return before != after && Commit(new WebLayoutEdit(before, after), null);
        }
        catch (Exception ex) when (ex is ArgumentException or WebLayoutFormatException)
        { error = ex.Message; return false; }
    }


    public void RefreshNavigationDefinitions()
    {
        // Tells bound views to re-read the resolution, and then raises the selection and layout
        // events.
        OnPropertyChanged(nameof(AssignedNavigationResolution));
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    /// <summary>Supplies dirty-state-aware definition files (including unsaved NavigationBar code/layout and unsaved unassigned clean
    /// WebPages) for assignment/item validation and selection, without mutating model properties that may come from a clean reload.</summary>
    public Func<IReadOnlyList<SourceFile>>? ResolveEffectiveSourceFiles { get; set; }

    /// <summary>
    /// Set only by InspectNavigationItem, and kept as UI state outside undo snapshots.
    /// </summary>
    public Guid? InspectedNavigationItemId { get; private set; }

    public void InspectNavigationItem(Guid barId, Guid itemId)
    {
        // The bar is selected first, and SelectionChanged is raised after the item id is set, so
        // listeners see both values.
        SelectHierarchyControl(barId);
        InspectedNavigationItemId = itemId;
        SelectionChanged?.Invoke();
    }

    /// <summary>Commit a re-authored handler-only definition's Page code and layout together, while refreshing the caller's own
    /// current-page draft selection.</summary>
    public bool CommitNavigationEdit(Func<string, string, WebLayoutEdit> operation, out string? error)
    {
        error = null;
        try
        {
            var edit = operation(_page.Code, CurrentLayoutXml);
            // An unchanged edit returns false with a null error and commits nothing.
            if (edit.Before == edit.After) return false;
            if (IsNavigationDefinition)
            {
                // Validate operation-time state before snapshotting the combined Page/layout edit.
                _ = WebNavigationDefinition.Read(new SourceFile
                    { Name = _page.Name, Kind = SourceKind.NavigationBar, Layout = edit.After.LayoutXml, Code = edit.After.PageCode });
            }
            // Catalog assignment validation starts at the Page, so it tolerates unassigned files that still lazily inherit
            // NavigationBar members. Do not weaken this global NavigationBar file's own validation merely to permit that.
            var context = ResolveEffectiveSourceFiles?.Invoke() ?? _project?.Sources.ToArray() ?? [];
            // Throws on failure, and the catch below turns that into an error message.
            WebLayoutModelEditor.ValidateNavigationInheritedMembers(edit.After.PageCode, edit.After.LayoutXml, context);
            // Passes the current selected control ids so the selection is kept across the commit.
            return Commit(edit, SelectedControls.Select(control => control.Id).ToArray());
        }
        catch (Exception ex) when (ex is ArgumentException or WebLayoutFormatException) { error = ex.Message; return false; }
    }
}
