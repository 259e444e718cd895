/*
 * Declares the enums used by Git source control. They cover logical item and change kinds,
 * repository state and availability, in-progress operations, status entry kinds, and the outcomes
 * of committing and of setting up a repository.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.Studio.Models;
using Telsaren.Studio.IO;

namespace Telsaren.Studio.Services.SourceControl;

internal enum GitLogicalItemKind
{
    SolutionSettings,
    ProjectSettings,
    Source,
    ImageAsset,
    Resource,
    IdeScript,
    Theme
}

internal enum GitRepositoryStateKind
{
    Unavailable,
    NotRepository,
    Clean,
    SolutionChangesOnly,
    OtherRepositoryChanges,
    StagedChanges,
    Conflicts,
    OperationInProgress,
    DetachedHead,
    UnbornHead,
    Error
}

/// <summary>
/// This enum is public and its values are flags: Renamed|Modified is 10, and None is 0 with no bits
/// set.
/// </summary>
[Flags]
public enum GitLogicalChangeKind
{
    None = 0,
    Added = 1 << 0,
    Modified = 1 << 1,
    Deleted = 1 << 2,
    Renamed = 1 << 3
}

/// <summary>
/// Each in-progress operation has its own bit, so several can be reported at once. For example,
/// Rebase|Sequencer is 34.
/// </summary>
[Flags]
internal enum GitOperationState
{
    None = 0,
    Merge = 1 << 0,
    Rebase = 1 << 1,
    CherryPick = 1 << 2,
    Revert = 1 << 3,
    Bisect = 1 << 4,
    Sequencer = 1 << 5
}

internal enum GitRepositoryAvailability
{
    NoSolution,
    PortableSolution,
    RuntimeUnavailable,
    RuntimeDamaged,
    RuntimeUnsupported,
    NotRepository,
    Available,
    Error
}

internal enum GitStatusEntryKind
{
    Ordinary,
    RenamedOrCopied,
    Unmerged,
    Untracked,
    Ignored
}

internal enum GitCommitOutcome
{
    Succeeded,
    ValidationFailed,
    PreconditionsFailed,
    StagingFailed,
    CommitFailed,
    Cancelled,
    TimedOut,
    Uncertain
}

/// <summary>
/// Contains every commit outcome plus InitialisationFailed and ConfigurationFailed.
/// </summary>
internal enum GitRepositorySetupOutcome
{
    Succeeded,
    ValidationFailed,
    PreconditionsFailed,
    InitialisationFailed,
    ConfigurationFailed,
    StagingFailed,
    CommitFailed,
    Cancelled,
    TimedOut,
    Uncertain
}
