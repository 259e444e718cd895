/*
 * Defines the persisted navigation tree and the checks that keep it well formed: pages, navigation
 * frames holding one page, and a tabs root of frames, with unknown JSON members rejected. Validate
 * checks the structure of the tree. ValidateReferences runs the same checks, then resolves page
 * sources and images against a project. DeepClone, Duplicate and ContentEquals call EnsureValid
 * first, so they only work on trees that pass Validate. A separate factory builds the serialized
 * empty layout for a new page.
 */
using System.Text.Json.Serialization;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileNavigationNode
{
    /// <summary>
    /// JsonRequired only makes the property appear in the JSON; an explicit Guid.Empty still
    /// deserializes and is rejected later by Validate.
    /// </summary>
    [JsonRequired]
    public Guid Id { get; set; }

    [JsonRequired]
    public MobileNavigationNodeKind Kind { get; set; }

    /// <summary>
    /// Validate allows SourceId only on View nodes and InitialTabId only on a Tabs root.
    /// </summary>
    public Guid? SourceId { get; set; }
    public Guid? InitialTabId { get; set; }
    /// <summary>
    /// Empty Header and Icon mean "none"; a Tabs root must keep both empty, and IsCanonicalIcon
    /// accepts the empty icon.
    /// </summary>
    public string Header { get; set; } = "";
    public string Icon { get; set; } = "";
    public List<MobileNavigationNode> Children { get; set; } = [];
}

/// <summary>
/// Code is InvalidDocument or InvalidReference; NodeId is null for document-level problems.
/// </summary>
public sealed record MobileNavigationDiagnostic(string Code, Guid? NodeId, string Message);

/// <summary>
/// Persisted application navigation: a single content page, a navigation frame
/// holding one content page, or a tabs root of navigation frames.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MobileNavigationDocument
{
    public const int CurrentVersion = 1;
    public const int MaximumTabs = 5;
    public const string InvalidDocument = "mob.navigation.invalid-document";
    public const string InvalidReference = "mob.navigation.invalid-reference";

    [JsonRequired]
    public int Version { get; set; } = CurrentVersion;

    [JsonRequired]
    public required MobileNavigationNode Root { get; set; }

    /// <summary>
    /// A root Frame whose single child is a View yields that View, and a root View yields itself; a
    /// Tabs root or any other shape yields null.
    /// </summary>
    internal MobileNavigationNode? GetStartPageNode() =>
        Root is { Kind: MobileNavigationNodeKind.Frame, Children.Count: 1 } frame ? frame.Children[0] is { Kind: MobileNavigationNodeKind.View } page ? page : null : Root is { Kind: MobileNavigationNodeKind.View } ? Root : null;

    public IReadOnlyList<MobileNavigationDiagnostic> Validate()
    {
        var errors = new List<MobileNavigationDiagnostic>();
        // Shared by the local functions below, so uniqueness holds across the whole tree.
        var ids = new HashSet<Guid>();
        if (Version != CurrentVersion)
            Add(null, $"Unsupported Mobile navigation schema version '{Version}'.");
        // The root is depth 1, so the deepest allowed chain is Tabs, then Frame, then View, at
        // depths 1 to 3.
        Validate(Root, null, 1);
        return errors;

        void Add(Guid? id, string message) => errors.Add(new(InvalidDocument, id, message));
        void Validate(MobileNavigationNode? node, MobileNavigationNode? parent, int depth)
        {
            if (node is null)
            {
                Add(null, "A navigation node is null.");
                return;
            }

            if (depth > 3)
            {
                Add(node.Id, "Navigation exceeds the maximum composition depth of 3.");
                return;
            }

            // HashSet.Add returning false catches duplicate IDs and also a node object reached
            // again through a cycle; returning here stops the recursion from looping forever.
            if (node.Id == Guid.Empty || !ids.Add(node.Id))
            {
                Add(node.Id, "Navigation node IDs must be nonempty and unique; cycles are not allowed.");
                return;
            }

            if (!Enum.IsDefined(node.Kind))
                Add(node.Id, "Unknown navigation node kind.");

            // EnumerateRunes counts Unicode scalar values, so a surrogate-pair emoji counts as one
            // of the 100, not two.
            if (node.Header is null || node.Header.EnumerateRunes().Count() > 100)
                Add(node.Id, "Navigation headers must contain at most 100 Unicode scalar values.");
            if (node.Icon is null || !IsCanonicalIcon(node.Icon))
                Add(node.Id, "Navigation icons must use an image asset logical path or a built-in system symbol.");

            // Returning matters because the kind checks and the recursion below index into
            // Children.
            if (node.Children is null)
            {
                Add(node.Id, "Navigation children cannot be null.");
                return;
            }

            if (node.Kind is not MobileNavigationNodeKind.View && node.SourceId.HasValue)
                Add(node.Id, "Only content nodes can reference a page source.");
            if (node.Kind is not MobileNavigationNodeKind.Tabs && node.InitialTabId.HasValue)
                Add(node.Id, "Only a tabs root can specify an initial tab.");

            switch (node.Kind)
            {
                case MobileNavigationNodeKind.View:
                    if (!node.SourceId.HasValue || node.SourceId == Guid.Empty)
                        Add(node.Id, "A content node requires a nonempty page source GUID.");
                    if (node.Children.Count != 0)
                        Add(node.Id, "Content nodes cannot have children.");
                    break;
                case MobileNavigationNodeKind.Frame:
                    // The null-conditional makes a null child fail this check; the recursion then
                    // reports the null again as a separate error.
                    if (node.Children.Count != 1 || node.Children[0]?.Kind != MobileNavigationNodeKind.View)
                        Add(node.Id, "A navigation node requires exactly one content root.");
                    // Only a Frame directly under a Tabs root is a tab, so only then is a nonblank
                    // header required.
                    if (parent is { Kind: MobileNavigationNodeKind.Tabs } && string.IsNullOrWhiteSpace(node.Header))
                        Add(node.Id, "A tab requires a nonblank header.");
                    break;
                case MobileNavigationNodeKind.Tabs:
                    if (parent is not null)
                        Add(node.Id, "Tabs are allowed only at the application root.");
                    if (node.Children.Count is < 2 or > MaximumTabs || node.Children.Any(child => child?.Kind != MobileNavigationNodeKind.Frame))
                        Add(node.Id, $"Tabs require 2–{MaximumTabs} navigation roots.");
                    if (!node.InitialTabId.HasValue || !node.Children.Any(child => child?.Id == node.InitialTabId))
                        Add(node.Id, "The initial tab must identify one of this root's tabs.");
                    // This compares against string.Empty, so a null header or icon is reported
                    // here as well as by the general checks above.
                    if (node.Header != string.Empty || node.Icon != string.Empty)
                        Add(node.Id, "A tabs root has no header or icon.");
                    break;
            }

            // At most five children are visited. Any node with more already has an error: a count
            // error for View, Frame and Tabs, or the unknown-kind error.
            foreach (var child in node.Children.Take(MaximumTabs))
                Validate(child, node, depth + 1);
        }

        // Accepts the empty string or a known system symbol. Any other value must equal its own
        // normalized logical path and contain no colon, control character, "." segment or ".."
        // segment.
        static bool IsCanonicalIcon(string value)
        {
            if (value.Length == 0 || MobileNavigationIcons.TryGetSymbol(value, out _))
                return true;
            if (value != ImageAssetPathHelper.NormalizeLogicalPath(value) || value.Contains(':') || value.Any(char.IsControl))
                return false;
            return value.Split('/').All(part => part is not "." and not "..");
        }
    }

    /// <summary>
    /// Only the messages are joined, with single spaces; the per-node IDs are dropped from the
    /// exception text.
    /// </summary>
    public void EnsureValid()
    {
        var errors = Validate();
        if (errors.Count > 0)
            throw new InvalidOperationException($"{InvalidDocument}: {string.Join(" ", errors.Select(e => e.Message))}");
    }

    /// <summary>
    /// Validates the structure first and, when it is sound, the page source and
    /// image references against the project.
    /// </summary>
    public IReadOnlyList<MobileNavigationDiagnostic> ValidateReferences(
        TelsarenProject project,
        IEnumerable<ImageAsset>? sharedImages = null)
    {
        // Structural errors are returned on their own, because the reference checks below assume
        // non-null children and well-formed nodes.
        var diagnostics = Validate().ToList();
        if (diagnostics.Count != 0)
            return diagnostics;
        if (project.Type != ProjectType.Mobile
            || !string.IsNullOrEmpty(project.BuildSettings.DefaultMobilePage))
            diagnostics.Add(new(
                InvalidReference, null,
                "Mobile navigation requires a Mobile project and an empty legacy DefaultMobilePage setting."));

        // Materialized once, because it is scanned again for every node with an image icon.
        var images = sharedImages?.ToArray() ?? [];
        foreach (var node in Nodes())
        {
            if (node.SourceId is { } sourceId)
            {
                // Source IDs are strings, so only those that parse to this GUID match. Exactly one
                // match is required, and it must be an application-scoped MobilePage.
                var targets = project.Sources
                    .Where(source => Guid.TryParse(source.Id, out var candidate) && candidate == sourceId)
                    .ToArray();
                if (targets.Length != 1 || targets[0].Kind != SourceKind.MobilePage || targets[0].BuildScope != SourceBuildScope.Application)
                    diagnostics.Add(new(
                        InvalidReference, node.Id,
                        $"Navigation source '{sourceId}' must resolve to one application MobilePage in this project."));
            }

            if (node.Icon.Length != 0 && !MobileNavigationIcons.IsSymbol(node.Icon))
            {
                // Matching is case-insensitive. Shared images are consulted only when the project
                // has no match, so a project image takes precedence over a shared one. Two matches
                // in either set, such as "A.png" and "a.png", count as ambiguous.
                var projectImages = project.ImageAssets.Count(asset =>
                    string.Equals(asset.LogicalPath, node.Icon, StringComparison.OrdinalIgnoreCase));
                if (projectImages == 0)
                    projectImages = images.Count(asset =>
                        string.Equals(asset.LogicalPath, node.Icon, StringComparison.OrdinalIgnoreCase));
                if (projectImages != 1)
                    diagnostics.Add(new(
                        InvalidReference, node.Id,
                        $"Navigation image '{node.Icon}' is missing or ambiguous."));
            }
        }
        return diagnostics;
    }

    public MobileNavigationDocument DeepClone()
    {
        EnsureValid();
        // Node IDs are kept because nodeIds is null, so the copy is ContentEquals to the original.
        return new() { Version = Version, Root = CloneNode(Root, null, null) };
    }

    /// <summary>
    /// Copies high-level structure with fresh navigation IDs and optional
    /// remapped source IDs. Source identity resolution remains caller-owned.
    /// </summary>
    public MobileNavigationDocument Duplicate(IReadOnlyDictionary<Guid, Guid>? sourceIds = null)
    {
        EnsureValid();
        // ToDictionary would throw on a repeated ID; EnsureValid above rules that out.
        var nodeIds = Nodes().ToDictionary(node => node.Id, _ => Guid.NewGuid());
        var copy = new MobileNavigationDocument { Root = CloneNode(Root, nodeIds, sourceIds) };
        // Revalidating catches bad remapped sources, such as a source ID mapped to Guid.Empty.
        copy.EnsureValid();
        return copy;
    }

    public bool ContentEquals(MobileNavigationDocument? other)
    {
        if (other is null)
            return false;
        EnsureValid();
        other.EnsureValid();
        // IDs take part in the comparison, so a Duplicate of a document never compares equal to
        // it.
        return Version == other.Version && ContentEquals(Root, other.Root);
    }

    public IEnumerable<MobileNavigationNode> Nodes() => Traverse(Root);

    /// <summary>
    /// Without nodeIds, Id and InitialTabId are copied unchanged. With nodeIds, InitialTabId is
    /// remapped as well, so it still points at the copied tab. Source IDs missing from sourceIds
    /// keep their original value.
    /// </summary>
    static MobileNavigationNode CloneNode(
        MobileNavigationNode node,
        IReadOnlyDictionary<Guid, Guid>? nodeIds,
        IReadOnlyDictionary<Guid, Guid>? sourceIds) => new()
        {
            Id = nodeIds?[node.Id] ?? node.Id,
            Kind = node.Kind,
            SourceId = node.SourceId is { } sourceId && sourceIds is not null
                       && sourceIds.TryGetValue(sourceId, out var remapped)
                ? remapped : node.SourceId,
            InitialTabId = node.InitialTabId is { } tabId && nodeIds is not null
                ? nodeIds[tabId] : node.InitialTabId,
            Header = node.Header,
            Icon = node.Icon,
            Children = node.Children.Select(child => CloneNode(child, nodeIds, sourceIds)).ToList()
        };

    /// <summary>
    /// Children are compared in order, and header and icon strings are compared ordinally with ==.
    /// </summary>
    internal static bool ContentEquals(MobileNavigationNode a, MobileNavigationNode b) =>
        a.Id == b.Id && a.Kind == b.Kind && a.SourceId == b.SourceId
        && a.InitialTabId == b.InitialTabId && a.Header == b.Header
        && a.Icon == b.Icon && a.Children.Count == b.Children.Count
        && a.Children.Zip(b.Children).All(pair => ContentEquals(pair.Item1, pair.Item2));

    /// <summary>
    /// Pre-order, depth-first: a node is yielded before its children, left to right.
    /// </summary>
    internal static IEnumerable<MobileNavigationNode> Traverse(MobileNavigationNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var descendant in Traverse(child))
                yield return descendant;
    }
}

/// <summary>
/// Creates serialized empty Mobile layouts for newly registered pages.
/// </summary>
public static class MobilePageLayoutFactory
{
    public const string FormatVersion = "1";

    /// <summary>
    /// Builds a layout document with layout version 8 and this page ID, leaving every other member
    /// at its default, then serializes it.
    /// </summary>
    public static string CreateEmpty(Guid pageId)
    {
        return MobileLayoutSerializer.Serialize(new MobileLayoutDocument
        {
            Version = 8, PageId = pageId
        });
    }
}
