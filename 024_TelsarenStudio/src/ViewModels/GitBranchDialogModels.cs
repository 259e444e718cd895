/*
 * Immutable records for a branch dialog: each choice pairs a local branch with status flags and
 * optional reason text, and the request bundles the choices with repository settings.
 */
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels;

internal sealed record GitBranchDialogChoice(
    GitLocalBranch Branch,
    bool IsCurrent,
    bool CanSwitch,
    string? UnavailableReason = null,
    string? ManifestRepositoryPath = null);

internal sealed record GitBranchDialogRequest(
    string RepositoryRoot,
    string SolutionPrefix,
    bool ShowNestedRepositoryWarning,
    IReadOnlyList<GitBranchDialogChoice> Branches);
