/*
 * Explains why a solution can't be edited and lets the user open it read-only, download a newer
 * build, reveal its files, recheck it or recover package sources. Show wires up the handlers,
 * waits for the modal dialog to close, and returns it so the caller can read Result and
 * UpdatedSolution. RunAsync runs each async action one at a time and disables the dialog's buttons
 * meanwhile. _applying lets the owner window refuse to close while recovery writes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

/// <summary>
/// Shown when a solution uses metadata, files, or storage packages that this
/// build cannot structurally edit.
/// </summary>
public partial class SolutionCompatibilityDialog : Window
{
	private const string DownloadUrl = "https://downloads.example/download";
	/// <summary>
	/// Set by RunAsync while an action is pending, so a second click returns at once instead of
	/// starting overlapping work.
	/// </summary>
	private bool _working;
	/// <summary>
	/// True only while Recover runs; the owner's Closing handler reads it to cancel closing.
	/// </summary>
	private bool _applying;

	/// <summary>
	/// Left at its default when the user cancels or closes the window; only the read-only button or
	/// a writable result after a recheck or recovery sets it.
	/// </summary>
	public SolutionCompatibilityDialogResult Result { get; private set; }

	/// <summary>
	/// Null unless a recheck or recovery finished reading a solution.
	/// </summary>
	internal TelsarenSolution? UpdatedSolution { get; private set; }

	public SolutionCompatibilityDialog()
	{
		InitializeComponent();
	}

	internal SolutionCompatibilityDialog(SolutionCompatibility compatibility)
		: this()
	{
		UpdateReasons(compatibility);
		// These buttons need a path and a reader, so only Show turns two of them back on; recovery
		// appears only after a recheck or recovery leaves recoverable reasons.
		ShowFilesButton.IsVisible = RecheckButton.IsVisible =
			RecoverSourcesButton.IsVisible = false;

		CancelButton.Click += (_, _) => Close();
		DownloadButton.Click += (_, _) => ShowPath(() =>
		{
			Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
		});
		OpenReadOnlyButton.Click += (_, _) =>
		{
			Result = SolutionCompatibilityDialogResult.OpenReadOnly;
			Close();
		};
	}

	/// <summary>
	/// package picks the package root to reveal, supportedPackage gates recovery, solution is used
	/// for planning when no recheck has run, and token cancels planning and the step before
	/// applying.
	/// </summary>
	internal static async Task<SolutionCompatibilityDialog> Show(
		SolutionCompatibility compatibility,
		bool package,
		bool supportedPackage,
		string path,
		Func<Task<TelsarenSolution>> read,
		TelsarenSolution solution,
		Window owner,
		CancellationToken token)
	{
		var dialog = new SolutionCompatibilityDialog(compatibility);
		dialog.ShowFilesButton.IsVisible = dialog.RecheckButton.IsVisible = true;
		// Detached again when the dialog closes, so it only guards the owner while this dialog is
		// open.
		var closingDuringApply = new EventHandler<WindowClosingEventArgs>(
			(_, e) => e.Cancel = dialog._applying);
		owner.Closing += closingDuringApply;
		dialog.ShowFilesButton.Click += (_, _) =>
			dialog.ShowPath(() => Services.FileSystemRevealService.ShowPath(
				package
					? Services.SolutionPathHelper.GetPackageRoot(path)
					: path));

		dialog.RecheckButton.Click += async (_, _) =>
		{
			await dialog.RunAsync(async () =>
			{
				var updated = await read();
				dialog.UpdatedSolution = updated;
				if (updated.Compatibility.CanWrite)
				{
					dialog.Result = SolutionCompatibilityDialogResult.OpenEditable;
					dialog.Close();
				}
				else
				{
					dialog.UpdateReasons(updated.Compatibility);
					// Recovery is offered only for a supported package whose remaining reasons
					// include a MissingSourceMetadata or UnreferencedSource category.
					dialog.RecoverSourcesButton.IsVisible = supportedPackage &&
						updated.Compatibility.Reasons.Any(reason =>
							reason.Category is
								SolutionCompatibilityCategory.MissingSourceMetadata or
								SolutionCompatibilityCategory.UnreferencedSource);
				}
			});
		};

		dialog.RecoverSourcesButton.Click += async (_, _) =>
		{
			await dialog.RunAsync(async () =>
			{
				// Plans on the thread pool, then checks cancellation and visibility, because the
				// dialog may have closed during the await.
				var plan = await Task.Run(() =>
					IO.SolutionPackageSources.PlanRecovery(
						dialog.UpdatedSolution ?? solution), token);
				token.ThrowIfCancellationRequested();
				if (!dialog.IsVisible) return;
				var confirmation = new PackageSourceRecoveryDialog(plan);
				bool confirmed = await confirmation.ShowDialog<bool>(dialog);
				if (!confirmed) return;
				token.ThrowIfCancellationRequested();
				// Recover gets no token, so once it starts it runs to the end; finally clears the
				// flag even if it throws.
				dialog._applying = true;
				TelsarenSolution updated;
				try
				{
					updated = await Task.Run(() =>
						IO.SolutionPackageSources.Recover(plan));
				}
				finally
				{
					dialog._applying = false;
				}

				dialog.UpdatedSolution = updated;
				if (updated.Compatibility.CanWrite)
				{
					dialog.Result = SolutionCompatibilityDialogResult.OpenEditable;
					dialog.Close();
				}
				else
				{
					dialog.UpdateReasons(updated.Compatibility);
					dialog.RecoverSourcesButton.IsVisible = supportedPackage &&
						updated.Compatibility.Reasons.Any(
						reason => reason.Category is
							SolutionCompatibilityCategory.MissingSourceMetadata or
							SolutionCompatibilityCategory.UnreferencedSource);
					// The status message is skipped if the dialog is no longer visible.
					if (dialog.IsVisible)
						dialog.StatusText.Text = "Source metadata was added. The remaining issues still block saving.";
				}
			});
		};

		dialog.Closed += (_, _) => owner.Closing -= closingDuringApply;
		// The dialog is started before it is awaited, so the owner change below runs while it is
		// already open.
		var shown = dialog.ShowDialog(owner);
		owner.Topmost = false;
		// Completes once the dialog closes, so the caller reads Result and UpdatedSolution.
		await shown;
		return dialog;
	}

	private void UpdateReasons(SolutionCompatibility compatibility)
	{
		// Example: only UnsupportedContract reasons give the read-only heading and show Download;
		// any other category switches to the attention text and hides Download. With no reasons,
		// both flags are false.
		bool canOpen = compatibility.Reasons.Any(reason =>
			reason.Category == SolutionCompatibilityCategory.UnsupportedContract);
		bool blocksWrites = compatibility.Reasons.Any(reason =>
			reason.Category != SolutionCompatibilityCategory.UnsupportedContract);
		HeadingText.Text = blocksWrites
			? "This solution has files that need attention"
			: "This solution needs read-only access";
		MessageText.Text = blocksWrites
			? "You can inspect the loaded parts of the solution. Studio blocks saving to protect the files listed below."
			: "You can inspect the supported data. Editing requires a version of Studio that understands the listed data.";
		ReasonsText.Text = compatibility.Explanation;
		DownloadButton.IsVisible = canOpen && !blocksWrites;
	}

	private void ShowPath(Action show)
	{
		// A failure to launch or reveal shows its message instead of propagating out of the click
		// handler.
		try { show(); }
		catch (Exception ex) { StatusText.Text = ex.Message; }
	}

	private async Task RunAsync(Func<Task> action)
	{
		if (_working) return;

		_working = true;
		StatusText.Text = "";
		ReviewActions.IsEnabled = CancelButton.IsEnabled =
			OpenReadOnlyButton.IsEnabled = false;
		try
		{
			await action();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			StatusText.Text = ex.Message;
		}
		finally
		{
			// Runs after success, failure or cancellation, so the buttons are always enabled
			// again.
			ReviewActions.IsEnabled = CancelButton.IsEnabled =
				OpenReadOnlyButton.IsEnabled = true;
			_working = false;
		}
	}
}
