/*
 * Turns NUL-separated `git status --porcelain=v2 -z --branch` output into one immutable snapshot
 * record of branch headers and status entries. Parse splits the text on NUL and sends '#' header
 * records to ParseHeader, which fills the branch fields through ref parameters. Every other record
 * goes by its first character to a per-kind parser that splits on spaces with a fixed field cap,
 * so the final field keeps any spaces in the path. A rename or copy record also takes the next
 * NUL-separated record as its original path, and any malformed or unknown record throws
 * InvalidDataException.
 */
namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Complete parsed <c>git status --porcelain=v2 -z --branch</c> snapshot.
/// </summary>
/// <param name="HeadObjectId">Current HEAD commit, or <c>(initial)</c> in an unborn repository.</param>
/// <param name="BranchName">Current branch, or <c>(detached)</c>.</param>
/// <param name="Upstream">Configured upstream branch when present.</param>
/// <param name="Ahead">Commits ahead of upstream, or <see langword="null"/> when unavailable.</param>
/// <param name="Behind">Commits behind upstream, or <see langword="null"/> when unavailable.</param>
/// <param name="Entries">Status entries, including ignored files and directories.</param>
internal sealed record GitPorcelainV2Status(
    string? HeadObjectId,
    string? BranchName,
    string? Upstream,
    int? Ahead,
    int? Behind,
    IReadOnlyList<GitStatusEntry> Entries)
{
    /// <summary>
    /// Ordinal comparison against the literal placeholder that the branch.head header carries when
    /// HEAD is detached.
    /// </summary>
    public bool IsDetached => string.Equals(BranchName, "(detached)", StringComparison.Ordinal);

    public bool IsUnborn => string.Equals(HeadObjectId, "(initial)", StringComparison.Ordinal);

    public bool HasStagedChanges => Entries.Any(static entry => entry.IsStaged);

    public bool HasWorkTreeChanges => Entries.Any(static entry => entry.HasWorkTreeChange);

    public bool HasConflicts => Entries.Any(static entry => entry.IsConflict);

    /// <summary>
    /// Ignored and untracked records are both added as entries, so a tree with only ignored files
    /// still reports not clean.
    /// </summary>
    public bool IsClean => Entries.Count == 0;
}

/// <summary>
/// Pure parser for the machine-readable v2 Git status format.
/// </summary>
internal static class GitPorcelainV2Parser
{
    public static GitPorcelainV2Status Parse(string output)
    {
        ArgumentNullException.ThrowIfNull(output);

        string? headObjectId = null;
        string? branchName = null;
        string? upstream = null;
        int? ahead = null;
        int? behind = null;
        var entries = new List<GitStatusEntry>();

        // With -z the output ends in a NUL, so the last element is empty and is skipped by the
        // length check below.
        string[] records = output.Split('\0');
        for (int index = 0; index < records.Length; index++)
        {
            string record = records[index];
            if (record.Length == 0)
            {
                continue;
            }

            if (record[0] == '#')
            {
                ParseHeader(record, ref headObjectId, ref branchName, ref upstream, ref ahead, ref behind);
                continue;
            }

            switch (record[0])
            {
                case '1':
                    entries.Add(ParseOrdinary(record));
                    break;
                case '2':
                    // In -z mode a type-2 record's original path is the next NUL-separated record;
                    // a missing or empty one means the output was truncated.
                    if (index + 1 >= records.Length || records[index + 1].Length == 0)
                    {
                        throw new InvalidDataException("A renamed Git status record is missing its original path.");
                    }

                    // The pre-increment consumes the original path here so the loop does not later
                    // read it as a record of its own.
                    entries.Add(ParseRenamedOrCopied(record, records[++index]));
                    break;
                case 'u':
                    entries.Add(ParseUnmerged(record));
                    break;
                case '?':
                    entries.Add(ParseOther(record, GitStatusEntryKind.Untracked));
                    break;
                case '!':
                    entries.Add(ParseOther(record, GitStatusEntryKind.Ignored));
                    break;
                default:
                    throw new InvalidDataException($"Unknown porcelain-v2 record type '{record[0]}'.");
            }
        }

        return new GitPorcelainV2Status(
            headObjectId,
            branchName,
            upstream,
            ahead,
            behind,
            entries);
    }

    private static void ParseHeader(
        string record,
        ref string? objectId,
        ref string? branchName,
        ref string? upstream,
        ref int? ahead,
        ref int? behind)
    {
        const string objectPrefix = "# branch.oid ";
        const string headPrefix = "# branch.head ";
        const string upstreamPrefix = "# branch.upstream ";
        const string abPrefix = "# branch.ab ";

        // Header values are everything after the prefix. A '#' line matching no prefix leaves
        // every field unchanged and is silently ignored.
        if (record.StartsWith(objectPrefix, StringComparison.Ordinal))
        {
            objectId = record[objectPrefix.Length..];
            return;
        }

        if (record.StartsWith(headPrefix, StringComparison.Ordinal))
        {
            branchName = record[headPrefix.Length..];
            return;
        }

        if (record.StartsWith(upstreamPrefix, StringComparison.Ordinal))
        {
            upstream = record[upstreamPrefix.Length..];
            return;
        }

        if (record.StartsWith(abPrefix, StringComparison.Ordinal))
        {
            // For "# branch.ab +3 -1" the values are "+3" and "-1"; slicing off the signs gives
            // ahead 3 and behind 1. The length check rejects a bare "+" or "-".
            string[] values = record[abPrefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != 2 ||
                values[0].Length < 2 || values[0][0] != '+' ||
                values[1].Length < 2 || values[1][0] != '-' ||
                !int.TryParse(values[0][1..], out int parsedAhead) ||
                !int.TryParse(values[1][1..], out int parsedBehind))
            {
                throw new InvalidDataException("Malformed branch.ab header: '" + record + "'.");
            }

            ahead = parsedAhead;
            behind = parsedBehind;
        }
    }

    private static GitStatusEntry ParseOrdinary(string record)
    {
        // Capping the split at 9 keeps the eight fixed fields apart and leaves the rest of the
        // line, spaces included, in fields[8]. So "1 .M N... 100644 100644 100644 h1 h2 my
        // file.txt" yields the path "my file.txt".
        string[] fields = record.Split(' ', 9, StringSplitOptions.None);
        if (fields.Length != 9)
        {
            throw new InvalidDataException("Malformed ordinary Git status record: '" + record + "'.");
        }

        (char x, char y) = ParseXy(fields[1], record);
        return new GitStatusEntry(
            GitStatusEntryKind.Ordinary,
            x,
            y,
            Path: fields[8],
            OriginalPath: null,
            SubmoduleState: fields[2],
            RenameOrCopyScore: null);
    }

    private static GitStatusEntry ParseRenamedOrCopied(string record, string originalPath)
    {
        // A renamed or copied record has one more fixed field than an ordinary one. fields[8] is
        // the score token, for example "R100", and is kept as text; fields[9] is the new path.
        string[] fields = record.Split(' ', 10, StringSplitOptions.None);
        if (fields.Length != 10)
        {
            throw new InvalidDataException("Malformed renamed/copied Git status record: '" + record + "'.");
        }

        (char x, char y) = ParseXy(fields[1], record);
        return new GitStatusEntry(
            GitStatusEntryKind.RenamedOrCopied,
            x,
            y,
            Path: fields[9],
            OriginalPath: originalPath,
            SubmoduleState: fields[2],
            RenameOrCopyScore: fields[8]);
    }

    private static GitStatusEntry ParseUnmerged(string record)
    {
        // An unmerged record has three stage modes and three object ids, so the cap is 11 and the
        // path is fields[10].
        string[] fields = record.Split(' ', 11, StringSplitOptions.None);
        if (fields.Length != 11)
        {
            throw new InvalidDataException("Malformed unmerged Git status record: '" + record + "'.");
        }

        (char x, char y) = ParseXy(fields[1], record);
        return new GitStatusEntry(
            GitStatusEntryKind.Unmerged,
            x,
            y,
            Path: fields[10],
            OriginalPath: null,
            SubmoduleState: fields[2],
            RenameOrCopyScore: null);
    }

    private static GitStatusEntry ParseOther(string record, GitStatusEntryKind kind)
    {
        // The record must be a marker, a space and at least one path character, for example "? a",
        // before the path is taken from index 2.
        if (record.Length < 3 || record[1] != ' ')
        {
            throw new InvalidDataException("Malformed Git status path record: '" + record + "'.");
        }

        // These records have no XY field, so both status codes repeat the record's marker
        // character.
        char code = kind == GitStatusEntryKind.Untracked ? '?' : '!';
        return new GitStatusEntry(
            kind,
            code,
            code,
            Path: record[2..],
            OriginalPath: null,
            SubmoduleState: null,
            RenameOrCopyScore: null);
    }

    private static (char X, char Y) ParseXy(string value, string record)
    {
        // The XY field must be exactly two characters: X is the index status and Y is the
        // work-tree status.
        if (value.Length != 2)
        {
            throw new InvalidDataException("Malformed XY field in Git status record: '" + record + "'.");
        }

        return (value[0], value[1]);
    }
}

/// <summary>
/// Bulk content-address result mapping paths to Git object ids.
/// </summary>
internal sealed record GitContentHashResult(
    bool Succeeded,
    IReadOnlyDictionary<string, string> ObjectIds,
    string? ErrorMessage = null);
