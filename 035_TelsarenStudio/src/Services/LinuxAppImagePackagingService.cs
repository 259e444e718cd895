/*
 * Builds a Linux AppImage from an AppDir by running appimagetool through the supplied process
 * runner, optionally embedding a GPG signature in the same run. CreateAppImage wraps the whole
 * step in one publish stage and maps the runtime identifier to an AppImage architecture. After a
 * failed signed run it checks both output streams for the embedded-key overflow report, and in
 * that case DescribeEmbeddedKeySizes measures the exported key and the image's reserved section to
 * give a fuller error text. A successful run must also leave the file in place, after which the
 * file is marked executable.
 */
using System.Globalization;
using System.Text;

namespace Telsaren.Studio.Services;

internal static class LinuxAppImagePackagingService
{
	internal const string ToolMissingNote = "`appimagetool` was not found on this Linux host, so Publish kept the AppDir handoff instead of creating the final `.AppImage`.";

	internal static void CreateAppImage(
		PublishTargetContext context,
		string toolPath,
		string appDirPath,
		string appImagePath,
		bool embedSignature,
		LinuxPublishProcess.Runner run,
		IProgress<string>? progress,
		CancellationToken ct)
	{
		// The stage is Sign when the signature is embedded, so failures are reported under signing
		// rather than packaging.
		PublishStageRunner.Run(embedSignature ? PublishStage.Sign : PublishStage.Package, () =>
		{
			// A missing identity becomes an empty string rather than null, so the progress text
			// and the sign arguments can be built without further checks.
			var signingIdentity = context.Request.Metadata.Signing.Linux.SigningIdentity?.Trim() ?? "";
			progress?.Report(embedSignature
				? $"Creating and signing Linux AppImage with `{signingIdentity}`..."
				: "Creating Linux AppImage...");

			var arguments = new List<string>();
			if (embedSignature)
			{
				arguments.AddRange(["--sign", "--sign-key", signingIdentity]);
			}

			// The AppDir path is resolved against this process's current directory before the tool
			// is started with the output directory as its working directory.
			arguments.AddRange([Path.GetFullPath(appDirPath), appImagePath]);
			var architecture = GetAppImageArchitecture(context.Request.Rid);
			var result = LinuxPublishProcess.Invoke(run,
				toolPath,
				arguments,
				context.Request.OutputDirectory,
				ct,
				architecture);
			// This generic message is replaced only when a signed run exits non-zero and either
			// output stream reports the key overflow.
			var message = "Failed to create the Linux AppImage.";
			if (embedSignature && result.ExitCode != 0)
			{
				if (IsEmbeddedKeyOverflow(result.StandardError) || IsEmbeddedKeyOverflow(result.StandardOutput))
				{
					var sizeDiagnostics = DescribeEmbeddedKeySizes(appImagePath, signingIdentity, run, ct);
					message = $"The exported GPG public key exceeds the AppImage runtime's reserved space. {sizeDiagnostics}In Project Settings > Signing > Linux, select 'Use a detached GPG signature (.asc)' to publish with this key." ;
				}
			}
			result.EnsureSuccess(message);
			// A zero exit code is not enough on its own; the output file must also exist.
			if (!File.Exists(appImagePath))
			{
				throw new InvalidOperationException("`appimagetool` completed successfully but no `.AppImage` file was produced.");
			}
			TrySetExecutable(appImagePath);
		});
	}

	/// <summary>
	/// Maps .NET runtime identifiers to AppImage architecture names, for example "linux-arm64"
	/// gives "aarch64"; any other identifier gives null, which is passed on unchanged to the tool
	/// invocation.
	/// </summary>
	internal static string? GetAppImageArchitecture(string rid)
	{
		return rid switch
		{
			"linux-x64" => "x86_64",
			"linux-arm64" => "aarch64",
			_ => null
		};
	}

	/// <summary>
	/// The output counts as an overflow report only when both phrases appear, compared
	/// case-insensitively.
	/// </summary>
	private static bool IsEmbeddedKeyOverflow(string output)
	{
		return output.Contains("cannot embed key", StringComparison.OrdinalIgnoreCase)
			&& output.Contains("reserved ELF section size", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returns zero, one or two sentences, each ending in a space, so the caller can place the
	/// result directly before its next sentence; the result is an empty string when nothing could
	/// be measured.
	/// </summary>
	private static string DescribeEmbeddedKeySizes(
		string appImagePath,
		string identity,
		LinuxPublishProcess.Runner run,
		CancellationToken ct)
	{
		var workingDirectory = Path.GetDirectoryName(appImagePath)!;
		var details = new StringBuilder();
		try
		{
			var gpg = LinuxAppImageSigningService.FindGpg(run, workingDirectory, ct);
			if (gpg is not null)
			{
				var fingerprints = LinuxAppImageSigningService.FindSigningFingerprints(run, gpg, identity, workingDirectory, ct);
				// The key is exported only when exactly one secret-key fingerprint matches, so an
				// ambiguous identity yields no size figure.
				if (fingerprints is { Length: 1 })
				{
					var fingerprint = fingerprints[0];
					var exported = LinuxPublishProcess.Invoke(run,
						gpg,
						["--batch", "--no-tty", "--armor", "--export", "--", fingerprint],
						workingDirectory,
						ct,
						null);
					if (exported.ExitCode == 0 && exported.StandardOutput.Length > 0)
					{
						details.Append($"Local armoured public key export: {Encoding.UTF8.GetByteCount(exported.StandardOutput)} bytes. ");
					}
				}
			}
			var readelf = LinuxPublishProcess.FindTool(run, "readelf", workingDirectory, ct);
			if (readelf is not null && File.Exists(appImagePath))
			{
				var sections = LinuxPublishProcess.Invoke(run,
					readelf,
					["--wide", "--section-headers", appImagePath],
					workingDirectory,
					ct,
					null);
				if (sections.ExitCode == 0)
				{
					foreach (var line in sections.StandardOutput.Split('\n'))
					{
						// With --wide, readelf prints each section on one line; the fourth column
						// after the name is the size in hex, so "00000800" becomes 2048.
						var columns = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
						var nameIndex = Array.IndexOf(columns, ".sig_key");
						if (nameIndex >= 0
							&& nameIndex + 4 < columns.Length
							&& int.TryParse(columns[nameIndex + 4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var reservedBytes))
						{
							details.Append($"AppImage public key capacity: {reservedBytes} bytes. ");
							break;
						}
					}
				}
			}
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
		{
			// These measurements are diagnostic only; never mask the original AppImage failure.
		}
		return details.ToString();
	}

	private static void TrySetExecutable(string path)
	{
		if (OperatingSystem.IsWindows())
		{
			return;
		}
		try
		{
			File.SetUnixFileMode(path,
					UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
					UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
					UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
		}
		catch
		{
			// Ignore
		}
	}
}
