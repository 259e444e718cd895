/*
 * Implements the native side of the URLConnection script class. Registered callbacks keep
 * per-instance request settings (headers, body slots, busy flag, current cancellation source) in a
 * weak table keyed by the script object, and three send paths use them. The synchronous path
 * blocks the calling execution on the shared HttpClient. The event path runs the request on the
 * thread pool and posts ContentReceived or Error back to the owning execution, while the task path
 * returns a script Task that is completed through a native operation. Every path builds the
 * request from stored state, follows redirects manually under one absolute deadline, lets an
 * optional script filter approve the response headers within its own budget, reads the body with a
 * size cap, and turns .NET exceptions into Network runtime errors that carry a numeric code and
 * the URL.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Native implementations for the URLConnection stdlib class.
/// HTTP(S) client powered by System.Net.Http.HttpClient.
/// Supports synchronous/async sends, redirect handling, timeouts,
/// body encoding (text + binary + multipart form), and typed exceptions.
/// </summary>
static partial class URLConnectionMethods
{
    // Shared HttpClient backed by SocketsHttpHandler. A reusable HttpClient
    // instance avoids DNS re-lookups and TCP handshakes for every request;
    // the handler's PooledConnectionLifetime ensures connections are
    // periodically re-established so DNS changes are eventually picked up.
    //
    // The HttpClient must not own a client-level Timeout because one httpsend
    // invocation may send multiple redirect requests. Each operation owns an
    // absolute deadline spanning all redirects and their body reads; request
    // headers/content and response filter callbacks remain included.
    private static HttpClient CreateSharedClient() => new(new SocketsHttpHandler
    {
        // Sockets pooling is enabled by default and PooledConnectionLifetime bounds it.
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        AutomaticDecompression = DecompressionMethods.All,
        AllowAutoRedirect = false,
        // Do not buffer up to one window of unauthorized bytes when a response filter rejects headers.
        MaxResponseDrainSize = 0,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Separate budget for the response filter's decision, linked to the operation deadline so
    /// whichever expires first wins; a filter that stalls past it is reported as a timeout, not as
    /// a rejection.
    /// </summary>
    private static readonly TimeSpan ResponseDecisionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Created once at type initialization and shared by every URLConnection instance and every
    /// send path, so per-request settings live on each HttpRequestMessage and on linked
    /// cancellation sources, never on the client.
    /// </summary>
    private static readonly HttpClient SharedClient = CreateSharedClient();

    /// <summary>
    /// Name of the instance field holding the filter callback; SetResponseFilter writes it and each
    /// send reads it at start, with Nothing meaning no filter.
    /// </summary>
    private const string ResponseFilterField = "$responseFilter";

    /// <summary>
    /// These values are cast to int and stored in the Code field of NetworkException payloads and
    /// runtime errors, so script code compares against exactly these numbers and renumbering
    /// changes what scripts see.
    /// </summary>
    internal enum NetworkErrorCode
    {
        ConnectionFailed = 0,
        Timeout = 1,
        DNSResolutionFailed = 2,
        SSLError = 3,
        RequestAborted = 4,
        InvalidURL = 5,
        TooManyRedirects = 6,
        RequestInProgress = 7,
        ResponseTooLarge = 8,
        ResponseRejected = 9,
    }

    /// <summary>
    /// Private exception types let ClassifyException and MapException tell a size-cap breach and a
    /// filter rejection apart from ordinary I/O failures.
    /// </summary>
    private sealed class ResponseTooLargeException(long maximum)
        : IOException($"Response body exceeds MaximumDownloadBytes ({maximum} bytes after decompression).");
    private sealed class ResponseRejectedException()
        : IOException("Response rejected by the response filter.");

    /// <summary>
    /// Per-instance state keyed by the script object; the weak table lets the state be collected
    /// together with its instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, URLConnectionState> StateTable = new();

    /// <summary>
    /// Registers all native implementations onto the VM.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    /// <summary>
    /// In every handler here args[0] is treated as the receiving URLConnection instance, so the
    /// script's own arguments start at args[1].
    /// </summary>
    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("URLConnection", "Constructor", 0, static (execution, args) =>
        {
            // AddOrUpdate replaces any earlier state if the constructor runs again; the state
            // keeps the execution's resource scope, which the async paths use to post callbacks
            // back to the owning execution.
            StateTable.AddOrUpdate(args[0].AsObject, new URLConnectionState(NativeResourceScope.For(execution)));
            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("URLConnection", "IsBusy", static (_, args) =>
        {
            var state = GetState(args);
            // Only the event-based send path sets IsBusy in this class; the synchronous and task
            // paths leave it untouched.
            return Value.Bool(state.IsBusy);
        });

        vm.RegisterNativeMethod("URLConnection", "SetResponseFilter", 1, static (_, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            // Stored as an ordinary field rather than in URLConnectionState; passing Nothing turns
            // filtering off, and a request already in flight keeps the filter it read when it
            // started.
            instance.SetField(ResponseFilterField, args[1]);
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "SendSync", 2, static (vm2, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            // Returns the HTTPResponse value directly; args[2] is either a plain address or an
            // HTTPRequest object, and for the latter the path and query are sent without
            // canonicalization.
            return ExecuteSendSync(
                vm2,
                instance,
                state,
                args[1].AsString,
                RequestAddress(args[2]),
                IsHTTPRequest(args[2]));
        });

        vm.RegisterNativeMethod("URLConnection", "Send", 2, static (owner, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            // This overload refuses a second concurrent request: it raises the Error event with
            // RequestInProgress and also throws, so the script sees the failure whether it handles
            // the event or the error.
            if (state.IsBusy)
            {
                var message = "URLConnection is busy";
                FireErrorEvent(owner, instance,
                    NetworkErrorCode.RequestInProgress, message, "");
                throw new RuntimeError(message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.Network);
            }

            ExecuteSendAsync(
                owner,
                instance,
                state,
                args[1].AsString,
                RequestAddress(args[2]),
                IsHTTPRequest(args[2]));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "SetRequestContent", 2, static (vm2, args) =>
        {
            var state = GetState(args);
            var mimeType = args[2].AsString;
            // The two-argument form converts the body through URLMethods.RequestBody and records
            // an explicit MIME type; every setter clears the other body slots because BuildRequest
            // picks multipart first, then bytes, then text.
            state.RequestBodyContent = URLMethods.RequestBody(args[1]);
            state.RequestBodyBytes = null;
            state.RequestBodyMimeType = mimeType;
            state.MultipartForm = null;
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "SetRequestContent", 1, static (vm2, args) =>
        {
            var state = GetState(args);
            var strVal = args[1].AsString;

            // Text body with no MIME type, so StringContent applies its own default content type.
            state.RequestBodyContent = strVal;
            state.RequestBodyBytes = null;
            state.RequestBodyMimeType = null;
            state.MultipartForm = null;
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "ClearRequestContent", 0, static (_, args) =>
        {
            var state = GetState(args);
            // Resets all four body slots, so BuildRequest attaches no content at all.
            state.RequestBodyContent = null;
            state.RequestBodyBytes = null;
            state.RequestBodyMimeType = null;
            state.MultipartForm = null;
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "RequestHeader", 1, static (vm2, args) =>
        {
            var state = GetState(args);
            var name = args[1].AsString;

            // The one-argument overload removes the header and reports whether it was present; the
            // two-argument overload below sets or replaces it.
            if (state.RequestHeaders.Remove(name))
                return Value.True;
            return Value.False;
        });

        vm.RegisterNativeMethod("URLConnection", "RequestHeader", 2, static (vm2, args) =>
        {
            var state = GetState(args);
            var name = args[1].AsString;
            var value = args[2].AsString;

            // The indexer replaces any existing value, so each name holds a single value.
            state.RequestHeaders[name] = value;
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "ClearRequestHeaders", 0, static (_, args) =>
        {
            var state = GetState(args);
            state.RequestHeaders.Clear();
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "SendAsync", 2, static (vm2, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            // If another request is still in flight, ExecuteSendAsync replaces CurrentCts, so the
            // earlier request's completion callback finds a different source and delivers no
            // event.
            ExecuteSendAsync(
                vm2,
                instance,
                state,
                args[1].AsString,
                RequestAddress(args[2]),
                IsHTTPRequest(args[2]));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("URLConnection", "SendAsync", 3, static (vm2, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            // Drops the receiver, leaving method, address and cancellation token at indices 0 to
            // 2.
            var sendArgs = args[1..];
            return ExecuteSendAsyncTask(
                vm2,
                instance,
                state,
                sendArgs[0].AsString,
                RequestAddress(sendArgs[1]),
                vm2.GetCancellationToken(sendArgs[2]),
                IsHTTPRequest(sendArgs[1]));
        });

        vm.RegisterNativeMethod("URLConnection", "Disconnect", 0, static (_, args) =>
        {
            // Acts on the state's current request, which only the event-based path records through
            // CurrentCts; task sends are cancelled through the token passed to SendAsync.
            GetState(args).CancelCurrentRequest();
            return Value.NothingValue;
        });
    }

    private static string RequestAddress(Value value) => URLMethods.RequestAddress(value);

    /// <summary>
    /// Matches the runtime class name exactly; any other value takes the plain-address path, and
    /// its target is canonicalized.
    /// </summary>
    private static bool IsHTTPRequest(Value value) => value.IsObject && value.AsObject.Class.Name == "HTTPRequest";

    /// <summary>
    /// Throws a Network RuntimeError when Constructor never ran for this instance, so no native
    /// member runs against missing state.
    /// </summary>
    private static URLConnectionState GetState(ReadOnlySpan<Value> args)
        => StateTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("URLConnection has not been constructed.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.Network);

    /// <summary>
    /// A missing field reads as false, so FollowRedirects is off when the script never set it.
    /// </summary>
    private static bool GetBoolField(TelsarenInstance instance, string name)
        => instance.TryGetField(name, out var v) && v.AsBool;

    /// <summary>
    /// A missing field yields the supplied default; for example, MaxRedirects falls back to 10 in
    /// every send path.
    /// </summary>
    private static int GetIntField(TelsarenInstance instance, string name, int defaultValue)
        => instance.TryGetField(name, out var v) ? (int)v.AsInt : defaultValue;

    private static TimeSpan GetTimeout(TelsarenInstance instance)
    {
        // Falls back to a fixed default Duration when the instance has no Timeout field.
        var value = instance.TryGetField("Timeout", out var current)
            ? current
            : Value.Duration(300_000_000L);
        return ConvertTimeout(value);
    }

    /// <summary>
    /// Converts a script Duration into the TimeSpan later handed to CancelAfter, bounded at
    /// int.MaxValue milliseconds.
    /// </summary>
    internal static TimeSpan ConvertTimeout(Value value) =>
        DurationBackend.ToTimerTimeSpan(
            value,
            "URLConnection.Timeout",
            maximumMilliseconds: int.MaxValue);

    /// <summary>
    /// Builds one HttpRequestMessage from the stored state; the caller owns it and must dispose it,
    /// and if anything fails after the message exists, it is disposed before the exception is
    /// rethrown.
    /// </summary>
    private static HttpRequestMessage BuildRequest(URLConnectionState state, string method, string url, bool preserveEncodedTarget)
    {
        // Relative or malformed addresses raise UriFormatException, which ClassifyException maps
        // to InvalidURL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            throw new UriFormatException($"Invalid URI: {url}");

        // Strip URI fragment (#...)
        var hashIdx = url.IndexOf('#');
        var uriForValidation = hashIdx >= 0 ? url[..hashIdx] : url;

        // With canonicalization disabled, percent-escapes in the path and query are sent exactly
        // as written instead of being normalized.
        var request = preserveEncodedTarget
            ? new HttpRequestMessage(new HttpMethod(method), new Uri(
                uriForValidation,
                new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true }))
            : new HttpRequestMessage(new HttpMethod(method), url);

        try
        {
            foreach (var (name, value) in state.RequestHeaders)
            {
                // A Content-Type set through RequestHeader is dropped here; the body's type comes
                // only from RequestBodyMimeType.
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    continue; // handled below via content
                // TryAddWithoutValidation skips format checks and returns false instead of
                // throwing, so a header that cannot go on the request is left out without an
                // error.
                request.Headers.TryAddWithoutValidation(name, value);
            }

            if (state.MultipartForm != null)
            {
                // A multipart form takes precedence over the byte and text slots.
                request.Content = state.MultipartForm.BuildContent();
            }
            else if (state.RequestBodyBytes != null)
            {
                request.Content = new ByteArrayContent(state.RequestBodyBytes);
                // MediaTypeHeaderValue.Parse throws on a malformed type, and the catch below then
                // disposes the request and rethrows.
                if (state.RequestBodyMimeType != null)
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(state.RequestBodyMimeType);
            }
            else if (state.RequestBodyContent != null)
            {
                request.Content = new StringContent(state.RequestBodyContent);
                if (state.RequestBodyMimeType != null)
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(state.RequestBodyMimeType);
            }

            return request;
        }
        catch
        {
            request.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends with HttpClient's own redirect handling turned off and follows redirects here, so
    /// credential headers can be checked on each hop and one caller token spans every hop. The
    /// caller's original request is never disposed here, while each generated redirect request is
    /// disposed once it is replaced or the method exits.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithRedirectsAsync(
        bool followRedirects,
        int maxRedirects,
        HttpRequestMessage request,
        CancellationToken ct)
    {
        var remaining = maxRedirects;
        var currentRequest = request;

        try
        {
            while (true)
            {
                // ResponseHeadersRead completes as soon as headers arrive and leaves the body
                // unread, so the filter can decide and ReadBodyAsync can apply its cap; a redirect
                // is returned as-is once remaining reaches 0, for example the eleventh 302 with
                // the default limit of 10.
                var response = await SharedClient.SendAsync(currentRequest, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);

                // Check if it's a redirect
                if (!followRedirects || !IsRedirect(response.StatusCode) || remaining <= 0)
                    return response;

                // A redirect status without a Location header is returned to the caller like any
                // other response.
                var location = response.Headers.Location;
                if (location == null)
                    return response;

                try
                {
                    // Build new request for redirect
                    var redirectUrl = location.IsAbsoluteUri
                        ? location
                        : new Uri(currentRequest.RequestUri!, location);

                    // Every followed redirect becomes a bodiless GET whatever the original method
                    // and status, so the original content is not sent again.
                    var newRequest = new HttpRequestMessage(HttpMethod.Get, redirectUrl);
                    // Same origin compares scheme, host and port, so moving from http to https or
                    // to another port counts as a new origin.
                    var sameOrigin = IsSameOrigin(currentRequest.RequestUri!, redirectUrl);

                    try
                    {
                        // Only request headers are copied; content headers belonged to the
                        // original content and are not carried over.
                        foreach (var (name, values) in currentRequest.Headers)
                        {
                            // Credentials stay with the origin they were set for.
                            if (!sameOrigin && IsCredentialHeader(name))
                                continue;
                            newRequest.Headers.TryAddWithoutValidation(name, values);
                        }
                    }
                    catch
                    {
                        newRequest.Dispose();
                        throw;
                    }

                    // Disposes the replaced redirect request but not the caller's original, which
                    // the caller disposes itself.
                    remaining--;
                    if (!ReferenceEquals(currentRequest, request)) currentRequest.Dispose();
                    currentRequest = newRequest;
                }
                finally
                {
                    // The redirect response is disposed in every case, including when building the
                    // next request throws.
                    response.Dispose();
                }
            }
        }
        finally
        {
            // Covers both a returned final response and an exception: whatever redirect request is
            // current at exit is disposed here.
            if (!ReferenceEquals(currentRequest, request)) currentRequest.Dispose();
        }
    }

    /// <summary>
    /// Async pipeline shared by both background send paths. One deadline covers redirects, the
    /// filter decision and the body read, and a cancellation caused by either timer is rethrown as
    /// a TaskCanceledException with a TimeoutException inner, so classification reports Timeout
    /// rather than RequestAborted.
    /// </summary>
    private static async Task<HTTPResponseState> SendAndReadAsync(
        bool followRedirects,
        int maxRedirects,
        HttpRequestMessage request,
        CancellationToken cancellation,
        TimeSpan timeout,
        long maximumDownloadBytes,
        Func<HTTPResponseHeaderState, CancellationToken, Task<bool>>? filter = null)
    {
        // Linked to the caller's token, so deadline.Token fires on caller cancellation or on
        // timeout; the exception filters below tell the two apart.
        using var deadline = CreateDeadline(cancellation, timeout);
        try
        {
            using var response = await SendWithRedirectsAsync(followRedirects, maxRedirects, request, deadline.Token)
                .ConfigureAwait(false);
            if (filter != null)
            {
                // Nested deadline that fires after ResponseDecisionTimeout or when the outer
                // deadline fires, whichever comes first.
                using var decision = CreateDeadline(deadline.Token, ResponseDecisionTimeout);
                try
                {
                    var accepted = await filter(HTTPResponseHeaderState.Capture(response), decision.Token).ConfigureAwait(false);
                    // Checked again after the filter returns, so a decision that arrives after its
                    // budget counts as a timeout even when it accepted.
                    decision.Token.ThrowIfCancellationRequested();
                    if (!accepted)
                        throw new ResponseRejectedException();
                }
                catch (OperationCanceledException) when (
                    decision.IsCancellationRequested && !deadline.IsCancellationRequested)
                {
                    // Reached only when the decision timer alone expired; if the outer deadline
                    // fired, the outer catch handles it instead.
                    throw TimedOut(decision.Token);
                }
            }

            // The body read runs on the outer deadline only, since the decision budget no longer
            // applies.
            return await ReadResponseAsync(response, maximumDownloadBytes, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellation.IsCancellationRequested)
        {
            // Caller cancellation fails this filter and propagates as a plain
            // OperationCanceledException, which the task path reports as cancellation.
            throw TimedOut(deadline.Token);
        }
    }

    /// <summary>
    /// The caller disposes the returned source, which also unregisters it from the linked token.
    /// </summary>
    private static CancellationTokenSource CreateDeadline(CancellationToken cancellation, TimeSpan timeout)
    {
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        return deadline;
    }
    /// <summary>
    /// The TimeoutException inner is the marker that ClassifyException and MapException match to
    /// report Timeout.
    /// </summary>
    private static TaskCanceledException TimedOut(CancellationToken token) =>
        new("Request timed out.", new TimeoutException(), token);

    /// <summary>
    /// Checks cancellation before reading, then captures status, headers and the capped body into a
    /// snapshot; every caller keeps using the snapshot after it has disposed the response.
    /// </summary>
    private static async Task<HTTPResponseState> ReadResponseAsync(
        HttpResponseMessage response,
        long maximum,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var body = await ReadBodyAsync(response.Content, maximum, cancellation).ConfigureAwait(false);
        return HTTPResponseMethods.CaptureResponse((int)response.StatusCode, body, response);
    }

    /// <summary>
    /// Runs the script filter on the owning execution and returns its Boolean answer; the headers
    /// object and the returned value are retained around the call and released even when the
    /// callback throws.
    /// </summary>
    private static bool InvokeResponseFilter(
        ITelsarenExecution owner,
        Value connection,
        Value filter,
        HTTPResponseHeaderState headers)
    {
        var headersValue = HTTPResponseHeadersMethods.CreateInstance(owner, headers);
        owner.RetainValue(headersValue);
        try
        {
            var decision = owner.InvokeEventCallbackOwned(connection, filter, [headersValue]);
            try
            {
                return decision.AsBool;
            }
            finally
            {
                owner.ReleaseValue(decision);
            }
        }
        finally
        {
            owner.ReleaseValue(headersValue);
        }
    }

    // The HTTP caller cannot wait indefinitely for Telsaren execution to invoke or return from the
    // callback. If execution stops or the callback remains busy past the deadline, the caller
    // abandons the pending decision; a late owner callback discards the stale result.
    private static Task<bool> PostResponseFilter(
        NativeResourceScope scope,
        Value connection,
        Value filter,
        HTTPResponseHeaderState headers,
        CancellationToken deadline,
        Action<RuntimeError> onFailure)
    {
        // RunContinuationsAsynchronously keeps the HTTP continuation from running inline on the
        // execution thread that sets the result.
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the scope refuses the post, the decision is cancelled at once, and the await in
        // SendAndReadAsync sees an OperationCanceledException.
        if (!scope.PostCallback(owner =>
        {
            // A callback that starts after the deadline does nothing, because the waiter has
            // already given up.
            if (deadline.IsCancellationRequested) return;
            try { decision.TrySetResult(InvokeResponseFilter(owner, connection, filter, headers)); }
            catch (RuntimeError error)
            {
                // An error raised after the deadline is discarded because nothing waits for it; an
                // earlier error goes to onFailure, which decides how the operation ends.
                if (deadline.IsCancellationRequested) owner.DiscardError(error);
                else onFailure(error);
            }
        })) decision.TrySetCanceled();
        // WaitAsync ends the wait when the deadline fires even if the callback never runs, and
        // SendAndReadAsync turns that cancellation into a timeout.
        return decision.Task.WaitAsync(deadline);
    }

    private static long GetMaximumDownloadBytes(TelsarenInstance instance)
    {
        // Zero means no cap; a negative value is rejected before any request is built.
        var maximum = instance.GetField("MaximumDownloadBytes").AsInt;
        if (maximum < 0)
            throw new RuntimeError(
                "URLConnection.MaximumDownloadBytes must be zero (unlimited) or positive.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        return maximum;
    }

    /// <summary>
    /// Reads an HTTP response body into a byte array.
    /// </summary>
    private static async Task<byte[]> ReadBodyAsync(HttpContent content, long maximum, CancellationToken cancellation)
    {
        // Read the transcoded stream. Destination size is not a reliable decompression bound.
        using var stream = await content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);

        // Starts with no reserved capacity and grows only as bytes actually arrive.
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each read asks for the smaller of the buffer size and the bytes left under the cap,
            // plus one when that is short of a full buffer; for example, with maximum 10000 and
            // 9000 already read, count = min(8192, 1000) = 1000, then 1001.
            var count = maximum == 0
                ? buffer.Length
                : (int)Math.Min(buffer.Length, maximum - body.Length);
            // Request a single overflow byte when at the limit without retaining it.
            if (count < buffer.Length) count++;
            var read = await stream.ReadAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
            // End of stream returns a copy of exactly the received bytes, without the spare
            // capacity.
            if (read == 0) return body.ToArray();
            // Any byte beyond the cap fails the whole read; for example, at exactly the cap the
            // one-byte probe returns 0 (success) or 1 (ResponseTooLarge).
            if (maximum > 0 && read > maximum - body.Length)
                throw new ResponseTooLargeException(maximum);

            // Grow geometrically from the actual received content. Content-Length
            // is advisory; do not let a malformed or oversized header allocate memory.
            var required = body.Length + read;
            if (required > body.Capacity)
            {
                // Doubling with a 256-byte floor, clamped to the cap and to Array.MaxLength; for
                // example, a first 100-byte read sets capacity 256, and a read that takes the
                // length to 300 grows it to max(300, 512) = 512.
                var target = Math.Max(required, Math.Max(256, (long)body.Capacity * 2));
                if (maximum > 0) target = Math.Min(target, maximum);
                body.Capacity = (int)Math.Min(target, Array.MaxLength);
            }

            body.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Compares scheme, host and port case-insensitively on their unescaped form.
    /// </summary>
    private static bool IsSameOrigin(Uri from, Uri to) =>
        Uri.Compare(from, to, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped,
            StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Only these two headers are withheld on a cross-origin redirect; every other header is
    /// forwarded.
    /// </summary>
    private static bool IsCredentialHeader(string name) =>
        string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase);

    private static bool IsRedirect(HttpStatusCode code)
    {
        // Follows 301, 302, 303, 307 and 308; other 3xx codes such as 300 and 304 are returned to
        // the caller.
        return code is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
    }

    /// <summary>
    /// Synchronous send — blocks VM execution until the response is available.
    /// Includes the complete loaded response body.
    /// </summary>
    private static Value ExecuteSendSync(ITelsarenExecution execution, TelsarenInstance instance,
        URLConnectionState state, string method, string url, bool preserveEncodedTarget)
    {
        // All settings are read up front, so a negative MaximumDownloadBytes or an invalid Timeout
        // fails before any network activity.
        var maximumDownloadBytes = GetMaximumDownloadBytes(instance);
        var timeout = GetTimeout(instance);
        var filter = instance.GetField(ResponseFilterField);

        // No external token is linked, so cts fires only through its own timeout.
        using var cts = CreateDeadline(CancellationToken.None, timeout);
        try
        {
            using var request = BuildRequest(state, method, url, preserveEncodedTarget);
            // Blocks the calling execution on the async send; the same deadline spans every
            // redirect and the later body read.
            var response = SendWithRedirectsAsync(
                GetBoolField(instance, "FollowRedirects"),
                GetIntField(instance, "MaxRedirects", 10),
                request,
                cts.Token)
                .GetAwaiter().GetResult();
            try
            {
                if (!filter.IsNothing)
                {
                    var headers = HTTPResponseHeaderState.Capture(response);
                    using var decision = CreateDeadline(cts.Token, ResponseDecisionTimeout);
                    bool accepted;
                    try
                    {
                        // If the decision timer fires while the script filter is still running,
                        // the response and its connection are released at once; UnsafeRegister
                        // skips capturing the execution context for that callback.
                        using (decision.Token.UnsafeRegister(static target => ((HttpResponseMessage)target!).Dispose(), response))
                        {
                            // Checked before invoking, so an already expired budget skips the
                            // filter entirely.
                            decision.Token.ThrowIfCancellationRequested();
                            accepted = InvokeResponseFilter(execution, Value.Obj(instance), filter, headers);
                        }
                        // A filter that returns after its budget is treated as a timeout even if
                        // it accepted.
                        decision.Token.ThrowIfCancellationRequested();
                    }
                    catch (RuntimeError error) when (decision.IsCancellationRequested)
                    {
                        // A script error raised after the deadline is removed from the execution
                        // and replaced by a timeout.
                        execution.DiscardError(error);
                        throw TimedOut(decision.Token);
                    }
                    catch (OperationCanceledException) when (decision.IsCancellationRequested)
                    {
                        throw TimedOut(decision.Token);
                    }
                    if (!accepted)
                        throw new ResponseRejectedException();
                }

                // Capped body read on the same overall deadline as the send.
                var snapshot = ReadResponseAsync(response, maximumDownloadBytes, cts.Token)
                    .GetAwaiter().GetResult();
                return HTTPResponseMethods.CreateResponseInstance(execution, snapshot);
            }
            finally
            {
                response.Dispose();
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // cts can only be cancelled by its own timer, so this branch always reports a timeout.
            throw MapException(TimedOut(cts.Token), url);
        }
        catch (Exception ex) when (ex is not RuntimeError and not IExecutionControlSignal)
        {
            // RuntimeErrors, including those from the script filter, and execution control signals
            // pass through untouched; any other exception becomes a Network RuntimeError.
            throw MapException(ex, url);
        }
    }

    /// <summary>
    /// Asynchronous send — fires ContentReceived or Error event on the bound instance
    /// when the response is available.
    /// </summary>
    private static void ExecuteSendAsync(ITelsarenExecution execution, TelsarenInstance instance,
        URLConnectionState state, string method, string url, bool preserveEncodedTarget)
    {
        // The background task uses only these captured copies; the instance is touched again only
        // inside callbacks posted back through the scope.
        var maximumDownloadBytes = GetMaximumDownloadBytes(instance);
        var timeout = GetTimeout(instance);
        var followRedirects = GetBoolField(instance, "FollowRedirects");
        var maxRedirects = GetIntField(instance, "MaxRedirects", 10);
        var connection = Value.Obj(instance);
        var filter = instance.GetField(ResponseFilterField);
        HttpRequestMessage request;
        try
        {
            // A build failure is reported through the Error event and the method returns normally,
            // so the script gets no exception from the call itself.
            request = BuildRequest(state, method, url, preserveEncodedTarget);
        }
        catch (Exception ex) when (ex is not RuntimeError)
        {
            FireErrorEvent(execution, instance,
                ClassifyException(ex), MapException(ex, url).Message, url);
            return;
        }

        // Not linked to any script token; it is cancelled through the operation's cancel callback
        // or through state.CurrentCts, and by the timeout inside SendAndReadAsync.
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        IExecutionNativeOperation operation;
        try
        {
            // Registers the connection and filter with the execution while the request runs; the
            // given callback cancels the HTTP work and clears this request from the state.
            operation = execution.BeginNativeOperation([connection, filter],
                () => { Cancel(cts); state.ClearCurrentRequest(cts); });
        }
        catch
        {
            cts.Dispose();
            request.Dispose();
            throw;
        }

        // Publishing cts makes this the current request; the completion callbacks compare against
        // it, so a newer send that replaces it turns this request's result into a no-op.
        state.CurrentCts = cts;
        state.IsBusy = true;

        // Filter decisions run on the owning execution; a script error in the filter cancels the
        // operation and is rethrown there, and the pending decision is left to expire.
        Func<HTTPResponseHeaderState, CancellationToken, Task<bool>>? decide =
            filter.IsNothing ? null
                : (headers, deadline) => PostResponseFilter(
                    state.Scope,
                    connection,
                    filter,
                    headers,
                    deadline,
                    error =>
                    {
                        // A non-Rejected callback failure must not replay the I/O on another thread.
                        operation.Cancel();
                        throw error;
                    });

        // The task is discarded because every outcome is posted to the scope; the finally disposes
        // the request and cts once the work ends.
        _ = Task.Run(async () =>
        {
            try
            {
                HTTPResponseState snapshot;
                try
                {
                    snapshot = await SendAndReadAsync(
                        followRedirects, maxRedirects, request, token, timeout, maximumDownloadBytes, decide)
                        .ConfigureAwait(false);
                    // The event fires on the owning execution, not on the pool thread.
                    state.Scope.PostCallback(owner =>
                    {
                        // Stale completion: a later send replaced CurrentCts, so only the
                        // operation is ended and no event is raised.
                        if (!ReferenceEquals(state.CurrentCts, cts)) { operation.Cancel(); return; }
                        state.ClearCurrentRequest(cts);
                        try
                        {
                            var resp = HTTPResponseMethods.CreateResponseInstance(owner, snapshot);
                            // Retain across the exported callback; the event dispatcher retains it
                            // once more for the callback frame and releases both on normal return.
                            owner.RetainValue(resp);
                            try
                            {
                                FireContentReceivedEvent(owner, instance, resp);
                            }
                            finally
                            {
                                owner.ReleaseValue(resp);
                            }
                        }
                        finally
                        {
                            // Ends the native operation whether or not the event handler throws.
                            operation.Cancel();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Code and message are computed on the pool thread, so the posted callback
                    // carries only these values.
                    var code = ClassifyException(ex);
                    var message = MapException(ex, url).Message;
                    state.Scope.PostCallback(owner =>
                    {
                        if (!ReferenceEquals(state.CurrentCts, cts)) { operation.Cancel(); return; }
                        state.ClearCurrentRequest(cts);
                        try
                        {
                            FireErrorEvent(owner, instance, code, message, url);
                        }
                        finally
                        {
                            operation.Cancel();
                        }
                    });
                    return;
                }
            }
            finally
            {
                // May run before the posted callback executes; the callbacks use only captured
                // values and the identity of cts, and Cancel tolerates a disposed source.
                request.Dispose();
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Non-blocking asynchronous send that returns a Task to the Telsaren code.
    /// </summary>
    private static Value ExecuteSendAsyncTask(ITelsarenExecution execution, TelsarenInstance instance,
        URLConnectionState state, string method, string url, CancellationToken externalToken,
        bool preserveEncodedTarget)
    {
        // Returns the operation's task at once; result, failure or cancellation is delivered
        // through the operation instead of events, and this path never sets IsBusy or CurrentCts.
        var maximumDownloadBytes = GetMaximumDownloadBytes(instance);
        var timeout = GetTimeout(instance);
        var followRedirects = GetBoolField(instance, "FollowRedirects");
        var maxRedirects = GetIntField(instance, "MaxRedirects", 10);
        var connection = Value.Obj(instance);
        var filter = instance.GetField(ResponseFilterField);

        // Linked to the script's token, so script cancellation and the operation's cancel callback
        // both stop the HTTP work.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var token = cts.Token;
        IExecutionNativeOperation operation;
        try
        {
            operation = execution.BeginNativeOperation([connection, filter],
                () => Cancel(cts));
        }
        catch
        {
            cts.Dispose();
            throw;
        }

        // When the script token is already cancelled, the operation is ended through Cancel and
        // its task returned without building or sending anything.
        if (externalToken.IsCancellationRequested)
        {
            operation.Cancel();
            cts.Dispose();
            return operation.BorrowedTask;
        }

        HttpRequestMessage request;
        try
        {
            request = BuildRequest(state, method, url, preserveEncodedTarget);
        }
        catch (Exception ex) when (ex is not RuntimeError)
        {
            // Build errors fail the task instead of throwing, so the script sees them when it
            // awaits.
            operation.Fail(MapException(ex, url));
            cts.Dispose();
            return operation.BorrowedTask;
        }
        catch
        {
            // RuntimeErrors from building are rethrown synchronously after the operation is ended.
            operation.Cancel();
            cts.Dispose();
            throw;
        }
        // On this path a filter error fails the task directly through operation.Fail.
        Func<HTTPResponseHeaderState, CancellationToken, Task<bool>>? decide =
            filter.IsNothing ? null
                : (headers, deadline) => PostResponseFilter(
                    state.Scope,
                    connection,
                    filter,
                    headers,
                    deadline,
                    operation.Fail);

        _ = Task.Run(async () =>
        {
            try
            {
                HTTPResponseState snapshot;
                try
                {
                    snapshot = await SendAndReadAsync(
                        followRedirects, maxRedirects, request, token, timeout, maximumDownloadBytes, decide)
                        .ConfigureAwait(false);
                    // The response object is created on the owning execution from the snapshot.
                    operation.PostResult(owner => HTTPResponseMethods.CreateResponseInstance(owner, snapshot));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    operation.PostCancellation();
                }
                catch (Exception ex)
                {
                    operation.PostFailure(MapException(ex, url));
                }
            }
            finally
            {
                request.Dispose();
                cts.Dispose();
            }
        });

        return operation.BorrowedTask;
    }

    /// <summary>
    /// Tolerates a source that the finished background task has already disposed, since the cancel
    /// callback can run after completion.
    /// </summary>
    private static void Cancel(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Maps a .NET HTTP exception to an Telsaren RuntimeError with a NetworkException payload.
    /// </summary>
    private static RuntimeError MapException(Exception ex, string url)
    {
        // Builds a Network RuntimeError whose ExtraFields carry the numeric code and the URL; the
        // switch below follows ClassifyException's order, so the message and the code agree.
        var code = ClassifyException(ex);

        var extraFields = new Dictionary<string, Value>
        {
            ["Code"] = Value.Int((int)code),
            ["URL"] = Value.Str(url),
        };

        // Order matters: TaskCanceledException derives from OperationCanceledException, so the
        // timeout and task-cancel arms must precede the general cancellation arm.
        return ex switch
        {
            ResponseTooLargeException or ResponseRejectedException => new RuntimeError(
                $"{ex.Message} URL: {url}",
                SourceLocation.None,
                ErrorCategory.Network)
            { ExtraFields = extraFields },
            UriFormatException => new RuntimeError(
                $"Invalid URL: {url}", SourceLocation.None, ErrorCategory.Network)
            { ExtraFields = extraFields },
            TaskCanceledException { InnerException: TimeoutException } => new RuntimeError(
                $"Request timed out: {url}", SourceLocation.None, ErrorCategory.Network)
            { ExtraFields = extraFields },
            TaskCanceledException => new RuntimeError(
                $"Request was cancelled: {url}", SourceLocation.None, ErrorCategory.Network)
            { ExtraFields = extraFields },
            OperationCanceledException => new RuntimeError(
                $"Request was cancelled: {url}", SourceLocation.None, ErrorCategory.Network)
            { ExtraFields = extraFields },
            HttpRequestException httpEx => httpEx.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || httpEx.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                || httpEx.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                ? new RuntimeError($"SSL/TLS error: {httpEx.Message}", SourceLocation.None, ErrorCategory.Network)
                    { ExtraFields = extraFields }
                : httpEx.Message.Contains("name resolution", StringComparison.OrdinalIgnoreCase)
                  || httpEx.Message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                    ? new RuntimeError($"DNS resolution failed: {url}", SourceLocation.None, ErrorCategory.Network)
                        { ExtraFields = extraFields }
                    : new RuntimeError($"Connection failed: {httpEx.Message}", SourceLocation.None, ErrorCategory.Network)
                        { ExtraFields = extraFields },
            _ => new RuntimeError($"Network error: {ex.Message}", SourceLocation.None, ErrorCategory.Network)
                { ExtraFields = extraFields },
        };
    }

    /// <summary>
    /// SSL and DNS failures are recognized only by substrings of the exception message, and
    /// anything unmatched counts as ConnectionFailed; for example, a message containing
    /// "certificate" maps to SSLError even if it also mentions name resolution.
    /// </summary>
    private static NetworkErrorCode ClassifyException(Exception ex) => ex switch
    {
        ResponseTooLargeException => NetworkErrorCode.ResponseTooLarge,
        ResponseRejectedException => NetworkErrorCode.ResponseRejected,
        UriFormatException => NetworkErrorCode.InvalidURL,
        TaskCanceledException { InnerException: TimeoutException } => NetworkErrorCode.Timeout,
        TaskCanceledException => NetworkErrorCode.RequestAborted,
        OperationCanceledException => NetworkErrorCode.RequestAborted,
        HttpRequestException httpEx when httpEx.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || httpEx.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase)
            || httpEx.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            => NetworkErrorCode.SSLError,
        HttpRequestException httpEx when httpEx.Message.Contains("name resolution", StringComparison.OrdinalIgnoreCase)
            || httpEx.Message.Contains("No such host", StringComparison.OrdinalIgnoreCase)
            => NetworkErrorCode.DNSResolutionFailed,
        HttpRequestException => NetworkErrorCode.ConnectionFailed,
        _ => NetworkErrorCode.ConnectionFailed,
    };

    /// <summary>
    /// Fires ContentReceived event on the instance with an HTTPResponse payload.
    /// </summary>
    private static void FireContentReceivedEvent(ITelsarenExecution execution,
        TelsarenInstance instance, Value response)
    {
        // Raises the script event with the response as its only argument; callers retain and
        // release the response around this call.
        ExecutionEvents.Raise(execution, Value.Obj(instance),
            "URLConnection", "ContentReceived", [response]);
    }

    /// <summary>
    /// Fires Error event on the instance with a NetworkException payload.
    /// </summary>
    private static void FireErrorEvent(ITelsarenExecution execution,
        TelsarenInstance instance, NetworkErrorCode code, string message, string url)
    {
        // The payload stays retained while its fields are set and the event runs, and is released
        // even if a handler throws.
        var exVal = execution.CreateNativeInstance("NetworkException");
        execution.RetainValue(exVal);
        try
        {
            exVal.AsObject.SetField("Message", Value.Str(message));
            exVal.AsObject.SetField("Code", Value.Int((int)code));
            exVal.AsObject.SetField("URL", Value.Str(url));

            ExecutionEvents.Raise(execution, Value.Obj(instance),
                "URLConnection", "Error", [exVal]);
        }
        finally
        {
            execution.ReleaseValue(exVal);
        }
    }
}
