/*
 * Immutable records carry the commit dialog's input and output. The request supplies the change
 * groups to offer, with signing off unless stated. The selection returns the chosen keys, message
 * and signing choice.
 */
using Telsaren.Studio.Services.SourceControl;
using System.Collections.Generic;

namespace Telsaren.Studio.ViewModels;

internal sealed record GitCommitDialogRequest(
   string RepositoryRoot,
   string BranchName,
   bool HasOtherRepositoryChanges,
   IReadOnlyList<GitLogicalChangeGroup> LogicalItems,
   bool SignCommitByDefault = false);

internal sealed record GitCommitDialogSelection(
   IReadOnlyList<string> SelectedKeys,
   string Message,
   bool SignCommit = false);
