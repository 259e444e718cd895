/*
 * Turns desktop launch arguments and operating-system activation events into one request listing
 * documents to open, URLs, and new-document or reopen flags, then passes them to the VM. Parse
 * mutates the caller's argument list: an explicit pass removes the recognised options with their
 * values, then an implicit pass removes bare tokens that resolve to existing paths or absolute
 * URIs, leaving only unclaimed arguments. FromActivatedEvent builds the same kind of request from
 * file, protocol or reopen events. A request goes to the VM either as queued startup events or as
 * live notifications, in the order new document, files, URLs, reopen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Telsaren.VM;

namespace Telsaren.Host.Desktop;

internal sealed class DesktopActivationRequest
{
    public List<string> DocumentPaths { get; } = new();
    public List<string> Urls { get; } = new();
    public bool RequestNewDocument { get; private set; }
    public bool RequestReopen { get; private set; }
    public bool HasActivationPayload =>
        RequestNewDocument || RequestReopen || DocumentPaths.Count > 0 || Urls.Count > 0;

    /// <summary>
    /// The index advances only when nothing matched, because a removal shifts the next token into
    /// the current slot; for ["--open-file", "a.txt", "x"] the first match leaves ["x"] with the
    /// index still at 0.
    /// </summary>
    public static DesktopActivationRequest Parse(List<string> args)
    {
        var request = new DesktopActivationRequest();
        var index = 0;
        while (index < args.Count)
        {
            if (TryConsumeValueOption(args, ref index, "--open-file", out var value))
            {
                request.DocumentPaths.Add(value);
                continue;
            }

            if (TryConsumeValueOption(args, ref index, "--open-url", out value))
            {
                request.Urls.Add(value);
                continue;
            }

            if (TryConsumeFlag(args, ref index, "--new-document"))
            {
                request.RequestNewDocument = true;
                continue;
            }

            if (TryConsumeFlag(args, ref index, "--reopen"))
            {
                request.RequestReopen = true;
                continue;
            }

            index++;
        }

        // Runs after the explicit pass, so values already taken by --open-file or --open-url are
        // not classified a second time.
        ConsumeImplicitShellActivationArgs(args, request);

        return request;
    }

    public static DesktopActivationRequest CreateReopenRequest()
        => new DesktopActivationRequest().WithReopenRequested();

    /// <summary>
    /// Returns null for any other activation kind, and for file activations where no item has a
    /// local path.
    /// </summary>
    public static DesktopActivationRequest? FromActivatedEvent(ActivatedEventArgs args)
        => args switch
        {
            FileActivatedEventArgs fileArgs => CreateFileOpenRequest(fileArgs),
            ProtocolActivatedEventArgs protocolArgs => CreateUrlOpenRequest(protocolArgs),
            { Kind: ActivationKind.Reopen } => CreateReopenRequest(),
            _ => null
        };

    public void QueueInitialEvents(VM.VM vm)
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

    public void DispatchRuntimeEvents(VM.VM vm)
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

    /// <summary>
    /// A matching option that is the last token has no value, so it is left in the list untouched.
    /// </summary>
    private static bool TryConsumeValueOption(List<string> args, ref int index, string option, out string value)
    {
        if (index + 1 < args.Count && string.Equals(args[index], option, StringComparison.Ordinal))
        {
            value = args[index + 1];
            // The value is removed before the option so that index still points at the option for
            // the second removal.
            args.RemoveAt(index + 1);
            args.RemoveAt(index);
            return true;
        }

        value = "";
        return false;
    }

    private static DesktopActivationRequest? CreateFileOpenRequest(FileActivatedEventArgs args)
    {
        var request = new DesktopActivationRequest();
        foreach (var file in args.Files)
        {
            // Storage items without a local file-system path yield null or blank here and are
            // skipped.
            var path = file.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
                request.DocumentPaths.Add(path);
        }

        return request.HasActivationPayload ? request : null;
    }

    private static DesktopActivationRequest CreateUrlOpenRequest(ProtocolActivatedEventArgs args)
        => new DesktopActivationRequest
        {
            Urls = { args.Uri.ToString() }
        };

    private static void ConsumeImplicitShellActivationArgs(List<string> args, DesktopActivationRequest request)
    {
        var index = 0;
        while (index < args.Count)
        {
            var candidate = args[index];
            if (LooksLikeOptionToken(candidate))
            {
                // An option followed by a non-option token is skipped together with that token, so
                // in "-c settings.json" the file is treated as the option's value rather than a
                // document to open.
                index += ShouldSkipOptionValue(args, index) ? 2 : 1;
                continue;
            }

            if (TryClassifyImplicitActivationArg(candidate, out var documentPath, out var url))
            {
                if (documentPath is not null)
                    request.DocumentPaths.Add(documentPath);
                else if (url is not null)
                    request.Urls.Add(url);

                // The matched token is removed and the index is not advanced, since the next token
                // now sits at the same position.
                args.RemoveAt(index);
                continue;
            }

            index++;
        }
    }

    private static bool TryConsumeFlag(List<string> args, ref int index, string option)
    {
        if (string.Equals(args[index], option, StringComparison.Ordinal))
        {
            args.RemoveAt(index);
            return true;
        }

        return false;
    }

    private static bool TryClassifyImplicitActivationArg(string candidate, out string? documentPath, out string? url)
    {
        documentPath = null;
        url = null;
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        // Existing files or directories are checked before URI parsing, so a relative path is
        // never read as a URI.
        if (TryResolveExistingPath(candidate, out var normalizedPath))
        {
            documentPath = normalizedPath;
            return true;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return false;

        // A file: URI becomes its local path without checking that the path exists.
        if (uri.IsFile)
        {
            documentPath = uri.LocalPath;
            return true;
        }

        if (string.IsNullOrWhiteSpace(uri.Scheme))
            return false;

        // Any other absolute URI is kept as the trimmed original text rather than the normalised
        // Uri string.
        url = candidate.Trim();
        return true;
    }

    private static bool TryResolveExistingPath(string candidate, out string normalizedPath)
    {
        normalizedPath = "";
        try
        {
            // Relative paths resolve against the current directory; invalid path text throws and
            // is reported as not found by the catch.
            var fullPath = Path.GetFullPath(candidate);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                return false;
            normalizedPath = fullPath;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A lone "-" does not count as an option, so it can still be classified as a path or URL.
    /// </summary>
    private static bool LooksLikeOptionToken(string candidate)
        => candidate.StartsWith("--", StringComparison.Ordinal)
            || (candidate.StartsWith("-") && candidate.Length > 1);

    private static bool ShouldSkipOptionValue(List<string> args, int optionIndex)
    {
        if (optionIndex + 1 >= args.Count)
            return false;

        return !LooksLikeOptionToken(args[optionIndex + 1]);
    }
}
