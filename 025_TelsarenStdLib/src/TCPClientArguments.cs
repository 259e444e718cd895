/*
 * Holds the shared argument checks for the TCPClient natives, each of which either returns a plain
 * .NET value or throws a script-level error. GetState finds the per-instance state the constructor
 * stored, keyed by the receiver object. The port and count readers turn a non-integer value into
 * -1, so bad types fail the same range check as bad numbers.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>State lookup and argument reading for the TCPClient natives.</summary>
internal static partial class TCPClientMethods
{
    /// <summary>The state the constructor attached to the receiver (args[0]).</summary>
    private static TCPClientState GetState(ReadOnlySpan<Value> args)
        => StateTable.TryGetValue(GetTargetInstance(args[0], "TCPClient"), out var state)
            ? state
            : throw CreateSocketError("TCPClient has not been constructed.", SocketErrorCode.NotConnected);

    /// <summary>
    /// A non-object receiver, such as a call through Nothing, is reported as a NothingReference
    /// error naming the type.
    /// </summary>
    private static TelsarenInstance GetTargetInstance(Value receiver, string typeName)
        => receiver.IsObject
            ? receiver.AsObject
            : throw new RuntimeError($"{typeName} method called without an instance.", SourceLocation.None, ErrorCategory.NothingReference);

    private static string GetString(Value value, string name)
        => value.IsString
            ? value.AsString
            : throw new RuntimeError($"{name} must be a String, not {value.TypeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static int ToPort(Value value, string name)
    {
        // Non-integral values map to -1 so they fail the range check below. Example: 0, 70000 and
        // a String all raise InvalidAddress.
        var port = value.IsIntegral ? value.AsIntegral : -1;
        if (port is < 1 or > 65535)
            throw CreateSocketError($"{name} must be between 1 and 65535.", SocketErrorCode.InvalidAddress);
        return (int)port;
    }

    /// <summary>The text a write sends: a String as it is, any other value as its text form.</summary>
    private static string ConvertToString(Value value)
        => value.IsString ? value.AsString : value.ToString();

    private static int ReadCountAllowZero(Value value, string name)
    {
        var count = value.IsIntegral ? value.AsIntegral : -1;
        // The upper limit keeps the cast to int lossless; zero is accepted.
        if (count is < 0 or > int.MaxValue)
            throw new RuntimeError($"{name} must be a whole number from 0.", SourceLocation.None, ErrorCategory.InvalidArgument);
        return (int)count;
    }
}
