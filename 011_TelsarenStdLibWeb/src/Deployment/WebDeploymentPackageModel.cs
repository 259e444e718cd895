using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>
/// One named web UI page in a Web Package build. A deployment PAGE is the immutable
/// per-page structure that the generic Web Canvas client receives over the canvas protocol;
/// the host Razor shell carries and embeds it as ordinary page state. It carries a stable
/// source anchor and one ordered owner-tree of runtime control values. The page itself is
/// value data: no mutable controller, runtime colour/typography result, selection state,
/// display contents, signals, dictionaries, or event-source lifecycle are retained here.
/// </summary>
/// <param name="SourceId">A stable source-file anchor; this is not an application-state id or page-instance id.</param>
/// <param name="Name">The compiled lower Web UI page name under which the owner was discovered.</param>
/// <param name="Title">The immutable, non-empty reconnect loading-frame heading used before this page connects.</param>
/// <param name="Controls">The page's ordered runtime control value tree.</param>
/// <param name="NavigationFrame">An explicit per-page navigation bar/sidebar frame, when one was discovered.</param>
/// <param name="PageWidth">The page's content-column width mode; whole-page data, omitted from JSON while it is the default.</param>
/// <param name="ExtraWideThreshold">The viewport width (CSS px) at/above which an ExtraWide page renders full-bleed; serialized as an unquoted number.</param>
/// <param name="DisconnectContent">How the non-login stateful-first-request frame presents disconnected content; omitted from JSON while it is the DuringReconnect default.</param>
public sealed record WebDeploymentPage(
    Guid SourceId,
    string Name,
    string Title,
    IReadOnlyList<WebDeploymentControl> Controls,
    WebNavigationFrame? NavigationFrame = null,
    WebPageWidth PageWidth = WebPageWidth.Contained,
    [property: JsonNumberHandling(JsonNumberHandling.Strict)] int? ExtraWideThreshold = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] WebDisconnectContent DisconnectContent = WebDisconnectContent.DuringReconnect)
{
    /// <summary>
    /// Flattens every root control and its descendants in pre-order. A null or empty Controls list
    /// yields nothing, and null root entries are dropped before descending.
    /// </summary>
    public IEnumerable<WebDeploymentControl> ControlsPreOrder() =>
        (Controls ?? Array.Empty<WebDeploymentControl>())
        .Where(control => control is not null)
        .SelectMany(control => control.SelfAndDescendants());
}

/// <summary>
/// One runtime control in the per-page ordered tree. It keeps an explicit per-page
/// <see cref="Id"/>, the physical control-term type and local runtime name, every placement
/// of the same control value, and declared child slots in declaration order. Layout mode is
/// a serializable control parameter tuple; row/column/span coordinates are not part of the
/// stable DOM, selector, storage, or persistence contract.
/// </summary>
/// <param name="Id">A per-page id for this control value; only uniqueness and the reserved Root id 0 are contract-load-bearing.</param>
/// <param name="Type">The current VM <c>_control_type</c> token. Obsolete alias values keep the token shape but are not a supported current set.</param>
/// <param name="Name">The local optional declaring-env <c>_name</c>; blank when unnamed. Not an app-reachable path or durable identity.</param>
/// <param name="Placements">Every placement of this same control value, in declaration order; an absent JSON member is read as an empty collection (upgrade) and re-emits as <c>[]</c>.</param>
/// <param name="Slots">The live declared child slots for nested document children; an absent JSON member is read as an empty collection (upgrade) and re-emits as <c>[]</c>.</param>
/// <param name="NavigationItems">Cardinality-0..N navigation-only rows under <c>Web.Navigation.NavigationBar</c>; present only on concrete navigation-bar instances.</param>
/// <param name="InstanceClass">Per-instance inheritable style-class carrier, trim-normalised and de-ordered by construction; omitted from JSON when no valid non-empty class remains after normalisation.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WebDeploymentControl(
    Guid Id,
    string Type,
    string? Name,
    IReadOnlyList<WebDeploymentPlacement> Placements,
    IReadOnlyList<WebDeploymentSlot>? Slots = null,
    IReadOnlyList<WebNavigationBarIdentity>? NavigationItems = null,
    string? InstanceClass = null)
{
    /// <summary>
    /// A null Slots value reads as an empty list here, so callers never need a null check. The
    /// record still holds and serializes the original Slots value unchanged.
    /// </summary>
    public IReadOnlyList<WebDeploymentSlot> ChildSlots => Slots ?? Array.Empty<WebDeploymentSlot>();

    /// <summary>
    /// Recursive pre-order walk: each control is yielded before anything in its slots, and slots
    /// are visited in declaration order. For root A with slot one holding B (whose slot holds C)
    /// and slot two holding D, the order is A, B, C, D. The walk assumes an acyclic tree. A control
    /// value placed in two slots is yielded once per occurrence. Every yielded element passes back
    /// up through one nested iterator per level, so cost grows with depth.
    /// </summary>
    public IEnumerable<WebDeploymentControl> SelfAndDescendants()
    {
        // Yielding self first is what puts a parent ahead of its children. Moving this below the
        // loop would turn the walk into post-order.
        yield return this;
        // Null slots, a slot's null Controls and null children are skipped rather than thrown on.
        // This means a partially populated tree still enumerates, and a control with no slots
        // yields only itself.
        foreach (var slot in ChildSlots)
            foreach (var child in slot?.Controls ?? Array.Empty<WebDeploymentControl>())
                if (child is not null)
                    foreach (var descendant in child.SelfAndDescendants())
                        yield return descendant;
    }
}

/// <summary>
/// A declared nested child slot of a node, in declaration order. A label slot carries the
/// stripped lower-case decoration label and no control; a declared child slot may carry zero,
/// one, or many live controls. Empty live child slots are omitted from JSON as a collection
/// default; declared-but-absent label slots are omitted explicitly by their VM owner.
/// </summary>
public sealed record WebDeploymentSlot(Guid Id, string Name, string? Caption, IReadOnlyList<WebDeploymentControl> Controls);

// ---------------------------------------------------------------------------
// Top-level package document — the one immutable per-page contract consumed by the Razor
// host and the Web Canvas client runtime.
// ---------------------------------------------------------------------------

/// <summary>
/// The element exposed by the deployed Web Canvas client asset, plus the selected page's
/// immutable structure. The host Razor shell owns the initial and reconnect document;
/// layout/style is intentionally limited to runtime properties already present in the renderer
/// command contract. The exact client asset path, SHA-256, byte length, interface versions, and
/// page-local create deltas are supplied at build time and remain immutable for the package.
/// </summary>
/// <param name="IncludesDebugInfo">True when the linked client asset carries complete line-level symbolic debug
/// info (debug configuration); false for a release client whose symbolic info is entry-level.</param>
public sealed record WebCanvasClientDeployment(
    string Path,
    string Sha256,
    int ByteLength,
    int CatalogueVersion,
    int CommandSetVersion,
    IReadOnlyList<WebCanvasClientPageDeployment> Pages,
    bool IncludesDebugInfo = false);
