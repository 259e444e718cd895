/*
 * Exposes HTTP request and response objects to Telsaren scripts and moves data between the host
 * and those scripts. The host wraps an incoming WebRequestData with CreateRequestValue, and a
 * script handler reads it through read-only properties and methods. The handler builds a reply
 * with the shared WebResponse factories and the header and cookie methods, and the host turns that
 * reply back into a WebResponseData with TryExtractResponse. Native state sits beside each script
 * object in weak tables keyed by the instance. Register must run on a VM before either bridge
 * call, because both create instances of the classes it registers.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public static partial class WebRequestRuntime
{
    /// <summary>
    /// Used for Text() and Json() on the request body: throwOnInvalidBytes makes a malformed UTF-8
    /// byte raise DecoderFallbackException, which DecodeText turns into a RuntimeError instead of
    /// substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// The three weak tables attach native state to script instances without keeping those
    /// instances alive; an entry goes away once its instance is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, WebRequestState> RequestTable = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, WebResponseState> ResponseTable = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, WebCookieOptionsState> CookieOptionsTable = new();
    /// <summary>
    /// Names that ValidateHeaderPair refuses for SetHeader and AddHeader, compared
    /// case-insensitively; Location and Set-Cookie still reach a response, but only through
    /// Redirect and the cookie methods, which write the response state directly.
    /// </summary>
    private static readonly HashSet<string> ReservedResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Length", "Content-Type", "Transfer-Encoding", "Connection", "Keep-Alive",
        "Proxy-Authenticate", "Proxy-Authorization", "Te", "Trailer", "Trailers", "Upgrade",
        "Server", "Set-Cookie", "Location",
    };

    /// <summary>
    /// Registers WebRequest, WebResponse and WebCookieOptions, plus the WebCookieSameSite constants
    /// inside the cookie options step.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        RegisterRequestClass(vm);
        RegisterResponseClass(vm);
        RegisterCookieOptionsClass(vm);
    }

    /// <summary>
    /// The instance is made through the host path because WebRequest is registered as abstract;
    /// AddOrUpdate replaces any state already attached to the same instance.
    /// </summary>
    public static Value CreateRequestValue(VM.VM vm, WebRequestData data)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(data);
        Value value = vm.CreateBuiltInInstanceForHost("WebRequest");
        RequestTable.AddOrUpdate(value.AsObject, new WebRequestState(data));
        return value;
    }

    /// <summary>
    /// Nothing from the handler maps to null, so the caller can tell "no response" apart from a
    /// failure, which always throws.
    /// </summary>
    public static WebResponseData? TryExtractResponse(VM.VM vm, Value result)
    {
        ArgumentNullException.ThrowIfNull(vm);
        if (result.IsNothing) return null;
        // The class check accepts WebResponse or any subclass of it, but the state lookup below
        // then also requires that the instance was produced by one of the factories, since only
        // CreateResponse fills ResponseTable.
        if (!result.IsObject || !IsResponseInstance(result.AsObject))
            throw new RuntimeError("A WebRequestHandler.RequestReceived event must return a WebResponse or Nothing.",
                SourceLocation.None, ErrorCategory.TypeMismatch);
        if (!ResponseTable.TryGetValue(result.AsObject, out WebResponseState? state))
            throw new RuntimeError("The WebResponse value has no response state.", SourceLocation.None, ErrorCategory.General);
        return state.Snapshot();
    }

    /// <summary>
    /// Walks from the instance's class up the Superclass chain and matches the name
    /// case-insensitively, so a script subclass of WebResponse counts as a response.
    /// </summary>
    private static bool IsResponseInstance(TelsarenInstance instance)
    {
        for (TelsarenClass? current = instance.Class; current is not null; current = current.Superclass)
            if (current.Name.Equals("WebResponse", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// In every request member, args[0] is the receiving instance and args[1] is the first script
    /// argument.
    /// </summary>
    private static void RegisterRequestClass(VM.VM vm)
    {
        // Abstract, so scripts cannot construct a request; every request comes from
        // CreateRequestValue.
        var request = new TelsarenClass("WebRequest") { IsAbstract = true };
        vm.RegisterBuiltInClass(request);

        vm.RegisterNativeProperty("WebRequest", "Method",
            static (_, args) => Value.Str(RequireRequest(args).Data.Method));
        vm.RegisterNativeProperty("WebRequest", "Path",
            static (_, args) => Value.Str(RequireRequest(args).Data.Path));
        vm.RegisterNativeProperty("WebRequest", "QueryString",
            static (_, args) => Value.Str(RequireRequest(args).Data.QueryString));
        vm.RegisterNativeProperty("WebRequest", "Content",
            static (v, args) => MemoryBlockInterop.Create(v,
                RequireRequest(args).Data.Content, isManaged: true));
        vm.RegisterNativeProperty("WebRequest", "ContentLength",
            static (_, args) => Value.Int(RequireRequest(args).Data.Content.Length));
        vm.RegisterNativeProperty("WebRequest", "ContentType",
            static (_, args) => Value.Str(RequireRequest(args).Data.ContentType));
        vm.RegisterNativeProperty("WebRequest", "RemoteAddress",
            static (_, args) => Value.Str(RequireRequest(args).Data.RemoteAddress));
        vm.RegisterNativeProperty("WebRequest", "IsSecure",
            static (_, args) => Value.Bool(RequireRequest(args).Data.IsSecure));
        vm.RegisterNativeProperty("WebRequest", "CancellationToken",
            static (v, args) => NativeCancellationToken.Create(v, RequireRequest(args).Data.CancellationToken));

        // Query names match case-sensitively; the `is { } values` pattern only binds the sequence,
        // and a missing name yields "" rather than Nothing. For example, ?a=1&a=2 gives "1" here
        // and ["1","2"] from QueryParameters.
        vm.RegisterNativeMethod("WebRequest", "QueryParameter", 1,
            static (_, args) => AllValues(RequireRequest(args).Data.QueryParameters,
                ToTelsarenString(args[1], "A query parameter name"), caseSensitive: true) is { } values
                && values.FirstOrDefault() is { } first ? Value.Str(first) : Value.Str(""));
        vm.RegisterNativeMethod("WebRequest", "QueryParameters", 1,
            static (v, args) =>
            {
                string name = ToTelsarenString(args[1], "A query parameter name");
                return Value.Array(ToArrayValue(v, AllValues(RequireRequest(args).Data.QueryParameters, name,
                    caseSensitive: true)));
            });
        // Header validates the name before the lookup, while Headers below does not; both match
        // names case-insensitively and return "" or an empty array when nothing matches.
        vm.RegisterNativeMethod("WebRequest", "Header", 1,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A header name");
                if (name.Length == 0 || name.Length > 256 || !IsValidHeaderName(name))
                    throw new RuntimeError("WebRequest.Header requires a valid HTTP field name.", SourceLocation.None,
                        ErrorCategory.TypeMismatch);
                return Value.Str(FirstValue(RequireRequest(args).Data.Headers, name, caseSensitive: false));
            });
        vm.RegisterNativeMethod("WebRequest", "Headers", 1,
            static (v, args) =>
            {
                string name = ToTelsarenString(args[1], "A header name");
                return Value.Array(ToArrayValue(v, AllValues(RequireRequest(args).Data.Headers, name,
                    caseSensitive: false)));
            });
        // Distinct keeps the first spelling and position of each name, so "Accept" followed by
        // "accept" reports only "Accept".
        vm.RegisterNativeMethod("WebRequest", "HeaderNames", 0,
            static (v, args) =>
            {
                string[] names = RequireRequest(args).Data.Headers
                    .Select(header => header.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                return Value.Array(ToArrayValue(v, names));
            });
        vm.RegisterNativeMethod("WebRequest", "Cookie", 1,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A cookie name");
                // When no cookie matches, FirstOrDefault yields a default pair whose Value is
                // null, and the ?? turns that into "".
                return Value.Str(RequireRequest(args).Data.Cookies
                    .FirstOrDefault(pair => NamesEqual(pair.Key, name, caseSensitive: true)).Value ?? "");
            });
        vm.RegisterNativeMethod("WebRequest", "Text", 0,
            static (_, args) => Value.Str(DecodeText(RequireRequest(args).Data.Content, StrictUtf8, "Text()")));
        vm.RegisterNativeMethod("WebRequest", "Text", 1,
            static (_, args) =>
            {
                // ResolveEncoding returns a copy with an exception fallback, so invalid bytes fail
                // here just as they do under strict UTF-8.
                Encoding encoding = ResolveEncoding(args[1], "Text(encoding)");
                return Value.Str(DecodeText(RequireRequest(args).Data.Content, encoding, "Text(encoding)"));
            });
        // The body is decoded as strict UTF-8 first; a decode failure surfaces as the DecodeText
        // error, and only a parse failure reaches the JSON error below.
        vm.RegisterNativeMethod("WebRequest", "Json", 0,
            static (v, args) =>
            {
                string json = DecodeText(RequireRequest(args).Data.Content, StrictUtf8, "Json()");
                try
                {
                    JsonNode? node = JsonNode.Parse(json);
                    return JSONItemMethods.CreateInstance(v, node);
                }
                catch (System.Text.Json.JsonException exception)
                {
                    throw new RuntimeError("WebRequest.Json() could not parse the request body as JSON: " +
                        exception.Message, SourceLocation.None, ErrorCategory.General);
                }
            });
    }

    /// <summary>
    /// Shared factories take their arguments from args[0] upwards, since there is no receiver;
    /// instance members use args[0] for the response and args[1] onwards for arguments.
    /// </summary>
    private static void RegisterResponseClass(VM.VM vm)
    {
        // Abstract, so every WebResponse comes from a factory and carries state in ResponseTable.
        var response = new TelsarenClass("WebResponse") { IsAbstract = true };
        vm.RegisterBuiltInClass(response);

        // Overloads without a status default to 200, Empty defaults to 204 and Redirect to 302;
        // explicit codes go through ValidateStatus or ValidateRedirectStatus.
        vm.RegisterNativeSharedMethod("WebResponse", "Text", 1,
            static (v, args) => CreateResponse(v, 200, "text/plain; charset=utf-8",
                EncodeText(ToTelsarenString(args[0], "Response text"))));
        vm.RegisterNativeSharedMethod("WebResponse", "Text", 2,
            static (v, args) => CreateResponse(v, ValidateStatus(RequireNonNegativeInteger(args[1], "status code"), "Text"),
                "text/plain; charset=utf-8", EncodeText(ToTelsarenString(args[0], "Response text"))));
        vm.RegisterNativeSharedMethod("WebResponse", "Json", 1,
            static (v, args) => CreateResponse(v, 200, "application/json; charset=utf-8",
                EncodeText(SerialiseJson(args[0]))));
        vm.RegisterNativeSharedMethod("WebResponse", "Json", 2,
            static (v, args) => CreateResponse(v, ValidateStatus(RequireNonNegativeInteger(args[1], "status code"), "Json"),
                "application/json; charset=utf-8", EncodeText(SerialiseJson(args[0]))));
        // Bytes has no default content type, unlike Text and Json, so the caller must supply one
        // that ValidateContentType accepts.
        vm.RegisterNativeSharedMethod("WebResponse", "Bytes", 2,
            static (v, args) => CreateResponse(v, 200, ValidateContentType(ToTelsarenString(args[1], "Content type")),
                MemoryBlockInterop.Bytes(args[0], "WebResponse.Bytes content")));
        vm.RegisterNativeSharedMethod("WebResponse", "Bytes", 3,
            static (v, args) => CreateResponse(v, ValidateStatus(RequireNonNegativeInteger(args[2], "status code"), "Bytes"),
                ValidateContentType(ToTelsarenString(args[1], "Content type")),
                MemoryBlockInterop.Bytes(args[0], "WebResponse.Bytes content")));
        vm.RegisterNativeSharedMethod("WebResponse", "Empty", 0,
            static (v, _) => CreateResponse(v, 204, null, []));
        vm.RegisterNativeSharedMethod("WebResponse", "Empty", 1,
            static (v, args) => CreateResponse(v, ValidateStatus(RequireNonNegativeInteger(args[0], "status code"), "Empty"),
                null, []));
        // Redirect bodies are always empty, and the target travels only in the Location header.
        vm.RegisterNativeSharedMethod("WebResponse", "Redirect", 1,
            static (v, args) => CreateRedirectResponse(v, 302, ToTelsarenString(args[0], "Redirect location")));
        vm.RegisterNativeSharedMethod("WebResponse", "Redirect", 2,
            static (v, args) => CreateRedirectResponse(v,
                ValidateRedirectStatus(RequireNonNegativeInteger(args[1], "redirect status code")),
                ToTelsarenString(args[0], "Redirect location")));

        vm.RegisterNativeProperty("WebResponse", "StatusCode",
            static (_, args) => Value.Int(RequireResponse(args).StatusCode));
        vm.RegisterNativeProperty("WebResponse", "Content",
            static (v, args) => MemoryBlockInterop.Create(v, RequireResponse(args).Content, isManaged: true));
        vm.RegisterNativeProperty("WebResponse", "ContentType",
            static (_, args) => Value.Str(RequireResponse(args).ContentType ?? ""));

        vm.RegisterNativeMethod("WebResponse", "SetHeader", 2,
            static (_, args) =>
            {
                var header = ValidateHeaderPair(ToTelsarenString(args[1], "Response header name"),
                    ToTelsarenString(args[2], "Response header value"));
                RequireResponse(args).SetHeader(header.Name, header.Value);
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("WebResponse", "AddHeader", 2,
            static (_, args) =>
            {
                var header = ValidateHeaderPair(ToTelsarenString(args[1], "Response header name"),
                    ToTelsarenString(args[2], "Response header value"));
                RequireResponse(args).AddHeader(header.Name, header.Value);
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("WebResponse", "SetCookie", 2,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A cookie name");
                string value = ToTelsarenString(args[2], "A cookie value");
                RequireResponse(args).AddCookie(CreateCookie(name, value, options: null, delete: false));
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("WebResponse", "SetCookie", 3,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A cookie name");
                string value = ToTelsarenString(args[2], "A cookie value");
                WebCookieOptionsState options = RequireCookieOptions(args[3]);
                RequireResponse(args).AddCookie(CreateCookie(name, value, options, delete: false));
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("WebResponse", "DeleteCookie", 1,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A cookie name");
                RequireResponse(args).AddCookie(CreateCookie(name, "", options: null, delete: true));
                return Value.NothingValue;
            });
        vm.RegisterNativeMethod("WebResponse", "DeleteCookie", 2,
            static (_, args) =>
            {
                string name = ToTelsarenString(args[1], "A cookie name");
                WebCookieOptionsState options = RequireCookieOptions(args[2]);
                RequireResponse(args).AddCookie(CreateCookie(name, "", options, delete: true));
                return Value.NothingValue;
            });
    }

    /// <summary>
    /// Fetches the native state of a value that must have been made by CreateResponse.
    /// </summary>
    private static WebResponseState ResponseStateOf(Value value)
    {
        if (!value.IsObject || !ResponseTable.TryGetValue(value.AsObject, out WebResponseState? state))
            throw new RuntimeError("The WebResponse value has no response state.", SourceLocation.None,
                ErrorCategory.General);
        return state;
    }

    /// <summary>
    /// Sole constructor of response instances: checks the size and the status/body pairing, then
    /// binds a fresh state to the new instance.
    /// </summary>
    private static Value CreateResponse(VM.VM vm, int statusCode, string? contentType, byte[] content)
    {
        // 16,777,216 bytes is 16 × 1024 × 1024, a 16 MiB cap on the body.
        if (content.Length > 16_777_216)
            throw new RuntimeError("A WebResponse body cannot exceed 16777216 bytes.",
                SourceLocation.None, ErrorCategory.General);
        // ValidateStatus allows 304, so Empty(304) succeeds while Text("x", 304) fails here;
        // Text("", 304) passes because its body encodes to zero bytes.
        if ((statusCode is 204 or 304) && content.Length > 0)
            throw new RuntimeError($"HTTP status {statusCode} cannot carry a response body.", SourceLocation.None, ErrorCategory.General);
        Value value = vm.CreateBuiltInInstanceForHost("WebResponse");
        ResponseTable.AddOrUpdate(value.AsObject, new WebResponseState(statusCode, contentType, content));
        return value;
    }

    private static Value CreateRedirectResponse(VM.VM vm, int statusCode, string location)
    {
        ValidateRedirectLocation(location);
        Value value = CreateResponse(vm, statusCode, null, []);
        // Writes Location straight into the state, which bypasses the reserved-name check that
        // would reject it in SetHeader.
        ResponseStateOf(value).SetHeader("Location", location);
        return value;
    }

    /// <summary>
    /// Accepts 200 to 599 inclusive, so informational 1xx codes are refused; after that range check
    /// the checked cast cannot overflow.
    /// </summary>
    private static int ValidateStatus(long statusCode, string factoryName)
    {
        if (statusCode is < 200 or > 599)
            throw new RuntimeError(
                $"WebResponse.{factoryName} requires a status code between 200 and 599.",
                SourceLocation.None, ErrorCategory.General);
        return checked((int)statusCode);
    }

    /// <summary>
    /// Only the five listed redirect codes pass; 300, 304 and 305 are refused even though they are
    /// in the 3xx range.
    /// </summary>
    private static int ValidateRedirectStatus(long statusCode)
    {
        if (statusCode is not (301 or 302 or 303 or 307 or 308))
            throw new RuntimeError("WebResponse.Redirect requires status 301, 302, 303, 307, or 308.", SourceLocation.None,
                ErrorCategory.General);
        return checked((int)statusCode);
    }

    private static string ValidateContentType(string contentType)
    {
        if (contentType.Length == 0)
            throw new RuntimeError("WebResponse.Bytes requires a non-empty content type.", SourceLocation.None,
                ErrorCategory.General);
        // Rejects values over 8192 characters, any control character, and anything
        // MediaTypeHeaderValue cannot parse, so "text/plain; charset=utf-8" passes and "text
        // plain" does not.
        if (contentType.Length > 8192 || contentType.Any(char.IsControl)
            || !MediaTypeHeaderValue.TryParse(contentType, out _))
            throw new RuntimeError("WebResponse.Bytes content type is invalid.", SourceLocation.None,
                ErrorCategory.General);
        return contentType;
    }

    private static void ValidateRedirectLocation(string location)
    {
        if (location.Length == 0 || location.Length > 2048 || location.Contains('\\') || location.Any(char.IsControl)
            || !Uri.TryCreate(location, UriKind.RelativeOrAbsolute, out _))
            throw new RuntimeError("WebResponse.Redirect requires a bounded location without control characters.",
                SourceLocation.None, ErrorCategory.General);
    }

    /// <summary>
    /// The checks run in this order: name syntax, then value, then reserved names, so an invalid
    /// reserved-looking name reports the syntax error first.
    /// </summary>
    private static (string Name, string Value) ValidateHeaderPair(string name, string value)
    {
        if (name.Length == 0 || name.Length > 256 || !IsValidHeaderName(name))
            throw new RuntimeError("The response header name is not a valid HTTP field name.", SourceLocation.None,
                ErrorCategory.General);
        if (value.Length > 8192 || !IsValidHeaderValue(value))
            throw new RuntimeError("The response header value contains invalid characters or exceeds the permitted length.",
                SourceLocation.None, ErrorCategory.General);
        if (ReservedResponseHeaders.Contains(name))
            throw new RuntimeError($"The '{name}' response header is owned by the host or requires a structured API.",
                SourceLocation.None, ErrorCategory.General);
        return (name, value);
    }

    /// <summary>
    /// Allows only the token characters of HTTP field names: ASCII letters, digits and the listed
    /// punctuation, so spaces, colons and non-ASCII characters are refused.
    /// </summary>
    private static bool IsValidHeaderName(string name)
    {
        return name.All(static character => character is
            >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or '^' or '_' or '`' or '|' or '~');
    }

    /// <summary>
    /// Allows tab and every character from space upwards except DEL, so CR and LF are refused and
    /// cannot split one header value into two lines.
    /// </summary>
    private static bool IsValidHeaderValue(string value)
    {
        return value.All(static character => character == '\t' || (character is >= ' ' and not '\u007F'));
    }

    /// <summary>
    /// WebCookieOptions is not abstract, and its Constructor attaches the state that
    /// RequireCookieOptions later looks for.
    /// </summary>
    private static void RegisterCookieOptionsClass(VM.VM vm)
    {
        var options = new TelsarenClass("WebCookieOptions");
        vm.RegisterBuiltInClass(options);
        vm.RegisterNativeMethod("WebCookieOptions", "Constructor", 0,
            static (_, args) =>
            {
                // args[0] is the instance being constructed; it starts with the defaults of
                // WebCookieOptionsState.
                CookieOptionsTable.AddOrUpdate(args[0].AsObject, new WebCookieOptionsState());
                return Value.NothingValue;
            });

        vm.RegisterNativeProperty("WebCookieOptions", "Domain",
            static (_, args) => Value.Str(RequireCookieOptionsState(args).Domain));
        // Domain and Path share one validator, but Domain also refuses '/', while an empty string
        // is allowed for both and means "not set".
        vm.RegisterNativePropertySetter("WebCookieOptions", "Domain",
            static (_, args) =>
            {
                RequireCookieOptionsState(args).Domain = ValidateCookieAttribute(
                    ToTelsarenString(args[1], "A cookie domain"), "Domain", disallowSlash: true);
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty("WebCookieOptions", "Path",
            static (_, args) => Value.Str(RequireCookieOptionsState(args).Path));
        vm.RegisterNativePropertySetter("WebCookieOptions", "Path",
            static (_, args) =>
            {
                RequireCookieOptionsState(args).Path = ValidateCookieAttribute(
                    ToTelsarenString(args[1], "A cookie path"), "Path", disallowSlash: false);
                return Value.NothingValue;
            });
        // An unset Expires reads back as DateTime.MinValue, which AsExpires treats as "no Expires
        // attribute".
        vm.RegisterNativeProperty("WebCookieOptions", "Expires",
            static (_, args) => Value.DateTime(RequireCookieOptionsState(args).Expires));
        vm.RegisterNativePropertySetter("WebCookieOptions", "Expires",
            static (_, args) =>
            {
                RequireCookieOptionsState(args).Expires = RequireDateTime(args[1], "A cookie expiry");
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty("WebCookieOptions", "MaximumAge",
            static (_, args) => Value.Int(RequireCookieOptionsState(args).MaximumAgeSeconds));
        vm.RegisterNativePropertySetter("WebCookieOptions", "MaximumAge",
            static (_, args) =>
            {
                long age = RequireInteger(args[1], "The cookie maximum age");
                // The upper bound is 365 × 86,400 = 31,536,000 seconds, one year; 0 is the default
                // and is also what DeleteCookie sends.
                if (age is < 0 or > 31_536_000L)
                    throw new RuntimeError("WebCookieOptions.MaximumAge must be between 0 and 31,536,000 seconds.",
                        SourceLocation.None, ErrorCategory.TypeMismatch);
                RequireCookieOptionsState(args).MaximumAgeSeconds = age;
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty("WebCookieOptions", "Secure",
            static (_, args) => Value.Bool(RequireCookieOptionsState(args).Secure));
        vm.RegisterNativePropertySetter("WebCookieOptions", "Secure",
            static (_, args) =>
            {
                RequireCookieOptionsState(args).Secure = RequireBool(args[1], "WebCookieOptions.Secure");
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty("WebCookieOptions", "HttpOnly",
            static (_, args) => Value.Bool(RequireCookieOptionsState(args).HttpOnly));
        vm.RegisterNativePropertySetter("WebCookieOptions", "HttpOnly",
            static (_, args) =>
            {
                RequireCookieOptionsState(args).HttpOnly = RequireBool(args[1], "WebCookieOptions.HttpOnly");
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty("WebCookieOptions", "SameSite",
            static (_, args) => Value.Int((int)RequireCookieOptionsState(args).SameSite));
        vm.RegisterNativePropertySetter("WebCookieOptions", "SameSite",
            static (_, args) =>
            {
                long kind = RequireInteger(args[1], "A WebCookieSameSite value");
                // The value must match one of the enum members, 0 for Strict, 1 for Lax or 2 for
                // None, which are the same numbers the WebCookieSameSite constants below return.
                if (!Enum.IsDefined(typeof(WebCookieSameSiteKind), (int)kind))
                    throw new RuntimeError("WebCookieOptions.SameSite has an unknown policy.", SourceLocation.None,
                        ErrorCategory.TypeMismatch);
                RequireCookieOptionsState(args).SameSite = (WebCookieSameSiteKind)kind;
                return Value.NothingValue;
            });

        // Scripts pass these integers to the SameSite setter, and the getter returns the same
        // integers.
        vm.RegisterNativeSharedProperty("WebCookieSameSite", "Strict",
            static (_, _) => Value.Int((int)WebCookieSameSiteKind.Strict));
        vm.RegisterNativeSharedProperty("WebCookieSameSite", "Lax",
            static (_, _) => Value.Int((int)WebCookieSameSiteKind.Lax));
        vm.RegisterNativeSharedProperty("WebCookieSameSite", "None",
            static (_, _) => Value.Int((int)WebCookieSameSiteKind.None));
    }

    /// <summary>
    /// Accepts only instances whose constructor ran and registered state in CookieOptionsTable.
    /// </summary>
    private static WebCookieOptionsState RequireCookieOptions(Value value)
    {
        if (!value.IsObject || !CookieOptionsTable.TryGetValue(value.AsObject, out WebCookieOptionsState? state))
            throw new RuntimeError("SetCookie and DeleteCookie require a WebCookieOptions value.", SourceLocation.None,
                ErrorCategory.TypeMismatch);
        return state;
    }

    /// <summary>
    /// Refuses ';' and control characters, which would end or break the cookie attribute; the
    /// 8192-character cap bounds the size of the Set-Cookie line.
    /// </summary>
    private static string ValidateCookieAttribute(string value, string attributeName, bool disallowSlash)
    {
        if (value.Length > 8192 || value.Any(character => char.IsControl(character) || character == ';')
            || (disallowSlash && value.Contains('/')))
            throw new RuntimeError($"WebCookieOptions.{attributeName} is invalid.", SourceLocation.None,
                ErrorCategory.General);
        return value;
    }

    /// <summary>
    /// Validates the name and value, then merges in the options; a missing options object means the
    /// defaults of WebCookieOptionsState, with the path defaulting to "/".
    /// </summary>
    private static WebResponseCookie CreateCookie(string name, string rawValue, WebCookieOptionsState? options,
        bool delete)
    {
        if (name.Length == 0 || name.Length > 128 || !IsValidCookieName(name))
            throw new RuntimeError("The cookie name is not a valid token.", SourceLocation.None, ErrorCategory.General);
        string value = ValidateCookieValue(rawValue);
        WebCookieOptionsState attributes = options ?? new WebCookieOptionsState();
        // For a deletion the expiry is forced to the Unix epoch and the maximum age to 0, whatever
        // Expires and MaximumAge the options hold.
        return new WebResponseCookie(
            name,
            value,
            string.IsNullOrEmpty(attributes.Path) ? "/" : attributes.Path,
            attributes.Domain,
            delete ? DateTimeOffset.UnixEpoch : AsExpires(attributes),
            delete ? 0 : attributes.MaximumAgeSeconds,
            attributes.Secure,
            attributes.HttpOnly,
            SameSiteText(attributes.SameSite));
    }

    private static DateTimeOffset? AsExpires(WebCookieOptionsState options)
    {
        // DateTime equality compares only ticks, so MinValue counts as unset whatever its Kind;
        // any other value is taken as UTC by relabelling its Kind without converting it.
        return options.Expires == default ? null : new DateTimeOffset(DateTime.SpecifyKind(options.Expires, DateTimeKind.Utc));
    }

    /// <summary>
    /// Unknown values fall through to "Lax", the same value as the default in
    /// WebCookieSameSiteKind.
    /// </summary>
    private static string SameSiteText(WebCookieSameSiteKind kind)
    {
        return kind switch
        {
            WebCookieSameSiteKind.Strict => "Strict",
            WebCookieSameSiteKind.None => "None",
            _ => "Lax",
        };
    }

    /// <summary>
    /// Accepts visible ASCII from '!' to '~' except the listed separators, so "session_id" passes
    /// and "a=b" or "a b" fails.
    /// </summary>
    private static bool IsValidCookieName(string name)
    {
        return name.All(static character => character is >= '!' and <= '~'
            and not '\t' and not ' ' and not '"' and not '(' and not ')' and not ',' and not '/' and not ':'
            and not ';' and not '<' and not '=' and not '>' and not '?' and not '@' and not '[' and not '\\' and not ']'
            and not '{' and not '}');
    }

    /// <summary>
    /// An empty value is allowed, as DeleteCookie needs; control characters, ';', ',', '"' and '\'
    /// are refused and the length is capped at 4096.
    /// </summary>
    private static string ValidateCookieValue(string value)
    {
        if (value.Length > 4096 || value.Any(static character =>
            char.IsControl(character) || character is ';' or ',' or '"' or '\\'))
            throw new RuntimeError("The cookie value contains invalid characters or exceeds the permitted length.",
                SourceLocation.None, ErrorCategory.General);
        return value;
    }

    private static string FirstValue(IReadOnlyList<KeyValuePair<string, string>> pairs, string name,
        bool caseSensitive) => AllValues(pairs, name, caseSensitive).FirstOrDefault() ?? "";

    /// <summary>
    /// Lazy and in list order, so the first match is the earliest pair with that name; duplicate
    /// names keep all their values.
    /// </summary>
    private static IEnumerable<string> AllValues(IReadOnlyList<KeyValuePair<string, string>> pairs, string name,
        bool caseSensitive) => pairs.Where(pair => NamesEqual(pair.Key, name, caseSensitive)).Select(pair => pair.Value);

    private static bool NamesEqual(string left, string right, bool caseSensitive) =>
        caseSensitive ? string.Equals(left, right, StringComparison.Ordinal)
            : string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the strings in order into a new TelsarenArray.
    /// </summary>
    private static TelsarenArray ToArrayValue(VM.VM vm, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(vm);
        TelsarenArray array = new();
        foreach (string value in values) array.Add(Value.Str(value));
        return array;
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, so the body starts with the text itself.
    /// </summary>
    private static byte[] EncodeText(string text) => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);

    /// <summary>
    /// A value that CloneNode maps to null is written as the JSON literal null, so Json(Nothing)
    /// still produces a valid body.
    /// </summary>
    private static string SerialiseJson(Value value) => JSONItemMethods.CloneNode(value)?.ToJsonString(JSONItemMethods.CompactOptions) ?? "null";

    /// <summary>
    /// Asks the decoder for the character count first, sizes the buffer from it, then decodes, and
    /// builds the string from only the characters actually written.
    /// </summary>
    private static string DecodeText(byte[] content, Encoding encoding, string operation)
    {
        try
        {
            Decoder decoder = encoding.GetDecoder();
            var characters = new char[decoder.GetCharCount(content, 0, content.Length)];
            int written = decoder.GetChars(content, 0, content.Length, characters, 0);
            return new string(characters, 0, written);
        }
        catch (DecoderFallbackException)
        {
            throw new RuntimeError($"WebRequest.{operation} could not decode the request body with the requested encoding.",
                SourceLocation.None, ErrorCategory.General);
        }
    }

    /// <summary>
    /// Script encodings arrive as integers; a non-integer is a type mismatch, while an unknown
    /// integer is caught from Resolve and reported as a general error.
    /// </summary>
    private static Encoding ResolveEncoding(Value value, string operation)
    {
        if (!value.IsInt)
            throw new RuntimeError($"WebRequest.{operation} requires a TextEncoding value.", SourceLocation.None,
                ErrorCategory.TypeMismatch);
        try
        {
            // Clone gives a writable copy, so the exception fallback is set on this copy and the
            // encoding that Resolve returned is left as it was.
            var encoding = (Encoding)TextEncodingSupport.Resolve(value.AsInt).Clone();
            encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
            return encoding;
        }
        catch (RuntimeError)
        {
            throw new RuntimeError($"WebRequest.{operation} received an unknown encoding value.", SourceLocation.None,
                ErrorCategory.General);
        }
    }

    /// <summary>
    /// Status, content type and body are fixed when the state is created; only the header list
    /// changes afterwards.
    /// </summary>
    private sealed class WebResponseState(int statusCode, string? contentType, byte[] content)
    {
        /// <summary>
        /// Every read and write of _headers takes this lock, so Snapshot never sees a list halfway
        /// through an update.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Holds plain headers and serialised Set-Cookie lines in one list, so both count towards
        /// the 128-header limit.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _headers = [];

        public int StatusCode => statusCode;
        public string? ContentType => contentType;
        public byte[] Content => content;

        public void SetHeader(string name, string value)
        {
            lock (_gate)
            {
                // Replaces every header with that name, whatever its case, by a single entry added
                // at the end.
                _headers.RemoveAll(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                _headers.Add(new KeyValuePair<string, string>(name, value));
                EnforceHeaderCount();
            }
        }

        public void AddHeader(string name, string value)
        {
            lock (_gate)
            {
                _headers.Add(new KeyValuePair<string, string>(name, value));
                EnforceHeaderCount();
            }
        }

        public void AddCookie(WebResponseCookie cookie)
        {
            lock (_gate)
            {
                // Drops earlier Set-Cookie lines for the same cookie name, matched
                // case-sensitively; the trailing "=" keeps cookie "a" from removing "ab".
                // SetCookie("a","1") followed by DeleteCookie("a") leaves only the deletion line.
                _headers.RemoveAll(pair => pair.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)
                    && pair.Value.StartsWith(cookie.Name + "=", StringComparison.Ordinal));
                _headers.Add(new KeyValuePair<string, string>("Set-Cookie", WebResponseCookieSerialiser.Serialise(cookie)));
                EnforceHeaderCount();
            }
        }

        /// <summary>
        /// Splits the list back into plain headers and cookies, parsing each Set-Cookie line again;
        /// a line that TryParse rejects is left out of the snapshot.
        /// </summary>
        public WebResponseData Snapshot()
        {
            lock (_gate)
            {
                KeyValuePair<string, string>[] headers = _headers
                    .Where(pair => !pair.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)).Select(pair => pair).ToArray();
                WebResponseCookie[] cookies = _headers
                    .Where(pair => pair.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                    .Select(pair => WebResponseCookieSerialiser.TryParse(pair.Value, out WebResponseCookie? cookie) ? cookie : null)
                    .Where(static cookie => cookie is not null).Select(static cookie => cookie!).ToArray();
                return new WebResponseData(statusCode, contentType, headers, cookies, content);
            }
        }

        /// <summary>
        /// Runs after each addition, so any change that raises the count above 128 throws.
        /// </summary>
        private void EnforceHeaderCount()
        {
            if (_headers.Count > 128)
                throw new RuntimeError("A WebResponse cannot carry more than 128 headers.",
                    SourceLocation.None, ErrorCategory.General);
        }
    }

    /// <summary>
    /// Values follow declaration order: Strict is 0, Lax is 1 and None is 2.
    /// </summary>
    private enum WebCookieSameSiteKind { Strict, Lax, None }

    /// <summary>
    /// Defaults: empty Domain and Path, Expires unset as MinValue, maximum age 0, Secure and
    /// HttpOnly off, and SameSite set to Lax.
    /// </summary>
    private sealed class WebCookieOptionsState
    {
        public string Domain { get; set; } = "";
        public string Path { get; set; } = "";
        public DateTime Expires { get; set; } = DateTime.MinValue;
        public long MaximumAgeSeconds { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public WebCookieSameSiteKind SameSite { get; set; } = WebCookieSameSiteKind.Lax;
    }

    /// <summary>
    /// Wraps the host's request data so that it can be stored as a ConditionalWeakTable value.
    /// </summary>
    private sealed record WebRequestState(WebRequestData Data);
}
