/*
 * Builds start info for launching a macOS desktop host binary directly. The path is first resolved
 * with the C library's realpath, so symbolic links and relative segments are removed. Output is
 * redirected and no shell is used.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Telsaren.Studio.Services;

[SupportedOSPlatform("macos")]
internal static class MacDesktopHostLauncher
{
	[DllImport("libSystem.B.dylib", SetLastError = true)]
	private static extern nint realpath(
		[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
		nint resolvedPath);

	[DllImport("libSystem.B.dylib")]
	private static extern void free(nint pointer);

	/// <summary>
	/// Resolves the real path of the host executable and builds the start info
	/// that launches it with redirected output.
	/// </summary>
	internal static ProcessStartInfo CreateStartInfo(
		string executablePath,
		string arguments,
		string workingDirectory)
	{
		// With a zero buffer, realpath allocates the result itself, which is why free is called
		// below.
		var resolvedPath = realpath(executablePath, 0);
		if (resolvedPath == 0)
		{
			// SetLastError on the import lets errno be read here; Win32Exception turns it into a
			// message.
			var error = new Win32Exception(Marshal.GetLastPInvokeError());
			throw new IOException(
				$"Could not resolve the desktop host executable `{executablePath}`: {error.Message}",
				error);
		}

		try
		{
			return new ProcessStartInfo
			{
				FileName = Marshal.PtrToStringUTF8(resolvedPath)!,
				Arguments = arguments,
				WorkingDirectory = workingDirectory,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
		}
		finally
		{
			// Runs after the string has been copied, and also if building the start info throws.
			free(resolvedPath);
		}
	}
}
