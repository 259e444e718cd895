/*
 * Turns command-line arguments or platform activation events into one request that holds document
 * paths, URLs, a new-document flag and a reopen flag, then passes it to the VM as queued initial
 * events or as immediate notifications. Parse first removes recognised options from the caller's
 * list, then scans the tokens left over and classifies bare ones as existing paths, file URIs or
 * other absolute URIs. Activation events become a file, URL or reopen request, or null when none
 * applies.
 */
using Avalonia.Platform.Storage;
using Telsaren.VM;

namespace Telsaren.Host.Desktop;

sealed class DesktopActivationRequest
{
	public bool RequestNewDocument { get; private set; }

	public List<string> DocumentPaths { get; } = new();

	public List<string> Urls { get; } = new();

	public bool RequestReopen { get; private set; }

	public bool HasActivationPayload =>
		RequestNewDocument
		|| RequestReopen
		|| DocumentPaths.Count > 0
		|| Urls.Count > 0;

	public static DesktopActivationRequest Parse(List<string> args)
	{
		var request = new DesktopActivationRequest();

		// i advances only when nothing matched, because a match removes tokens at i and shifts the
		// next one into place. For example, ["--open-file","a.txt","--reopen"] becomes
		// ["--reopen"] with i still 0, and the flag is consumed on the next pass.
		for (var i = 0; i < args.Count;)
		{
			if (TryConsumeValueOption(args, ref i, "--open-file", out var documentPath))
			{
				request.DocumentPaths.Add(documentPath);
				continue;
			}

			if (TryConsumeValueOption(args, ref i, "--open-url", out var url))
			{
				request.Urls.Add(url);
				continue;
			}

			if (TryConsumeFlag(args, ref i, "--new-document"))
			{
				request.RequestNewDocument = true;
				continue;
			}

			if (TryConsumeFlag(args, ref i, "--reopen"))
			{
				request.RequestReopen = true;
				continue;
			}

			i++;
		}

		// Runs after explicit options are removed, so their values are not classified again as
		// implicit paths or URLs.
		ConsumeImplicitShellActivationArgs(args, request);
		return request;
	}

	public static DesktopActivationRequest CreateReopenRequest()
	{
		return new DesktopActivationRequest().WithReopenRequested();
	}

	/// <summary>
	/// The file and protocol type patterns are tested before the Reopen kind check. Any other
	/// non-null kind gives null.
	/// </summary>
	public static DesktopActivationRequest? FromActivatedEvent(global::Avalonia.Controls.ApplicationLifetimes.ActivatedEventArgs? args)
	{
		return args switch
		{
			global::Avalonia.Controls.ApplicationLifetimes.FileActivatedEventArgs fileActivatedEventArgs =>
				CreateFileOpenRequest(fileActivatedEventArgs),
			global::Avalonia.Controls.ApplicationLifetimes.ProtocolActivatedEventArgs protocolActivatedEventArgs =>
				CreateUrlOpenRequest(protocolActivatedEventArgs),
			not null when args.Kind == global::Avalonia.Controls.ApplicationLifetimes.ActivationKind.Reopen =>
				CreateReopenRequest(),
			_ => null
		};
	}

	/// <summary>
	/// Queues items in a fixed order: new document, document paths, each URL, then reopen.
	/// DispatchRuntimeEvents uses the same order with the Notify calls.
	/// </summary>
	public void QueueInitialEvents(global::Telsaren.VM.VM vm)
	{
		if (RequestNewDocument)
			vm.QueueInitialNewDocument();

		if (DocumentPaths.Count > 0)
			vm.QueueInitialOpenDocuments(DocumentPaths);

		foreach (var url in Urls)
			vm.QueueInitialOpenUrl(url);

		if (RequestReopen)
			vm.QueueInitialReopenRequested();
	}

	public void DispatchRuntimeEvents(global::Telsaren.VM.VM vm)
	{
		if (RequestNewDocument)
			vm.NotifyNewDocument();

		if (DocumentPaths.Count > 0)
			vm.NotifyOpenDocuments(DocumentPaths);

		foreach (var url in Urls)
			vm.NotifyOpenUrl(url);

		if (RequestReopen)
			vm.NotifyReopenRequested();
	}

	public DesktopActivationRequest WithNewDocument()
	{
		RequestNewDocument = true;
		return this;
	}

	public DesktopActivationRequest WithReopenRequested()
	{
		RequestReopen = true;
		return this;
	}

	static bool TryConsumeValueOption(List<string> args, ref int index, string option, out string value)
	{
		// An option given as the last argument has no value, so it is not matched. It stays in
		// args, and the implicit pass later skips it as an option token.
		if (index + 1 < args.Count &&
			string.Equals(args[index], option, StringComparison.Ordinal))
		{
			value = args[index + 1];
			// The value is removed before the option, so index still points at the option when it
			// is removed.
			args.RemoveAt(index + 1);
			args.RemoveAt(index);
			return true;
		}

		value = "";
		return false;
	}

	static DesktopActivationRequest? CreateFileOpenRequest(global::Avalonia.Controls.ApplicationLifetimes.FileActivatedEventArgs args)
	{
		var request = new DesktopActivationRequest();
		foreach (var file in args.Files)
		{
			var localPath = file.TryGetLocalPath();
			if (!string.IsNullOrWhiteSpace(localPath))
				request.DocumentPaths.Add(localPath);
		}

		// Files with no local path are dropped. If none remain, the result is null rather than an
		// empty request.
		return request.HasActivationPayload ? request : null;
	}

	static DesktopActivationRequest CreateUrlOpenRequest(
		global::Avalonia.Controls.ApplicationLifetimes.ProtocolActivatedEventArgs args)
	{
		return new DesktopActivationRequest
		{
			Urls =
			{
				args.Uri.ToString()
			}
		};
	}

	static void ConsumeImplicitShellActivationArgs(List<string> args, DesktopActivationRequest request)
	{
		for (var i = 0; i < args.Count;)
		{
			// Unknown options stay in args. When the next token is not an option, it is skipped as
			// that option's value, so ["-v","x.txt"] never treats x.txt as a document.
			if (LooksLikeOptionToken(args[i]))
			{
				i += ShouldSkipOptionValue(args, i) ? 2 : 1;
				continue;
			}

			if (TryClassifyImplicitActivationArg(args[i], out var documentPath, out var url))
			{
				if (documentPath is not null)
					request.DocumentPaths.Add(documentPath);
				else if (url is not null)
					request.Urls.Add(url);

				// Only classified tokens are removed, so i stays put and the following token is
				// examined next.
				args.RemoveAt(i);
				continue;
			}

			i++;
		}
	}

	static bool TryConsumeFlag(List<string> args, ref int index, string option)
	{
		if (!string.Equals(args[index], option, StringComparison.Ordinal))
			return false;

		args.RemoveAt(index);
		return true;
	}

	static bool TryClassifyImplicitActivationArg(string candidate, out string? documentPath, out string? url)
	{
		documentPath = null;
		url = null;

		if (string.IsNullOrWhiteSpace(candidate))
			return false;

		// Existing files or directories win over URI parsing and are returned as full paths. A
		// file URI, by contrast, gives its local path without checking that it exists.
		if (TryResolveExistingPath(candidate, out var normalizedPath))
		{
			documentPath = normalizedPath;
			return true;
		}

		if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
			return false;

		if (uri.IsFile)
		{
			documentPath = uri.LocalPath;
			return true;
		}

		if (string.IsNullOrWhiteSpace(uri.Scheme))
			return false;

		// Stores the trimmed original text, not the Uri's normalised form.
		url = candidate.Trim();
		return true;
	}

	static bool TryResolveExistingPath(string candidate, out string normalizedPath)
	{
		normalizedPath = "";
		try
		{
			var fullPath = Path.GetFullPath(candidate);
			if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
				return false;

			normalizedPath = fullPath;
			return true;
		}
		catch
		{
			// Any exception from GetFullPath, such as one caused by malformed input, counts as
			// "not a path".
			return false;
		}
	}

	static bool LooksLikeOptionToken(string candidate)
	{
		// A lone "-" is not an option token, so it falls through to classification.
		return candidate.StartsWith("--", StringComparison.Ordinal) ||
			(candidate.StartsWith("-") && candidate.Length > 1);
	}

	static bool ShouldSkipOptionValue(List<string> args, int optionIndex)
	{
		if (optionIndex + 1 >= args.Count)
			return false;

		return !LooksLikeOptionToken(args[optionIndex + 1]);
	}
}
