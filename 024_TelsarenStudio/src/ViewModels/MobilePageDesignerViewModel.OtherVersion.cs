using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaPoint = Avalonia.Point;
using AvaloniaPointerEventArgs = Avalonia.Input.PointerEventArgs;
using DrawingImage = Avalonia.Media.IImage;
using DrawingPoint = Avalonia.Point;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.StdLib;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Owns one editable presentation of the page's MobileLayoutDocument: undo,
/// dirty state, and the reload step for when another designer changes the page.
///
/// WHY THE DOCUMENT IS THE PUSH GRANULARITY
///
///   An action carries the whole document before and after, so redo is a copy
///   of that document rather than a reversal computed per control type: every
///   future designer action (move, resize, reorder, inspector edit) is correct
///   through exactly the same path, including edits to the Code property,
///   which must move with the layout they describe.
/// </summary>
public sealed partial class MobilePageDesignerViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    readonly SourceFile _page;
    readonly TelsarenProject _project;
    readonly UndoManager _undoManager;
    readonly string _presentationKey;
    MobileLayoutDocument _document;
    MobileLayoutDocument _previewDocument;
    string _persistedLayout;

    /// <summary>
    /// Invalidates every placement observation.
    /// </summary>
    long _measurementRevision;

    MobileDesignerMeasurements _measurements;
    string _observedPageName;
    string? _previewTextScaleToken;
    MobileLayoutDirection? _previewDirection;
    MobileArrangementResult _lastArrangement;
    CatalogueSource[] _catalogueSources;

    internal MobileDesignerMeasurements Measurements =>
        _measurements ??= new MobileDesignerMeasurements();

    /// <summary>Releases the shared measurement host before its successor is opened.</summary>
    internal void ReleasePresentation()
    {
        // Nothing has been measured yet, so there is no host to detach.
        if (_measurements is null) return;
        _measurements.Release();
        // The host is detached from its panel so the next presentation can attach the shared host
        // without it still having a parent.
        if (_measurements.Host.Parent is Panel parent) parent.Children.Remove(_measurements.Host);
    }

    string _loadDiagnostic = "";
    string _commitRejection = "";
    MobileLayoutContinuityState _continuity = MobileLayoutContinuityState.Empty;
    IReadOnlyList<MobileDesignerHierarchyNode> _hierarchyNodes = [];

    /// <summary>
    /// The designer's own session state. MobilePageDesignerViewModel stays the
    /// coordinator for the document, undo, the save-draft protocol, and the
    /// compiled-page lifecycle; dragging what is selected, the scenario, and
    /// preview mode move here because none of them is document state.
    /// </summary>
    public MobileDesignerSessionState Session { get; } = new();

    /// <summary>
    /// The geometry the shell asked the preview host page for last time.
    /// </summary>
    string _appliedWindowMode = "";

    /// <summary>
    /// What the Simulate keyboard state currently means on the device, as
    /// reported by the preview host page.
    /// </summary>
    string _keyboardPreviewLabel = "Docked keyboard";

    /// <summary>
    /// The editor's current notices in resolution order.
    /// </summary>
    // Replaced wholesale rather than mutated, so a binding host re-reads the
    // collection; IReadOnlyList is not a change-notifying type and a
    // notification is raised where it is reassigned.
    public IReadOnlyList<MobileDesignerNoticeText> CurrentNotices { get; private set; } = [];

    IReadOnlyList<MobileProjectControlDefinition> _projectControlClasses = [];

    public MobilePageDesignerViewModel(
        SourceFile page, TelsarenProject project, UndoManager undoManager,
        string? rememberedDevicePresetId = null)
    {
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _project = project;
        _undoManager = undoManager ?? throw new ArgumentNullException(nameof(undoManager));
        // The page id doubles as the layout's page identity and is parsed again by Load, so a
        // non-GUID or empty GUID is refused before any state depends on it.
        if (!Guid.TryParse(_page.Id, out var surfaceIdentity) || surfaceIdentity == Guid.Empty)
            throw new ArgumentException("A Mobile page requires a nonempty source GUID.", nameof(page));
        _presentationKey = "mobile-designer:" + _page.Id;
        _continuity = MobileLayoutContinuityState.Empty with { PresentationKey = _presentationKey };
        _observedPageName = _page.Name;
        // Subscribed before Load so that a rename raised during loading is still observed. The
        // handler is never detached in the code shown here.
        _page.PropertyChanged += OnPagePropertyChanged;
        Load();
        ApplyInitialDevicePreset(rememberedDevicePresetId);
    }

    /// <summary>
    /// Restore the remembered preset when it still names one of today's
    /// presets and otherwise fall back to the default, so that a changed or
    /// removed preset can never strand the surface on a name nothing in the
    /// toolbar can display. <see cref="ApplyPreset"/> derives the model list
    /// and the editing state from the preset alone.
    ///
    /// Restoration is deliberately free of side effects beyond the viewport:
    /// it is the opening act of the session rather than a choice the author
    /// made during it, so it records nothing and reports nothing — the
    /// remembered value is already the one remembered.
    /// </summary>
    void ApplyInitialDevicePreset(string? rememberedDevicePresetId)
    {
        // An empty id or one no longer in today's presets falls back to the default, so an old
        // remembered value cannot strand the toolbar.
        var presetId = rememberedDevicePresetId is { Length: > 0 } remembered
            && MobileDesignerScenarioPresets.Find(remembered) is not null
            ? remembered
            : MobileDesignerScenarioPresets.DefaultDevicePresetId;
        ApplyPreset(presetId);
    }

    public event Action? LayoutChanged;
    public event Action? SelectionChanged;

    /// <summary>
    /// Raised when the simulated scenario changes. The shell subscribes,
    /// refits, and refreshes the scenario panel and the preview.
    /// </summary>
    public event Action? ScenarioChanged;

    /// <summary>
    /// Fired with a preset's id when the author explicitly picks one — the
    /// toolbar, the catalogue, or a window-snap target — and not when the
    /// session opens, so the shell can remember the choice for the next
    /// design-time session without echoing back one it just supplied.
    /// </summary>
    public event Action<string>? DevicePresetApplied;

    // ------------------------------------------------------------------ pages

    public SourceFile Page => _page;
    public TelsarenProject? Project => _project;

    /// <summary>
    /// Supplies the effective image asset declarations for preview and
    /// Inspector validation. The project property remains the persisted page
    /// owner, not necessarily this catalogue source.
    /// </summary>
    public Func<IReadOnlyList<ImageAsset>>? ResolveEffectiveImageAssets { get; set; }
    public IReadOnlyList<ImageAsset> EffectiveImageAssets =>
        ResolveEffectiveImageAssets?.Invoke() ?? _project?.ImageAssets.ToList() ?? [];


    internal event Action? ImageAssetCatalogueChanged;

    /// <summary>Publish a settled imageasset change to runtime and Inspector catalogue subscribers.</summary>
    public void NotifyImageAssetCatalogueChanged()
    {
        // The replacement image changes the page presentation identity. Release first so a strict reference cannot retain the old tree.
        ReleasePresentation();
        ImageAssetCatalogueChanged?.Invoke();
        ViewportChanged?.Invoke();
    }
    public string PageName => _page.Name;
    public MobileLayoutDocument? Document => _document;

    /// <summary>False while the stored layout could not be read; the view says so rather than editing it.</summary>
    public bool HasValidDocument => _document is not null;

    public string LoadDiagnostic => _loadDiagnostic;

    public string CommitRejection => _commitRejection;

    /// <summary>
    /// Set while the Inspector holds an unapplied draft; CommitDocument refuses
    /// every edit until that draft is applied or discarded.
    /// </summary>
    public bool HasPendingInspectorEdit => Session.HasPendingInspectorEdit;

    /// <summary>Called by the Inspector only; never by write-back or reload.</summary>
    internal void SetPendingInspectorEdit(bool pending)
    {
        Session.HasPendingInspectorEdit = pending;
        // An explicit, documented bindable transition beside Session's own
        // state notification; the pending bit is Session data that UI binds here.
        OnPropertyChanged(nameof(HasPendingInspectorEdit));
    }

    /// <summary>
    /// Commits a draft document the Inspector has already validated against
    /// this owner's document. Keeps the lock rule, which this type alone
    /// understands: a control whose IsDesignerLocked changes cannot have its
    /// sizing changed in the same commit, because lock refuses other edits.
    /// </summary>
    internal bool CommitInspectorDocument(MobileLayoutDocument proposed)
    {
        if (_document is null) return false;
        var code = _page.Code;
        // Every current control must still exist in the proposal; a draft that drops a control is
        // refused here with a false result and no rejection message.
        foreach (var (id, current) in _document.Controls)
        {
            if (!proposed.Controls.TryGetValue(id, out var next)) return false;
            if (current.IsDesignerLocked && current.Sizing != next.Sizing)
            {
                Reject($"Sizing or alignment editing is unavailable: {current.Name} is locked. Unlock first.");
                return false;
            }
            // A rename rewrites the handler methods in the same pass, so the layout and its
            // handler code commit together. Several renames chain through the same code string in
            // dictionary order.
            if (!string.Equals(current.Name, next.Name, StringComparison.Ordinal))
                code = WebHandlerSource.RenameHandlerMethods(
                    code, current.Name, next.Name, current.Type.ToString(), MobileControlEvents);
        }

        // Same canonical oracle as CommitDocument: unchanged documents are a
        // no-op, and any real change goes through the single undoable push.
        return MobileLayoutSerializer.Serialize(_document) == MobileLayoutSerializer.Serialize(proposed)
               && code == _page.Code || CommitDocument(proposed, code);
    }
    /// <summary>
    /// The current scenario — the single source of truth for the simulated
    /// region and orientation. Replaced wholesale whenever either changes
    /// (rotation, preset, snap, preview edge) rather than mutated, exactly as
    /// the designer's Scenario model value behaves.
    /// </summary>
    public MobileDesignerScenario EditingScenario => Session.EditingScenario;
    public bool IsLandscape => EditingScenario.OrientationLabel.Contains("Landscape", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the active editing state has no contained controls.
    /// </summary>
    public bool ShowEmptySurfaceGuidance => _document is { Controls.Count: 0 };

    /// <summary>
    /// Designer-only hierarchy in the control browser order; canvas selection
    /// remains authoritative.
    /// </summary>
    public IReadOnlyList<MobileDesignerHierarchyNode> HierarchyNodes => _hierarchyNodes;

    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the stored layout, or creates a fresh empty one when the page
    /// has never been designed. A page whose layout cannot be read keeps its
    /// text intact and surfaces the stored diagnostic instead of a new
    /// document that would overwrite it.
    /// </summary>
    public void Load()
    {
        // Skips the reload only when a document is present and the stored text is byte-for-byte
        // what this view model last wrote or read; any edit by another designer changes the text
        // and forces a fresh deserialize.
        if (_document is not null && _page.Layout == _persistedLayout) return;
        if (string.IsNullOrWhiteSpace(_page.Layout))
        {
            // An empty page gets a fresh layout, but persist is false, so nothing is written back
            // to the page until the first real commit.
            ApplyDocument(MobileLayoutSerializer.Deserialize(
                MobilePageLayoutFactory.CreateEmpty(Guid.Parse(_page.Id))), persist: false);
            return;
        }

        try
        {
            ApplyDocument(MobileLayoutSerializer.Deserialize(_page.Layout, Guid.Parse(_page.Id)),
                persist: false);
        }
        catch (MobileLayoutFormatException exception)
        {
            _document = null!;
            _loadDiagnostic = exception.Message;
            OnPropertyChanged(nameof(Document));
            OnPropertyChanged(nameof(ShowEmptySurfaceGuidance));
            OnPropertyChanged(nameof(LoadDiagnostic));
            OnPropertyChanged(nameof(HasValidDocument));
        }
    }

    /// <summary>
    /// Validates and commits a proposed replacement layout and, where the
    /// caller supplies one, its code. Returns false with the reason in
    /// CommitRejection when either is refused, and true only when something
    /// actually changed.
    /// </summary>
    public bool CommitDocument(MobileLayoutDocument proposed, string? proposedCode = null)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // A pending Inspector draft blocks every commit, including toolbar and drag edits, so the
        // draft cannot later apply over a document it was never validated against.
        if (Session.HasPendingInspectorEdit)
        {
            Reject("Correct or discard the pending Inspector edit first.");
            return false;
        }
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        if (proposed.PageId != _document.PageId)
        {
            Reject("The proposed layout changes the page identity.");
            return false;
        }

        // Problems are gathered first and reported together; nothing below mutates state until all
        // checks pass.
        var problems = proposed.Validate().ToList();

        // Declared-class instances are validated before any apply. Nothing
        // mutates until the whole proposal is accepted.
        try
        {
            // The project class catalogue is consulted only when some control declares an instance
            // class; its failure throws instead of adding to the list, so it is reported on its
            // own.
            if (proposed.Controls.Values.Any(control => control.InstanceClass is not null))
                MobileProjectControlCatalog.Validate(proposed, ProjectControlClasses);
        }
        catch (MobileLayoutFormatException exception)
        {
            Reject(exception.Message);
            return false;
        }
        foreach (var control in proposed.Controls.Values)
        {
            if (!TelsarenIdentifierNameRules.IsValid(control.Name))
                problems.Add(new MobileLayoutValidationError(
                    "mob.layout.invalid-document",
                    $"Control name '{control.Name}' is not a valid Telsaren identifier.", control.Id));
            foreach (var property in MobileInitialProperties.ForType(control.Type).Where(
                property => property.Kind == MobileInitialPropertyKind.ImageAsset))
            {
                var image = MobileInitialProperties.ValueFor(control, property);
                // An empty image value means no image and is allowed. Logical paths are matched
                // case-insensitively against the effective catalogue, which may differ from the
                // project's own list.
                if (image.Length > 0 && !EffectiveImageAssets.Any(asset =>
                    asset.LogicalPath.Equals(image, StringComparison.OrdinalIgnoreCase)))
                    problems.Add(new MobileLayoutValidationError(
                        "mob.layout.invalid-document",
                        $"Control '{control.Name}' references undeclared image asset '{image}'. Nothing was changed.",
                        control.Id));
            }
        }
        if (problems.Count > 0)
        {
            Reject(string.Join(" ", problems.Select(error => error.Message)));
            return false;
        }

        // Both sides are deep-cloned, so the undo action holds snapshots that later edits to
        // _document or to the caller's proposal cannot reach.
        var before = _document.DeepClone();
        var after = proposed.DeepClone();
        var codeBefore = _page.Code;
        // Equality is judged on serialized text, not object identity. A null proposedCode means
        // "leave the code as it is" and never counts as a change.
        var unchanged = MobileLayoutSerializer.Serialize(before)
                        == MobileLayoutSerializer.Serialize(after)
                        && (proposedCode is null || string.Equals(proposedCode, _page.Code, StringComparison.Ordinal));
        if (unchanged) return false;

        // The previous rejection is cleared only on a real change. An unchanged proposal returns
        // false and leaves the last message in place.
        _commitRejection = "";
        OnPropertyChanged(nameof(CommitRejection));
        // The layout is applied before the code. Both are in place before the push, so the action
        // records the code as it ended up after the commit.
        ApplyDocument(after);
        if (proposedCode is not null && !string.Equals(proposedCode, _page.Code, StringComparison.Ordinal))
            _page.Code = proposedCode;

        // While undo or redo replays an action through this path, pushing again would break the
        // history. In that case the edit applies but records nothing.
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new MobilePageEditAction(this, before, after, codeBefore, _page.Code));
        return true;
    }

    internal void ApplyDocument(MobileLayoutDocument after, bool persist = true)
    {
        _document = after;
        // When persisting, the serialized text becomes the baseline Load compares against. On a
        // load it is the page's own text, so an unchanged page is not reparsed.
        _persistedLayout = persist ? MobileLayoutSerializer.Serialize(after) : _page.Layout;
        _loadDiagnostic = "";
        // Bumping the revision invalidates every cached placement measured against the previous
        // document.
        _measurementRevision++;
        // Selection is pruned against the new document before the hierarchy and events, so
        // handlers never see ids that no longer exist.
        var selectionChanged = PruneSelection();
        RebuildHierarchy();
        // The page text is written after the internal state is updated. If the write causes Load
        // to run, it finds matching text and returns early.
        if (persist) _page.Layout = _persistedLayout;
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(HasValidDocument));
        OnPropertyChanged(nameof(LoadDiagnostic));
        OnPropertyChanged(nameof(ShowEmptySurfaceGuidance));
        LayoutChanged?.Invoke();
        if (selectionChanged) SelectionChanged?.Invoke();
    }

    internal void ApplyEdit(MobileLayoutDocument document, string? code)
    {
        ApplyDocument(document);
        // Null code leaves the page's code untouched. An equal string is not reassigned, so no
        // redundant change notification fires.
        if (code is not null && !string.Equals(code, _page.Code, StringComparison.Ordinal))
            _page.Code = code;
    }

    /// <summary>
    /// Replaces the page spacing through the same isolated deep-copy
    /// transaction as every other designer edit.
    /// </summary>
    public bool SetSpacing(MobileLayoutSpacing spacing)
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        var proposed = _document.DeepClone();
        proposed.Spacing = spacing;
        return CommitDocument(proposed);
    }

    public bool RenameControl(Guid controlId, string newName)
    {
        if (_document is null) return false;
        // Rows and columns have names but no handlers, so renaming them does not touch the code.
        if (_document.Rows.TryGetValue(controlId, out var rowCurrent))
        {
            var proposed = _document.DeepClone();
            proposed.Rows[controlId].Name = newName;
            return CommitDocument(proposed);
        }
        if (_document.Columns.TryGetValue(controlId, out var columnCurrent))
        {
            var proposed = _document.DeepClone();
            proposed.Columns[controlId].Name = newName;
            return CommitDocument(proposed);
        }

        if (!_document.Controls.TryGetValue(controlId, out var current)) return false;
        var rename = _document.DeepClone();
        rename.Controls[controlId].Name = newName;
        var rewritten = WebHandlerSource.RenameHandlerMethods(
            _page.Code, current.Name, newName, current.Type.ToString(), MobileControlEvents);

        // The page's Code property is the source of truth for handler bodies,
        // while the layout names the method each event points at. They must
        // move together or the handler body no longer matches its control.
        return CommitDocument(rename, rewritten);
    }

    public bool SetSelectionLock(bool locked)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        var proposed = _document.DeepClone();
        var changed = false;
        foreach (var id in Session.SelectedControlIds)
        {
            if (proposed.Rows.TryGetValue(id, out var rowCurrent))
            {
                if (rowCurrent.IsDesignerLocked != locked)
                {
                    rowCurrent.IsDesignerLocked = locked;
                    changed = true;
                }
            }
            else if (proposed.Columns.TryGetValue(id, out var columnCurrent))
            {
                if (columnCurrent.IsDesignerLocked != locked)
                {
                    columnCurrent.IsDesignerLocked = locked;
                    changed = true;
                }
            }
            else if (proposed.Controls.TryGetValue(id, out var current)
                     && current.IsDesignerLocked != locked)
            {
                // The proposal is mutated in place across all selected ids and committed once, so
                // a multi-selection lock is a single undo step. If nothing changed, no commit is
                // attempted.
                proposed.Controls[id].IsDesignerLocked = locked;
                changed = true;
            }
        }
        return changed && CommitDocument(proposed);
    }

    /// <summary>
    /// Only names whose continuing existence the author asked to protect are
    /// blockers. Removing an enclosing selected group is deliberately allowed,
    /// because that operation also removes the locked point being protected.
    /// </summary>
    List<string> LockedSelectedNames()
    {
        if (_document is null) return [];
        var names = new List<string>();
        foreach (var id in Session.SelectedControlIds)
        {
            if (_document.Rows.TryGetValue(id, out var rowCurrent)) { if (rowCurrent.IsDesignerLocked) names.Add(rowCurrent.Name); continue; }
            if (_document.Columns.TryGetValue(id, out var columnCurrent)) { if (columnCurrent.IsDesignerLocked) names.Add(columnCurrent.Name); continue; }
            if (_document.Controls.TryGetValue(id, out var current) && current.IsDesignerLocked)
            {
                names.Add(current.Name);
                continue;
            }
            // A control counts as blocked by a locked ancestor row or column only when that
            // ancestor is not itself selected; removing the whole locked group removes what the
            // lock protects.
            if (LockedAncestorOf(id) is (var ancestorIdentity, var ancestorName)
                && !Session.SelectedControlIds.Contains(ancestorIdentity))
                names.Add(ancestorName);
        }
        return names;
    }

    (Guid Id, string Name)? LockedAncestorOf(Guid id)
    {
        var current = id;
        while (true)
        {
            Guid ancestor;
            // Rows sit in columns and columns sit in rows, so the walk alternates kinds up the
            // tree. A missing parent resolves to Guid.Empty and ends the walk.
            if (_document!.Rows.ContainsKey(current)) ancestor = _document.ColumnOf(current)?.Id ?? Guid.Empty;
            else if (_document.Columns.ContainsKey(current)) ancestor = _document.RowOf(current)?.Id ?? Guid.Empty;
            else if (_document.RowOf(current) is { } containingRow) ancestor = containingRow.Id;
            else if (_document.ColumnOf(current) is { } containingColumn) ancestor = containingColumn.Id;
            else return null;
            if (ancestor == Guid.Empty) return null;
            if (_document.Rows.TryGetValue(ancestor, out var row) && row.IsDesignerLocked) return (row.Id, row.Name);
            if (_document.Columns.TryGetValue(ancestor, out var column) && column.IsDesignerLocked) return (column.Id, column.Name);
            current = ancestor;
        }
    }

    bool RejectIfSelectionLocked(string operation)
    {
        var locked = LockedSelectedNames();
        if (locked.Count == 0) return false;
        Reject($"{operation} is unavailable: {string.Join(", ", locked)} is locked. Unlock first.");
        return true;
    }


    internal static IReadOnlyList<string> MobileControlEvents(string controlType)
    {
        // Unknown names and numeric strings that parse but are not defined enum members both yield
        // no events, so a rename rewrites no handlers for them.
        if (!Enum.TryParse<MobileLayoutControlType>(controlType, true, out var parsed)
            || !Enum.IsDefined(parsed))
            return [];
        var members = StdLibMetadata.MobileCatalog.GetAllMembers(
            Compiler.TypeSymbol.FromBuiltInName(parsed.ToString()));
        return members is null ? [] :
            [.. members.Where(m => m.Kind == Compiler.MemberDescriptorKind.Event).Select(m => m.Name)];
    }

    void Reject(string reason)
    {
        _commitRejection = reason;
        OnPropertyChanged(nameof(CommitRejection));
    }

    /// <summary>
    /// Moves the current designer selection into the supplied group and insertion position.
    /// A reference is moved once; selected-column descendants remain in their column.
    /// A column target must retain at least one child after its members leave.
    /// </summary>
    public bool MoveSelection(MobileLayoutGroupSlot toGroup, Guid? beforeControlId, Guid? afterControlId)
        => MoveSelectionTo(new MobileDesignerInsertionTarget(toGroup, beforeControlId, afterControlId));

    /// <summary>Moves the selection into one row using its ordered child references as the insertion order.</summary>
    public bool MoveSelectionWithinRow(Guid rowId, Guid? beforeChildId, Guid? afterChildId)
    {
        if (_document is null || !_document.Rows.ContainsKey(rowId)) return false;
        return MoveSelectionTo(new MobileDesignerInsertionTarget(GroupOfRowId(rowId), beforeChildId, afterChildId, RowId: rowId));
    }

    /// <summary>Moves the selection between a column's child rows. A column target must retain at least one child after its members leave.</summary>
    public bool MoveSelectionWithinColumn(Guid columnId, Guid? beforeChildId, Guid? afterChildId)
    {
        if (_document is null || !_document.Columns.ContainsKey(columnId)) return false;
        // Single throws unless exactly one row lists the column. Every column is expected to have
        // one owning row.
        var owner = GroupOfRowId(_document.Rows.Single(pair => pair.Value.ChildIds.Contains(columnId)).Key);
        return MoveSelectionTo(new MobileDesignerInsertionTarget(owner, beforeChildId, afterChildId, ColumnId: columnId));
    }

    /// <summary>
    /// Moves the selection into an expander's content.
    /// </summary>
    public bool MoveSelectionWithinExpander(Guid expanderId, Guid? beforeChildId, Guid? afterChildId)
    {
        if (_document is null || !_document.Controls.TryGetValue(expanderId, out var expander)
            || !expander.IsExpander) return false;
        // The expander's own membership is the owning group, so the content insertion is resolved
        // within the group that holds the expander.
        var owner = MembershipOf(expanderId);
        return MoveSelectionTo(new MobileDesignerInsertionTarget(owner, beforeChildId, afterChildId, ExpanderId: expanderId));
    }

}
