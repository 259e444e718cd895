// Kept out of the build (Telsaren.Studio.csproj): members of MainWindowViewModel.ServicesAndDialogHooks.cs that
// belong to another version and that nothing calls (theme creation through an application theme service,
// an external-change listener over disk-change decisions, pending Git open-menu validations). The Studio's
// own forms are CreateApplicationThemeAsync (MainWindowViewModel.cs), the solution disk-state tracker
// (MainWindowViewModel.GitCommitAndSolutionFiles.cs) and SwitchGitBranch (MainWindowViewModel.ServicesAndDialogHooks.cs).
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Runtime;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using MobileReadinessReport = Telsaren.Studio.Services.MobileHost.MobileReadinessReport;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.Services.SourceControl;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;
using Avalonia.Threading;
using AvaloniaEdit;
namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
	/// <summary>
	/// Creates an application theme through a dialog and the theme service, reports outside changes
	/// to the open solution file, and records pending Git open-menu validations on a project or the
	/// solution. A _isCreatingApplicationTheme guard makes a second theme request return at once
	/// while one is in progress. The disk listener asks _solutionDiskStateTracker for a decision,
	/// then moves to the UI thread to show a notice and write to the run output. Both Git helpers
	/// fill the same GitPendingOpenMenuValidation from a menu mode and a committish expression.
	/// </summary>
	private async Task CreateNextApplicationThemeAsync(
		string initialName = "",
		string? initialGesture = null
	)
	{
		// A selected image-asset project takes precedence over the active one; with neither, the
		// method does nothing.
		var project = SelectedImageAssetProject ?? _activeProject;

		if (
			project is null
			|| _isCreatingApplicationTheme
			|| RequestNewApplicationThemeDialog is null
		)
			return;

		// The guard is set before the dialog is awaited and cleared in finally, so a dialog or
		// Create call that throws still releases it.
		_isCreatingApplicationTheme = true;
		try
		{
			var request = new ApplicationThemeCreationRequest(
				project,
				initialName,
				string.IsNullOrWhiteSpace(initialGesture)
					? _applicationThemeGesture
					: initialGesture
			);
			var options = await RequestNewApplicationThemeDialog(request);
			// The chosen gesture becomes the default for the next request that passes no initial
			// gesture.
			_applicationThemeGesture = options.TransitionGesture;
			var result = _applicationThemeService.Create(project, options);

			if (project == MobiliseProject)
			{
				// This flag stays set only around the ApplyMobileCurrentAppearance call and is
				// reset even if that call throws.
				_isRestoringProjectSelections = true;
				try
				{
					ApplyMobileCurrentAppearance(result.Theme, null);
				}
				finally
				{
					_isRestoringProjectSelections = false;
				}
			}
		}
		finally
		{
			_isCreatingApplicationTheme = false;
		}
	}

	private async Task ListenForExternalSolutionChanges(
		TelsarenSolution solution,
		string solutionPath,
		string solutionFingerprint,
		CancellationToken token
	)
	{
		try
		{
			// ConfigureAwait(false) lets the rest of the method continue without the captured
			// context, so UI state is changed only inside the dispatcher call below.
			DiskChangeDecision decision = await _solutionDiskStateTracker
				.EvaluateAsync(solutionPath, solutionFingerprint, token)
				.ConfigureAwait(false);

			// No notice is shown when the tracker says to ignore the change, or when the
			// fingerprint passed in no longer equals the solution's current SaveFingerprint.
			if (
				decision == DiskChangeDecision.Ignore
				|| !Telsaren.Studio.Common.Fingerprints.AreEqual(solutionFingerprint, solution.SaveFingerprint)
			)
				return;

			var solutionFileName = Path.GetFileName(solutionPath);
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// A missing file hides the reload notice, because there is nothing to reload; the
				// solution stays open either way.
				if (decision == DiskChangeDecision.MissingOnDisk)
				{
					IsExternalChangeNotificationVisible = false;
					NotifyCommandStateChanged();
					_runService.AddOutput(
						$"{solutionFileName} was deleted or moved outside Telsaren Studio, but the current solution remains open. Choose a new solution location from Save As when you are ready."
					);
					return;
				}

				IsExternalChangeNotificationVisible = true;
				NotifyCommandStateChanged();
				_runService.AddOutput(
					$"{solutionFileName} changed outside Telsaren Studio. Reload changed solution is available; the current solution remains open."
				);
			});
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) { }
	}

	private void PreparePendingGitOpenMenuValidation(
		TelsarenProject? project,
		GitBranchCommitMenuMode mode,
		string committishExpression
	)
	{
		GitPendingOpenMenuValidation validation = new()
		{
			Mode = GitRepositoryService.OpenMenuLaunchModeFromDeclaration(mode),
			CommittishExpression = committishExpression,
			IsImportedProject = project is not null,
		};
		// With no project the validation goes on the solution, so CurrentSolution must not be null
		// in that case.
		if (project is null)
			CurrentSolution!.PendingGitOpenMenuValidation = validation;
		else
			project.PendingGitOpenMenuValidation = validation;
	}

	private void PreparePendingGitStartingPoint(
		TelsarenProject? project,
		TelsarenSolution solution,
		GitBranchCommitMenuMode mode,
		string committishExpression
	)
	{
		// An existing validation is reused, first from the project and then from the solution, and
		// its fields are overwritten; whichever one it was, the result is stored on the solution,
		// not on the project.
		GitPendingOpenMenuValidation validation =
			project?.PendingGitOpenMenuValidation
				?? solution.PendingGitOpenMenuValidation
				?? new GitPendingOpenMenuValidation();
		validation.Mode = GitRepositoryService.OpenMenuLaunchModeFromDeclaration(mode);
		validation.CommittishExpression = committishExpression;
		validation.IsImportedProject = project is not null;
		solution.PendingGitOpenMenuValidation = validation;
	}
}
