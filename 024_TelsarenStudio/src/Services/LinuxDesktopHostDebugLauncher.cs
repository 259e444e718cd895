/*
 * Prepares a debug launch of the desktop host on Linux. It first runs "dotnet build" in Debug and
 * waits for it under a timeout. It then returns start info for "dotnet run --no-build" with the
 * same IncludeVideo and identity properties, which the caller starts. Build failures, timeouts and
 * start failures become InvalidOperationException with a user-facing message. Caller cancellation
 * surfaces as OperationCanceledException.
 */
using System.Diagnostics;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class LinuxDesktopHostDebugLauncher
{
	internal static async Task<ProcessStartInfo> PrepareForIdeRunAsync(
		string hostProjectPath,
		string appArguments,
		string workingDirectory,
		BuildSettings? buildSettings,
		ProjectMetadata? metadata,
		CancellationToken ct,
		IProgress<string>? progress = null,
		bool includeVideo = false)
	{
		ct.ThrowIfCancellationRequested();
		progress?.Report("Building desktop host...");
		var buildArguments = $"build \"{hostProjectPath}\" -c Debug";
		// bool.ToString gives "True" or "False", lowercased here to "true" or "false" for MSBuild.
		buildArguments += $" -p:IncludeVideo={includeVideo.ToString().ToLowerInvariant()}";
		ProjectIdentityMetadata.AppendMsBuildPropertyArguments(
			ref buildArguments,
			buildSettings,
			metadata);
		// The build runs in the project's own folder, not the app's working directory.
		await BuildHostAsync(CreateStartInfo(buildArguments, Path.GetDirectoryName(hostProjectPath)!), ct)
			.ConfigureAwait(false);

		// --no-build and --no-restore rely on the build above having succeeded, and the properties
		// are repeated so run sees the same values.
		var runArguments =
			$"run --no-build --no-restore --project \"{hostProjectPath}\" -c Debug";
		runArguments += $" -p:IncludeVideo={includeVideo.ToString().ToLowerInvariant()}";
		ProjectIdentityMetadata.AppendMsBuildPropertyArguments(
			ref runArguments,
			buildSettings,
			metadata);
		// Everything after "--" goes to the app rather than to dotnet; appArguments are appended
		// unchanged.
		runArguments += $" -- {appArguments}";

		return CreateStartInfo(runArguments, workingDirectory);
	}

	internal static async Task BuildHostAsync(
		ProcessStartInfo startInfo,
		CancellationToken ct,
		TimeSpan? timeout = null)
	{
		ct.ThrowIfCancellationRequested();
		using var process = new Process { StartInfo = startInfo };
		try
		{
			// A false return and a thrown start error both become the same wrapped exception.
			if (!process.Start())
				throw new InvalidOperationException();
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException(
				"Studio could not start desktop host preparation. Please try again.",
				ex);
		}
		// Both pipes are drained from the start so a full output buffer cannot stall the child
		// while it is awaited.
		var standardOutput = process.StandardOutput.ReadToEndAsync();
		var standardError = process.StandardError.ReadToEndAsync();
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// Linked source: either the caller's token or the timeout (five minutes by default)
		// cancels the wait.
		deadline.CancelAfter(timeout ?? TimeSpan.FromMinutes(5));

		try
		{
			await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Kill(true) ends the whole process tree; an already-exited process throws
			// InvalidOperationException, which is ignored.
			try { process.Kill(true); } catch (InvalidOperationException) { }
			await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
			await Task.WhenAll(standardOutput, standardError).ConfigureAwait(false);
			// The caller's own cancellation is rethrown as such; otherwise the cancel came from
			// the timeout.
			ct.ThrowIfCancellationRequested();
			throw new InvalidOperationException(
				"Desktop host preparation took too long. Please try again.");
		}

		// A build node the build left behind can hold the pipes open after it exits.
		try
		{
			// The same deadline also bounds this drain.
			await Task.WhenAll(standardOutput, standardError).WaitAsync(deadline.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			ct.ThrowIfCancellationRequested();
			throw new InvalidOperationException(
				"Desktop host preparation took too long. Please try again.");
		}
		ct.ThrowIfCancellationRequested();
		// Any non-zero exit code counts as a failed build.
		if (process.ExitCode != 0)
			throw new InvalidOperationException(
				"Studio could not prepare the desktop host. Please try again.");
	}

	private static ProcessStartInfo CreateStartInfo(
		string arguments,
		string workingDirectory)
		=> new()
		{
			FileName = "dotnet",
			Arguments = arguments,
			WorkingDirectory = workingDirectory,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
}
