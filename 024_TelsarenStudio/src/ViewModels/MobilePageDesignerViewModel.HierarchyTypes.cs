using System;
using System.Collections.Generic;
using Telsaren.Studio.Services;
using Telsaren.Mobile.Layout;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject {
  /// <summary>Result classification for a selected hierarchy group.</summary>
  internal enum MobileDraggedKind { Leaf, Row, Column, Expander, Section, Mixed }
}

/// <summary>Selectable hierarchy node. Panel children occupy the single ordered Children collection.</summary>
public sealed record MobileDesignerHierarchyNode(
  MobileDesignerHierarchyNodeKind Kind, Guid? ControlId, string DisplayName,
  MobileLayoutControlType? ControlType, MobileLayoutGroupSlot? Group,
  int? CompactOrder, bool IsLocked = false, bool IsHidden = false) {
  /// <summary>
  /// Init-only and outside the positional parameters, so it is set with an initializer, but record
  /// equality still compares it.
  /// </summary>
  public string? InstanceClass { get; init; }
  /// <summary>
  /// Defaults to an empty array so leaf nodes never expose null children; order here is the panel's
  /// child order.
  /// </summary>
  public IReadOnlyList<MobileDesignerHierarchyNode> Children { get; init; } =
    Array.Empty<MobileDesignerHierarchyNode>();
}
