/*
 * Holds one mobile page's layout document, parsed from the page's serialized Layout, and sends
 * edits through CommitDocument. CommitDocument checks the proposed document, writes the serialized
 * layout and any rewritten Code back to the page, and pushes an undo action unless an undo or redo
 * is replaying. Edit helpers deep-clone the current document, change the clone and hand it to that
 * commit. ApplyDocument is the common step for loads, commits and replays: it bumps the
 * measurement revision, prunes the selection, rebuilds the hierarchy and raises change
 * notifications. Refusals are recorded in CommitRejection instead of being thrown, and selection
 * and pending Inspector state live in Session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.StdLib;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// The page whose Layout and Code are both read here and written back by commits.
    /// </summary>
    readonly SourceFile _page;
    readonly Telsaren.Studio.Models.TelsarenProject? _project;
    readonly UndoManager _undoManager;
    /// <summary>
    /// Built once from the page Id and also stored in the continuity state.
    /// </summary>
    readonly string _presentationKey;
    /// <summary>
    /// Null when the layout failed to parse; every edit path checks this first and refuses.
    /// </summary>
    MobileLayoutDocument? _document;

    public MobileLayoutDocument? Document => _document;
    MobileLayoutDocument? _previewDocument;
    /// <summary>
    /// The layout text last applied; Load compares the page's Layout against it to skip reparsing
    /// unchanged text.
    /// </summary>
    string? _persistedLayout;
    /// <summary>
    /// Incremented by every ApplyDocument, so each applied document gets a new revision number.
    /// </summary>
    long _measurementRevision;
    /// <summary>
    /// Created lazily on first access.
    /// </summary>
    internal MobileDesignerMeasurements Measurements => _measurements ??= new MobileDesignerMeasurements();
    MobileDesignerMeasurements? _measurements;

    // Releases the measurement presentation and takes its host out of the tree.
    internal void ReleasePresentation()
    {
        // Reads the field rather than the Measurements property, so releasing never creates a
        // measurements object just to discard it.
        if (_measurements is null) return;
        _measurements.Release();
        // The host is detached only when its parent is a Panel; any other parent leaves it in
        // place.
        if (_measurements.Host.Parent is Avalonia.Controls.Panel panel) panel.Children.Remove(_measurements.Host);
    }
    string _loadDiagnostic = "";

    public bool HasValidDocument => _document is not null;
    public string LoadDiagnostic => _loadDiagnostic;
    string _commitRejection = "";
    MobileLayoutContinuityState _continuity = MobileLayoutContinuityState.Empty;

    public string CommitRejection => _commitRejection;
    public bool HasPendingInspectorEdit => Session.HasPendingInspectorEdit;

    // In-session only, like a selection.
    internal void SetPendingInspectorEdit(bool pending)
    {
        // While this is true, CommitDocument refuses every commit.
        Session.HasPendingInspectorEdit = pending;
        OnPropertyChanged(nameof(HasPendingInspectorEdit));
    }

    // A control whose name changed has its handlers renamed in the same commit.
    internal bool CommitInspectorDocument(MobileLayoutDocument proposed)
    {
        // With no loaded document there is nothing to compare the proposal against.
        if (_document is null) return false;
        var code = _page.Code;
        // Every existing control must still be present in the proposal; a missing one makes the
        // whole call return false without setting a rejection message.
        foreach (var (controlId, oldControl) in _document.Controls)
        {
            if (!proposed.Controls.TryGetValue(controlId, out var newControl)) return false;
            // MOB-88: sizing deltas are refused whole while the control is locked.
            if (oldControl.IsDesignerLocked && oldControl.Sizing != newControl.Sizing)
            {
                Reject("Sizing or alignment editing is unavailable: " + oldControl.Name + " is locked. Unlock first.");
                return false;
            }
            // Ordinal comparison, so a case-only change counts as a rename; code accumulates each
            // rewrite, so renaming two controls rewrites the handlers twice over the same text.
            if (!string.Equals(oldControl.Name, newControl.Name, StringComparison.Ordinal))
                code = WebHandlerSource.RenameHandlerMethods(code, oldControl.Name, newControl.Name,
                    oldControl.Type.ToString(), MobileControlEvents);
        }
        var oldText = MobileLayoutSerializer.Serialize(_document!);
        var newText = MobileLayoutSerializer.Serialize(proposed);
        // An unchanged layout and unchanged code count as success here, whereas CommitDocument
        // returns false for the same no-op.
        if (oldText == newText && code == _page.Code) return true;
        return CommitDocument(proposed, code);
    }
    string _appliedWindowMode = "";

    public MobileDesignerScenario EditingScenario => Session.EditingScenario;
    /// <summary>
    /// Decided by a case-insensitive substring match on the scenario's orientation label.
    /// </summary>
    public bool IsLandscape => EditingScenario.OrientationLabel.Contains("Landscape", StringComparison.OrdinalIgnoreCase);

    // The empty-surface notice shows only while the loaded document holds no visible control.
    public bool ShowEmptySurfaceGuidance =>
        _document is not null && !_document.Controls.Values.Any(control => !control.IsNonVisual);
    string _keyboardPreviewLabel = "Docked keyboard";
    public IReadOnlyList<MobileDesignerNoticeText> CurrentNotices { get; private set; } = Array.Empty<MobileDesignerNoticeText>();
    IReadOnlyList<MobileDesignerHierarchyNode> _hierarchyNodes = Array.Empty<MobileDesignerHierarchyNode>();
    public IReadOnlyList<MobileDesignerHierarchyNode> HierarchyNodes => _hierarchyNodes;
    IReadOnlyList<MobileProjectControlDefinition> _projectControlClasses = Array.Empty<MobileProjectControlDefinition>();

    /// <summary>
    /// Shared in-session state, including the selection and the pending Inspector flag.
    /// </summary>
    public MobileDesignerSessionState Session { get; } = new();
    string? _previewTextScaleToken;
    MobileLayoutDirection? _previewDirection;
    MobileArrangementResult? _lastArrangement;
    CatalogueSource[]? _catalogueSources;

    public MobilePageDesignerViewModel(SourceFile page, Telsaren.Studio.Models.TelsarenProject? project, UndoManager undoManager, string? rememberedDevicePresetId = null)
    {
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _project = project;
        _undoManager = undoManager ?? throw new ArgumentNullException(nameof(undoManager));
        // The page's durable source GUID keys the presentation.
        if (!Guid.TryParse(_page.Id, out var durableId) || durableId == Guid.Empty)
            throw new ArgumentException("A Mobile page requires a nonempty source GUID.", nameof(page));
        // Keyed by the raw Id string, which the check above has shown to be a nonempty GUID.
        _presentationKey = "mobile-designer:" + _page.Id;
        // A copy of the empty continuity state with only the presentation key replaced.
        _continuity = MobileLayoutContinuityState.Empty with { PresentationKey = _presentationKey };
        _observedPageName = _page.Name;

        // Subscribed before Load so later page property changes are observed from the start.
        _page.PropertyChanged += OnPagePropertyChanged;
        // Load runs before the preset is applied, so a document, or a load diagnostic, already
        // exists when the scenario is set.
        Load();
        ApplyInitialDevicePreset(rememberedDevicePresetId);
    }

    void ApplyInitialDevicePreset(string? rememberedDevicePresetId)
    {
        // A null, empty or unrecognised remembered id falls back to the default preset; for
        // example, an id that Find cannot resolve is replaced by DefaultDevicePresetId.
        var presetId = string.IsNullOrEmpty(rememberedDevicePresetId) ||
            MobileDesignerScenarioPresets.Find(rememberedDevicePresetId) is null
                ? MobileDesignerScenarioPresets.DefaultDevicePresetId
                : rememberedDevicePresetId;
        ApplyPreset(presetId);
    }

    public event Action? LayoutChanged;
    public event Action? SelectionChanged;
    public event Action? ScenarioChanged;
    public event Action<string>? DevicePresetApplied;
    string _observedPageName;
    public SourceFile Page => _page;
    public Telsaren.Studio.Models.TelsarenProject? Project => _project;

    // The declared image assets this page's controls are validated against; without a
    // resolver, the project's own.
    public Func<IReadOnlyList<ImageAsset>>? ResolveEffectiveImageAssets { get; set; }
    /// <summary>
    /// The resolver takes precedence; without it the project's assets are used, and with no project
    /// the list is empty.
    /// </summary>
    public IReadOnlyList<ImageAsset> EffectiveImageAssets =>
        ResolveEffectiveImageAssets?.Invoke()
        ?? _project?.ImageAssets.ToList()
        ?? [];
    internal event Action? ImageAssetCatalogueChanged;

    // The declared asset set changed: release the presentation, raise the catalogue
    // signal and relayout.
    public void NotifyImageAssetCatalogueChanged()
    {
        // The old presentation is released before the signals fire, so the following layout pass
        // starts from a fresh presentation.
        ReleasePresentation();
        ImageAssetCatalogueChanged?.Invoke();
        ViewportChanged?.Invoke();
    }
    public string PageName => _page.Name;

    public void Load()
    {
        // Skips work only when a document is loaded and the page's text matches what was last
        // applied; a failed load therefore retries on every call.
        if (_document is not null && _page.Layout == _persistedLayout) return;
        if (string.IsNullOrWhiteSpace(_page.Layout))
        {
            // A page without a layout starts from an empty document.
            ApplyDocument(MobileLayoutSerializer.Deserialize(
                MobilePageLayoutFactory.CreateEmpty(Guid.Parse(_page.Id)), null), persist: false);
            return;
        }
        try
        {
            ApplyDocument(MobileLayoutSerializer.Deserialize(_page.Layout,
                Guid.Parse(_page.Id)), persist: false);
        }
        catch (MobileLayoutFormatException ex)
        {
            // Only format errors are caught; the document is cleared and the message is kept for
            // display, and other exception types propagate to the caller.
            _document = null;
            _loadDiagnostic = ex.Message;
            OnPropertyChanged(nameof(Document));
            OnPropertyChanged(nameof(ShowEmptySurfaceGuidance));
            OnPropertyChanged(nameof(LoadDiagnostic));
            OnPropertyChanged(nameof(HasValidDocument));
        }
    }

    public bool CommitDocument(MobileLayoutDocument proposed, string? proposedCode = null)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        if (Session.HasPendingInspectorEdit)
        {
            // An unresolved Inspector edit blocks every commit.
            Reject("Correct or discard the pending Inspector edit first.");
            return false;
        }
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        // A proposal for a different page id is refused before any validation runs.
        if (proposed.PageId != _document.PageId)
        {
            Reject("The proposed layout changes the page identity.");
            return false;
        }

        // The proposed document must pass its own validation.
        var errors = proposed.Validate().ToList();
        try
        {
            // Controls that name a project control class must resolve against the
            // project's classes.
            if (proposed.Controls.Values.Any(control => control.InstanceClass is not null))
                MobileProjectControlCatalog.Validate(proposed, ProjectControlClasses);
        }
        catch (MobileLayoutFormatException ex)
        {
            Reject(ex.Message);
            return false;
        }

        foreach (var control in proposed.Controls.Values)
        {
            if (!TelsarenIdentifierNameRules.IsValid(control.Name))
            {
                errors.Add(new MobileLayoutValidationError("mob.layout.invalid-document",
                    $"Control name '{control.Name}' is not a valid Telsaren identifier.", control.Id));
            }

            // Only properties of the ImageAsset kind are checked against the declared assets.
            foreach (var descriptor in MobileInitialProperties.ForType(control.Type)
                         .Where(property => property.Kind == MobileInitialPropertyKind.ImageAsset))
            {
                var image = MobileInitialProperties.ValueFor(control, descriptor);
                // An empty value means no image is set. The match is case-insensitive on
                // LogicalPath, so "Img/Logo.png" matches a declared "img/logo.png".
                if (image.Length > 0 && !EffectiveImageAssets.Any(
                        asset => asset.LogicalPath.Equals(image, StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add(new MobileLayoutValidationError("mob.layout.invalid-document",
                        $"Control '{control.Name}' references undeclared image asset '{image}'. Nothing was changed.",
                        control.Id));
                }
            }
        }

        if (errors.Count > 0)
        {
            // All messages are joined with spaces into a single rejection, and nothing is applied.
            Reject(string.Join(" ", errors.Select(error => error.Message)));
            return false;
        }

        // Both sides are cloned so that the undo action keeps snapshots that later edits to the
        // live or proposed document cannot alter.
        var before = _document.DeepClone();
        var after = proposed.DeepClone();
        var codeBefore = _page.Code;
        // A layout change is detected by comparing serialized text, not object identity.
        var layoutChanged = MobileLayoutSerializer.Serialize(before)
            != MobileLayoutSerializer.Serialize(after);
        // Code counts as changed only when some was proposed and it differs ordinally from the
        // page's current Code.
        var codeChanged = proposedCode is not null && !string.Equals(proposedCode, _page.Code, StringComparison.Ordinal);
        // A no-op returns false without touching CommitRejection, so any earlier rejection text
        // stays visible.
        if (!layoutChanged && !codeChanged) return false;

        // The rejection text is cleared only once a commit will actually apply.
        _commitRejection = "";
        OnPropertyChanged(nameof(CommitRejection));
        // The layout is applied and persisted before the Code, matching the order ApplyEdit uses.
        ApplyDocument(after, persist: true);
        if (codeChanged) _page.Code = proposedCode!;

        // During an undo or redo replay no new action is pushed, so the history is not doubled.
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new MobilePageEditAction(this, before, after, codeBefore, _page.Code));
        return true;
    }

    // Undo/redo replays the retained immutable artifact through this same commit
    // boundary; it never restores a live control subtree.
    internal void ApplyDocument(MobileLayoutDocument after, bool persist = true)
    {
        _document = after;
        // With persist false the page's own text becomes the baseline, so the next Load treats it
        // as already applied.
        _persistedLayout = persist ? MobileLayoutSerializer.Serialize(after) : _page.Layout;
        _loadDiagnostic = "";
        _measurementRevision++;
        // Its result decides whether SelectionChanged is raised after the layout notifications.
        var callbackResized = PruneSelection();
        RebuildHierarchy();
        // The page is written only after the hierarchy has been rebuilt for the new document.
        if (persist) _page.Layout = _persistedLayout;
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(HasValidDocument));
        OnPropertyChanged(nameof(LoadDiagnostic));
        OnPropertyChanged(nameof(ShowEmptySurfaceGuidance));
        LayoutChanged?.Invoke();
        // SelectionChanged fires after LayoutChanged, and only when pruning reported a change.
        if (callbackResized) SelectionChanged?.Invoke();
    }

    // A committed or replayed page edit carries its complete layout and Code together.
    internal void ApplyEdit(MobileLayoutDocument document, string? code)
    {
        // Unlike CommitDocument, this applies directly without validation and without pushing an
        // undo action.
        ApplyDocument(document, persist: true);
        if (code is not null && !string.Equals(code, _page.Code, StringComparison.Ordinal))
            _page.Code = code;
    }

    // There is one spacing value for the whole page.
    public bool SetSpacing(MobileLayoutSpacing spacing)
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }
        // Edits a clone, so a refused commit leaves the live document unchanged.
        var proposed = _document.DeepClone();
        proposed.Spacing = spacing;
        // A spacing change is layout-only, so no code travels.
        return CommitDocument(proposed);
    }

    // A row or column rename goes through the same commit path as any other edit. A plain
    // control's event handlers are named after it, so the same commit also rewrites the
    // handler names in the page's code.
    public bool RenameControl(Guid controlId, string newName)
    {
        if (_document is null) return false;
        // Rows and columns are renamed with no Code rewrite.
        if (_document.Rows.TryGetValue(controlId, out var row))
        {
            var proposed = _document.DeepClone();
            proposed.Rows[controlId].Name = newName;
            return CommitDocument(proposed);
        }
        if (_document.Columns.TryGetValue(controlId, out var column))
        {
            var proposed = _document.DeepClone();
            proposed.Columns[controlId].Name = newName;
            return CommitDocument(proposed);
        }
        // An id that is not a row, column or control returns false without a rejection message.
        if (!_document.Controls.TryGetValue(controlId, out var control)) return false;

        var layoutProposed = _document.DeepClone();
        layoutProposed.Controls[controlId].Name = newName;
        // The handlers are found by the control's current name and type and then given the new
        // name.
        var code = WebHandlerSource.RenameHandlerMethods(_page.Code, control.Name, newName,
            control.Type.ToString(), MobileControlEvents);
        return CommitDocument(layoutProposed, code);
    }

    // One edit flips IsDesignerLocked across the selected rows, columns and controls.
    // No Code change travels with it.
    public bool SetSelectionLock(bool locked)
    {
        // An empty selection returns false without a rejection message.
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        var proposed = _document.DeepClone();
        var changed = false;
        foreach (var id in Session.SelectedControlIds)
        {
            // Each id is looked up as a row, then a column, then a control; only the first match
            // is updated.
            if (proposed.Rows.TryGetValue(id, out var row))
            {
                if (row.IsDesignerLocked != locked)
                {
                    row.IsDesignerLocked = locked;
                    changed = true;
                }
            }
            else if (proposed.Columns.TryGetValue(id, out var column))
            {
                if (column.IsDesignerLocked != locked)
                {
                    column.IsDesignerLocked = locked;
                    changed = true;
                }
            }
            else if (proposed.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked != locked)
            {
                proposed.Controls[id].IsDesignerLocked = locked;
                changed = true;
            }
        }
        // It commits only when at least one lock flag actually flips, otherwise it returns false.
        return changed && CommitDocument(proposed);
    }
    /// <summary>
    /// Names every locked selected member plus any locked ancestor that is not itself selected; two
    /// selected siblings inside one locked row add that row's name twice.
    /// </summary>
    List<string> LockedSelectedNames()
    {
        if (_document is null) return [];
        var names = new List<string>();
        foreach (var id in Session.SelectedControlIds)
        {
            if (_document.Rows.TryGetValue(id, out var row))
            {
                if (row.IsDesignerLocked) names.Add(row.Name);
            }
            else if (_document.Columns.TryGetValue(id, out var column))
            {
                if (column.IsDesignerLocked) names.Add(column.Name);
            }
            else if (_document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked)
            {
                names.Add(control.Name);
            }
            // A member inside a locked row or column is bound by it too.
            var ancestor = LockedAncestorOf(id);
            // A selected ancestor is skipped here because its own entry already reports it.
            if (ancestor is { } lockedAncestor && !Session.SelectedControlIds.Contains(lockedAncestor.Id))
                names.Add(lockedAncestor.Name);
        }
        return names;
    }

    // The locked row/column enclosing a member; the member itself is matched by the
    // caller via its own Rows/Columns/Controls entry.
    (Guid Id, string Name)? LockedAncestorOf(Guid id)
    {
        // Climbs the nesting: a row's parent is sought as a column, a column's as a row, and a
        // control's as a row, then a column. Guid.Empty means the top was reached.
        var current = id;
        while (true)
        {
            var parentId = _document!.Rows.ContainsKey(current) ? _document.ColumnOf(current)?.Id ?? Guid.Empty
                : _document.Columns.ContainsKey(current) ? _document.RowOf(current)?.Id ?? Guid.Empty
                : _document.RowOf(current)?.Id ?? _document.ColumnOf(current)?.Id ?? Guid.Empty;
            if (parentId == Guid.Empty) return null;
            if (_document.Rows.TryGetValue(parentId, out var row) && row.IsDesignerLocked) return (row.Id, row.Name);
            if (_document.Columns.TryGetValue(parentId, out var column) && column.IsDesignerLocked) return (column.Id, column.Name);
            // An unlocked parent does not stop the search; it continues from that parent upward.
            current = parentId;
        }
    }
    bool RejectIfSelectionLocked(string operation)
    {
        var names = LockedSelectedNames();
        if (names.Count == 0) return false;
        // For example, a "Move" over locked members named A and B gives "Move is unavailable: A, B
        // is locked. Unlock first."
        Reject(operation + " is unavailable: " + string.Join(", ", names) + " is locked. Unlock first.");
        return true;
    }

    // The event names of a built-in mobile control type. Unknown kinds report none.
    internal static IReadOnlyList<string> MobileControlEvents(string controlType) =>
        Enum.TryParse<MobileLayoutControlType>(controlType, true, out var kind) && Enum.IsDefined(kind)
            && StdLibMetadata.MobileCatalog.GetAllMembers(TypeSymbol.FromBuiltInName(kind.ToString())) is { } members
            ? members
                .Where(member => member.Kind == MemberDescriptorKind.Event)
                .Select(member => member.Name)
                .ToArray()
            : [];

    void Reject(string reason)
    {
        // Only records the message; callers reject before anything is applied, so nothing needs
        // rolling back.
        _commitRejection = reason;
        OnPropertyChanged(nameof(CommitRejection));
    }

    // MOB-80
    // Moves the whole selection to an insertion point between two members of a group.
    public bool MoveSelection(
        MobileLayoutGroupSlot toGroup,
        Guid? beforeControlId,
        Guid? afterControlId)
        => MoveSelectionTo(new MobileDesignerInsertionTarget(
            toGroup, beforeControlId, afterControlId));

    // A single unlocked row of the primary or secondary content can become the page's
    // footer while the page has none.
    public bool CanMoveSelectionToFooter()
    {
        // Refused when there is no document, the page already has a footer, an Inspector edit is
        // pending, or exactly one member is not selected.
        if (_document is not { } document || _document.FooterRowId.HasValue
            || HasPendingInspectorEdit || SelectedControlIds.Count != 1) return false;
        // The row must belong to the primary or secondary content, and neither it nor any
        // enclosing row or column may be locked.
        return SelectedRow is { } row
            && (document.PrimaryControlIds.Contains(row.Id) || document.SecondaryControlIds.Contains(row.Id))
            && LockedSelectedNames().Count == 0;
    }

    public bool MoveSelectionToFooter()
    {
        if (!CanMoveSelectionToFooter()) return false;
        var proposed = _document!.DeepClone();
        var id = SelectedControlIds[0];
        // RemoveIds runs on the clone before FooterRowId is set, and the result goes through the
        // normal commit checks.
        RemoveIds(proposed, [id]);
        proposed.FooterRowId = id;
        return CommitDocument(proposed);
    }

    // A drop into the child list of a row, column or expander.
    public bool MoveSelectionWithinRow(Guid rowId, Guid? beforeChildId, Guid? afterChildId)
    {
        // An unknown row id returns false without a rejection message.
        if (_document?.Rows.ContainsKey(rowId) != true) return false;
        return MoveSelectionTo(new MobileDesignerInsertionTarget(
            GroupOfRowId(rowId), beforeChildId, afterChildId, RowId: rowId));
    }

    public bool MoveSelectionWithinColumn(Guid columnId, Guid? beforeChildId, Guid? afterChildId)
    {
        if (_document?.Columns.ContainsKey(columnId) != true) return false;
        return MoveSelectionTo(new MobileDesignerInsertionTarget(
            MembershipOf(columnId), beforeChildId, afterChildId, ColumnId: columnId));
    }

    public bool MoveSelectionWithinExpander(Guid expanderId, Guid? beforeChildId, Guid? afterChildId)
    {
        // The target must be an existing control whose IsExpander flag is set.
        if (_document?.Controls.TryGetValue(expanderId, out var expander) != true || !expander.IsExpander) return false;
        return MoveSelectionTo(new MobileDesignerInsertionTarget(
            MembershipOf(expanderId), beforeChildId, afterChildId, ExpanderId: expanderId));
    }
}
