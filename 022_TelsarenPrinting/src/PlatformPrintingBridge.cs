/*
 * Finds printers and submits PDF print jobs by running operating-system tools: PowerShell and
 * shell print verbs on Windows, lpstat and lp elsewhere. Queries go through RunProcess, which
 * turns a failed start, a timeout or a non-zero exit into an empty result, so listing and
 * default-name lookups return empty values instead of throwing. Submission throws IOException, so
 * print failures reach the caller. The dialog methods run the async dialog on the Avalonia UI
 * thread and block the caller until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Threading;

namespace Telsaren.Printing;

public sealed class PlatformPrintingBridge : IPrintingBridge
{
	public static readonly PlatformPrintingBridge Instance = new();

	public IReadOnlyList<string> GetPrinterNames()
	{
		try
		{
			if (OperatingSystem.IsWindows())
				return RunProcess("powershell", "-NoProfile -Command \"Get-Printer | Select-Object -ExpandProperty Name\"");
			// Each lpstat line yields its first word as a printer name, and the names are
			// de-duplicated ignoring case and then sorted; the Windows list above is returned
			// exactly as PowerShell printed it.
			return RunProcess("lpstat", "-a")
				.Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
				.Where(line => line.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
				.ToArray();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	public string GetDefaultPrinterName()
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				return RunProcess("powershell", "-NoProfile -Command \"Get-CimInstance Win32_Printer | Where-Object Default | Select-Object -ExpandProperty Name\"")
					.FirstOrDefault() ?? "";
			}

			// Takes the trimmed text after the first colon of lpstat's first line, so "default
			// destination: Office" gives "Office"; a line with no colon gives an empty name.
			var line = RunProcess("lpstat", "-d").FirstOrDefault() ?? "";
			const string marker = ":";
			var index = line.IndexOf(marker, StringComparison.Ordinal);
			return index >= 0 ? line[(index + marker.Length)..].Trim() : "";
		}
		catch
		{
			return "";
		}
	}

	public PrinterSetupState CreateDefaultSetup() => new()
	{
		PrinterName = GetDefaultPrinterName()
	};

	/// <summary>
	/// GetPrinterNames runs inside the factory, so the printer list is read on the UI thread when
	/// the dialog opens.
	/// </summary>
	public bool ShowPageSetupDialog(PrinterSetupState setup, PrintingDialogStrings strings)
		=> RunDialog(() => PrintingDialogFactory.ShowPageSetupAsync(setup, GetPrinterNames(), strings));

	public bool ShowPrintDialog(PrinterSetupState setup, PrintingDialogStrings strings)
		=> RunDialog(() => PrintingDialogFactory.ShowPrintDialogAsync(setup, GetPrinterNames(), strings));

	public void SubmitPdf(PrintSubmission submission)
	{
		if (OperatingSystem.IsWindows())
		{
			SubmitPdfWithWindowsShell(submission);
			return;
		}

		// -d is added only for a non-blank printer name and -n only for more than one copy; the
		// PDF path always comes last.
		var args = new List<string>();
		if (!string.IsNullOrWhiteSpace(submission.Setup.PrinterName))
		{
			args.Add("-d");
			args.Add(submission.Setup.PrinterName);
		}
		if (submission.Setup.Copies > 1)
		{
			args.Add("-n");
			args.Add(submission.Setup.Copies.ToString(CultureInfo.InvariantCulture));
		}
		args.Add(submission.PdfPath);
		RunProcessOrThrow("lp", args);
	}

	/// <summary>
	/// Blocks the calling thread on a TaskCompletionSource until the posted dialog task ends; an
	/// exception from the dialog is stored on the source and rethrown here by GetResult.
	/// </summary>
	private static bool RunDialog(Func<System.Threading.Tasks.Task<bool>> factory)
	{
		var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
		Dispatcher.UIThread.Post(async () =>
		{
			try { tcs.TrySetResult(await factory()); }
			catch (Exception ex) { tcs.TrySetException(ex); }
		});
		return tcs.Task.GetAwaiter().GetResult();
	}

	private static void SubmitPdfWithWindowsShell(PrintSubmission submission)
	{
		// UseShellExecute lets Windows select the default registered PDF
		// application for normal printing; PrintTo is used only when the user
		// selected a printer.
		var verb = string.IsNullOrWhiteSpace(submission.Setup.PrinterName) ? "print" : "printto";
		var info = new ProcessStartInfo
		{
			FileName = submission.PdfPath,
			UseShellExecute = true,
			Verb = verb,
			CreateNoWindow = true
		};
		if (verb == "printto")
			info.Arguments = "\"" + submission.Setup.PrinterName + "\"";

		// The shell verbs take no copy count, so the document is handed over once per copy; as
		// with lp, at least one copy prints.
		for (var copy = 0; copy < Math.Max(1, submission.Setup.Copies); copy++)
		{
			using var process = Process.Start(info);
			// No process is returned when an already running handler takes the request.
			if (process is null)
				continue;
			// A handler still running after 30 seconds is left running and counts as success; only
			// a handler that has exited with a non-zero code throws.
			process.WaitForExit(30_000);
			if (process.HasExited && process.ExitCode != 0)
				throw new IOException($"Windows PDF print handler exited with code {process.ExitCode}.");
		}
	}

	/// <summary>
	/// Returns stdout as trimmed, non-empty lines; a process that fails to start, runs past five
	/// seconds (and is then killed) or exits non-zero gives an empty array.
	/// </summary>
	private static string[] RunProcess(string fileName, string arguments)
	{
		var info = new ProcessStartInfo(fileName, arguments)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		using var process = Process.Start(info);
		if (process is null) return Array.Empty<string>();
		// Stdout is read in the background while waiting so a full pipe cannot stall the child.
		var outputTask = process.StandardOutput.ReadToEndAsync();
		if (!process.WaitForExit(5_000))
		{
			try { process.Kill(); } catch { }
			return Array.Empty<string>();
		}
		var output = outputTask.GetAwaiter().GetResult();
		if (!process.HasExited || process.ExitCode != 0) return Array.Empty<string>();
		return output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
	}

	/// <summary>
	/// Throws IOException on a failed start, a run past 60 seconds (the process is killed first) or
	/// a non-zero exit, using the trimmed stderr text when there is any.
	/// </summary>
	private static void RunProcessOrThrow(string fileName, IReadOnlyList<string> args)
	{
		var info = new ProcessStartInfo(fileName)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		// ArgumentList passes each entry as one argument, so printer names or paths with spaces
		// need no quoting.
		foreach (var arg in args)
			info.ArgumentList.Add(arg);
		using var process = Process.Start(info)
			?? throw new IOException($"Could not start '{fileName}'.");
		var errorTask = process.StandardError.ReadToEndAsync();
		process.WaitForExit(60_000);
		if (!process.HasExited)
		{
			try { process.Kill(); } catch { }
			throw new IOException($"'{fileName}' did not finish.");
		}
		var error = errorTask.GetAwaiter().GetResult();
		if (process.ExitCode != 0)
			throw new IOException(string.IsNullOrWhiteSpace(error) ? $"'{fileName}' exited with code {process.ExitCode}." : error.Trim());
	}
}
