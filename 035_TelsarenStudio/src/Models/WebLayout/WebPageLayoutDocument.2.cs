using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Models.WebLayout;

public sealed class WebPageLayoutDocument {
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

    public bool IsContainer { get; set; }

    /// The live root element kind. XML reads and writes switch on
    /// this so a container saves as a WebContainer element.
    public string RootElementName => IsContainer ? "WebContainer" : CanonicalRootElementName;

    public string Version { get; set; } = CanonicalVersion;
    public string Title { get; set; } = "";
    public WebPageWidth PageWidth { get; set; } = WebPageWidth.FullWidth;
    public bool ExtraWideEnabled { get; set; }
    public int ExtraWideThreshold { get; set; } = 1440;
    public bool ExtraWideCustomised { get; set; }

    /// Web container component versions. A container uses its own,
    /// separate history, so version numbering is per kind.
    public const string ContainerExtraWideVersion = "4";

    /// <summary>
    /// Container versions count separately from page versions. Container "4" is Extra Wide, while
    /// page "4" is assigned navigation.
    /// </summary>
    public const string ContainerHeightModeVersion = "3";

    /// The breakpoints the page has authored placements at: the base set
    /// until Extra Wide has been customised on the page, then the full
    /// known set, with Extra Wide holding its own placements.
    public IReadOnlyList<WebBreakpoint> AuthoredBreakpoints {
        get {
            // Until customisation, Extra Wide has no placements of its own, so it is not an
            // authored breakpoint even when enabled.
            if (!ExtraWideCustomised)
                return WebBreakpointInfo.All;
            return WebBreakpointInfo.Known;
        }
    }

    /// The breakpoints the page resolves placements at: Medium and Wide,
    /// or all three when Extra Wide has been turned on. The editor reads
    /// this to route placement edits and path walks at every breakpoint.
    public IReadOnlyList<WebBreakpoint> EffectiveBreakpoints {
        get {
            if (!ExtraWideEnabled)
                return WebBreakpointInfo.All;
            return WebBreakpointInfo.Known;
        }
    }

    /// Switches the page onto its own Extra Wide placements: every
    /// control's Wide placement is copied to Extra Wide.
    public void CustomiseExtraWide() {
        if (ExtraWideCustomised)
            return;
        foreach (var control in ControlsPreOrder()) {
            var wide = control.GetPlacement(WebBreakpoint.Wide);
            // Guard keeps the call idempotent: a second call would overwrite Extra Wide placements
            // already edited with the current Wide ones.
            var extraWide = wide;
            extraWide.Breakpoint = WebBreakpoint.ExtraWide;
            control.SetPlacement(extraWide);
        }
        // Set only after every control has an Extra Wide placement, so AuthoredBreakpoints never
        // lists Extra Wide while a control still lacks one.
        ExtraWideCustomised = true;
    }

    /// Returns the page to its unconfigured state: every control's
    /// Extra Wide placement is removed until it's customised again.
    public void ResetExtraWide() {
        // No early return, unlike CustomiseExtraWide: placements are removed even when the flag is
        // already false.
        foreach (var control in ControlsPreOrder())
            control.RemoveExtraWidePlacement();
        ExtraWideCustomised = false;
    }

    /// The navigation item chosen in the editor's picker while its bar
    /// uses assigned navigation. Null means the navigation's first root.
    public Guid? CurrentNavigationItemId { get; set; }
    /// Where this page's navigation bar sits.
    public WebNavigationPlacement NavigationPlacement { get; set; }

    /// Set when load changed a sidebar page's Extra Wide placement to
    /// keep the sidebar open at Extra Wide. In memory only.
    public bool WasPlacementNormalisedOnLoad { get; internal set; }

    public string NavigationBarSourceId { get; set; } = "";
    public int NavigationSidebarWidth { get; set; } = 240;

    public List<WebControlModel> Controls { get; } = new();

    /// Component instances carried by the page, such as WebTimers, in
    /// element order. No visual region.
    public List<WebComponentModel> Components { get; } = new();

    /// <summary>
    /// Pre-order: each control comes before its descendants, and siblings keep list order. Find,
    /// HasName and the Extra Wide methods all walk in this order.
    /// </summary>
    public IEnumerable<WebControlModel> ControlsPreOrder() {
        foreach (var control in Controls) {
            yield return control;
            foreach (var c in Descendants(control))
                yield return c;
        }
    }

    public WebControlModel FindControlByName(string name) {
        // A blank name matches nothing, so this returns null. It still walks the whole tree,
        // because the name check sits inside the predicate.
        return ControlsPreOrder().FirstOrDefault(control => !string.IsNullOrWhiteSpace(name)
            && control.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public WebComponentModel FindComponentByName(string name) {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return Components.FirstOrDefault(timer => timer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// Whether the page owns an instance with this name: a control,
    /// a component (WebTimer), or a navigation item. All three share
    /// one namespace.
    public bool HasName(string name) {
        // A name taken by any of the three kinds counts as used, compared case-insensitively.
        // "Timer1" and "timer1" collide.
        return FindControlByName(name) != null
            || FindComponentByName(name) != null
            || ControlsPreOrder()
                .SelectMany(control => control.NavigationItemsPreOrder())
                .Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public WebLayoutSurface FindSurface(Guid? slotId) {
        // A null or empty Guid both mean the page root. An id that matches no slot returns null.
        if (slotId is null || slotId.Value == Guid.Empty)
            return new WebLayoutSurface(null, null, Controls);
        foreach (var control in ControlsPreOrder())
            foreach (var slot in control.Slots)
                if (slot.Id == slotId.Value)
                    return new WebLayoutSurface(control, slot, slot.Controls);
        return null;
    }

    public WebLayoutSurface FindContainingSurface(Guid controlId) {
        WebLayoutSurface search(List<WebControlModel> controls, WebControlModel owner, WebControlSlotModel slot) {
            // The current level is checked before any slot is descended into. A top-level match
            // returns a surface with a null owner and slot, the same shape FindSurface gives for
            // the page root.
            if (controls.Any(control => control.Id == controlId))
                return new WebLayoutSurface(owner, slot, controls);
            foreach (var parent in controls)
                foreach (var parentSlot in parent.Slots) {
                    var match = search(parentSlot.Controls, parent, parentSlot);
                    if (match is not null)
                        return match;
                }
            return null;
        }
        return search(Controls, null, null);
    }

    public IEnumerable<WebLayoutSurface> SurfacesPreOrder() {
        yield return new WebLayoutSurface(null, null, Controls);
        foreach (var control in ControlsPreOrder())
            foreach (var slot in control.Slots)
                yield return new WebLayoutSurface(control, slot, slot.Controls);
    }

    public IReadOnlyList<WebLayoutSurface> SurfacePath(Guid? slotId) {
        if (slotId is null || slotId.Value == Guid.Empty)
            return [new WebLayoutSurface(null, null, Controls)];
        // The page root always comes first, followed by one surface per slot from the outermost
        // down to the target.
        var path = new List<WebLayoutSurface> { new(null, null, Controls) };
        if (AppendSurfacePath(Controls, slotId.Value, path))
            return path;
        // An unknown slot yields an empty path rather than null, so callers can iterate without a
        // null check.
        return Array.Empty<WebLayoutSurface>();
    }

    private static bool AppendSurfacePath(
        IReadOnlyList<WebControlModel> controls,
        Guid slotId,
        List<WebLayoutSurface> path) {
        foreach (var control in controls) {
            foreach (var slot in control.Slots) {
                path.Add(new WebLayoutSurface(control, slot, slot.Controls));
                // The slot is pushed before the match test and the recursion, so a hit returns
                // with the path already ending at the target slot.
                if (slot.Id == slotId || AppendSurfacePath(slot.Controls, slotId, path))
                    return true;
                // Backtrack on a miss so the path only ever holds the ancestors of the slot being
                // searched.
                path.RemoveAt(path.Count - 1);
            }
        }
        return false;
    }

    private static IEnumerable<WebControlModel> Descendants(WebControlModel parent) {
        foreach (var slot in parent.Slots) {
            foreach (var child in slot.Controls) {
                yield return child;
                foreach (var c in Descendants(child))
                    yield return c;
            }
        }
    }

    public WebPageLayoutDocument DeepClone() {
        // WasPlacementNormalisedOnLoad is not copied. It stays false on a clone, since it only
        // describes the load that produced this instance.
        var clone = new WebPageLayoutDocument {
            IsContainer = IsContainer,
            Version = Version,
            Title = Title,
            PageWidth = PageWidth,
            ExtraWideEnabled = ExtraWideEnabled,
            ExtraWideThreshold = ExtraWideThreshold,
            ExtraWideCustomised = ExtraWideCustomised,
            NavigationBarSourceId = NavigationBarSourceId,
            CurrentNavigationItemId = CurrentNavigationItemId,
            NavigationPlacement = NavigationPlacement,
            NavigationSidebarWidth = NavigationSidebarWidth,
        };
        foreach (var control in Controls)
            clone.Controls.Add(control.DeepClone());
        foreach (var component in Components)
            clone.Components.Add(component.DeepClone());
        return clone;
    }

    public bool ContentEquals(WebPageLayoutDocument other) {
        // Comparison depends on order: the same controls in a different order are not equal.
        // WasPlacementNormalisedOnLoad is ignored here as well.
        return other is not null &&
               IsContainer == other.IsContainer &&
               Version == other.Version &&
               Title == other.Title &&
               PageWidth == other.PageWidth &&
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
}

public sealed record WebLayoutSurface(
    WebControlModel Owner,
    WebControlSlotModel Slot,
    List<WebControlModel> Controls) {
    public Guid? SlotId => Slot?.Id;
    /// <summary>
    /// Example: a slot "Body" on a control "Header" shows as "Header &gt; Body". A root surface has
    /// no owner and shows as "Page".
    /// </summary>
    public string DisplayName => Owner is null ? "Page" : $"{Owner.Name} > {Slot.Name}";
}

public sealed record WebPageLayoutManifestEntry(
    Guid SourceId,
    string PageName,
    string Title,
    IReadOnlyList<WebPageLayoutControlEntry> Controls,
    WebNavigationFrame NavigationFrame = null,
    WebPageWidth PageWidth = WebPageWidth.FullWidth,
    int? ExtraWideThreshold = null) {
    public static WebPageLayoutManifestEntry FromValidated(
        WebPageLayoutDocument document,
        SourceFile source,
        string qualifiedTypeName = null,
        WebNavigationFrame navigationFrame = null) {
        return new WebPageLayoutManifestEntry(
            System.Guid.Parse(source.Id),
            qualifiedTypeName ?? source.Name,
            document.Title,
            [.. document.Controls.Select(c => WebPageLayoutControlEntry.From(c, document.EffectiveBreakpoints))],
            navigationFrame,
            document.PageWidth,
            document.ExtraWideEnabled ? document.ExtraWideThreshold : null);
    }

    public IEnumerable<WebPageLayoutControlEntry> ControlsPreOrder() {
        return Controls.SelectMany(control => control.SelfAndDescendants());
    }
}
