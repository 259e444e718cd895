/*
 * Routes each HTTP request of the web host through one ASP.NET Core middleware and then through
 * fixed endpoints. The middleware checks the Host header, turns the raw request target into a
 * canonical path and raw query stored in HttpContext.Items, and refuses methods other than GET and
 * HEAD on reserved paths. The endpoints serve the browser client, static and deployed assets,
 * PDFs, markdown images, audio, installation files and a WebSocket. Anything unmatched falls to
 * the application's WebRequestService, which receives a size-limited body and bounded copies of
 * the method, query, headers and cookies. The WebSocket path checks the origin, the protocol
 * version and admission readiness, reads one connect message, leases a session from
 * WebSessionRegistry, waits for it to start and hands the socket to WebSocketSession.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.Host.Web
{
    /// <summary>
    /// Per-request state lives only in HttpContext. The fields are fixed by the constructor, and
    /// only AdmissionReady can be replaced afterwards, so one router instance serves all requests.
    /// </summary>
    public sealed class WebRequestRouter
    {
        /// <summary>
        /// These two Items keys are written by the middleware in Map and read by
        /// DispatchToHandlerAsync. If either is missing, the handler sees "/" and an empty query.
        /// </summary>
        private const string CanonicalPathItem = "Telsaren.Web.CanonicalPath";
        private const string RawQueryItem = "Telsaren.Web.RawQuery";
        private const string CspBeforeConnect =
            "default-src 'none'; script-src 'self' 'wasm-unsafe-eval'; worker-src 'self'; " +
            "style-src 'self'; img-src 'self'; media-src 'self'; manifest-src 'self'; connect-src 'self'";
        /// <summary>
        /// This part begins with "; " because it must close the connect-src directive, whether or
        /// not a WebSocket source was inserted before it.
        /// </summary>
        private const string CspAfterConnect =
            "; font-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'; object-src 'none'";

        private readonly WebClientAssetProvider _assets;
        private readonly WebResourceCatalog _resources;
        private readonly WebHostOptions _options;
        private readonly WebSessionRegistry _sessions;
        private readonly CancellationToken _hostCancellation;
        /// <summary>
        /// Non-null exactly when options.IsIdeRun is set, because the constructor throws if no
        /// credential is supplied. Its cookie gates the index page, the WebSocket, canvas images,
        /// PDFs, markdown images and installation files.
        /// </summary>
        private readonly WebIdeLaunchAuthentication? _ideAuthentication;
        private readonly WebCanvasClientDeployment? _canvasClient;
        private readonly WebRequestService? _requestService;
        /// <summary>
        /// True only when a deployment is given, has no default page and has a request handler. In
        /// that mode the browser client routes are not mapped, remembered logins and installation
        /// are switched off, and fewer paths count as reserved.
        /// </summary>
        private readonly bool _serviceOnly;
        private readonly WebInstallationDeployment? _installation;
        /// <summary>
        /// Empty rather than null when there is no deployment, so ServeAudioAsync can search it
        /// without a null check.
        /// </summary>
        private readonly IReadOnlyList<WebAudioAssetDeployment> _audio;
        private readonly IReadOnlyList<WebImageAssetDeployment> _images;
        /// <summary>
        /// Null only in service-only mode with no deployed image assets. ServeMarkdownImageAsync
        /// answers 404 in that case.
        /// </summary>
        private readonly WebMarkdownImageFetcher? _markdownImages;
        /// <summary>
        /// Null in service-only mode. Every IsOwnCookie call uses ?., so null means no cookie is
        /// filtered out for remembered logins.
        /// </summary>
        private readonly WebRememberedLogins? _rememberedLogins;

        /// <summary>
        /// Only changes the reason text for a Capacity admission failure from "capacity" to
        /// "debug_single_session".
        /// </summary>
        public bool DebugSingleSession { get; init; }
        /// <summary>
        /// Receives diagnostic text that is never sent to the browser, such as startup faults with
        /// call stacks and startup timeouts.
        /// </summary>
        public Action<string>? PrivateErrorSink { get; init; }
        /// <summary>
        /// Checked for every WebSocket request before the socket is accepted. While it returns
        /// false, the client gets a 503 JSON error. The default always returns true.
        /// </summary>
        public Func<bool> AdmissionReady { get; set; } = () => true;

        /// <summary>
        /// The assets and sessions arguments are required only outside service-only mode. A
        /// service-only router may receive null for them, because the routes that use assets are
        /// not mapped and the PDF and markdown handlers test _sessions for null.
        /// </summary>
        public WebRequestRouter(
            WebClientAssetProvider assets,
            WebResourceCatalog resources,
            WebHostOptions options,
            WebSessionRegistry sessions,
            CancellationToken hostCancellation = default,
            Action<string>? registerSecret = null,
            WebDeploymentInput? deployment = null,
            WebRequestService? requestService = null)
        {
            _assets = assets;
            _resources = resources;
            _options = options;
            _sessions = sessions;
            _hostCancellation = hostCancellation;
            _requestService = requestService;
            // With a deployment whose DefaultPage is "   " and HasRequestHandler true, the router
            // is service-only. If DefaultPage is "index" or there is no deployment, it is not.
            _serviceOnly = deployment != null
                && string.IsNullOrWhiteSpace(deployment.DefaultPage)
                && deployment.HasRequestHandler;
            _rememberedLogins = _serviceOnly ? null : new WebRememberedLogins(options);
            if (!_serviceOnly)
            {
                // These checks follow the service-only decision because that decision sets whether
                // null is allowed here.
                ArgumentNullException.ThrowIfNull(assets);
                ArgumentNullException.ThrowIfNull(sessions);
            }
            _canvasClient = deployment?.CanvasClient;
            _installation = _serviceOnly ? null : deployment?.Installation;
            _audio = deployment?.AudioAssets ?? Array.Empty<WebAudioAssetDeployment>();
            _images = deployment?.ImageAssets ?? Array.Empty<WebImageAssetDeployment>();
            // The fetcher exists whenever the browser client is served, or when image assets are
            // deployed, even in service-only mode.
            _markdownImages = _images.Count > 0 || !_serviceOnly ? new WebMarkdownImageFetcher() : null;
            // An IDE run without options.LaunchCredential throws here, so no router exists in IDE
            // mode without launch authentication.
            _ideAuthentication = options.IsIdeRun
                ? new WebIdeLaunchAuthentication(
                    options.LaunchCredential
                        ?? throw new ArgumentException("IDE mode requires a launch credential.", nameof(options)))
                : null;
            // Passes the derived session credential to the caller's callback, if one is given.
            // Outside IDE runs the callback is never called.
            if (_ideAuthentication != null)
                registerSecret?.Invoke(_ideAuthentication.SessionCredential);
        }

        /// <summary>
        /// Registers the middleware before any endpoint, so the Host check, canonicalisation and
        /// method filtering apply to every request, including the fallback. Which endpoints are
        /// added depends on _serviceOnly and _installation as set by the constructor.
        /// </summary>
        public void Map(WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                // Runs before anything else reads the request. A missing or blank Host fails, and
                // when PublicUrl is set, a host or port that differs from it also fails.
                if (!HasValidHost(context.Request.Host))
                {
                    await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                        "Invalid Host header.", "text/plain; charset=utf-8");
                    return;
                }
                // In RemoteDebug mode the request scheme is overwritten with the public URL's
                // scheme. Later reads of IsHttps, the Secure flag on cookies, the ws/wss choice in
                // the CSP and origin checks then follow the public URL and not the local
                // connection.
                if (_options.Mode == WebHostMode.RemoteDebug)
                    context.Request.Scheme = _options.PublicUrl!.Scheme;
                // Prefers the server's raw request target, so the canonicaliser sees the text
                // before any decoding. It rebuilds the target from Path and QueryString only when
                // the feature gives nothing.
                var rawTarget = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
                if (string.IsNullOrEmpty(rawTarget))
                    rawTarget = (context.Request.Path.Value ?? "/") + context.Request.QueryString.Value;
                // A target the canonicaliser rejects gets a 400 before routing, so no endpoint or
                // handler ever sees it.
                if (!WebRequestPathCanonicaliser.TryCanonicaliseRawTarget(
                        rawTarget, out var canonicalPath, out var rawQueryString))
                {
                    await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                        "Invalid request target.", "text/plain; charset=utf-8");
                    return;
                }
                context.Items[CanonicalPathItem] = canonicalPath;
                context.Items[RawQueryItem] = rawQueryString;
                // A POST to the remembered-login exchange is the only exception that lets a method
                // other than GET or HEAD reach a reserved path.
                bool isRememberedLoginExchange = !_serviceOnly
                    && canonicalPath == "/__telsaren/remembered-login"
                    && HttpMethods.IsPost(context.Request.Method);
                // Reserved paths answer other methods with 405, an Allow header and no body. A
                // POST to /client.js gets 405. In service-only mode /client.js is not reserved, so
                // the same POST goes through routing to the fallback and the application handler.
                if (IsReservedPath(canonicalPath) && !isRememberedLoginExchange
                    && !HttpMethods.IsGet(context.Request.Method) &&
                    !HttpMethods.IsHead(context.Request.Method))
                {
                    SetSecurityHeaders(context.Response);
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    context.Response.Headers.Allow = "GET, HEAD";
                    return;
                }
                await next(context);
            });
            // Mapped in every mode. LaunchAsync itself answers 404 when this is not an IDE run.
            app.MapGet("/__telsaren/launch", context => LaunchAsync(context));
            if (!_serviceOnly)
            {
            app.MapGet("/", context => IndexAsync(context));
            app.MapGet("/client.css", context => ServeClientAssetAsync(context, "/client.css"));
            app.MapGet("/client.js", context => ServeClientAssetAsync(context, "/client.js"));
            app.MapGet("/client-empty-image.gif", context => EmptyImageAsync(context));
            app.MapGet("/system-symbols.json", context => ServeClientAssetAsync(context, "/system-symbols.json"));
            app.MapGet("/favicon.ico", context => NoFaviconAsync(context));
            // The catch-all parameter passes the remaining path, slashes included, to the asset
            // provider, which decides what it resolves to.
            app.MapGet("/Client/canvas/runtime/{**path}",
                (HttpContext context, string path) => ServeCanvasRuntimeAssetAsync(context, path));
            app.MapGet("/Client/canvas/{file}", (HttpContext context, string file) => ServeCanvasImageAsync(context, file));
            app.MapGet("/barcode/{name}", (HttpContext context, string name) => ServeBarcodeAssetAsync(context, name));
            app.MapGet("/pdfjs/{**path}", (HttpContext context, string path) => ServePdfjsAssetAsync(context, path));
            app.MapGet("/ws", context => WebSocketAsync(context));
            app.MapPost("/__telsaren/remembered-login", context => RememberedLoginExchangeAsync(context));
            // HEAD is accepted next to GET because ServeAudioAsync hands the reply to Results.File
            // with range processing.
            app.MapMethods("/audio/{digest}", new[] { HttpMethods.Get, HttpMethods.Head },
                (HttpContext context, string digest) => ServeAudioAsync(context, digest));
            }
            // Mapped in service-only mode too, so deployed resources stay reachable without the
            // browser client.
            app.MapGet("/resources/{**path}", (HttpContext context, string path) => ServeResourceAsync(context, path));
            if (!_serviceOnly && _installation != null)
            {
                app.MapMethods("/__telsaren/install/manifest.webmanifest",
                    new[] { HttpMethods.Get, HttpMethods.Head },
                    context => ServeInstallationManifestAsync(context));
                app.MapMethods("/__telsaren/install/{file}",
                    new[] { HttpMethods.Get, HttpMethods.Head },
                    (HttpContext context, string file) => ServeInstallationIconAsync(context, file));
            }
            // Mapped in both modes. ServePdfDocumentAsync answers 404 if no session registry was
            // supplied.
            app.MapMethods("/__telsaren/pdf/{documentId}", new[] { HttpMethods.Get, HttpMethods.Head },
                (HttpContext context, string documentId) => ServePdfDocumentAsync(context, documentId));
            // The imageId route value is bound as an int, so a non-numeric segment fails parameter
            // binding and never reaches ServeMarkdownImageAsync.
            app.MapMethods("/mdimg/{token}/{imageId}", new[] { HttpMethods.Get, HttpMethods.Head },
                (HttpContext context, string token, int imageId) => ServeMarkdownImageAsync(context, token, imageId));
            // Unknown GETs under /__telsaren end here as 404 and never reach the application
            // handler.
            app.MapGet("/__telsaren/{**path}", context => NotFoundAsync(context));
            // Unknown paths under /Client also end as 404 instead of reaching the application
            // handler.
            if (!_serviceOnly)
                app.MapGet("/Client/{**path}", context => NotFoundAsync(context));
            // Catches every request not matched above, including methods such as POST or PUT on
            // paths that are not reserved.
            app.MapFallback("{**path}", context => FallbackAsync(context));
        }

        /// <summary>
        /// With no request service, unmatched requests are plain 404s, whatever their method.
        /// </summary>
        private async Task FallbackAsync(HttpContext context)
        {
            if (_requestService == null)
            {
                await NotFoundAsync(context);
                return;
            }
            await DispatchToHandlerAsync(context);
        }

        /// <summary>
        /// The order is: read the bounded body, build the request snapshot, call the handler, then
        /// write its outcome. Each failure before the handler ends the request without calling it.
        /// </summary>
        private async Task DispatchToHandlerAsync(HttpContext context)
        {
            byte[] body;
            try
            {
                // ReadRequestBodyAsync signals an oversized body with InvalidOperationException,
                // which becomes 413. A disconnect during reading cancels the read, and nothing is
                // written back.
                body = await ReadRequestBodyAsync(context, _options.MaximumHandlerBodyBytes);
            }
            catch (InvalidOperationException)
            {
                await WriteTextAsync(context, StatusCodes.Status413PayloadTooLarge,
                    "The request body is too large.", "text/plain; charset=utf-8");
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Uses the canonical path and raw query stored by the middleware, not Request.Path, so
            // the handler sees the same target that the reserved-path check judged.
            if (!TryBuildRequestData(context, context.Items[CanonicalPathItem] as string ?? "/",
                    context.Items[RawQueryItem] as string ?? "", body, out var requestData))
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                    "Malformed request.", "text/plain; charset=utf-8");
                return;
            }

            // The null-forgiving operator relies on FallbackAsync, the only caller, having checked
            // _requestService.
            var outcome = await _requestService!.HandleAsync(requestData, context.RequestAborted);
            await WriteOutcomeAsync(context, outcome);
        }

        /// <summary>
        /// Copies the request into a WebRequestData while enforcing fixed limits. Any breach makes
        /// the whole method return false, which the caller turns into 400, instead of cutting the
        /// data short.
        /// </summary>
        private bool TryBuildRequestData(
            HttpContext context, string path, string rawQueryString, byte[] content,
            out WebRequestData? data)
        {
            data = null;
            var request = context.Request;
            // The method must be a non-empty HTTP token of at most 64 characters, and the
            // Content-Type header may have at most 8192 characters.
            if (!IsHttpToken(request.Method) || request.Method.Length > 64
                || (request.ContentType?.Length ?? 0) > 8192)
                return false;

            // Each value counts separately against the 256 limit, so "?a=1&a=2" adds two entries.
            // The 257th value, a key over 256 characters or a value over 8192 characters all fail
            // the request.
            var query = new List<KeyValuePair<string, string>>();
            foreach (var parameter in request.Query)
            {
                foreach (var value in parameter.Value)
                {
                    if (query.Count >= 256
                        || parameter.Key.Length > 256
                        || (value?.Length ?? 0) > 8192)
                        return false;
                    query.Add(new KeyValuePair<string, string>(parameter.Key, value ?? ""));
                }
            }

            // Cookie headers are skipped here and added back below after filtering, so host-owned
            // cookies never reach the handler through the raw headers.
            var rawHeaders = new List<KeyValuePair<string, string>>();
            foreach (var header in request.Headers)
            {
                if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var value in header.Value)
                {
                    if (rawHeaders.Count >= 128
                        || header.Key.Length > 256 || value?.Length > 8192)
                        return false;
                    rawHeaders.Add(new KeyValuePair<string, string>(header.Key, value ?? ""));
                }
            }
            if (!TryParseRequestCookies(request.Headers.Cookie, out var cookies, out var filteredCookieHeaders))
                return false;
            // The filtered Cookie lines share the 128-entry cap with all the other header values.
            foreach (var cookieHeader in filteredCookieHeaders)
            {
                if (rawHeaders.Count >= 128)
                    return false;
                rawHeaders.Add(new KeyValuePair<string, string>("Cookie", cookieHeader));
            }

            // The method is upper-cased, so "get" reaches the handler as "GET". A remote address
            // that cannot be read becomes an empty string.
            data = new WebRequestData(request.Method.ToUpperInvariant(), path, rawQueryString,
                query, rawHeaders, cookies, content, request.ContentType ?? "",
                context.Connection.RemoteIpAddress?.ToString() ?? "", request.IsHttps, context.RequestAborted);
            return true;
        }

        // Browsers may submit several Cookie header lines which ASP.NET exposes as separate values.
        // Retain the complete non-reserved jar as both decoded cookies and raw request headers.
        private bool TryParseRequestCookies(
            IEnumerable<string> cookieHeaders,
            out List<KeyValuePair<string, string>> cookies,
            out List<string> filteredHeaders)
        {
            // Each Cookie header is split on ';' with entries trimmed. Entries without '=' or with
            // an empty name are dropped without error. Kept raw pairs are joined again with "; ",
            // so the raw header lists the same cookies that were decoded. With "a=1; t=x; b",
            // where t is the IDE cookie, the decoded list is a=1 and the raw header is "a=1".
            cookies = new List<KeyValuePair<string, string>>();
            filteredHeaders = new List<string>();
            foreach (var rawHeader in cookieHeaders)
            {
                // One header line longer than 8192 characters fails the whole request, not just
                // that line.
                if (rawHeader.Length > 8192) return false;
                var retained = new List<string>();
                foreach (string rawPair in rawHeader.Split(
                    ';', StringSplitOptions.TrimEntries))
                {
                    int separator = rawPair.IndexOf('=');
                    // A separator at index 0 means an empty name, as in "=x". A separator of -1
                    // means there is no '=' at all.
                    if (separator <= 0) continue;
                    string name = rawPair[..separator].Trim();
                    string value = rawPair[(separator + 1)..].Trim();
                    // The IDE launch credential must not become an ordinary handler cookie and must
                    // not duplicate the trusted session cookie's raw header.
                    if (_ideAuthentication != null
                        && name.Equals(_ideAuthentication.CookieName, StringComparison.Ordinal))
                        continue;
                    // Cookies owned by remembered logins are also kept out of both the decoded
                    // list and the raw header.
                    if (_rememberedLogins?.IsOwnCookie(name) == true) continue;
                    // Both parts are percent-decoded before the limits apply: a decoded name of 1
                    // to 128 characters, a decoded value of at most 4096 characters and at most 64
                    // cookies in all. Any breach, or a part that cannot be decoded, fails the
                    // whole request.
                    if (!TryDecodeCookieComponent(name, out var decodedName)
                        || !TryDecodeCookieComponent(value, out var decodedValue)
                        || cookies.Count >= 64
                        || decodedName.Length is 0 or > 128
                        || decodedValue.Length > 4096)
                        return false;
                    cookies.Add(new KeyValuePair<string, string>(decodedName, decodedValue));
                    retained.Add(rawPair);
                }
                if (retained.Count > 0)
                    filteredHeaders.Add(string.Join("; ", retained));
            }
            return true;
        }

        /// <summary>
        /// Percent-decodes at the byte level: literal runs are encoded as UTF-8, each %XX adds one
        /// raw byte, and the result is decoded with the strict encoding. "caf%C3%A9" becomes
        /// "café", while "%FF" is not valid UTF-8 and makes the method return false.
        /// </summary>
        private static bool TryDecodeCookieComponent(string component, out string decoded)
        {
            decoded = "";
            // This size is always enough, because each three-character %XX escape adds only one
            // byte, fewer than the maximum that those characters could encode to.
            var bytes = new byte[StrictUtf8.GetMaxByteCount(component.Length)];
            int byteCount = 0, runStart = 0;
            try
            {
                for (int index = 0; index < component.Length; index++)
                {
                    // Needs two hex digits after '%'. "50%" and "%zz" keep their '%' as a literal
                    // character.
                    if (component[index] == '%' && index + 2 < component.Length
                        && TryHex(component[index + 1], out int high)
                        && TryHex(component[index + 2], out int low))
                    {
                        // Flushes the literal text since the last escape before writing the
                        // decoded byte, so the bytes stay in order.
                        byteCount += StrictUtf8.GetBytes(component.AsSpan(runStart, index - runStart), bytes.AsSpan(byteCount));
                        bytes[byteCount++] = (byte)((high << 4) | low);
                        index += 2;
                        // The next literal run starts just after the two hex digits that were
                        // consumed.
                        runStart = index + 1;
                    }
                }
                // Encodes the trailing literal run. A lone surrogate in any literal run raises
                // EncoderFallbackException and yields false.
                byteCount += StrictUtf8.GetBytes(component.AsSpan(runStart), bytes.AsSpan(byteCount));
                decoded = StrictUtf8.GetString(bytes, 0, byteCount);
                return true;
            }
            catch (EncoderFallbackException) { return false; }
            catch (DecoderFallbackException) { return false; }
        }

        private static bool TryHex(char character, out int value)
        {
            if (character is >= '0' and <= '9') { value = character - '0'; return true; }
            if (character is >= 'a' and <= 'f') { value = character - 'a' + 10; return true; }
            if (character is >= 'A' and <= 'F') { value = character - 'A' + 10; return true; }
            value = 0;
            return false;
        }

        /// <summary>
        /// The declared Content-Length is checked before any read. Actual bytes are then counted
        /// while reading, so a body without a length is capped too. With a limit of 1 MiB, a
        /// declared 2 MiB body throws at once, and an undeclared 1.5 MiB stream throws on the chunk
        /// that crosses 1 MiB.
        /// </summary>
        private static async Task<byte[]> ReadRequestBodyAsync(HttpContext context, int maximumBytes)
        {
            var request = context.Request;
            if (request.ContentLength > maximumBytes)
                throw new InvalidOperationException("The declared request body is too large.");
            // Only an explicit length of zero skips reading. A missing length still reads the
            // stream.
            if (request.ContentLength == 0) return Array.Empty<byte>();
            // The starting capacity is the declared length, or 4096 bytes when none is declared,
            // never more than the limit. The stream still grows if needed.
            using var buffer = new MemoryStream((int) Math.Min(request.ContentLength ?? 4096, maximumBytes));
            var chunk = new byte[16 * 1024];
            while (true)
            {
                // Reading uses RequestAborted, so a client disconnect ends here with
                // OperationCanceledException, which DispatchToHandlerAsync catches.
                int count = await request.Body.ReadAsync(chunk, context.RequestAborted);
                if (count == 0) break;
                if (buffer.Length + count > maximumBytes)
                    throw new InvalidOperationException("The request body is too large.");
                buffer.Write(chunk, 0, count);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Maps each handler outcome to one HTTP reply. Unhandled and unknown kinds both become
        /// 404, and ClientDisconnected writes nothing because no one is left to read it.
        /// </summary>
        private async Task WriteOutcomeAsync(HttpContext context, WebRequestOutcome outcome)
        {
            switch (outcome.Kind)
            {
                case WebRequestOutcomeKind.Response:
                    await WriteHandlerResponseAsync(context, outcome.Response!);
                    break;
                case WebRequestOutcomeKind.Unhandled:
                    await NotFoundAsync(context);
                    break;
                // Saturation and a missed deadline both answer 503 with Retry-After of one second.
                // Only the message text differs.
                case WebRequestOutcomeKind.Saturated:
                    SetSecurityHeaders(context.Response);
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    context.Response.Headers.RetryAfter = "1";
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync(
                        "The application is handling too many requests. Retry shortly.", Encoding.UTF8);
                    break;
                case WebRequestOutcomeKind.HandlerError:
                    await WriteTextAsync(context, StatusCodes.Status500InternalServerError,
                        "The application failed to complete the request.", "text/plain; charset=utf-8");
                    break;
                case WebRequestOutcomeKind.DeadlineExceeded:
                    SetSecurityHeaders(context.Response);
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    context.Response.Headers.RetryAfter = "1";
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync(
                        "The application did not complete the request in time.", Encoding.UTF8);
                    break;
                case WebRequestOutcomeKind.ClientDisconnected:
                    break;
                default:
                    await NotFoundAsync(context);
                    break;
            }
        }

        /// <summary>
        /// The security headers are set first and the handler's headers are appended after them,
        /// not in their place. Handler cookies are written with options built from the handler's
        /// own cookie fields.
        /// </summary>
        private async Task WriteHandlerResponseAsync(HttpContext context, WebResponseData response)
        {
            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = response.StatusCode;
            if (!string.IsNullOrEmpty(response.ContentType))
                context.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers)
                context.Response.Headers.Append(header.Key, header.Value);
            foreach (var cookie in response.Cookies)
            {
                // The handler cannot set a cookie that belongs to remembered logins. Such a cookie
                // is skipped without error.
                if (_rememberedLogins?.IsOwnCookie(cookie.Name) == true) continue;
                context.Response.Cookies.Append(cookie.Name, cookie.Value, CreateHandlerCookieOptions(cookie));
            }

            // HEAD, 204 and 304 replies send no body. For HEAD, Content-Length still reports the
            // size of the body the handler produced.
            bool hasNoBody = context.Request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                || response.StatusCode is StatusCodes.Status204NoContent
                    or StatusCodes.Status304NotModified;
            if (hasNoBody)
            {
                if (context.Request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
                    context.Response.ContentLength = response.Content.Length;
                return;
            }
            // An empty body sets Content-Length to 0 explicitly, so the reply is not left without
            // a length.
            if (response.Content.Length == 0)
            {
                context.Response.ContentLength = 0;
                return;
            }
            await context.Response.Body.WriteAsync(response.Content, context.RequestAborted);
        }

        /// <summary>
        /// An empty path becomes "/". A MaximumAgeSeconds of 0 leaves MaxAge unset. SameSite is
        /// compared case-sensitively, so only "Strict" and "None" pick those modes, and anything
        /// else, "strict" included, becomes Lax.
        /// </summary>
        private static CookieOptions CreateHandlerCookieOptions(WebResponseCookie cookie)
        {
            var options = new CookieOptions
            {
                Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path,
                Secure = cookie.Secure,
                HttpOnly = cookie.HttpOnly,
                IsEssential = true
            };
            if (!string.IsNullOrEmpty(cookie.Domain)) options.Domain = cookie.Domain;
            if (cookie.Expires != null) options.Expires = cookie.Expires.Value;
            if (cookie.MaximumAgeSeconds != 0)
                options.MaxAge = TimeSpan.FromSeconds(cookie.MaximumAgeSeconds);
            options.SameSite = cookie.SameSite switch
            {
                "Strict" => SameSiteMode.Strict,
                "None" => SameSiteMode.None,
                _ => SameSiteMode.Lax
            };
            return options;
        }

        /// <summary>
        /// Answers 204 with no body, so the browser gets an empty reply instead of a 404.
        /// </summary>
        private static Task NoFaviconAsync(HttpContext context)
        {
            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The asset provider alone decides which relative paths resolve. The year-long immutable
        /// Cache-Control must be set after SetSecurityHeaders, because that call assigns no-store.
        /// </summary>
        private async Task ServeCanvasRuntimeAssetAsync(HttpContext context, string relativePath)
        {
            if (!_assets.TryResolveCanvasRuntimeAsset(relativePath, out var resourcePath, out var contentType))
            {
                await NotFoundAsync(context);
                return;
            }
            SetSecurityHeaders(context.Response);
            context.Response.ContentType = contentType;
            context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            await context.Response.SendFileAsync(resourcePath, _hostCancellation);
        }

        /// <summary>
        /// Serves only the single deployed canvas client file, found by exact ordinal comparison
        /// with its deployed path, and only with a valid IDE session in IDE runs.
        /// </summary>
        private async Task ServeCanvasImageAsync(HttpContext context, string file)
        {
            if (_canvasClient == null
                || !string.Equals(_canvasClient.Path, "Client/canvas/" + file, StringComparison.Ordinal)
                || (_options.IsIdeRun && !HasValidIdeSession(context.Request)))
            {
                await NotFoundAsync(context);
                return;
            }
            // The request's file name becomes part of the path only after it has equalled the
            // deployed path exactly.
            var resourcePath = Path.Combine(_options.ResourceRoot, "Client", "canvas", file);
            // A file whose size differs from the deployed ByteLength is treated as absent and gets
            // 404.
            if (!File.Exists(resourcePath)
                || new FileInfo(resourcePath).Length != _canvasClient.ByteLength)
            {
                await NotFoundAsync(context);
                return;
            }
            SetSecurityHeaders(context.Response);
            context.Response.ContentType = "application/octet-stream";
            context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            await context.Response.SendFileAsync(resourcePath, _hostCancellation);
        }

        /// <summary>
        /// In IDE runs a query carrying token or credential is refused even with a valid session
        /// cookie. The credential must first be exchanged at /__telsaren/launch, which redirects to
        /// "/" without a query.
        /// </summary>
        private async Task IndexAsync(HttpContext context)
        {
            if (_options.IsIdeRun
                && (HasBrowserCredentialQuery(context.Request)
                    || !HasValidIdeSession(context.Request)))
            {
                await WriteTextAsync(context, StatusCodes.Status403Forbidden,
                    "403 Forbidden", "text/plain; charset=utf-8");
                return;
            }
            SetSecurityHeaders(context.Response);
            SetClientAssetCacheHeaders(context.Response.Headers);
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(_assets.RenderIndexHtml(_installation), Encoding.UTF8);
        }

        /// <summary>
        /// Trades the launch credential from the query for a session cookie. NewSession sets the
        /// cookie and redirects to "/", AuthenticatedRetry only redirects, and every other result
        /// gets 403.
        /// </summary>
        private async Task LaunchAsync(HttpContext context)
        {
            if (_ideAuthentication == null)
            {
                await NotFoundAsync(context);
                return;
            }
            var presented = context.Request.Query["credential"].ToString();
            var existing = context.Request.Cookies[_ideAuthentication.CookieName];
            var result = _ideAuthentication.TryExchange(presented, existing);
            if (result == WebIdeLaunchExchangeResult.NewSession)
            {
                SetSecurityHeaders(context.Response);
                context.Response.Cookies.Append(
                    _ideAuthentication.CookieName,
                    _ideAuthentication.SessionCredential,
                    CreateIdeCookieOptions(context.Request.IsHttps));
            }
            if (result is WebIdeLaunchExchangeResult.NewSession
                or WebIdeLaunchExchangeResult.AuthenticatedRetry)
            {
                // The NewSession branch already set the security headers before adding the cookie,
                // so only the retry branch sets them here.
                if (result == WebIdeLaunchExchangeResult.AuthenticatedRetry)
                    SetSecurityHeaders(context.Response);
                context.Response.Redirect("/");
            }
            else
                await WriteTextAsync(
                    context,
                    StatusCodes.Status403Forbidden,
                    "Launch unavailable.",
                    "text/plain; charset=utf-8");
        }

        /// <summary>
        /// Serves text content held by the asset provider for the listed paths, with no-cache so
        /// the browser revalidates on each load.
        /// </summary>
        private async Task ServeClientAssetAsync(HttpContext context, string path)
        {
            if (!_assets.IsClientAsset(path, out var contents, out var contentType))
            {
                await NotFoundAsync(context);
                return;
            }
            SetSecurityHeaders(context.Response);
            SetClientAssetCacheHeaders(context.Response.Headers);
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = contentType;
            await context.Response.WriteAsync(contents, Encoding.UTF8);
        }

        /// <summary>
        /// "no-cache" still lets the browser store the file but makes it check back before each
        /// use. It replaces the no-store assigned just before.
        /// </summary>
        private static void SetClientAssetCacheHeaders(IHeaderDictionary headers)
        {
            headers.CacheControl = "no-cache";
        }

        private async Task EmptyImageAsync(HttpContext context)
        {
            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "image/gif";
            await context.Response.Body.WriteAsync(_assets.EmptyImageBytes, _hostCancellation);
        }

        /// <summary>
        /// Every rejection before AcceptWebSocketAsync is a plain HTTP reply. The checks run in
        /// this order: not a WebSocket request (400), IDE authentication (403), Origin (403),
        /// protocol version (400), readiness (503 JSON), and credentials in the URL (400).
        /// </summary>
        private async Task WebSocketAsync(HttpContext context)
        {
            SetSecurityHeaders(context.Response);
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                    "This endpoint requires a WebSocket connection.", "text/plain; charset=utf-8");
                return;
            }
            if (_options.IsIdeRun
                && (HasBrowserCredentialQuery(context.Request)
                    || !HasValidIdeSession(context.Request)))
            {
                // Answers with the status only and no body.
                context.Response.StatusCode = 403;
                return;
            }
            // Validate the browser Origin before any connect message can be read;
            // WebSocket clients without Origin are rejected in both Web modes.
            if (!HasValidWebSocketOrigin(context))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            // The v query value must parse as an integer and equal 43. A missing, non-numeric or
            // different value gets a 400 that names the expected value.
            if (!int.TryParse(context.Request.Query["v"].ToString(), out int clientVersion)
                || clientVersion != 43)
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                    "Protocol version mismatch: expected 43.", "text/plain; charset=utf-8");
                return;
            }
            if (!AdmissionReady())
            {
                await WriteJsonAsync(context, StatusCodes.Status503ServiceUnavailable,
                    "The application is still preparing its runtime session.");
                return;
            }
            // Session identifiers and reconnect tickets are accepted only inside the connect
            // message. Their presence in the query is refused outright.
            if (context.Request.Query.ContainsKey("session") || context.Request.Query.ContainsKey("ticket"))
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                    "Logical-session credentials must not be placed in the request URL.",
                    "text/plain; charset=utf-8");
                return;
            }

            // After the accept, failures can only be reported as WebSocket messages and close
            // frames. ReceiveConnectAsync gives the client ten seconds to send its connect
            // message.
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var first = await ReceiveConnectAsync(socket, context.RequestAborted).ConfigureAwait(false);
            // A null result means ReceiveConnectAsync has already closed or disposed the socket.
            if (first == null) return;
            // The connect message supplies the session identifier, ticket and query string. The
            // callback attaches remembered-login state using this HTTP context. The null-forgiving
            // operator holds because /ws is mapped only outside service-only mode, where
            // _rememberedLogins exists.
            if (!_sessions.TryAcquire(first.SessionIdentifier, first.ReconnectTicket,
                    first.QueryString, out var lease, out var failure,
                    identity => _rememberedLogins!.Attach(identity, context)))
            {
                await SendAdmissionFailureAndCloseAsync(socket, failure).ConfigureAwait(false);
                return;
            }
            // The outer catch disposes the lease on any exception that escapes startup or
            // RunAsync, then rethrows it.
            try
            {
                // The startup deadline is not enforced while the session is paused at a
                // debugging breakpoint; unpaused startup keeps its deadline.
                Telsaren.VM.HostedWebExecutionResult startup;
                // Each pass starts a fresh wait of the full SessionStartupTimeout. A session
                // paused in the debugger can keep looping for as long as the request is alive.
                while (true)
                {
                    try
                    {
                        startup = await lease!.HostedSession.Started
                            .WaitAsync(_options.SessionStartupTimeout, context.RequestAborted)
                            .ConfigureAwait(false);
                        break;
                    }
                    catch (TimeoutException) when (
                        lease!.HostedSession.IsPausedForDebugging
                        && !context.RequestAborted.IsCancellationRequested)
                    {
                        continue;
                    }
                    catch (TimeoutException)
                    {
                        // An unpaused timeout forces the runtime to stop, reports it privately,
                        // ends the session context and releases the lease, and only then tells the
                        // client "startup_timeout".
                        lease!.HostedSession.RequestForcedStop();
                        PrivateErrorSink?.Invoke(
                            $"Web session startup exceeded the {_options.SessionStartupTimeout} deadline and was stopped.");
                        lease!.Context.End();
                        lease.Dispose();
                        await SendAdmissionFailureAndCloseAsync(
                            socket, WebSessionAdmissionFailure.StartupTimeout).ConfigureAwait(false);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // RequestAborted was cancelled, so the client went away during startup.
                        // The lease is released and the close reports host_stopping.
                        lease!.Dispose();
                        await SendAdmissionFailureAndCloseAsync(
                            socket, WebSessionAdmissionFailure.HostStopping).ConfigureAwait(false);
                        return;
                    }
                }
                // A runtime that halted or faulted during startup is never bound to a socket. The
                // ended message and the safe error are read before End and Dispose release the
                // session.
                if (startup.State is
                    Telsaren.VM.HostedWebExecutionState.Halted
                    or Telsaren.VM.HostedWebExecutionState.Faulted)
                {
                    var activeSession = lease!.HostedSession;
                    var runtime = activeSession.Runtime;
                    var endedMessage = runtime.SessionEndedMessage;
                    WebRuntimeError? startupError = null;
                    if (startup.State == Telsaren.VM.HostedWebExecutionState.Faulted)
                    {
                        startupError = runtime.SafeLastError();
                        // Full fault details, with the call stack when available, go only to the
                        // private sink. The client receives at most startupError's SafeMessage.
                        PrivateErrorSink?.Invoke(FormatStartupFault(startup, activeSession.Vm));
                    }
                    lease!.Context.End();
                    lease.Dispose();
                    if (startup.State == Telsaren.VM.HostedWebExecutionState.Faulted)
                    {
                        await SendAdmissionFailureAndCloseAsync(
                            socket, WebSessionAdmissionFailure.StartupFailed, startupError?.SafeMessage)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // A halt is reported as a normal shutdown with the runtime's ended
                        // message, not as an admission failure.
                        await SendSessionEndedAndCloseAsync(socket, endedMessage).ConfigureAwait(false);
                    }
                    return;
                }

                // Disposing the lease is handed to the session as its callback, and Touch is
                // passed as a separate callback. Bind runs before RunAsync, so the lease knows its
                // socket before any traffic flows.
                var accepted = new WebSocketSession(
                    socket,
                    lease!.HostedSession.Runtime,
                    _options.Mode,
                    lease.Dispose,
                    _hostCancellation,
                    lease.Identifier,
                    lease.ReconnectTicket,
                    lease.Touch);
                lease.Bind(accepted);
                await accepted.RunAsync();
            }
            catch
            {
                lease!.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Unknown names give 404. No Cache-Control is set after SetSecurityHeaders, so the
        /// no-store it assigns stays in place.
        /// </summary>
        private async Task ServeBarcodeAssetAsync(HttpContext context, string name)
        {
            if (!_assets.TryGetBarcodeAsset(name, out var contents, out var contentType))
            {
                await NotFoundAsync(context);
                return;
            }
            SetSecurityHeaders(context.Response);
            context.Response.ContentType = contentType;
            await context.Response.Body.WriteAsync(contents, _hostCancellation);
        }

        /// <summary>
        /// Like the canvas runtime assets, these PDF viewer files are resolved by the asset
        /// provider and cached as immutable for a year.
        /// </summary>
        private async Task ServePdfjsAssetAsync(HttpContext context, string relativePath)
        {
            if (!_assets.TryResolvePdfjsAsset(relativePath, out var resourcePath, out var contentType))
            {
                await NotFoundAsync(context);
                return;
            }
            SetSecurityHeaders(context.Response);
            context.Response.ContentType = contentType;
            context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            await context.Response.SendFileAsync(resourcePath, _hostCancellation);
        }

        /// <summary>
        /// The checks run in this order: identifier format, IDE authentication, capability header,
        /// then the runtime's own lookup. Each failure gives the same 404. Double quotes are
        /// removed from the file name, so a"b.pdf is sent as ab.pdf.
        /// </summary>
        private Task ServePdfDocumentAsync(HttpContext context, string documentId)
        {
            SetSecurityHeaders(context.Response);
            context.Response.Headers.CacheControl = "no-store";
            if (_sessions == null || !IsPdfDocumentIdentifier(documentId))
                return NotFoundAsync(context);
            // A credential in the query gives 404 here, unlike the 403 that the index page and
            // WebSocket give.
            if (_options.IsIdeRun && (HasCredentialQuery(context.Request) || !HasValidIdeSession(context.Request)))
                return NotFoundAsync(context);
            var capability = context.Request.Headers["X-Telsaren-Pdf-Capability"].ToString();
            if (_sessions.TryGetByPdfCapability(capability, out var session)
                && session!.Runtime.TryServePdfDocument(documentId, out var pdf))
            {
                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.ContentType = "application/pdf";
                context.Response.ContentLength = pdf!.Bytes.Length;
                context.Response.Headers.ContentDisposition =
                    "attachment; filename=\"" + pdf.FileName.Replace("\"", "") + "\"";
                return HttpMethods.IsHead(context.Request.Method)
                    ? Task.CompletedTask
                    : context.Response.Body.WriteAsync(pdf.Bytes, _hostCancellation).AsTask();
            }
            return NotFoundAsync(context);
        }

        /// <summary>
        /// Requires exactly 32 lowercase hex characters. Upper case fails. The same format check is
        /// applied to markdown image tokens.
        /// </summary>
        private static bool IsPdfDocumentIdentifier(string? documentId)
            => documentId != null && documentId.Length == 32
                && documentId.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Finds the session by token, then the image by token and id in that session's runtime,
        /// and resolves its bytes through the fetcher. Each failed step gives 404.
        /// </summary>
        private async Task ServeMarkdownImageAsync(HttpContext context, string token, int imageId)
        {
            SetSecurityHeaders(context.Response);
            if (_sessions == null || _markdownImages == null || !IsPdfDocumentIdentifier(token))
            {
                await NotFoundAsync(context);
                return;
            }
            if (_options.IsIdeRun && (HasCredentialQuery(context.Request)
                || !HasValidIdeSession(context.Request)))
            {
                await NotFoundAsync(context);
                return;
            }
            if (!_sessions.TryGetByMarkdownImageToken(token, out var session)
                || !session!.Runtime.TryGetMarkdownImage(token, imageId, out var image, out var cacheProfile)
                || image == null)
            {
                await NotFoundAsync(context);
                return;
            }
            // The fetcher receives the runtime's cache profile, the resource root and the deployed
            // image list, and returns null for anything it will not serve.
            var resolved = await _markdownImages.TryResolveAsync(
                image, cacheProfile, _resources.ResourceRoot, _images, _hostCancellation);
            if (resolved == null)
            {
                await NotFoundAsync(context);
                return;
            }
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = resolved.Value.MimeType;
            context.Response.ContentLength = resolved.Value.Bytes.Length;
            // For HEAD the status, type and length are already set, so only the body is left out.
            if (HttpMethods.IsHead(context.Request.Method)) return;
            await context.Response.Body.WriteAsync(resolved.Value.Bytes, _hostCancellation);
        }

        /// <summary>
        /// The digest must equal a deployed asset's Sha256 exactly, case included, and that asset
        /// must resolve to an existing file. Otherwise the reply is a bare 404 with no body.
        /// </summary>
        private async Task ServeAudioAsync(HttpContext context, string digest)
        {
            SetSecurityHeaders(context.Response);
            var asset = _audio.FirstOrDefault(asset => asset.Sha256 == digest);
            if (asset == null || !_resources.TryResolve(asset.Path, out var filePath, out _)
                || !File.Exists(filePath))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // Results.File with range processing answers Range requests, so clients can seek
            // within the audio file.
            await Results.File(filePath, asset.MimeType, enableRangeProcessing: true).ExecuteAsync(context);
        }

        /// <summary>
        /// For HEAD, Content-Length is the UTF-8 byte count of the same rendered JSON that a GET
        /// would send.
        /// </summary>
        private async Task ServeInstallationManifestAsync(HttpContext context)
        {
            SetSecurityHeaders(context.Response);
            if (_installation == null
                || (_options.IsIdeRun && !HasValidIdeSession(context.Request)))
            {
                await NotFoundAsync(context);
                return;
            }
            string json = WebInstallationManifest.Render(_installation);
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "application/manifest+json";
            if (HttpMethods.IsHead(context.Request.Method))
            {
                context.Response.ContentLength = Encoding.UTF8.GetByteCount(json);
                return;
            }
            await context.Response.WriteAsync(json, Encoding.UTF8);
        }

        /// <summary>
        /// The first deployed icon whose file name equals the request matches. The file's size must
        /// equal the deployed ByteLength, and the reply is always sent as image/png.
        /// </summary>
        private async Task ServeInstallationIconAsync(HttpContext context, string file)
        {
            SetSecurityHeaders(context.Response);
            if (_installation == null
                || (_options.IsIdeRun && !HasValidIdeSession(context.Request)))
            {
                await NotFoundAsync(context);
                return;
            }
            // Accept only an exact deployed public icon filename. Do not construct a path from
            // the request or fall back to a sibling resource.
            var icon = _installation.AllIcons.FirstOrDefault(candidate =>
                string.Equals(Path.GetFileName(candidate.Path), file, StringComparison.Ordinal));
            if (icon == null || !_resources.TryResolve(icon.Path, out var filePath, out _))
            {
                await NotFoundAsync(context);
                return;
            }
            var info = new FileInfo(filePath);
            if (!info.Exists || info.Length != icon.ByteLength)
            {
                await NotFoundAsync(context);
                return;
            }
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "image/png";
            context.Response.ContentLength = icon.ByteLength;
            context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            if (HttpMethods.IsHead(context.Request.Method)) return;
            await context.Response.SendFileAsync(filePath, _hostCancellation);
        }

        /// <summary>
        /// A path the catalogue will not resolve gets a 400 with a message. A resolved path with no
        /// file gets a bare 404 with no body.
        /// </summary>
        private async Task ServeResourceAsync(HttpContext context, string path)
        {
            SetSecurityHeaders(context.Response);
            if (!_resources.TryResolve(path, out var filePath, out var relative))
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest,
                    "Unsafe or undeployed resource path.", "text/plain; charset=utf-8");
                return;
            }
            if (!File.Exists(filePath))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // The content type comes from the catalogue-relative path, not from the request text.
            context.Response.ContentType = WebResourceCatalog.ContentTypeFor(relative);
            context.Response.ContentLength = new FileInfo(filePath).Length;
            await context.Response.SendFileAsync(filePath, default);
        }

        /// <summary>
        /// Uses the same Origin rule as the WebSocket, plus the IDE session in IDE runs. The
        /// null-forgiving operator holds because this route is mapped only outside service-only
        /// mode.
        /// </summary>
        private Task RememberedLoginExchangeAsync(HttpContext context)
        {
            if (!HasValidWebSocketOrigin(context)
                || (_options.IsIdeRun && !HasValidIdeSession(context.Request)))
            {
                SetSecurityHeaders(context.Response);
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            }
            return _rememberedLogins!.ExchangeAsync(context);
        }

        /// <summary>
        /// Returns false outside IDE runs, which is why every caller also tests _options.IsIdeRun
        /// first.
        /// </summary>
        private bool HasValidIdeSession(HttpRequest request)
            => _ideAuthentication != null && _ideAuthentication.IsAuthenticated(
                request.Cookies[_ideAuthentication.CookieName]);

        private static bool HasCredentialQuery(HttpRequest request)
            => request.Query.ContainsKey("credential");

        /// <summary>
        /// Index and WebSocket requests also refuse a token query parameter. PDF and markdown image
        /// requests check only for credential.
        /// </summary>
        private static bool HasBrowserCredentialQuery(HttpRequest request)
            => request.Query.ContainsKey("token") || HasCredentialQuery(request);

        /// <summary>
        /// Matching ignores case except for "/". "/CLIENT.JS" is reserved, and so is "/resources"
        /// without a trailing slash. In service-only mode only the /__telsaren and /resources trees
        /// are reserved.
        /// </summary>
        private bool IsReservedPath(string path)
        {
            if (!_serviceOnly && path.StartsWith("/audio/", StringComparison.OrdinalIgnoreCase))
                return true;
            if (path.Equals("/__telsaren", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/__telsaren/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/resources", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase))
                return true;
            if (_serviceOnly) return false;
            return path == "/" || path.Equals("/client.css", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/client.js", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/ws", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/system-symbols.json", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/barcode", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/barcode/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/Client", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/Client/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts only the token characters of HTTP method syntax, so "GET " with a trailing space
        /// or an empty method returns false.
        /// </summary>
        private static bool IsHttpToken(string value)
            => value.Length > 0 && value.All(character => character is
                >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or
                '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or '^' or '_' or '`' or '|' or '~');

        /// <summary>
        /// Without a public URL any non-blank Host is accepted. With one, the host must match
        /// ignoring case, and a missing port counts as the scheme's default port.
        /// </summary>
        private bool HasValidHost(HostString requestHost)
        {
            if (!requestHost.HasValue || string.IsNullOrWhiteSpace(requestHost.Host))
                return false;
            return _options.PublicUrl == null
                || HostsMatch(requestHost.Host, requestHost.Port, _options.PublicUrl);
        }

        private bool HasValidWebSocketOrigin(HttpContext context)
        {
            if (context.Request.Headers.Origin.Count != 1
                || !TryParseOrigin(context.Request.Headers.Origin[0]!, out var origin))
                return false;
            if (_options.PublicUrl != null)
            {
                return OriginsMatch(origin, _options.PublicUrl)
                    && HostsMatch(context.Request.Host.Host, context.Request.Host.Port, _options.PublicUrl);
            }
            return string.Equals(origin.Scheme, context.Request.Scheme, StringComparison.OrdinalIgnoreCase)
                && HostsMatch(context.Request.Host.Host, context.Request.Host.Port, origin);
        }

        /// <summary>
        /// Rejects any origin text containing a comma, any scheme other than http or https, a path
        /// other than empty or "/", a query, a fragment, user info or a blank host. The literal
        /// "null" origin is not an absolute URI, so it fails as well.
        /// </summary>
        private static bool TryParseOrigin(string text, out Uri origin)
        {
            origin = null!;
            if (string.IsNullOrWhiteSpace(text) || text.Contains(',', StringComparison.Ordinal)
                || !Uri.TryCreate(text, UriKind.Absolute, out var parsed)
                || parsed.Scheme is not ("http" or "https")
                || parsed.AbsolutePath is not ("" or "/") || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment) || !string.IsNullOrEmpty(parsed.UserInfo)
                || string.IsNullOrWhiteSpace(parsed.Host))
                return false;
            origin = parsed;
            return true;
        }

        private static bool OriginsMatch(Uri left, Uri right)
            => string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
                && left.Port == right.Port;

        private static bool HostsMatch(string host, int? port, Uri expected)
            => string.Equals(host, expected.Host, StringComparison.OrdinalIgnoreCase)
                && (port ?? DefaultPort(expected.Scheme)) == expected.Port;

        private static int DefaultPort(string scheme)
            => string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase) ? 443 : 80;

        /// <summary>
        /// One ten-second budget, linked to the request, covers every frame of the first message. A
        /// non-text frame or more than 64 KiB in total closes the socket with a policy or size
        /// status. Cancellation or a socket error disposes the socket without a close handshake.
        /// Every failure returns null.
        /// </summary>
        private static async Task<WebConnectMessage?> ReceiveConnectAsync(
            WebSocket socket, CancellationToken requestCancellation)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(requestCancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, timeout.Token).ConfigureAwait(false);
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        await CloseAdmissionSocketAsync(socket, WebSocketCloseStatus.PolicyViolation,
                            "A connect message is required.").ConfigureAwait(false);
                        return null;
                    }
                    // The size is checked before each frame is appended, so the buffer never holds
                    // more than 64 KiB.
                    if (message.Length + result.Count > 64 * 1024)
                    {
                        await CloseAdmissionSocketAsync(socket, WebSocketCloseStatus.MessageTooBig,
                            "The connect message exceeded the size limit.").ConfigureAwait(false);
                        return null;
                    }
                    message.Write(buffer, 0,
                        result.Count);
                    if (result.EndOfMessage) break;
                }
                // GetBuffer avoids a copy, and the count is taken from Length because the buffer
                // may be larger than the data. Encoding.UTF8 replaces invalid bytes instead of
                // throwing.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, checked((int)message.Length));
                if (WebProtocolSerializer.TryParseClientMessage(text, out var parsed, out _))
                {
                    // Text that parses as some other client message type falls through and is
                    // treated like unparseable text.
                    if (parsed is WebConnectMessage connect) return connect;
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
            {
                socket.Dispose();
                return null;
            }
            await CloseAdmissionSocketAsync(socket, WebSocketCloseStatus.PolicyViolation,
                "The first message must be a valid connect request.").ConfigureAwait(false);
            return null;
        }

        private async Task SendAdmissionFailureAndCloseAsync(
            WebSocket socket, WebSessionAdmissionFailure failure,
            string? safeMessage = null)
        {
            // AlreadyConnected is the only failure sent as "session busy", with the value 250.
            // Every other failure becomes a rejection with a reason string, and any failure not
            // listed maps to "host_stopping". Only StartupFailed carries the safe message.
            string message = failure switch
            {
                WebSessionAdmissionFailure.AlreadyConnected =>
                    WebProtocolSerializer.SerializeSessionBusy(250),
                _ => WebProtocolSerializer.SerializeSessionRejected(failure switch
                {
                    WebSessionAdmissionFailure.InvalidCredentials => "invalid",
                    WebSessionAdmissionFailure.ExpiredCredentials => "expired",
                    WebSessionAdmissionFailure.Capacity => DebugSingleSession
                        ? "debug_single_session" : "capacity",
                    WebSessionAdmissionFailure.StartupFailed => "startup_failed",
                    WebSessionAdmissionFailure.StartupTimeout => "startup_timeout",
                    _ => "host_stopping"
                }, failure == WebSessionAdmissionFailure.StartupFailed ? safeMessage : null)
            };
            try
            {
                // The send is not tied to any request token. A failed send is ignored, and the
                // close below is still attempted.
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text,
                    true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { /* The socket is already unusable; observable close is enough. */ }
            await CloseAdmissionSocketAsync(socket, WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
        }

        private static async Task SendSessionEndedAndCloseAsync(WebSocket socket, string endedMessage)
        {
            string message = WebProtocolSerializer.SerializeShutdown(endedMessage);
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text,
                    true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { /* The socket is already unusable; close is still observable. */ }
            await CloseAdmissionSocketAsync(socket, WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
        }

        // Formats a startup fault for the private error sink, with the source call stack when available.
        private static string FormatStartupFault(
            Telsaren.VM.HostedWebExecutionResult startup, Telsaren.VM.VM vm)
        {
            // A call stack is added only when the VM's last error is the very same object as the
            // startup error. Frames without a file or with a line of 0 or less are left out.
            var error = startup.Error;
            if (error == null)
                return "Web session startup failed without a retained runtime error.";
            var lines = new List<string> { $"Web session startup fault: {error}" };
            if (ReferenceEquals(vm.LastError, error))
            {
                var frames = vm.LastErrorCallStack
                    ?.Where(frame => !string.IsNullOrWhiteSpace(frame.Location.File)
                        && frame.Location.Line > 0)
                    .ToList();
                if (frames is { Count: > 0 })
                {
                    lines.Add("Call stack:");
                    lines.AddRange(frames.Select(frame =>
                        $"  at {frame.Name} ({frame.Location.File}:{frame.Location.Line})"));
                }
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The close waits at most two seconds on its own token, whatever the state of the request.
        /// </summary>
        private static async Task CloseAdmissionSocketAsync(
            WebSocket socket, WebSocketCloseStatus status, string description = "")
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await socket.CloseAsync(status, description, cancellation.Token).ConfigureAwait(false);
        }

        private static Task WriteJsonAsync(HttpContext context, int status, string message)
        {
            // Sends the message as {"error": message}, with JSON escaping done by the serializer.
            var payload = JsonSerializer.Serialize(new { error = message });

            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(payload, Encoding.UTF8);
        }

        private static Task WriteTextAsync(HttpContext context, int status, string message, string contentType)
        {
            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            return context.Response.WriteAsync(message, Encoding.UTF8);
        }

        /// <summary>
        /// The body is plain text but no content type is set.
        /// </summary>
        private static Task NotFoundAsync(HttpContext context)
        {
            SetSecurityHeaders(context.Response);
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return context.Response.WriteAsync("Not found.", Encoding.UTF8);
        }

        /// <summary>
        /// Cache-Control is assigned, replacing any earlier value, while the other headers are
        /// appended. Code that wants caching must set Cache-Control after this call.
        /// </summary>
        internal static void SetSecurityHeaders(HttpResponse response)
        {
            response.Headers.CacheControl = "no-store";
            response.Headers.Append("X-Content-Type-Options", "nosniff");
            response.Headers.Append("X-Frame-Options", "DENY");
            response.Headers.Append("Referrer-Policy", "no-referrer");
            var request = response.HttpContext.Request;
            string webSocketSource = ValidCspHost(request.Host)
                ? $" {(request.IsHttps ? "wss" : "ws")}://{request.Host.ToUriComponent()}"
                : "";
            response.Headers.Append("Content-Security-Policy",
                CspBeforeConnect + webSocketSource + CspAfterConnect);
        }

        /// <summary>
        /// A Host with no port passes, because a null port matches neither limit of the pattern. An
        /// explicit port must lie between 1 and 65535, and the host name must be one that
        /// Uri.CheckHostName recognises.
        /// </summary>
        private static bool ValidCspHost(HostString host)
            => host.HasValue && Uri.CheckHostName(host.Host) != UriHostNameType.Unknown
                && host.Port is not (<= 0 or > 65535);

        /// <summary>
        /// The IDE cookie is HttpOnly and SameSite Strict for the whole site, and is marked Secure
        /// only when the request came over HTTPS.
        /// </summary>
        internal static CookieOptions CreateIdeCookieOptions(bool isHttps)
            => new()
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                Secure = isHttps,
                IsEssential = true
            };

        /// <summary>
        /// No byte order mark, and invalid input throws instead of being replaced.
        /// TryDecodeCookieComponent depends on those exceptions to reject malformed cookies.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    }
}
