/*
 * Builds a tab title and tooltip for every source file in a solution, covering both shared code
 * and each project's sources. Each file is first given a qualified name, and files are then
 * grouped by bare file name, ignoring case. Titles escalate step by step: the bare name when it is
 * unique, the qualified name when same-named files share one owner, and an owner-prefixed name
 * otherwise. Any titles that still collide are replaced by an explicit owner label.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

internal readonly record struct SourceTabIdentity(
    string Title,
    string ToolTip);

internal static class SourceTabIdentityResolver
{
    public static IReadOnlyDictionary<SourceFile, SourceTabIdentity> Resolve(TelsarenSolution solution)
    {
        ArgumentNullException.ThrowIfNull(solution);

        List<SourceEntry> entries = [];
        // Shared-code entries carry a null project, which later counts as a single "Shared" owner.
        entries.AddRange(solution.SharedCode.Select(source => new SourceEntry(
            source,
            null,
            ResolveQualifiedName(solution, source, null))));

        foreach (TelsarenProject project in solution.Projects)
        {
            entries.AddRange(project.Sources.Select(source => new SourceEntry(
                source,
                project,
                ResolveQualifiedName(solution, source, project))));
        }

        Dictionary<SourceFile, SourceTabIdentity> result = [];
        foreach (IGrouping<string, SourceEntry> group in entries.GroupBy(
            entry => entry.SourceFile.Name,
            StringComparer.OrdinalIgnoreCase))
        {
            SourceEntry[] sameNameEntries = group.ToArray();
            // Distinct treats null as one owner, so Skip(1).Any() is true only when two or more
            // owners exist. For example, Main in shared code and in project A gives true, while
            // two Main files in project A give false.
            bool hasMultipleOwners = sameNameEntries
                .Select(entry => entry.Project)
                .Distinct()
                .Skip(1)
                .Any();

            ResolvedEntry[] resolved = sameNameEntries
                .Select(entry => new ResolvedEntry(
                    entry,
                    ResolveTitle(entry, sameNameEntries.Length > 1, hasMultipleOwners),
                    ResolveToolTip(entry)))
                .ToArray();

            // The first-pass titles can still clash, ignoring case. For example, shared Core.Util
            // becomes "Shared.Core.Util", and so does Core.Util in a project named Shared; both
            // then take the explicit owner title.
            HashSet<SourceFile> entriesNeedingOwnerLabel = resolved
                .GroupBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .SelectMany(group => group)
                .Select(entry => entry.Entry.SourceFile)
                .ToHashSet();

            foreach (ResolvedEntry entry in resolved)
            {
                string title = entriesNeedingOwnerLabel.Contains(entry.Entry.SourceFile)
                    ? ResolveExplicitOwnerTitle(entry.Entry)
                    : entry.Title;
                // Keyed by SourceFile, so a file that appears in more than one entry keeps the
                // last title written.
                result[entry.Entry.SourceFile] = new SourceTabIdentity(
                    title,
                    entry.ToolTip);
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the shortest title that the group's shape allows. A non-ambiguous name stays bare, and
    /// only groups spanning several owners get the owner prefix.
    /// </summary>
    private static string ResolveTitle(
        SourceEntry entry,
        bool nameIsAmbiguous,
        bool hasMultipleOwners)
    {
        if (!nameIsAmbiguous)
        {
            return entry.SourceFile.Name;
        }

        if (!hasMultipleOwners)
        {
            return entry.QualifiedName;
        }

        return $"{entry.Project?.Name ?? "Shared"}.{entry.QualifiedName}";
    }

    private static string ResolveToolTip(SourceEntry entry)
    {
        string owner = entry.Project is null
            ? "Shared Code"
            : $"Project: {entry.Project.Name}";
        return $"{owner}\nItem: {entry.QualifiedName}";
    }

    /// <summary>
    /// "Shared Code" and the "(Project)" suffix keep shared code apart from a project that happens
    /// to be named Shared.
    /// </summary>
    private static string ResolveExplicitOwnerTitle(SourceEntry entry)
    {
        return entry.Project is null
            ? $"Shared Code — {entry.QualifiedName}"
            : $"{entry.Project.Name} (Project) — {entry.QualifiedName}";
    }

    /// <summary>
    /// Tries the compilation key, then the parent module, then the namespace, and finally the bare
    /// name; whitespace-only values are skipped. For example, ParentModule "Net" with Name "Http"
    /// yields "Net.Http".
    /// </summary>
    private static string ResolveQualifiedName(
        TelsarenSolution solution,
        SourceFile sourceFile,
        TelsarenProject? project)
    {
        string? compilationKey = solution.GetCompilationKeyForSourceFile(sourceFile, project);
        if (!string.IsNullOrWhiteSpace(compilationKey))
        {
            return compilationKey;
        }

        if (!string.IsNullOrWhiteSpace(sourceFile.ParentModule))
        {
            return $"{sourceFile.ParentModule}.{sourceFile.Name}";
        }

        if (!string.IsNullOrWhiteSpace(sourceFile.Namespace))
        {
            return $"{sourceFile.Namespace}.{sourceFile.Name}";
        }

        return sourceFile.Name;
    }

    private sealed record SourceEntry(
        SourceFile SourceFile,
        TelsarenProject? Project,
        string QualifiedName);

    private sealed record ResolvedEntry(
        SourceEntry Entry,
        string Title,
        string ToolTip);
}
