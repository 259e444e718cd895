/*
 * Serves a PDF viewer page, its embedded assets, the current PDF bytes and a JSON state blob over
 * HTTP on the loopback interface. The constructor builds the localised page, starts the listener
 * on a port the OS picks and starts an accept loop; each accepted connection gets one request, one
 * reply and is then closed. The host pushes content through Publish, which swaps an immutable
 * snapshot that request handlers read once per request. A request gets a real answer only if its
 * path starts with a random per-instance hex token and its Host header matches the origin. Dispose
 * stops the loop and listener and replaces the snapshot with an empty one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

internal sealed class PdfViewerServer : IDisposable {
    /// <summary>
    /// Keys are resource names with backslashes turned into slashes, so ReadAsset can look up
    /// "Telsaren.Pdf." plus a slash path; ToDictionary throws if two names collapse to the same
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Assets = typeof(PdfViewerServer).Assembly
        .GetManifestResourceNames().ToDictionary(name => name.Replace('\\', '/'), name => name, StringComparer.Ordinal);
    /// <summary>
    /// Generation is part of the document path "document/{Generation}.pdf", so a document request
    /// naming any other generation does not match this route.
    /// </summary>
    internal sealed record Snapshot(long Generation, byte[] Document, byte[] State);
    /// <summary>
    /// Port 0 makes the OS choose a free port, which the constructor reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Allows at most 8 connections at once: AcceptAsync takes a slot before accepting and
    /// ServeAsync gives it back in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _connections = new(8);
    /// <summary>
    /// 32 random bytes become a 64-character hex string used as the first path segment of every
    /// valid request.
    /// </summary>
    private readonly string _capability = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private readonly byte[] _viewerHtml;
    /// <summary>
    /// Generation 0 with an empty document, so the document route cannot match until a non-empty
    /// snapshot is published.
    /// </summary>
    private PdfViewerServer.Snapshot _snapshot = new(0, [], "{}"u8.ToArray());
    /// <summary>
    /// Set to 1 by Interlocked.Exchange on the first Dispose call only.
    /// </summary>
    private int _disposed;
    internal Uri Origin { get; }
    internal Uri ViewerUrl => new(Origin, _capability + "/viewer.html");
    internal string Authority => Origin.Authority;
    internal PdfViewerServer(ILocalisationProvider localisation = null) {
        _viewerHtml = BuildViewerHtml(localisation);
        _listener.Start();
        // LocalEndpoint holds the assigned port only after Start.
        Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        // Not awaited; the loop ends quietly on cancellation, socket or disposal exceptions.
        _ = AcceptAsync();
    }
    /// <summary>
    /// Swapping one reference means a reader sees all fields of either the old or the new snapshot,
    /// never a mix.
    /// </summary>
    internal void Publish(PdfViewerServer.Snapshot snapshot) => Volatile.Write(ref _snapshot, snapshot);
    private async Task AcceptAsync() {
        try {
            while (!_stop.IsCancellationRequested) {
                await _connections.WaitAsync(_stop.Token);
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch { _connections.Release();
                    throw; }
                // Not awaited, so accepting continues; ServeAsync now owns the client and the
                // slot.
                _ = ServeAsync(client);
            }
        } catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }
    private async Task ServeAsync(TcpClient client) {
        using (client)
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token)) {
            // One 10-second limit covers reading and replying, and it also fires when the server
            // stops.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            try {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[8192]; int length = 0;
                // If 8192 bytes arrive without a blank line, the loop stops and the cut-off header
                // is parsed as is.
                while (length < header.Length) {
                    // Reads one byte at a time so the end-of-header check runs after every byte
                    // and nothing past it is read.
                    int read = await stream.ReadAsync(header.AsMemory(length, 1), deadline.Token);
                    // The peer closed before finishing the header, so no reply is sent.
                    if (read == 0)
                        return;
                    length += read;
                    if (length >= 4 && header.AsSpan(length - 4, 4).SequenceEqual("\r\n\r\n"u8))
                        break;
                }
                string[] lines = Encoding.ASCII.GetString(header, 0, length).Split("\r\n");
                // A valid request line such as "GET /token/state HTTP/1.1" splits into exactly
                // three parts.
                string[] request = lines[0].Split(' ');
                // Null when no Host line exists, which then fails the authority check.
                string authority = lines.FirstOrDefault(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))?[5..].Trim();
                string prefix = "/" + _capability + "/";
                // Authority is compared ordinally, so "localhost:port" gives 404 even though it
                // reaches the same socket.
                if (request.Length != 3 || request[0] != "GET" || authority != Authority || !request[1].StartsWith(prefix, StringComparison.Ordinal))
                    await ReplyAsync(stream, 404, "text/plain", [], deadline.Token);
                else {
                    // Everything after the prefix, including any query string, since nothing
                    // strips it.
                    string resource = request[1][prefix.Length..];
                    // Read once so state, document and generation all come from the same published
                    // snapshot.
                    PdfViewerServer.Snapshot snapshot = Volatile.Read(ref _snapshot);
                    byte[] body; string type;
                    if (resource == "state") { body = snapshot.State; type = "application/json"; }
                    else if (resource == $"document/{snapshot.Generation}.pdf" && snapshot.Document.Length != 0) { body = snapshot.Document; type = "application/pdf"; }
                    else if (resource == "viewer.html") { body = _viewerHtml; type = "text/html; charset=utf-8"; }
                    else {
                        // Any path not matched above is looked up among the embedded resources.
                        body = ReadAsset(resource);
                        // The type comes from the extension and is worked out even when the body
                        // is null.
                        type = Path.GetExtension(resource) is ".mjs" or ".js" ? "text/javascript" :
                            Path.GetExtension(resource) == ".css" ? "text/css" :
                            Path.GetExtension(resource) == ".wasm" ? "application/wasm" : "application/octet-stream";
                    }
                    // A null body from ReadAsset becomes a 404 with an empty body.
                    await ReplyAsync(stream, body == null ? 404 : 200, type, body ?? [], deadline.Token);
                }
            } catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            finally { _connections.Release(); }
        }
    }

    /// <summary>
    /// If window.telsaren.postMessage already exists, the script leaves it alone. Otherwise it posts
    /// through the first host channel it finds. Non-string payloads are JSON-encoded; null and
    /// undefined are sent as "".
    /// </summary>
    internal const string HostBridgeScript = """
(function () {
    if (window.telsaren && window.telsaren.postMessage) {
        return true;
    }

    function postToHost(message) {
        if (window.chrome &&
            window.chrome.webview &&
            typeof window.chrome.webview.postMessage === "function") {
            window.chrome.webview.postMessage(message);
            return;
        }

        if (window.webkit &&
            window.webkit.messageHandlers) {
            var webKitHandler =
                window.webkit.messageHandlers.postAvWebViewMessage ||
                window.webkit.messageHandlers.invokeCSharpAction;
            if (webKitHandler && typeof webKitHandler.postMessage === "function") {
                webKitHandler.postMessage(message);
                return;
            }
        }

        if (typeof window.invokeCSharpAction === "function") {
            window.invokeCSharpAction(message);
            return;
        }

        if (window.external &&
            typeof window.external.notify === "function") {
            window.external.notify(message);
            return;
        }

        throw new Error("No HTMLViewer host messaging bridge is available.");
    }

    window.telsaren = {
        postMessage: function (name, payload) {
            var textPayload;
            if (payload === undefined || payload === null) {
                textPayload = "";
            } else if (typeof payload === "string") {
                textPayload = payload;
            } else {
                textPayload = JSON.stringify(payload);
            }
            postToHost(JSON.stringify({
                name: String(name || ""),
                payload: textPayload
            }));
        }
    };
    return true;
})();
""";

    /// <summary>
    /// The $$ raw string makes double braces the interpolation holes, so single braces in the
    /// inline script stay literal; relative asset links resolve under the token path.
    /// </summary>
    private static byte[] BuildViewerHtml(ILocalisationProvider localisation) {
        // Each label goes through PdfViewerMethods.Localise with its key and English fallback,
        // then is HTML-encoded before being placed into text or an attribute.
        string Translate(string key, string fallback) => WebUtility.HtmlEncode(PdfViewerMethods.Localise(localisation, key, fallback));
        return Encoding.UTF8.GetBytes($$"""
<!doctype html>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<link rel="stylesheet" href="pdfjs/pdf_viewer.css">
<link rel="stylesheet" href="viewer.css">
<nav id="toolbar" aria-label="{{Translate("Toolbar", "PDF toolbar")}}">
  <button id="previous" aria-label="{{Translate("PreviousPage", "Previous page")}}" disabled>{{Translate("Previous", "Previous")}}</button>
  <input id="page" type="number" min="1" aria-label="{{Translate("PageNumber", "Page number")}}" disabled>
  <span id="count"></span>
  <button id="next" disabled>{{Translate("Next", "Next")}}</button>
  <button id="out" aria-label="{{Translate("ZoomOut", "Zoom out")}}" disabled>−</button>
  <button id="in" aria-label="{{Translate("ZoomIn", "Zoom in")}}" disabled>+</button>
  <select id="mode" aria-label="{{Translate("ZoomMode", "Zoom mode")}}" disabled>
    <option value="0">{{Translate("Custom", "Custom")}}</option>
    <option value="1">{{Translate("FitWidth", "Fit width")}}</option>
    <option value="2">{{Translate("FitPage", "Fit page")}}</option>
  </select>
  <span id="scale"></span>
  <button id="save" disabled>{{Translate("SaveCopy", "Save Copy…")}}</button>
</nav>
<div id="status" role="status" data-loading-text="{{Translate("Loading", "Loading PDF…")}}"></div>
<div id="viewport" tabindex="0"><div id="pages" class="pdfViewer"></div></div>
<script>
document.addEventListener('contextmenu', event => {
  const target = event.target;
  if (target instanceof Element && (target.closest('#page') ||
      (target.closest('.textLayer') && window.getSelection()?.isCollapsed === false))) return;
  event.preventDefault();
});
{{HostBridgeScript}}
</script>
<script type="module" src="viewer.mjs"></script>
""");
    }

    internal static byte[] ReadAsset(string path) {
        // Paths containing ".." or a backslash are refused with null, which the caller turns into
        // 404.
        if (path.Contains("..", StringComparison.Ordinal) || path.Contains('\\')) return null;
        // For example "pdfjs/pdf_viewer.css" is looked up as "Telsaren.Pdf.pdfjs/pdf_viewer.css"
        // and mapped to the real resource name.
        if (!Assets.TryGetValue("Telsaren.Pdf." + path, out var name)) return null;
        using Stream stream = typeof(PdfViewerServer).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        using MemoryStream output = new();
        // The resource is read again on every request.
        stream.CopyTo(output);
        return output.ToArray();
    }

    private static async Task ReplyAsync(NetworkStream stream, int status, string type, byte[] body, CancellationToken token) {
        // Only 200 and 404 are produced here; Connection: close matches the
        // one-request-per-connection handling, and the policy allows inline scripts so the viewer
        // page's script block can run.
        byte[] header = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {type}\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n" +
            "Content-Security-Policy: default-src 'self'; script-src 'self' 'unsafe-inline' 'wasm-unsafe-eval'; worker-src 'self' blob:; style-src 'self' 'unsafe-inline'; " +
            "img-src 'self' data: blob:; font-src 'self' blob:; connect-src 'self'; frame-src 'none'; object-src 'none'; base-uri 'none'\r\n\r\n");
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
    }
    public void Dispose() {
        // A second call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelling ends the accept wait and, through the linked deadlines, every request still
        // in progress.
        _stop.Cancel();
        _listener.Stop();
        // With an empty document the document route cannot match, and state requests get an empty
        // body.
        Volatile.Write(ref _snapshot, new PdfViewerServer.Snapshot(0, [], []));
    }
}
