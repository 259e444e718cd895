namespace Telsaren.Studio.Models.WebLayout;

using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

/// <summary>Portable v1–v12 WebPage structure. Every nested surface uses v2 names.</summary>
public sealed class WebPageLayoutDocument
{
    public const string CanonicalRootElementName = "WebPage";
    public const string LegacyVersion = "1";
    public const string CanonicalVersion = "2";
    public const string NavigationVersion = "3";
    public const string AssignedNavigationVersion = "4";
    public const string NavigationDestinationVersion = "5";
    public const string ProjectControlVersion = "6";
    public const string NavigationFrameVersion = "7";
    public const string HeightModeVersion = "8";
    public const string PageWidthVersion = "9";
    public const string ExtraWideVersion = "10";
    public const string FitContentVersion = "11";
    public const string NavigationItemPlacementVersion = "12";
    /// <summary>
    /// WebContainer documents number their versions separately, so these values coincide with page
    /// versions of unrelated meaning, such as "5".
    /// </summary>
    public const string ContainerNavigationItemPlacementVersion = "5";
    public const string ContainerExtraWideVersion = "4";
    public const string ContainerHeightModeVersion = "3";

    /// <summary>
    /// New documents start at the canonical version, not the legacy one.
    /// </summary>
    public string Version { get; set; } = CanonicalVersion;

    /// <summary>True for a reusable WebContainer, false for a WebPage.</summary>
    public bool IsContainer { get; set; }
    public string RootElementName => IsContainer ? "WebContainer" : CanonicalRootElementName;
    public string Title { get; set; } = "";
    public WebDisconnectContent DisconnectContent { get; set; }
    public WebPageWidth PageWidth { get; set; }
    public bool ExtraWideEnabled { get; set; }
    public int ExtraWideThreshold { get; set; } = 1440;
    public bool ExtraWideCustomised { get; set; }
    /// <summary>
    /// Authored breakpoints follow whether ExtraWide cells were written, while EffectiveBreakpoints
    /// follow whether ExtraWide is enabled; the two flags are set independently.
    /// </summary>
    public IReadOnlyList<WebBreakpoint> AuthoredBreakpoints =>
        ExtraWideCustomised ? WebBreakpointInfo.Known : WebBreakpointInfo.All;
    public IReadOnlyList<WebBreakpoint> EffectiveBreakpoints =>
        ExtraWideEnabled ? WebBreakpointInfo.Known : WebBreakpointInfo.All;

    /// <summary>
    /// Writes distinct ExtraWide placements from every current Wide cell before
    /// the next structural preview mutation. Idempotent after customisation.
    /// </summary>
    public void CustomiseExtraWide()
    {
        // Without this guard a second call would overwrite edited ExtraWide cells with the Wide
        // ones again.
        if (ExtraWideCustomised) return;
        foreach (var control in ControlsPreOrder())
        {
            var placement = control.GetPlacement(WebBreakpoint.Wide);
            placement.Breakpoint = WebBreakpoint.ExtraWide;
            control.SetPlacement(placement);
        }
        ExtraWideCustomised = true;
    }

    /// <summary>Discards distinct ExtraWide cells and returns to page-level inheritance.</summary>
    public void ResetExtraWide()
    {
        // There is no flag check, so every ExtraWide placement present is removed on each call.
        foreach (var control in ControlsPreOrder())
            control.RemoveExtraWidePlacement();
        ExtraWideCustomised = false;
    }
    public string NavigationBarSourceId { get; set; } = "";
    public Guid? CurrentNavigationItemId { get; set; }
    public WebNavigationPlacement NavigationPlacement { get; set; }
    public int NavigationSidebarWidth { get; set; } = 240;
    public bool WasPlacementNormalisedOnLoad { get; internal set; }

    public List<WebControlModel> Controls { get; } = [];
    public List<WebComponentModel> Components { get; } = [];

    /// <summary>All controls and slot children in deterministic pre-order.</summary>
    public IEnumerable<WebControlModel> ControlsPreOrder() =>
        Controls.SelectMany(control => control.SelfAndDescendants());

    /// <summary>Case-insensitively locates a canonical element anywhere in the page.</summary>
    public WebControlModel FindControlByName(string name) =>
        ControlsPreOrder().FirstOrDefault(control =>
            !string.IsNullOrWhiteSpace(name) &&
            control.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Case-insensitively locates a page-owned component.</summary>
    public WebComponentModel FindComponentByName(string name)
    {
        // Null or whitespace names match nothing.
        if (string.IsNullOrWhiteSpace(name)) return null;
        return Components.FirstOrDefault(timer =>
            timer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does <c>name</c> resolve to anything the page owns — a control, a
    /// component, or a navigation item? Drives telling a designer the name
    /// is already taken before the save is rejected for it.
    /// </summary>
    public bool HasName(string name) =>
        FindControlByName(name) != null ||
        FindComponentByName(name) != null ||
        ControlsPreOrder().SelectMany(control => control.NavigationItemsPreOrder())
            .Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Finds a top-level surface or nested slot surface by slot identity.</summary>
    public WebLayoutSurface FindSurface(Guid? slotId)
    {
        // Null or Guid.Empty means the page root, which has no owner or slot. An unknown id
        // returns null.
        if (!slotId.HasValue || slotId == Guid.Empty)
            return new WebLayoutSurface(null, null, Controls);
        foreach (var control in ControlsPreOrder())
            foreach (var slot in control.Slots)
                if (slot.Id == slotId.Value) return new WebLayoutSurface(control, slot, slot.Controls);
        return null;
    }

    /// <summary>Finds the page or slot surface that directly owns a control.</summary>
    public WebLayoutSurface FindContainingSurface(Guid controlId)
    {
        WebLayoutSurface Visit(List<WebControlModel> controls, WebControlModel owner, WebControlSlotModel slot)
        {
            // Checks this level before descending into slots. Returns null when no surface holds
            // the id.
            if (controls.Any(control => control.Id == controlId))
                return new WebLayoutSurface(owner, slot, controls);
            foreach (var c in controls)
                foreach (var s in c.Slots)
                {
                    var found = Visit(s.Controls, c, s);
                    if (found is not null) return found;
                }
            return null;
        }
        return Visit(Controls, null, null);
    }

    /// <summary>
    /// Controls that are no longer within a supported FitContent scope. A
    /// GroupBox owns its immediate children's scope. Page children keep v8
    /// Fill/Fixed semantics for every non-GroupBox descendant, and future
    /// FitContent models are rejected rather than silently displaying as Fill.
    /// </summary>
    internal IEnumerable<WebControlModel> LabelsOutsideFitContentScope()
    {
        // Only direct slot children of top-level GroupBoxes are in scope. In a container none are,
        // so every FitContent control of any type is reported.
        var supportedIds = IsContainer ? [] : Controls
            .Where(control => control.Type == "GroupBox")
            .SelectMany(control => control.Slots.SelectMany(slot => slot.Controls))
            .Select(control => control.Id)
            .ToHashSet();
        return ControlsPreOrder().Where(control =>
            !supportedIds.Contains(control.Id) &&
            control.Placements.Any(placement => placement.HeightMode == WebHeightMode.FitContent));
    }

    /// <summary>
    /// Mirrors the scope above: a page-level multiline Label spanning one row, directly inside a
    /// slot of a GroupBox that sits in Controls itself. A GroupBox nested in another slot does not
    /// qualify.
    /// </summary>
    public bool CanFitContent(WebControlModel control, WebControlPlacement placement) =>
        !IsContainer && control.Type == "Label" && control.GetBoolean("Multiline") &&
        placement.RowSpan == 1 && FindContainingSurface(control.Id)?.Owner is { Type: "GroupBox" } owner &&
        Controls.Contains(owner);

    public IEnumerable<WebLayoutSurface> SurfacesPreOrder()
    {
        // The page root comes first, then every slot in control pre-order.
        yield return new WebLayoutSurface(null, null, Controls);
        foreach (var control in ControlsPreOrder())
            foreach (var slot in control.Slots)
                yield return new WebLayoutSurface(control, slot, slot.Controls);
    }

    /// <summary>
    /// Root-to-slot path for the WorkArea tabs. An empty slot id yields the
    /// page root alone; a slot id that is not found yields an empty path.
    /// </summary>
    public IReadOnlyList<WebLayoutSurface> SurfacePath(Guid? slotId)
    {
        if (!slotId.HasValue || slotId == Guid.Empty)
            return [new WebLayoutSurface(null, null, Controls)];
        // The root is always the first element. For slot B inside a control in slot A, the result
        // is Page, A, B.
        var path = new List<WebLayoutSurface> { new(null, null, Controls) };
        return AppendSurfacePath(Controls, slotId.Value, path)
            ? path
            : Array.Empty<WebLayoutSurface>();
    }

    /// <summary>
    /// Backtracking search: each slot is pushed before testing and popped if neither it nor its
    /// descendants hold the id, so a false result leaves path as it was.
    /// </summary>
    private static bool AppendSurfacePath(List<WebControlModel> controls, Guid slotId,
        List<WebLayoutSurface> path)
    {
        foreach (var control in controls)
            foreach (var slot in control.Slots)
            {
                path.Add(new WebLayoutSurface(control, slot, slot.Controls));
                if (slot.Id == slotId || AppendSurfacePath(slot.Controls, slotId, path))
                    return true;
                path.RemoveAt(path.Count - 1);
            }
        return false;
    }

    public WebPageLayoutDocument DeepClone()
    {
        // WasPlacementNormalisedOnLoad is not copied, so a clone reports false. ContentEquals
        // ignores it too.
        var copy = new WebPageLayoutDocument
        {
            IsContainer = IsContainer, Version = Version, Title = Title, PageWidth = PageWidth, DisconnectContent = DisconnectContent,
            ExtraWideEnabled = ExtraWideEnabled, ExtraWideThreshold = ExtraWideThreshold,
            ExtraWideCustomised = ExtraWideCustomised,
            NavigationBarSourceId = NavigationBarSourceId,
            CurrentNavigationItemId = CurrentNavigationItemId,
            NavigationPlacement = NavigationPlacement,
            NavigationSidebarWidth = NavigationSidebarWidth,
        };
        foreach (var control in Controls) copy.Controls.Add(control.DeepClone());
        foreach (var timer in Components) copy.Components.Add(timer.DeepClone());
        return copy;
    }

    /// <summary>
    /// A null other is unequal. Controls and components compare in order, so reordering alone makes
    /// documents unequal.
    /// </summary>
    public bool ContentEquals(WebPageLayoutDocument other) =>
        other is not null && IsContainer == other.IsContainer && Version == other.Version && Title == other.Title &&
        PageWidth == other.PageWidth && DisconnectContent == other.DisconnectContent &&
        ExtraWideEnabled == other.ExtraWideEnabled &&
        ExtraWideThreshold == other.ExtraWideThreshold &&
        ExtraWideCustomised == other.ExtraWideCustomised &&
        NavigationBarSourceId == other.NavigationBarSourceId &&
        CurrentNavigationItemId == other.CurrentNavigationItemId &&
        NavigationPlacement == other.NavigationPlacement &&
        NavigationSidebarWidth == other.NavigationSidebarWidth &&
        Controls.Count == other.Controls.Count &&
        Controls.Zip(other.Controls).All(pair => pair.First.ContentEquals(pair.Second)) &&
        Components.Count == other.Components.Count &&
        Components.Zip(other.Components).All(pair => pair.First.ContentEquals(pair.Second));
}

/// <summary>One editable WebPage surface, optionally nested in a GroupBox slot.</summary>
public sealed record WebLayoutSurface(
    WebControlModel Owner,
    WebControlSlotModel Slot,
    List<WebControlModel> Controls)
{
    public Guid? SlotId => Slot?.Id;
    /// <summary>
    /// Every surface built in this file with an owner also has a slot, which the owner branch
    /// relies on.
    /// </summary>
    public string DisplayName => Owner is null ? "Page" : $"{Owner.Name} > {Slot.Name}";
}
