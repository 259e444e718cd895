using System;
using System.Collections.Generic;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// What the mobile page designer is doing right now, apart from the page itself: the selection,
/// the device scenario being edited against, the zoom and a pending insertion point.
/// </summary>
public sealed class MobileDesignerSessionState
{
    public List<Guid> SelectedControlIds { get; } = [];

    /// <summary>The group shown in the inspector when no control is selected.</summary>
    public MobileLayoutGroupSlot? SelectedInspectorGroup { get; set; }

    public MobileDesignerScenario EditingScenario { get; set; } = new();

    /// <summary>Null fits the device to the view.</summary>
    public double? ZoomPercent { get; set; }

    /// <summary>An inspector edit not yet committed blocks selection and structure changes.</summary>
    public bool HasPendingInspectorEdit { get; set; }

    public MobileDesignerInsertionTarget? InsertionTarget { get; set; }
}

/// <summary>A layout notice as the designer lists it; one that names a control selects it when clicked.</summary>
public sealed record MobileDesignerNoticeText(string Text, Guid? ControlId);

/// <summary>The navigation designer's selection: the tab or node being edited.</summary>
public sealed class MobileNavigationDesignerSessionState
{
    public Guid? SelectedNodeId { get; set; }
}

/// <summary>A source of the designer's control catalogue; the designer only keeps the list.</summary>
internal sealed class CatalogueSource;

/// <summary>What the designer carries from one layout pass to the next: the presentation it belongs to.</summary>
internal sealed record MobileLayoutContinuityState(string PresentationKey)
{
    public static MobileLayoutContinuityState Empty { get; } = new("");
}
