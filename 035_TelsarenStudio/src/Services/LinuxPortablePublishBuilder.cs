/*
 * Packs the staged publish output into a portable tar.gz archive with one top-level folder named
 * from the assembly and the runtime identifier; for example, "App" and "linux-x64" give
 * "App-linux-x64/" inside "App-linux-x64-portable.tar.gz".
 */
using System.Formats.Tar;

namespace Telsaren.Studio.Services;

internal static class LinuxPortablePublishBuilder
{
	internal static PublishArtifact CreatePortableTarGz(
		PublishTargetContext context,
		IProgress<string>? progress = null)
	{
		progress?.Report("Creating portable Linux archive...");

		var payloadRootName = $"{context.AssemblyName}-{context.Request.Rid}";
		var outputFileName = payloadRootName + "-portable.tar.gz";
		var outputPath = Path.Combine(context.PublishDirectory, outputFileName);
		// The archive is written under a hidden temporary name in the publish folder and is moved
		// over the final name only once complete, so a failed run leaves no partial archive under
		// the final name.
		var temporaryArchivePath = Path.Combine(
			context.PublishDirectory,
			$".telsaren-portable-{Guid.NewGuid():N}.tmp");
		var workingDirectory = Path.Combine(
			Path.GetTempPath(),
			$"telsaren_linux_portable_{Guid.NewGuid():N}");
		var payloadRootPath = Path.Combine(workingDirectory, payloadRootName);
		var executableName = Path.GetFileName(context.ExecutablePath);

		try
		{
			Directory.CreateDirectory(context.PublishDirectory);
			Directory.CreateDirectory(payloadRootPath);
			PublishOutputAssembler.CopyDirectoryContents(context.StagingDirectory, payloadRootPath);
			ModePreservingTarArchive.Create(payloadRootPath, payloadRootName, executableName, temporaryArchivePath);
			File.Move(temporaryArchivePath, outputPath, overwrite: true);
		}
		finally
		{
			try
			{
				File.Delete(temporaryArchivePath);
			}
			catch
			{
				// The temporary file may only exist if archive creation failed midway.
			}
			// The copied payload folder in the system temp directory is removed whether or not
			// archiving succeeded.
			PublishOutputAssembler.DeleteDirectory(workingDirectory);
		}

		return new PublishArtifact("portable-tar-gz", outputPath, context.Request.Rid, outputFileName);
	}
}
