/*
 * Backs a create-branch dialog in which the request picks at most one warning. The
 * nested-repository text wins when both flags are set, and no warning appears when neither is.
 * CanCreate is raised again on every BranchName edit and needs non-blank text without control
 * characters. CreateSelection repeats that check and returns the trimmed name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;

namespace Telsaren.Studio.ViewModels;

internal sealed partial class CreateBranchDialogViewModel : ObservableObject
{
   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(CanCreate))]
   private string _branchName = "";

   public CreateBranchDialogViewModel(GitCreateBranchDialogRequest request)
   {
      RepositoryRoot = request.RepositoryRoot;
      CurrentBranch = request.CurrentBranch;
      ShowRepositoryWarning = request.ShowNestedRepositoryWarning ||
         request.HasOtherRepositoryChanges;
      RepositoryWarning = request.ShowNestedRepositoryWarning
         ? "This solution is nested inside a larger repository. The new branch will carry all current repository changes, including files outside the solution package."
         : request.HasOtherRepositoryChanges
            ? "The repository has working changes outside this solution. Those changes will also move onto the new branch."
            : "";
   }

   public string RepositoryRoot { get; }
   public string CurrentBranch { get; }
   public bool ShowRepositoryWarning { get; }
   public string RepositoryWarning { get; }
   public string ChangeHandlingExplanation { get; } =
      "The branch starts at the current HEAD. Studio will save any unsaved solution changes before creating it. Your uncommitted changes will remain in the working tree on the new branch.";
   /// <summary>
   /// Only blank text and control characters such as tab or newline are rejected; surrounding
   /// spaces pass here and are removed in CreateSelection.
   /// </summary>
   public bool CanCreate =>
      !string.IsNullOrWhiteSpace(BranchName) &&
      !BranchName.Any(char.IsControl);

   public GitCreateBranchDialogSelection CreateSelection()
   {
      // Throws instead of returning an empty or invalid name when a caller bypasses the CanCreate
      // binding.
      if (!CanCreate)
         throw new InvalidOperationException("Enter a local Git branch name.");
      return new GitCreateBranchDialogSelection(BranchName.Trim());
   }
}
