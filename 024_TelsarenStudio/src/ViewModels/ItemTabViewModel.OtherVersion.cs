/*
 * Coordinates the item designer's scroll-box content editing, fill-parent sizing, control
 * hierarchy tree and hierarchy drag moves. Scroll-box edits work as one-shot requests: the Request
 * methods store a pending name or exit flag, raise ScrollBoxContentsEditRequested and activate the
 * designer view, and the Consume methods read and reset those values. RebuildDesignerHierarchy
 * rebuilds the tree from DesignerControls, carrying node expansion over by key and then resyncing
 * the selected node. Move requests are reduced to root controls, resolved to a parent/panel
 * destination, checked against nesting and lock rules, applied, and pushed as one undoable action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.ViewModels
{
  public partial class ItemTabViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
  {
    /// <summary>
    /// Matching ignores case, and an empty ScrollBoxContentsEditingName means no scroll box is
    /// being edited.
    /// </summary>
    internal bool IsScrollBoxContentsEditing(DesignerControlViewModel control)
    {
      return !string.IsNullOrEmpty(this.ScrollBoxContentsEditingName) && this.ScrollBoxContentsEditingName.Equals(control.Name, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null control clears the editing name to an empty string, which IsScrollBoxContentsEditing
    /// treats as not editing.
    /// </summary>
    internal void SetScrollBoxContentsEditing(DesignerControlViewModel control)
    {
      this.ScrollBoxContentsEditingName = control?.Name ?? "";
    }


    /// <summary>
    /// Raised with the ScrollBox control when entering its contents, and with null when asking to
    /// leave.
    /// </summary>
    internal event System.Action<DesignerControlViewModel> ScrollBoxContentsEditRequested;

    /// <summary>
    /// Only controls whose base type is ScrollBox (any case) are accepted; others return without
    /// side effects. The pending name is stored and the exit flag cleared before the event fires,
    /// so a handler calling ConsumePendingScrollBoxContentsEdit already sees the request.
    /// </summary>
    internal void RequestScrollBoxContentsEditing(DesignerControlViewModel control)
    {
      if (!control.BaseControlType.Equals("ScrollBox", System.StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      this._pendingScrollBoxContentsEditName = control.Name;
      this._pendingScrollBoxContentsEditExit = false;

      ScrollBoxContentsEditRequested?.Invoke(control);

      this.IsDesignerViewActive = true;
    }

    /// <summary>
    /// Does nothing unless an edit is currently active. Clearing the pending name means a later
    /// ConsumePendingScrollBoxContentsEdit returns null instead of entering a scroll box again.
    /// </summary>
    internal void RequestExitScrollBoxContentsEditing()
    {
      if (string.IsNullOrEmpty(this.ScrollBoxContentsEditingName))
      {
        return;
      }

      this._pendingScrollBoxContentsEditExit = true;
      this._pendingScrollBoxContentsEditName = "";

      ScrollBoxContentsEditRequested?.Invoke(null);

      this.IsDesignerViewActive = true;
    }

    /// <summary>
    /// Drops both kinds of pending request without raising any event.
    /// </summary>
    internal void ClearPendingScrollBoxContentsEdit()
    {
      this._pendingScrollBoxContentsEditName = "";
      this._pendingScrollBoxContentsEditExit = false;
    }

    /// <summary>
    /// One-shot read: the name is cleared before the lookup, so a second call returns null. The
    /// lookup also requires the control to still exist and still be a ScrollBox, so a control
    /// renamed or retyped in between yields null.
    /// </summary>
    internal DesignerControlViewModel? ConsumePendingScrollBoxContentsEdit()
    {
      if (string.IsNullOrWhiteSpace(this._pendingScrollBoxContentsEditName))
      {
        return null;
      }

      var name = this._pendingScrollBoxContentsEditName;
      this._pendingScrollBoxContentsEditName = "";

      return DesignerControls.FirstOrDefault(c => c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase) && c.BaseControlType.Equals("ScrollBox", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Read-and-reset: returns true once per exit request and false afterwards.
    /// </summary>
    internal bool ConsumePendingScrollBoxContentsEditExit()
    {
      if (!this._pendingScrollBoxContentsEditExit)
      {
        return false;
      }

      this._pendingScrollBoxContentsEditExit = false;
      return true;
    }

    /// <summary>
    /// Succeeds only for a visual hosted child whose parent exists and is a child host type. A
    /// ScrollBox parent supplies its ContentWidth and ContentHeight clamped at zero; other hosts go
    /// through TryGetDesignerChildHostContentSize. Both dimensions must be positive, so a ScrollBox
    /// with content 400 by 0 gives false.
    /// </summary>
    private bool TryGetDesignerFillParentContentSize(DesignerControlViewModel control, out DesignerContentSize contentSize)
    {
      contentSize = default;
      if (!control.IsHostedChild || control.IsNonVisual)
      {
        return false;
      }

      var parent = DesignerControls.FirstOrDefault(c => c.Name.Equals(control.ParentControlName, System.StringComparison.OrdinalIgnoreCase));
      if (parent == null || !DesignerControlViewModel.IsChildHostType(parent.BaseControlType))
      {
        return false;
      }

      if (parent.BaseControlType.Equals("ScrollBox", System.StringComparison.OrdinalIgnoreCase))
      {
        contentSize = new DesignerContentSize(System.Math.Max(0, parent.ContentWidth), System.Math.Max(0, parent.ContentHeight));
        return contentSize.Width > 0 && contentSize.Height > 0;
      }

      if (!TryGetDesignerChildHostContentSize(parent, control.ParentTabIndex, out contentSize))
      {
        return false;
      }

      return contentSize.Width > 0 && contentSize.Height > 0;
    }

    /// <summary>
    /// TabPanel: the tab count is the number of newline-separated entries in InitialTabs, and 32 is
    /// taken off the height, so a 300 by 200 panel with tabs "A\nB" gives 300 by 168 for index 0 or
    /// 1 and fails for index 2. PagePanel: index must be below InitialPanelCount and the full size
    /// is used. GroupBox: 10 comes off each side and the bottom, and the top padding comes from the
    /// layout metrics, so 120 by 90 with padding 20 gives 100 by 60. Any other host gives its full
    /// size without checking the index.
    /// </summary>
    private static bool TryGetDesignerChildHostContentSize(DesignerControlViewModel parent, int childPanelIndex, out DesignerContentSize contentSize)
    {
      contentSize = default;

      if (parent.BaseControlType.Equals("TabPanel", System.StringComparison.OrdinalIgnoreCase))
      {
        var tabCount = string.IsNullOrEmpty(parent.InitialTabs) ? 0 : parent.InitialTabs.Split('\n').Length;
        if (childPanelIndex < 0 || childPanelIndex >= tabCount)
        {
          return false;
        }

        contentSize = new DesignerContentSize(
          System.Math.Max(0, parent.Width),
          System.Math.Max(0, parent.Height - 32));
        return true;
      }

      if (parent.BaseControlType.Equals("PagePanel", System.StringComparison.OrdinalIgnoreCase))
      {
        if (childPanelIndex < 0 || childPanelIndex >= System.Math.Max(0, parent.InitialPanelCount))
        {
          return false;
        }

        contentSize = new DesignerContentSize(
          System.Math.Max(0, parent.Width),
          System.Math.Max(0, parent.Height));
        return true;
      }

      if (parent.BaseControlType.Equals("GroupBox", System.StringComparison.OrdinalIgnoreCase))
      {
        var metrics = Views.DesignerGroupBoxLayout.Calculate(parent);
        contentSize = new DesignerContentSize(
          System.Math.Max(0, parent.Width - 10 - 10),
          System.Math.Max(0, parent.Height - metrics.ContentTopPadding - 10));
        return true;
      }

      contentSize = new DesignerContentSize(System.Math.Max(0, parent.Width), System.Math.Max(0, parent.Height));
      return true;
    }

    /// <summary>
    /// Raises change notifications for both selection flags, then moves the hierarchy selection to
    /// match.
    /// </summary>
    private void NotifyDesignerSelectionStateChanged()
    {
      OnPropertyChanged(nameof(HasSelectedDesignerControls));
      OnPropertyChanged(nameof(HasSelectedUnlockedDesignerControls));
      SynchroniseDesignerHierarchySelection();
    }

    /// <summary>
    /// Skipped when the file is not a designer layout or rebuilding is suppressed. During a layout
    /// edit it only sets _designerHierarchyRebuildPending and returns. Expansion state is captured
    /// before the tree is cleared so that rebuilt nodes with the same keys reopen or stay collapsed
    /// as before.
    /// </summary>
    private void RebuildDesignerHierarchy()
    {
      if (!IsDesignerLayoutFile || _suppressDesignerHierarchyRebuild)
      {
        return;
      }

      if (IsDesignerLayoutEditInProgress)
      {
        _designerHierarchyRebuildPending = true;
        return;
      }

      var expansionState = CaptureDesignerHierarchyExpansionState();
      DesignerHierarchy.Clear();

      var root = new DesignerHierarchyNodeViewModel
      {
        DisplayName = FileName,
        SecondaryText = IsContainerFile ? "Container" : "Window",
        NodeKind = DesignerHierarchyNodeKind.Root,
        ExpansionKey = $"root:{FileName}",
        IsExpanded = true
      };

      // Works from a snapshot list; the name set is used to find hosted children whose parent no
      // longer exists, and children are grouped by parent name ignoring case.
      var designerControls = DesignerControls.ToList();
      var controlNames = new HashSet<string>(designerControls.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
      var childrenByParent = designerControls
        .Where(c => c.IsHostedChild)
        .GroupBy(c => c.ParentControlName, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

      // Recursive local builder. Child host controls that have at least one child get one panel
      // node per panel, each holding a padding node and then the controls in that panel; hosts
      // with no children get no panel nodes.
      DesignerHierarchyNodeViewModel MakeControlNode(DesignerControlViewModel control)
      {
        var node = new DesignerHierarchyNodeViewModel
        {
          DisplayName = control.Name,
          SecondaryText = GetDesignerHierarchyControlSubtitle(control),
          NodeKind = DesignerHierarchyNodeKind.Control,
          Control = control,
          ExpansionKey = $"control:{FileName}:{control.Name}",
          IsExpanded = true
        };

        if (DesignerControlViewModel.IsChildHostType(control.BaseControlType)
            && childrenByParent.TryGetValue(control.Name, out var children))
        {
          // The panel count covers both the declared panels and the highest ParentTabIndex in use,
          // so a child whose index is past the declared count still gets a panel node.
          var panels = GetDesignerHierarchyPanelLabels(control, children.Max(c => c.ParentTabIndex));
          for (var index = 0; index < panels.Count; index++)
          {
            var panelIndex = index;
            var panelNode = new DesignerHierarchyNodeViewModel
            {
              DisplayName = panels[index],
              SecondaryText = control.BaseControlType.Equals("PagePanel", System.StringComparison.OrdinalIgnoreCase)
                ? "Page panel"
                : "Tab panel",
              NodeKind = DesignerHierarchyNodeKind.Panel,
              PanelHost = control,
              PanelIndex = index,
              ExpansionKey = $"panel:{FileName}:{control.Name}:{index}",
              IsExpanded = true
            };

            // The padding node always comes first in each panel and shows top, right, bottom and
            // left padding with no decimals.
            var flowPadding = PanelFlowPadding.ForSize(control.ChildFlowPadding);
            panelNode.Children.Add(new DesignerHierarchyNodeViewModel
            {
              DisplayName = "Padding",
              SecondaryText = $"T {flowPadding.Top:0}  R {flowPadding.Right:0}  B {flowPadding.Bottom:0}  L {flowPadding.Left:0}",
              NodeKind = DesignerHierarchyNodeKind.FlowPadding,
              PanelHost = control,
              PanelIndex = index,
              ExpansionKey = $"padding:{FileName}:{control.Name}:{index}"
            });

            // Children are listed top to bottom, then left to right, not in collection order.
            foreach (var panelChild in children
              .Where(c => c.ParentTabIndex == panelIndex)
              .OrderBy(c => c.Y)
              .ThenBy(c => c.X))
            {
              panelNode.Children.Add(MakeControlNode(panelChild));
            }

            node.Children.Add(panelNode);
          }
        }

        return node;
      }

      // The top level holds non-hosted controls plus hosted controls whose named parent is
      // missing, so those orphans still appear under the root.
      foreach (var control in designerControls.Where(c => !c.IsHostedChild || !controlNames.Contains(c.ParentControlName)))
      {
        root.Children.Add(MakeControlNode(control));
      }

      // Restoring runs after the whole tree is built, and selection is resynced because every node
      // object is new.
      DesignerHierarchy.Add(root);
      RestoreDesignerHierarchyExpansionState(root, expansionState);
      SynchroniseDesignerHierarchySelection();
    }

    /// <summary>
    /// Returns "ControlType : BaseControlType" when the two differ ignoring case, otherwise just
    /// the base type.
    /// </summary>
    private static string GetDesignerHierarchyControlSubtitle(DesignerControlViewModel control)
    {
      if (!control.ControlType.Equals(control.BaseControlType, System.StringComparison.OrdinalIgnoreCase))
      {
        return control.ControlType + " : " + control.BaseControlType;
      }

      return control.BaseControlType;
    }

    /// <summary>
    /// PagePanel labels are "Panel 0", "Panel 1" and so on. Tab labels use the trimmed title when
    /// present: tabs "General\n\nAdvanced" with maxChildIndex 3 give "Tab 0: General", "Tab 1",
    /// "Tab 2: Advanced", "Tab 3".
    /// </summary>
    private static List<string> GetDesignerHierarchyPanelLabels(DesignerControlViewModel host, int maxChildIndex)
    {
      if (host.BaseControlType.Equals("PagePanel", System.StringComparison.OrdinalIgnoreCase))
      {
        var count = Math.Max(Math.Max(0, host.InitialPanelCount), maxChildIndex + 1);
        return Enumerable.Range(0, count).Select(index => $"Panel {index}").ToList();
      }

      var tabs = string.IsNullOrEmpty(host.InitialTabs)
        ? Array.Empty<string>()
        : host.InitialTabs.Split('\n');
      var labelCount = Math.Max(tabs.Length, maxChildIndex + 1);
      var labels = new List<string>();
      for (var index = 0; index < labelCount; index++)
      {
        var title = index < tabs.Length ? tabs[index].Trim() : "";
        labels.Add(string.IsNullOrWhiteSpace(title) ? $"Tab {index}" : $"Tab {index}: {title}");
      }
      return labels;
    }

    /// <summary>
    /// Keys compare ordinally and case-sensitively, unlike the case-insensitive control name
    /// lookups elsewhere.
    /// </summary>
    private Dictionary<string, bool> CaptureDesignerHierarchyExpansionState()
    {
      var state = new Dictionary<string, bool>(StringComparer.Ordinal);
      foreach (var node in DesignerHierarchy)
      {
        CaptureDesignerHierarchyExpansionState(node, state);
      }
      return state;
    }

    /// <summary>
    /// Walks every node depth-first; nodes with an empty key are not recorded but their children
    /// still are.
    /// </summary>
    private static void CaptureDesignerHierarchyExpansionState(DesignerHierarchyNodeViewModel node, IDictionary<string, bool> state)
    {
      if (!string.IsNullOrEmpty(node.ExpansionKey))
      {
        state[node.ExpansionKey] = node.IsExpanded;
      }

      foreach (var child in node.Children)
      {
        CaptureDesignerHierarchyExpansionState(child, state);
      }
    }

    /// <summary>
    /// Nodes whose key was not captured keep the IsExpanded value they were created with.
    /// </summary>
    private static void RestoreDesignerHierarchyExpansionState(DesignerHierarchyNodeViewModel node, IReadOnlyDictionary<string, bool> state)
    {
      if (!string.IsNullOrEmpty(node.ExpansionKey) && state.TryGetValue(node.ExpansionKey, out var isExpanded))
      {
        node.IsExpanded = isExpanded;
      }

      foreach (var child in node.Children)
      {
        RestoreDesignerHierarchyExpansionState(child, state);
      }
    }

    /// <summary>
    /// The flag makes any call that reaches this method while the property is being set return
    /// early, and finally clears it even if the setter throws. With nothing selected the root node
    /// is chosen; otherwise the node of the first selected control is chosen, or null if it has no
    /// node.
    /// </summary>
    private void SynchroniseDesignerHierarchySelection()
    {
      if (_suppressDesignerHierarchySelectionSync)
      {
        return;
      }

      DesignerHierarchyNodeViewModel? selectedNode = SelectedDesignerControls.Count == 0
        ? DesignerHierarchy.FirstOrDefault()
        : FindDesignerHierarchyNodeForControl(DesignerHierarchy, SelectedDesignerControls[0]);

      _suppressDesignerHierarchySelectionSync = true;
      try
      {
        SelectedDesignerHierarchyNode = selectedNode;
      }
      finally
      {
        _suppressDesignerHierarchySelectionSync = false;
      }
    }

    /// <summary>
    /// Depth-first search by reference, returning the first match.
    /// </summary>
    private static DesignerHierarchyNodeViewModel? FindDesignerHierarchyNodeForControl(IEnumerable<DesignerHierarchyNodeViewModel> nodes, DesignerControlViewModel control)
    {
      foreach (var node in nodes)
      {
        if (ReferenceEquals(node.Control, control))
        {
          return node;
        }

        var found = FindDesignerHierarchyNodeForControl(node.Children, control);
        if (found != null)
        {
          return found;
        }
      }

      return null;
    }

    internal bool CanMoveDesignerHierarchyControl(
      DesignerControlViewModel source,
      DesignerHierarchyNodeViewModel? target,
      DesignerHierarchyDropPosition position,
      bool isPointerDrag = false)
    {
      // Wraps the single control in an array and uses the multi-control check.
      return CanMoveDesignerHierarchyControls(new[] { source }, target, position, isPointerDrag);
    }

    /// <summary>
    /// Besides the rules check, returns true only if the move would change something: some root
    /// leaves its current parent or panel, or the order from BuildDesignerHierarchyMoveOrder
    /// differs from DesignerControls.
    /// </summary>
    internal bool CanMoveDesignerHierarchyControls(
      IReadOnlyList<DesignerControlViewModel> sources,
      DesignerHierarchyNodeViewModel? target,
      DesignerHierarchyDropPosition position,
      bool isPointerDrag = false)
    {
      var roots = GetDesignerHierarchyMoveRoots(sources);
      if (roots.Count == 0
          || !TryResolveDesignerHierarchyMoveDestination(target, position, out var destination)
          || !CanMoveDesignerHierarchyControls(roots, destination, isPointerDrag))
      {
        return false;
      }

      var orderedRoots = BuildDesignerHierarchyMoveOrder(roots, destination);
      return roots.Any(source =>
          !source.ParentControlName.Equals(destination.ParentControlName, System.StringComparison.OrdinalIgnoreCase)
          || source.ParentTabIndex != destination.ParentTabIndex)
        || !DesignerControls.SequenceEqual(orderedRoots);
    }

    internal bool MoveDesignerHierarchyControl(
      DesignerControlViewModel source,
      DesignerHierarchyNodeViewModel? target,
      DesignerHierarchyDropPosition position,
      bool isPointerDrag = false)
    {
      // Wraps the single control in an array and uses the multi-control move.
      return MoveDesignerHierarchyControls(new[] { source }, target, position, isPointerDrag);
    }

    /// <summary>
    /// Roots already in the destination scope keep their placement and may only be reordered.
    /// Others are repositioned relative to the destination origin and clamped inside it: absolute
    /// (300,140), origin (200,100), scope 120 by 80 and size 50 by 30 give X clamp(100,0,70)=70 and
    /// Y clamp(40,0,50)=40.
    /// </summary>
    internal bool MoveDesignerHierarchyControls(
      IReadOnlyList<DesignerControlViewModel> sources,
      DesignerHierarchyNodeViewModel? target,
      DesignerHierarchyDropPosition position,
      bool isPointerDrag = false)
    {
      var roots = GetDesignerHierarchyMoveRoots(sources);
      if (roots.Count == 0
          || !TryResolveDesignerHierarchyMoveDestination(target, position, out var destination)
          || !CanMoveDesignerHierarchyControls(roots, destination, isPointerDrag))
      {
        return false;
      }

      var oldStates = roots.Select(source => (
        Control: source,
        State: Services.DesignerControlPlacementState.FromControl(source))).ToArray();
      var oldOrder = DesignerControls.ToList();
      var (originX, originY) = GetDesignerHierarchyScopeOrigin(destination);
      var (scopeWidth, scopeHeight) = GetDesignerHierarchyScopeSize(destination);

      var newStates = oldStates.Select(entry =>
      {
        var source = entry.Control;
        if (source.ParentControlName.Equals(destination.ParentControlName, System.StringComparison.OrdinalIgnoreCase)
            && source.ParentTabIndex == destination.ParentTabIndex)
        {
          return entry;
        }

        var (absoluteX, absoluteY) = GetDesignerControlAbsolutePosition(source);
        return (Control: source,
          State: new Services.DesignerControlPlacementState(
            Math.Clamp(absoluteX - originX, 0, Math.Max(0, scopeWidth - source.Width)),
            Math.Clamp(absoluteY - originY, 0, Math.Max(0, scopeHeight - source.Height)),
            destination.ParentControlName,
            destination.ParentTabIndex));
      }).ToArray();

      var newOrder = BuildDesignerHierarchyMoveOrder(roots, destination);

      // Returns false without applying anything or pushing undo when placements and order are
      // unchanged.
      if (oldStates.SequenceEqual(newStates) && oldOrder.SequenceEqual(newOrder))
      {
        return false;
      }

      ApplyDesignerHierarchyMove(newStates, newOrder);
      // Redo reapplies the order read back after the move was applied, while undo restores the
      // order captured before it.
      var appliedOrder = DesignerControls.ToList();
      PushPropertyUndoAction(
        () => ApplyDesignerHierarchyMove(oldStates, oldOrder),
        () => ApplyDesignerHierarchyMove(newStates, appliedOrder));
      return true;
    }

    /// <summary>
    /// Keeps sources that are in DesignerControls and visual, removes duplicates, then drops any
    /// control for which HasSelectedDesignerControlAncestor reports an ancestor among the
    /// candidates. The result follows DesignerControls order, whatever the input order.
    /// </summary>
    private List<DesignerControlViewModel> GetDesignerHierarchyMoveRoots(IReadOnlyList<DesignerControlViewModel> sources)
    {
      var candidates = sources
        .Where(source => DesignerControls.Contains(source) && !source.IsNonVisual)
        .Distinct()
        .ToList();
      if (candidates.Count == 0)
      {
        return new List<DesignerControlViewModel>();
      }

      return DesignerControls
        .Where(control => candidates.Contains(control) && !HasSelectedDesignerControlAncestor(control, candidates))
        .ToList();
    }

    /// <summary>
    /// Gathers every control in the moved subtrees and refuses when the drop's relative control or
    /// destination parent is among them, so a control cannot be moved into or beside its own
    /// descendants. Each root must then pass the single-control rules.
    /// </summary>
    private bool CanMoveDesignerHierarchyControls(
      IReadOnlyList<DesignerControlViewModel> roots,
      DesignerHierarchyMoveDestination destination,
      bool isPointerDrag)
    {
      var subtreeControls = roots
        .SelectMany(GetDesignerControlSubtree)
        .ToHashSet();
      if (destination.RelativeControl != null && subtreeControls.Contains(destination.RelativeControl))
      {
        return false;
      }

      if (!string.IsNullOrEmpty(destination.ParentControlName))
      {
        var parent = DesignerControls.FirstOrDefault(control =>
          control.Name.Equals(destination.ParentControlName, System.StringComparison.OrdinalIgnoreCase));
        if (parent != null && subtreeControls.Contains(parent))
        {
          return false;
        }
      }

      return roots.All(source => CanMoveDesignerHierarchyControl(source, destination, isPointerDrag));
    }

    private bool TryResolveDesignerHierarchyMoveDestination(
      DesignerHierarchyNodeViewModel? target,
      DesignerHierarchyDropPosition position,
      out DesignerHierarchyMoveDestination destination)
    {
      destination = default;
      // Before and After need a visual control target; the destination becomes that control's
      // parent and panel, with the control as anchor and a flag set for After.
      if (position == DesignerHierarchyDropPosition.Before || position == DesignerHierarchyDropPosition.After)
      {
        if (target?.NodeKind != DesignerHierarchyNodeKind.Control
            || target.Control is not { IsNonVisual: false } targetControl)
        {
          return false;
        }

        destination = new DesignerHierarchyMoveDestination(
          targetControl.ParentControlName,
          targetControl.ParentTabIndex,
          targetControl,
          position == DesignerHierarchyDropPosition.After);
        return true;
      }

      // This is reached for positions other than before or after, and a null target is refused. A
      // root drop goes to the top level, a panel drop goes into that panel, and a control drop
      // goes into whatever panel the paste rules pick for that control.
      switch (target?.NodeKind)
      {
        case DesignerHierarchyNodeKind.Root:
          destination = new DesignerHierarchyMoveDestination("", 0, null, false);
          return true;

        case DesignerHierarchyNodeKind.Panel:
          if (target.PanelHost == null)
          {
            return false;
          }

          destination = new DesignerHierarchyMoveDestination(target.PanelHost.Name, target.PanelIndex, null, false);
          return true;

        case DesignerHierarchyNodeKind.Control:
          if (target.Control == null)
          {
            return false;
          }

          var targetPanel = ResolveDesignerPasteTarget(target.Control, null);
          if (targetPanel == null)
          {
            return false;
          }

          destination = new DesignerHierarchyMoveDestination(
            targetPanel.Value.ParentControlName,
            targetPanel.Value.ParentTabIndex,
            null,
            false);
          return true;

        default:
          return false;
      }
    }

    private bool CanMoveDesignerHierarchyControl(
      DesignerControlViewModel source,
      DesignerHierarchyMoveDestination destination,
      bool isPointerDrag)
    {
      // && binds tighter than ||, so mouse-drag locking refuses only pointer drags, while IsLocked
      // refuses every move. A source cannot anchor a drop on itself, and the anchor must still be
      // in DesignerControls.
      if (!DesignerControls.Contains(source)
          || source.IsNonVisual
          || source.IsLocked
          || isPointerDrag && source.IsMouseDragLocked
          || ReferenceEquals(source, destination.RelativeControl)
          || destination.RelativeControl != null && !DesignerControls.Contains(destination.RelativeControl))
      {
        return false;
      }

      // A top-level destination needs no parent checks.
      if (string.IsNullOrEmpty(destination.ParentControlName))
      {
        return true;
      }

      var parent = DesignerControls.FirstOrDefault(control =>
        control.Name.Equals(destination.ParentControlName, System.StringComparison.OrdinalIgnoreCase));
      if (parent == null
          || ReferenceEquals(parent, source)
          || !DesignerControlViewModel.IsChildHostType(parent.BaseControlType)
          || IsDesignerControlDescendantOf(parent, source))
      {
        return false;
      }

      // The paste rules must resolve the parent and panel back to exactly this destination; if
      // they redirect elsewhere or return nothing, the move is refused.
      var resolvedParent = ResolveDesignerPasteTarget(parent, destination.ParentTabIndex);
      return resolvedParent.HasValue
        && resolvedParent.Value.ParentControlName.Equals(destination.ParentControlName, System.StringComparison.OrdinalIgnoreCase)
        && resolvedParent.Value.ParentTabIndex == destination.ParentTabIndex;
    }

    /// <summary>
    /// Walks up by parent name until a non-hosted control, a missing parent or the ancestor is
    /// reached. The visited set stops the walk on circular parent names, which then count as not a
    /// descendant.
    /// </summary>
    private bool IsDesignerControlDescendantOf(DesignerControlViewModel candidate, DesignerControlViewModel potentialAncestor)
    {
      var current = candidate;
      var visited = new HashSet<DesignerControlViewModel>();
      while (current.IsHostedChild && visited.Add(current))
      {
        var parent = DesignerControls.FirstOrDefault(control =>
          control.Name.Equals(current.ParentControlName, System.StringComparison.OrdinalIgnoreCase));
        if (parent == null)
        {
          return false;
        }

        if (ReferenceEquals(parent, potentialAncestor))
        {
          return true;
        }

        current = parent;
      }

      return false;
    }
  }
}
