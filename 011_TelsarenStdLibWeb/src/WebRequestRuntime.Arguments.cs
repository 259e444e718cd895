/*
 * Argument checks shared by the web request natives. Each returns the receiver's state or the
 * typed value. Otherwise it throws a RuntimeError that names the argument through the caller's
 * description. The error category tells a wrong type (TypeMismatch) from a bad value
 * (InvalidArgument).
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public static partial class WebRequestRuntime
{
    // Receivers and arguments of the WebRequest, WebResponse and WebCookieOptions natives: args[0]
    // is the receiver, the arguments follow.

    private static WebRequestState RequireRequest(ReadOnlySpan<Value> args)
        => args.Length > 0 && args[0].IsObject && RequestTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("The WebRequest has no request state.", SourceLocation.None, ErrorCategory.General);

    /// <summary>
    /// Unlike RequireRequest, only an empty argument list is checked here; the receiver itself goes
    /// to ResponseStateOf.
    /// </summary>
    private static WebResponseState RequireResponse(ReadOnlySpan<Value> args)
        => args.Length > 0 ? ResponseStateOf(args[0])
            : throw new RuntimeError("The WebResponse has no response state.", SourceLocation.None, ErrorCategory.General);

    private static WebCookieOptionsState RequireCookieOptionsState(ReadOnlySpan<Value> args)
        => args.Length > 0 ? RequireCookieOptions(args[0])
            : throw new RuntimeError("The WebCookieOptions has no state.", SourceLocation.None, ErrorCategory.General);

    private static string ToTelsarenString(Value value, string what)
        => value.IsString ? value.AsString
            : throw new RuntimeError($"{what} must be a String.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static long RequireInteger(Value value, string what)
        => value.IsIntegral ? value.AsIntegral
            : throw new RuntimeError($"{what} must be an Integer.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// A non-Integer fails with TypeMismatch before the sign is looked at. A negative value such as
    /// -1 fails with InvalidArgument.
    /// </summary>
    private static long RequireNonNegativeInteger(Value value, string what)
        => RequireInteger(value, what) is var number and >= 0 ? number
            : throw new RuntimeError($"{what} must not be negative.", SourceLocation.None, ErrorCategory.InvalidArgument);

    private static bool RequireBool(Value value, string what)
        => value.IsBool ? value.AsBool
            : throw new RuntimeError($"{what} must be a Boolean.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static DateTime RequireDateTime(Value value, string what)
        => value.IsDateTime ? value.AsDateTime
            : throw new RuntimeError($"{what} must be a DateTime.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
