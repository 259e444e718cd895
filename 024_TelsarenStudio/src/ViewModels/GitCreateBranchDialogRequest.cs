/*
 * Records passing repository and branch state into the create-branch dialog and the chosen branch
 * name back out.
 */
namespace Telsaren.Studio.ViewModels;

internal sealed record GitCreateBranchDialogRequest(
   string RepositoryRoot,
   string CurrentBranch,
   bool ShowNestedRepositoryWarning,
   bool HasOtherRepositoryChanges);

internal sealed record GitCreateBranchDialogSelection(string BranchName);
