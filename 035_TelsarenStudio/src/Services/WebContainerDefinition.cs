/*
 * Flattens Web container instances in page layouts into ordinary control trees. Expand first
 * indexes every container definition by source name, case-insensitively, and runs each through the
 * same recursive Canonical walk, so a bad definition fails even if no page uses it. It then
 * rebuilds each page's control list with that walk. Canonical replaces every ContainerControl with
 * its definition's controls under a single Content slot. Inside an instance it rewrites control,
 * slot and navigation item ids with DeriveId, so repeated instances get distinct but repeatable
 * ids. A Counter shared by one page's walk and a set of definition names being visited enforce the
 * size, nesting and recursion limits.
 */
using System.Security.Cryptography;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Services;

public static class WebContainerDefinition
{
    /// <summary>
    /// Serializes a fresh layout document with IsContainer set.
    /// </summary>
    public static string CreateLayout() =>
        WebLayoutSerializer.Serialize(new WebPageLayoutDocument { IsContainer = true });

    public static IReadOnlyList<WebPageLayoutManifestEntry> Expand(
        IReadOnlyList<WebPageLayoutManifestEntry> pages,
        IReadOnlyDictionary<SourceFile, WebPageLayoutDocument> documents,
        IReadOnlyDictionary<SourceFile, string> sourceNames)
    {
        var definitions = new Dictionary<string, WebPageLayoutDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in documents.Where(pair => pair.Key.Kind == SourceKind.WebContainer))
            if (!definitions.TryAdd(sourceNames[pair.Key], pair.Value))
                throw new WebLayoutFormatException($"Duplicate Web container definition '{sourceNames[pair.Key]}'.");
        // The results are discarded, so this pass only throws on a missing, recursive, oversized
        // or too-deep definition. It converts with every known breakpoint because no host
        // container's placements apply here.
        foreach (var definition in definitions)
            Canonical(definition.Value.Controls.Select(c =>
                WebPageLayoutControlEntry.From(c, WebBreakpointInfo.Known)).ToArray(),
                instanceId: null, depth: 1, visiting: [], refCount: new Counter());
        return pages.Select(page => page with
        {
            Controls = Canonical(page.Controls, instanceId: null, depth: 1,
                visiting: [], refCount: new Counter())
        }).ToArray();

        IReadOnlyList<WebPageLayoutControlEntry> Canonical(
            IReadOnlyList<WebPageLayoutControlEntry> controls, Guid? instanceId,
            int depth, HashSet<string> visiting, Counter refCount)
            => controls.Select(control =>
            {
                // Depth is 1 for page-level controls and rises by one per slot or instance, so at
                // most four levels exist. The 512 ceiling counts every control of one page,
                // including expanded ones.
                if (depth > 4 || ++refCount.Value > 512)
                    throw new WebLayoutFormatException(
                        "Expanded Web container layout exceeds the four-level nesting limit or 512-control page ceiling.");
                // Outside an instance, ids stay as authored. Inside one, the instance id is mixed
                // in so that two instances of one definition do not share the definition's ids.
                var id = instanceId is { } instance ? DeriveId(instance, control.Id) : control.Id;
                if (control.Type != "ContainerControl")
                    return control with
                    {
                        Id = id,
                        Slots = control.Slots.Select(slot => slot with
                        {
                            Id = instanceId is { } slotInstance
                                ? DeriveId(slotInstance, slot.Id)
                                : slot.Id,
                            Controls = Canonical(slot.Controls, instanceId, depth + 1, visiting, refCount)
                        }).ToArray(),
                        NavigationItems = control.NavigationItems?.Select(item => item with
                        {
                            Id = instanceId is { } itemInstance
                                ? DeriveId(itemInstance, item.Id)
                                : item.Id
                        }).ToArray()
                    };
                if (control.InstanceClass is not { } name || !definitions.TryGetValue(name, out var definition))
                    throw new WebLayoutFormatException(
                        $"Container '{control.Name}' references missing Web container definition '{control.InstanceClass}'.");
                // The name stays in visiting only while its own contents are walked. Sibling
                // instances of one definition are therefore allowed, but a definition that reaches
                // itself throws.
                if (!visiting.Add(name))
                    throw new WebLayoutFormatException(
                        $"Web container definition '{name}' contains a recursive instance.");
                var expanded = Canonical(definition.Controls.Select(c =>
                    WebPageLayoutControlEntry.From(c, [.. control.Placements.Select(p => p.Breakpoint)])).ToArray(),
                    instanceId: id, depth + 1, visiting, refCount);
                visiting.Remove(name);
                foreach (var child in expanded)
                    foreach (var placement in child.Placements)
                    {
                        // Each child placement is checked against the host's placement at the same
                        // breakpoint. The long cast keeps Row plus RowSpan from overflowing int.
                        var slot = control.Placements.Single(candidate => candidate.Breakpoint == placement.Breakpoint);
                        int capacity = WebSlotGeometry.RowCapacity("ContainerControl", slot.RowSpan);
                        if ((long)placement.Row + placement.RowSpan > capacity)
                            throw new WebLayoutFormatException(
                                $"Container '{control.Name}' needs a larger {placement.Breakpoint} Row Span for definition '{name}' (child '{child.Name}').");
                    }
                // The host's authored slots are replaced by one Content slot. Its id is derived
                // from the host id and Guid.Empty, so it is stable for each instance.
                return control with
                {
                    Id = id,
                    Slots = [new WebPageLayoutSlotEntry(DeriveId(id, Guid.Empty), "Content", "", expanded)]
                };
            }).ToArray();
    }

    public static Guid DeriveId(Guid instanceId, Guid definitionId)
    {
        // Hashes the 16 bytes of each id, laid side by side, with SHA-256 and keeps the first 16
        // bytes, so the same pair always yields the same Guid.
        Span<byte> bytes = stackalloc byte[32];
        instanceId.TryWriteBytes(bytes);
        definitionId.TryWriteBytes(bytes[16..]);
        return new Guid(SHA256.HashData(bytes)[..16]);
    }

    /// <summary>
    /// This is a class rather than an int so that one count is shared by every recursive call of a
    /// page's walk.
    /// </summary>
    private sealed class Counter { public int Value; }
}
