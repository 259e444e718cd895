/*
 * Wraps a synchronous Telsaren callable Value as a TelsarenCallable that plugin code can call
 * back. Capture validates the signature and captures the value as a root object. Invoke runs only
 * on the owning thread during a plugin call. It converts .NET arguments to Values, invokes the
 * callback, converts the result back and ends the result's lease.
 */
using System;
using System.Linq;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

internal static class PluginCallableHandles
{
    internal static Abstractions.TelsarenCallable? Capture(PluginLoadState state, Value value)
    {
        // Nothing captures to a null callable; for any other value, the signature must be
        // synchronous, without ParamArray, ByRef or generics, and use only the primitive types
        // below.
        state.Execution.AssertOwner();
        if (value.IsNothing)
        {
            return null;
        }

        // A null or "Nothing" return type marks a Sub and is accepted; any other return type must
        // be primitive.
        if (state.Execution.GetCallableSignature(value) is not { IsAsync: false } signature ||
            signature.HasParamArray ||
            signature.HasByRef ||
            signature.IsGeneric ||
            signature.ParameterTypes.Any(type => !IsPrimitive(type)) ||
            signature.ReturnType is not null and not "Nothing" && !IsPrimitive(signature.ReturnType))
        {
            throw new ArgumentException(
                "A plugin callback requires a synchronous method with primitive parameters and a primitive result or Sub; Async, ByRef, ParamArray and generic methods are unsupported.");
        }

        Abstractions.TelsarenObject root = state.Objects.Capture(value);
        return new Abstractions.TelsarenCallable(
            root,
            arguments => Invoke(state, root, signature, arguments));
    }

    private static bool IsPrimitive(string type) =>
        type is "Boolean" or "Integer" or "Double" or "String" or "DateTime" or "Colour";

    private static object? Invoke(
        PluginLoadState state,
        Abstractions.TelsarenObject root,
        ExecutionCallableSignature signature,
        object?[] arguments)
    {
        // A retained delegate is not a general cross-thread control channel.
        state.Execution.AssertOwner();
        // The call must come from inside a plugin call and outside cleanup, so a stored delegate
        // cannot re-enter the script at other times.
        if (state.PluginCallDepth == 0 || state.CleanupDepth != 0)
        {
            throw new InvalidOperationException(
                "An Telsaren callable can only run synchronously during a plugin call on its owning execution thread.");
        }
        Value callback = state.Objects.Unwrap(root, "callback");
        if (arguments.Length != signature.ParameterTypes.Count)
        {
            throw new ArgumentException(
                $"The Telsaren callable expects {signature.ParameterTypes.Count} arguments, received {arguments.Length}.");
        }
        // The argument values are only borrowed for the owned invocation.
        Value[] values = new Value[arguments.Length];
        for (int index = 0; index < values.Length; index++)
        {
            values[index] = ToValue(signature.ParameterTypes[index], arguments[index], index);
        }

        Value result;
        try
        {
            // A script error is discarded from the execution and reaches the plugin as a
            // PluginCallException with the same message.
            result = state.Execution.InvokeCallbackOwned(callback, values);
        }
        catch (RuntimeError error)
        {
            // Discard the script error and surface it to the plugin instead.
            string message = error.Message;
            state.Execution.DiscardError(error);
            throw new Abstractions.PluginCallException(message);
        }
        try
        {
            // Double accepts an integral result widened to double, and a String result of Nothing
            // becomes null; any other mismatch throws.
            return signature.ReturnType switch
            {
                null or "Nothing" => null,
                "Boolean" when result.IsBool => result.AsBool,
                "Integer" when result.IsIntegral => result.AsIntegral,
                "Double" when result.IsDouble => result.AsDouble,
                "Double" when result.IsIntegral => (double)result.AsIntegral,
                "String" when result.IsNothing => null,
                "String" when result.IsString => result.AsString,
                "DateTime" when result.IsDateTime => result.AsDateTime,
                "Colour" when result.IsColour => Abstractions.TelsarenColour.FromArgb(result.AsColour),
                _ => throw new Abstractions.PluginCallException(
                    "The Telsaren callable returned a value incompatible with its captured signature."),
            };
        }
        finally
        {
            // The result lease ends once the value has been converted.
            state.Execution.ReleaseValue(result);
        }
    }

    /// <summary>
    /// Integer accepts int or long and Double accepts double, long or int; a null String becomes
    /// Nothing. For example, Integer with 5.0 throws "argument 0 must be Integer".
    /// </summary>
    private static Value ToValue(string type, object? value, int index)
    {
        Value converted = type switch
        {
            "Boolean" when value is bool boolean => Value.Bool(boolean),
            "Integer" when value is long integer => Value.Int(integer),
            // Direct .NET callers may naturally send C#'s int for Integer.
            "Integer" when value is int integer => Value.Int(integer),
            "Double" when value is double real => Value.Dbl(real),
            "Double" when value is long integer => Value.Dbl(integer),
            "Double" when value is int integer => Value.Dbl(integer),
            "String" when value is null => Value.Nothing(),
            "String" when value is string text => Value.Str(text),
            "DateTime" when value is DateTime date => Value.DateTime(date),
            "Colour" when value is Abstractions.TelsarenColour colour => Value.Colour(colour.ToArgb()),
            _ => throw new ArgumentException($"Telsaren callable argument {index} must be {type}."),
        };
        return converted;
    }
}
