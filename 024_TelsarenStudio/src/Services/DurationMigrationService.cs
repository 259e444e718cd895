/*
 * Turns compiler diagnostics whose codes look like DUR plus a number into a per-file preview of
 * Duration migrations, and applies them. CreatePreview sorts the diagnostics and picks each one's
 * first Safe fix. It dry-runs that fix against the editable sources, drops duplicate edits and
 * demotes overlapping ones. It then builds one batch fix from the edits that survive.
 * ApplySafeFixes later hands that batch, and ApplySelectedFix hands one fix chosen by id, to the
 * injected DiagnosticFixApplicationService.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Holds one file's preview items; CreatePreview puts an item in SafeFixes only when its Safety is
/// Safe, and every other item goes to ReviewRequired.
/// </summary>
public sealed record DurationMigrationFilePreview(
    string File,
    IReadOnlyList<DurationMigrationPreviewItem> SafeFixes,
    IReadOnlyList<DurationMigrationPreviewItem> ReviewRequired)
{
    public int SafeFixCount => SafeFixes.Count;
    public int ReviewRequiredCount => ReviewRequired.Count;
}

public sealed record DurationMigrationPreview(
    IReadOnlyList<DurationMigrationFilePreview> Files,
    DiagnosticFix? SafeBatchFix)
{
    /// <summary>
    /// Totals are summed over files, so they count only items that reached the preview; diagnostics
    /// collapsed as duplicate edits are in neither count.
    /// </summary>
    public int SafeFixCount => Files.Sum(file => file.SafeFixCount);
    public int ReviewRequiredCount => Files.Sum(file => file.ReviewRequiredCount);
    /// <summary>
    /// CreatePreview builds SafeBatchFix only when at least one safe candidate survives, so a null
    /// batch means there is nothing to apply.
    /// </summary>
    public bool HasSafeFixes => SafeBatchFix != null;
}

/// <summary>
/// Coordinates Duration API migrations between compiler diagnostics and
/// editable project sources.
/// </summary>
public sealed class DurationMigrationService
{
    /// <summary>
    /// FixAllCommandName doubles as the title of the batch fix built in CreatePreview.
    /// </summary>
    public const string ProjectCommandName = "Migrate Project to Duration API…";
    public const string FixAllCommandName = "Fix All Safe Duration Migrations";

    private readonly DiagnosticFixApplicationService _fixApplication;

    public DurationMigrationService(DiagnosticFixApplicationService fixApplication)
    {
        _fixApplication = fixApplication ?? throw new ArgumentNullException(nameof(fixApplication));
    }

    public static bool IsDurationMigration(CompilationError diagnostic)
    {
        string code = diagnostic.Code;
        // Requires exactly six characters, an ordinal DUR prefix and a remainder that int.TryParse
        // accepts; DUR012 passes, while DUR12 fails on length and dur012 fails on case.
        return code is { Length: 6 } &&
               code.StartsWith("DUR", StringComparison.Ordinal) &&
               int.TryParse(code.AsSpan(3), out _);
    }

    public DurationMigrationPreview CreatePreview(
        IEnumerable<CompilationError> diagnostics,
        IReadOnlyDictionary<string, SourceFile> editableSources)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(editableSources);

        var safeCandidates = new List<Candidate>();
        var review = new List<DurationMigrationPreviewItem>();

        // Sorting by file, then offset, then code fixes the candidate order, which decides which
        // duplicate survives and the order of edits in the batch.
        foreach (CompilationError diagnostic in diagnostics
                     .Where(IsDurationMigration)
                     .OrderBy(item => item.File, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(item => item.StartOffset)
                     .ThenBy(item => item.Code, StringComparer.Ordinal))
        {
            DiagnosticFix? safe = diagnostic.Fixes.FirstOrDefault(
                fix => fix.Safety == DiagnosticFixSafety.Safe);
            if (safe == null)
            {
                // With no Safe fix, the first fix of any safety is still shown for inspection;
                // since none is Safe, this item always lands in ReviewRequired.
                DiagnosticFix? fallback = diagnostic.Fixes.FirstOrDefault();
                review.Add(ToReviewItem(
                    diagnostic,
                    fallback,
                    fallback?.Safety ?? DiagnosticFixSafety.RequiresReview,
                    fallback == null
                        ? "No behaviour-preserving automatic edit is available."
                        : "This edit requires review and is never included in Apply Safe Fixes."));
                continue;
            }

            // A Safe fix is still demoted when an edited file is generated, is missing from
            // editableSources, or is rejected by the dry-run apply.
            if (!TryValidateFix(safe, editableSources, out string validationError))
            {
                review.Add(ToReviewItem(diagnostic, safe, DiagnosticFixSafety.RequiresReview, validationError));
                continue;
            }

            safeCandidates.Add(new Candidate(diagnostic, safe));
        }

        // Candidates whose fixes produce identical edit sets collapse to the first in sort order;
        // the other diagnostics then appear in neither the safe nor the review-required list.
        safeCandidates = safeCandidates
            .GroupBy(candidate => CanonicalEditKey(candidate.Fix), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        // Both sides of any overlap are demoted rather than picking a winner, so no two surviving
        // candidates have edits that overlap or share a start offset.
        HashSet<int> conflicted = FindConflictedCandidates(safeCandidates);
        var finalSafe = new List<Candidate>();
        for (int index = 0; index < safeCandidates.Count; index++)
        {
            Candidate candidate = safeCandidates[index];
            if (conflicted.Contains(index))
            {
                review.Add(ToReviewItem(candidate.Diagnostic, candidate.Fix,
                    DiagnosticFixSafety.RequiresReview,
                    "This safe edit overlaps another migration. Review the enclosing expression and reanalyse."));
            }
            else
            {
                finalSafe.Add(candidate);
            }
        }

        // Safe and review-required items are merged and regrouped by file case-insensitively; each
        // group's key is the first spelling seen, and files come out in case-insensitive
        // alphabetical order.
        DurationMigrationFilePreview[] files = finalSafe
            .Select(candidate => new DurationMigrationPreviewItem(
                candidate.Diagnostic.File,
                candidate.Diagnostic,
                candidate.Fix,
                DiagnosticFixSafety.Safe,
                candidate.Fix.Title))
            .Concat(review)
            .GroupBy(item => item.File, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DurationMigrationFilePreview(
                group.Key,
                group.Where(item => item.Safety == DiagnosticFixSafety.Safe).ToArray(),
                group.Where(item => item.Safety != DiagnosticFixSafety.Safe).ToArray()))
            .ToArray();

        DiagnosticFix? batch = null;
        if (finalSafe.Count > 0)
        {
            // The batch concatenates every surviving fix's edits in candidate order; each fix was
            // dry-run alone, and the overlap check keeps the fixes from touching each other's
            // spans.
            batch = new DiagnosticFix(
                "duration.fix-all-safe",
                FixAllCommandName,
                DiagnosticFixSafety.Safe,
                finalSafe.SelectMany(candidate => candidate.Fix.Edits).ToArray());
        }

        return new DurationMigrationPreview(files, batch);
    }

    public DiagnosticFixApplicationResult ApplySelectedFix(
        CompilationError diagnostic,
        string fixId,
        IReadOnlyDictionary<string, SourceFile> editableSources)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        ArgumentException.ThrowIfNullOrWhiteSpace(fixId);
        if (!IsDurationMigration(diagnostic))
            return DiagnosticFixApplicationResult.Rejected(
                "The selected diagnostic is not a Duration migration.");

        // The id is matched only against the diagnostic's current fixes; no safety check, dry run
        // or overlap test runs here, so a review-required fix can be applied this way.
        DiagnosticFix? fix = diagnostic.Fixes.FirstOrDefault(
            candidate => string.Equals(
                candidate.Id,
                fixId,
                StringComparison.Ordinal));
        return fix == null
            ? DiagnosticFixApplicationResult.Rejected(
                "The selected Duration fix is no longer available. Reanalyse.")
            : _fixApplication.Apply(fix, editableSources);
    }

    public DiagnosticFixApplicationResult ApplySafeFixes(
        DurationMigrationPreview preview,
        IReadOnlyDictionary<string, SourceFile> editableSources)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Applies the batch captured at preview time to the sources passed now; the preview is not
        // recomputed first.
        return preview.SafeBatchFix == null
            ? DiagnosticFixApplicationResult.Rejected(
                "There are no safe Duration migrations to apply.")
            : _fixApplication.Apply(preview.SafeBatchFix, editableSources);
    }

    private static DurationMigrationPreviewItem ToReviewItem(
        CompilationError diagnostic,
        DiagnosticFix? fix,
        DiagnosticFixSafety safety,
        string note)
        => new(diagnostic.File, diagnostic, fix, safety, note);

    private static bool TryValidateFix(
        DiagnosticFix fix,
        IReadOnlyDictionary<string, SourceFile> editableSources,
        out string error)
    {
        // Edits are grouped per file so each file gets one dry run over all of this fix's edits in
        // it; the first failing file stops validation and sets error.
        foreach (var file in fix.Edits.GroupBy(
                     edit => edit.File,
                     StringComparer.OrdinalIgnoreCase))
        {
            // Paths beginning with <generated: are rejected before the editable-source lookup is
            // tried.
            if (file.Key.StartsWith("<generated:", StringComparison.OrdinalIgnoreCase))
            {
                error = $"'{file.Key}' is generated source and cannot be migrated directly.";
                return false;
            }
            if (!editableSources.TryGetValue(file.Key, out SourceFile? source))
            {
                error = $"'{file.Key}' is external or is not an editable project source.";
                return false;
            }

            // The resulting text is discarded; only Success and Error are used, with the source's
            // DocumentVersion passed in.
            SourceTextEditApplyResult validation = SourceTextEditApplier.Apply(
                file.Key,
                source.Code,
                file.ToArray(),
                source.DocumentVersion);
            if (!validation.Success)
            {
                error = validation.Error;
                return false;
            }
        }

        error = "";
        return true;
    }

    private static HashSet<int> FindConflictedCandidates(IReadOnlyList<Candidate> candidates)
    {
        var conflicted = new HashSet<int>();
        // Compares every unordered pair once, so cost grows quadratically with the candidate
        // count; a candidate that overlaps several others is stored once in the set.
        for (int left = 0; left < candidates.Count; left++)
        {
            for (int right = left + 1; right < candidates.Count; right++)
            {
                if (!FixesOverlap(candidates[left].Fix, candidates[right].Fix)) continue;
                conflicted.Add(left);
                conflicted.Add(right);
            }
        }
        return conflicted;
    }

    private static bool FixesOverlap(DiagnosticFix left, DiagnosticFix right)
    {
        foreach (var leftEdit in left.Edits)
        {
            foreach (var rightEdit in right.Edits)
            {
                if (!string.Equals(leftEdit.File, rightEdit.File, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Ranges are half-open, so [10,15) and [15,20) do not overlap; equal starts still
                // count as a clash, which catches two zero-length insertions at offset 12 where
                // the range test alone is false.
                bool overlaps = leftEdit.StartOffset < rightEdit.EndOffset &&
                                rightEdit.StartOffset < leftEdit.EndOffset;
                bool sameInsertion = leftEdit.StartOffset == rightEdit.StartOffset;
                if (overlaps || sameInsertion) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Edits are sorted by file and offset before joining, so two fixes holding the same edits in a
    /// different order yield the same key; the separator control characters keep fields from
    /// running together.
    /// </summary>
    private static string CanonicalEditKey(DiagnosticFix fix)
        => string.Join(
            "\u001F",
            fix.Edits
                .OrderBy(edit => edit.File, StringComparer.OrdinalIgnoreCase)
                .ThenBy(edit => edit.StartOffset)
                .Select(edit =>
                    $"{edit.File}\u001E{edit.StartOffset}\u001E{edit.Length}\u001E{edit.ReplacementText}"));

    /// <summary>
    /// Pairs a diagnostic with the Safe fix chosen for it while the preview is built.
    /// </summary>
    private sealed record Candidate(CompilationError Diagnostic, DiagnosticFix Fix);
}
