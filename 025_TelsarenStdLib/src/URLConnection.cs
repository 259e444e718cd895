/*
 * Represents URLs for the script VM as immutable snapshots and holds per-connection request state
 * for URL requests. UrlData parses text through UrlNative into a native handle, copies every
 * component out and then releases the handle. Each edit re-parses the stored Href, changes the
 * fresh handle and snapshots it again. URLMethods registers the script-facing URL members, and
 * each member reads the UrlData payload out of its receiver. Each "With…" member returns a new URL
 * value, or the receiver itself when the Href comes out unchanged. URLConnectionState holds
 * request headers, the pending body forms and the token source of the request in flight.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Mutable state for one connection; IsBusy is volatile so that a write from one thread is seen by
/// reads on other threads.
/// </summary>
internal sealed class URLConnectionState
{
    public URLConnectionState(NativeResourceScope scope)
    {
        Scope = scope;
        // Header names are compared case-insensitively, so setting "content-type" after
        // "Content-Type" replaces the earlier entry instead of adding a second one.
        RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public NativeResourceScope Scope { get; }
    public Dictionary<string, string> RequestHeaders { get; }
    public volatile bool IsBusy;
    public string? RequestBodyContent { get; set; }
    public byte[]? RequestBodyBytes { get; set; }
    public string? RequestBodyMimeType { get; set; }
    public MultipartFormDataState? MultipartForm { get; set; }
    public CancellationTokenSource? CurrentCts { get; set; }

    /// <summary>
    /// Cancelling a token source that has already been disposed raises ObjectDisposedException;
    /// swallowing it turns a late cancel into a no-op.
    /// </summary>
    public void CancelCurrentRequest()
    {
        try
        {
            CurrentCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Clears only when the given source is still the current one, so a request that finishes after
    /// a newer one started cannot reset the newer request's busy flag. The source is not disposed
    /// here.
    /// </summary>
    public void ClearCurrentRequest(CancellationTokenSource request)
    {
        if (!ReferenceEquals(CurrentCts, request)) return;
        CurrentCts = null;
        IsBusy = false;
    }
}

/// <summary>
/// Record equality compares every component, and the URL Equals and GetHashCode members rely on it.
/// </summary>
internal sealed record UrlData(
    string Href,
    string Scheme,
    string Host,
    string HostName,
    int Port,
    string Origin,
    string UserName,
    string Password,
    string Path,
    string Query,
    string Fragment,
    bool HasQuery,
    bool HasFragment)
{
    /// <summary>
    /// With a basis, relative text is resolved against it. Returns null when the native parser
    /// rejects the input. The handle is disposed when the method returns, after Snapshot has copied
    /// all components out.
    /// </summary>
    internal static UrlData? TryParse(string text, string? basis = null)
    {
        using var parsed = UrlNative.TryParse(text, basis);
        return parsed == null ? null : Snapshot(parsed);
    }

    /// <summary>
    /// Components come from fixed native indices. Scheme "https:" becomes "https", and a query
    /// "?a=1" becomes "a=1". An empty port string becomes -1, and other port strings are parsed
    /// with the invariant culture.
    /// </summary>
    private static UrlData Snapshot(UrlNative.Handle parsed)
    {
        var port = UrlNative.Component(parsed, 4);
        var query = UrlNative.Component(parsed, 8);
        var fragment = UrlNative.Component(parsed, 9);
        return new UrlData(
            UrlNative.Component(parsed, 0),
            UrlNative.Component(parsed, 1).TrimEnd(':'),
            UrlNative.Component(parsed, 2),
            UrlNative.Component(parsed, 3),
            port.Length == 0 ? -1 : int.Parse(port, System.Globalization.CultureInfo.InvariantCulture),
            UrlNative.Origin(parsed),
            UrlNative.Component(parsed, 5),
            UrlNative.Component(parsed, 6),
            UrlNative.Component(parsed, 7),
            query.Length == 0 ? "" : query[1..],
            fragment.Length == 0 ? "" : fragment[1..],
            UrlNative.HasQuery(parsed),
            UrlNative.HasFragment(parsed));
    }

    /// <summary>
    /// Re-parses Query on every call and returns the pairs in their order, duplicates included.
    /// </summary>
    internal List<KeyValuePair<string, string>> QueryPairs()
    {
        using var query = UrlNative.ParseQuery(Query);
        return UrlNative.Pairs(query);
    }

    internal UrlData EditQuery(string name, string? value, QueryEdit edit)
    {
        // Removing a name that is absent returns this, so the Href is not re-serialised and Copy
        // can hand back the receiver unchanged.
        if (edit == QueryEdit.Remove && !QueryPairs().Any(pair => pair.Key == name)) return this;
        using var query = UrlNative.ParseQuery(Query);
        switch (edit) { case QueryEdit.Set: UrlNative.Set(query, name, value); break; case QueryEdit.Append: UrlNative.Append(query, name, value); break; case QueryEdit.Remove: UrlNative.Remove(query, name); break; }
        var encoded = UrlNative.SerialiseQuery(query);
        // When no pairs remain, the query is removed entirely rather than set to empty text.
        return encoded.Length == 0 ? WithoutQuery() : WithEncodedQuery(encoded);
    }

    internal UrlData WithEncodedQuery(string query)
    {
        // A '#' would begin a fragment, so it is rejected along with bytes below 0x20 and DEL.
        // Other text is passed to the native setter as given.
        if (query.Any(c => c < 0x20 || c == 0x7F || c == '#'))
            throw new RuntimeError(
                "Encoded query text cannot contain a number sign or ASCII control characters.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        using var parsed = ParseSelf(); UrlNative.SetQuery(parsed, query); return Snapshot(parsed);
    }

    internal UrlData WithoutQuery()
    {
        // Without a query there is nothing to remove, so the same instance comes back.
        if (!HasQuery) return this;
        using var parsed = ParseSelf(); UrlNative.RemoveQuery(parsed); return Snapshot(parsed);
    }

    internal UrlData WithFragment(string fragment)
    {
        // Ada expects a valid component or percent escapes only, not raw Unicode text.
        var encoded = new StringBuilder();
        foreach (var value in Encoding.UTF8.GetBytes(fragment))
        {
            // Escapes each UTF-8 byte that is a control character, a space, above 0x7E, or one of
            // '"', '%', '<', '>' and '`'. For example, "é" becomes "%C3%A9" and "a b" becomes
            // "a%20b". Because '%' itself is escaped, the input "%41" becomes "%2541", so callers
            // pass literal text rather than pre-escaped text.
            var needs = value <= 0x20 || value > 0x7E || value is 0x22 or 0x25 or 0x3C or 0x3E or 0x60;
            if (needs) encoded.Append('%').Append(value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            else encoded.Append((char)value);
        }
        using var parsed = ParseSelf(); UrlNative.SetFragment(parsed, encoded.ToString()); return Snapshot(parsed);
    }

    internal UrlData WithoutFragment()
    {
        if (!HasFragment) return this;
        using var parsed = ParseSelf(); UrlNative.RemoveFragment(parsed); return Snapshot(parsed);
    }

    /// <summary>
    /// Every edit starts from a handle re-parsed from Href, and the caller must dispose that
    /// handle.
    /// </summary>
    private UrlNative.Handle ParseSelf() => UrlNative.TryParse(Href) ?? throw new InvalidOperationException("The Ada URL serialisation did not round-trip.");
}

internal static class URLMethods
{
    /// <summary>
    /// Adapts the VM to the registry interface so that both entry points register the same members.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Parse throws on failure while TryParse reports it. For instance members, args[0] is the
        // receiver, so Resolve reads its text from args[1] and uses the receiver's Href as the
        // base.
        registry.RegisterNativeSharedMethod("URL", "Parse", 1, (execution, args) => Create(execution, UrlData.TryParse(Text(args[0])) ?? throw ParseError()));
        registry.RegisterNativeSharedMethod("URL", "TryParse", 2, (execution, args) => TryParse(execution, Text(args[0]), null, args[1]));
        registry.RegisterNativeMethod("URL", "Resolve", 1, (execution, args) => Create(execution, UrlData.TryParse(Text(args[1]), State(args[0]).Href) ?? throw ParseError()));
        registry.RegisterNativeMethod("URL", "TryResolve", 2, (execution, args) => TryParse(execution, Text(args[1]), State(args[0]).Href, args[2]));
        Property(registry, "Href", data => Value.Str(data.Href));
        Property(registry, "Scheme", data => Value.Str(data.Scheme));
        Property(registry, "Host", data => Value.Str(data.Host));
        Property(registry, "HostName", data => Value.Str(data.HostName));
        Property(registry, "Port", data => Value.Int(data.Port));
        Property(registry, "Origin", data => Value.Str(data.Origin));
        Property(registry, "UserName", data => Value.Str(data.UserName));
        Property(registry, "Password", data => Value.Str(data.Password));
        Property(registry, "Path", data => Value.Str(data.Path));
        Property(registry, "Query", data => Value.Str(data.Query));
        Property(registry, "Fragment", data => Value.Str(data.Fragment));
        Property(registry, "HasQuery", data => Value.Bool(data.HasQuery));
        Property(registry, "HasFragment", data => Value.Bool(data.HasFragment));
        registry.RegisterNativeMethod("URL", "ToString", 0, (_, args) => Value.Str(State(args[0]).Href));
        // A non-URL argument yields False rather than an error. Two separate URL objects are equal
        // when all of their components match.
        registry.RegisterNativeMethod("URL", "Equals", 1, (_, args) => Value.Bool(args[1].IsObject && args[1].AsObject is TelsarenUrlValue url && url.Payload as UrlData == State(args[0])));
        registry.RegisterNativeMethod("URL", "GetHashCode", 0, (_, args) => Value.Int(State(args[0]).GetHashCode()));

        registry.RegisterNativeMethod("URL", "HasQueryParameter", 1, (_, args) =>
        {
            var name = Text(args[1]);
            return Value.Bool(State(args[0]).QueryPairs().Any(pair => pair.Key == name));
        });
        registry.RegisterNativeMethod("URL", "QueryParameter", 1, (_, args) =>
        {
            var name = Text(args[1]);
            // An absent name and an empty value both yield "", so only HasQueryParameter tells
            // them apart. With duplicates, the first value wins.
            return Value.Str(State(args[0]).QueryPairs().FirstOrDefault(pair => pair.Key == name).Value ?? "");
        });
        registry.RegisterNativeMethod("URL", "QueryParameters", 1, (execution, args) =>
        {
            var name = Text(args[1]);
            return execution.CreateArray(State(args[0]).QueryPairs().Where(pair => pair.Key == name).Select(pair => Value.Str(pair.Value)).ToArray());
        });
        registry.RegisterNativeMethod("URL", "QueryParameterNames", 0, (execution, args) =>
            execution.CreateArray(State(args[0]).QueryPairs().Select(pair => pair.Key).Distinct(StringComparer.Ordinal).Select(Value.Str).ToArray()));
        registry.RegisterNativeMethod("URL", "WithQueryParameter", 2, (execution, args) =>
            Copy(execution, args[0], State(args[0]).EditQuery(Text(args[1]), Text(args[2]), QueryEdit.Set)));
        registry.RegisterNativeMethod("URL", "WithAppendedQueryParameter", 2, (execution, args) =>
            Copy(execution, args[0], State(args[0]).EditQuery(Text(args[1]), Text(args[2]), QueryEdit.Append)));
        registry.RegisterNativeMethod("URL", "WithoutQueryParameter", 1, (execution, args) =>
            Copy(execution, args[0], State(args[0]).EditQuery(Text(args[1]), null, QueryEdit.Remove)));
        registry.RegisterNativeMethod("URL", "WithEncodedQuery", 1, (execution, args) =>
            Copy(execution, args[0], State(args[0]).WithEncodedQuery(Text(args[1]))));
        registry.RegisterNativeMethod("URL", "WithoutQuery", 0, (execution, args) => Copy(execution, args[0], State(args[0]).WithoutQuery()));
        registry.RegisterNativeMethod("URL", "WithFragment", 1, (execution, args) => Copy(execution, args[0], State(args[0]).WithFragment(Text(args[1]))));
        registry.RegisterNativeMethod("URL", "WithoutFragment", 0, (execution, args) => Copy(execution, args[0], State(args[0]).WithoutFragment()));
    }

    private static Value TryParse(ITelsarenExecution execution, string text, string? basis, Value reference)
    {
        // The result slot must be ByRef. It receives Nothing on failure, and the Bool return
        // reports success.
        if (!reference.IsRef) throw new RuntimeError("URL parsing requires a ByRef result argument.", SourceLocation.None, ErrorCategory.InvalidArgument);
        var parsed = UrlData.TryParse(text, basis);
        execution.SetByRefValueFromNative(reference, parsed is null ? Value.NothingValue : Create(execution, parsed));
        return Value.Bool(parsed is not null);
    }

    private static void Property(IExecutionNativeRegistry registry, string name, Func<UrlData, Value> getter)
        => registry.RegisterNativeProperty("URL", name, (_, args) => getter(State(args[0])));

    /// <summary>
    /// The Href is passed alongside the payload; the data itself is stored as the value's payload.
    /// </summary>
    private static Value Create(ITelsarenExecution execution, UrlData data) => TelsarenUrlValue.Create(execution, data.Href, data);

    private static Value Copy(ITelsarenExecution execution, Value receiver, UrlData data)
        => State(receiver).Href.Equals(data.Href, StringComparison.Ordinal) ? receiver : Create(execution, data);

    private static UrlData State(Value value)
        => value.IsObject && value.AsObject is TelsarenUrlValue { Payload: UrlData data } ? data : throw new RuntimeError("Expected a valid URL value.", SourceLocation.None, ErrorCategory.InvalidArgument);
    private static string Text(Value value) => value.IsString ? value.AsString : throw new RuntimeError("URL operations require String text arguments.", SourceLocation.None, ErrorCategory.InvalidArgument);
    private static RuntimeError ParseError() => new("Cannot parse or resolve an absolute URL.", SourceLocation.None, ErrorCategory.InvalidArgument);

    internal static string RequestBody(Value value) => Text(value);

    /// <summary>
    /// A request address may be a plain string or a URL object; the URL object contributes its
    /// Href.
    /// </summary>
    internal static string RequestAddress(Value value) => value.IsString ? value.AsString : State(value).Href;
}
