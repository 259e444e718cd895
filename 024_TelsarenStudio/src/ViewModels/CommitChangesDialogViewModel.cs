/*
 * Backs a commit dialog that turns each change group in a GitCommitDialogRequest into a checkbox
 * item, selected by default, alongside a message and a signing flag. CanCommit is raised again
 * whenever Message changes or any item raises PropertyChanged. A commit action bound to it is
 * therefore enabled only with non-blank text and at least one selected item. CreateSelection then
 * returns the selected keys, the trimmed message and the signing choice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Services.SourceControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Telsaren.Studio.ViewModels;

internal sealed partial class CommitChangesDialogItemViewModel : ObservableObject
{
   [ObservableProperty]
   private bool _isSelected = true;

   public CommitChangesDialogItemViewModel(GitLogicalChangeGroup group)
   {
      Group = group;
   }

   public GitLogicalChangeGroup Group { get; }
   public string Key => Group.Key;
   public string DisplayName => Group.DisplayName;
   public string ScopeDescription => Group.ScopeDescription;
   public string ChangeDescription => FormatChangeDescription(Group.ChangeKind);

   /// <summary>
   /// Joins the set flags in a fixed order, so Added|Renamed gives "added, renamed"; a value with
   /// none of these four flags gives "changed".
   /// </summary>
   private static string FormatChangeDescription(GitLogicalChangeKind change)
   {
      var parts = new List<string>();
      if (change.HasFlag(GitLogicalChangeKind.Added))
         parts.Add("added");
      if (change.HasFlag(GitLogicalChangeKind.Modified))
         parts.Add("modified");
      if (change.HasFlag(GitLogicalChangeKind.Deleted))
         parts.Add("deleted");
      if (change.HasFlag(GitLogicalChangeKind.Renamed))
         parts.Add("renamed");

      return parts.Count == 0
         ? "changed"
         : string.Join(", ", parts);
   }
}

internal sealed partial class CommitChangesDialogViewModel : ObservableObject
{
   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(CanCommit))]
   private string _message = "";
   [ObservableProperty]
   private bool _signCommit;

   public CommitChangesDialogViewModel(GitCommitDialogRequest request)
   {
      RepositoryRoot = request.RepositoryRoot;
      BranchName = request.BranchName;
      HasOtherRepositoryChanges = request.HasOtherRepositoryChanges;
      SignCommit = request.SignCommitByDefault;
      Items = new ObservableCollection<CommitChangesDialogItemViewModel>(
         request.LogicalItems.Select(group => new CommitChangesDialogItemViewModel(group)));
      // Only items present at construction are subscribed, so toggling any of their checkboxes
      // refreshes CanCommit.
      foreach (var item in Items)
         item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanCommit));
   }

   public string RepositoryRoot { get; }
   public string BranchName { get; }
   public bool HasOtherRepositoryChanges { get; }
   public ObservableCollection<CommitChangesDialogItemViewModel> Items { get; }

   public bool CanCommit
   {
      get
      {
         if (string.IsNullOrWhiteSpace(Message))
            return false;
         // A non-blank message alone is not enough; an empty Items list keeps this false.
         return Items.Any(item => item.IsSelected);
      }
   }

   /// <summary>
   /// Keys keep the order of Items; trimming here matters only for surrounding whitespace, because
   /// blank messages never pass CanCommit.
   /// </summary>
   public GitCommitDialogSelection CreateSelection() =>
      new(Items.Where(item => item.IsSelected).Select(item => item.Key).ToArray(), Message.Trim(), SignCommit);
}
