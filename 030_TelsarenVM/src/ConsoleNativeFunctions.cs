/*
 * Registers four script-callable natives on the given registry. Print and Input accept any number
 * of arguments (-1) and send their text through the execution's output, while Chr and Asc convert
 * between a number and a one-character string. Join separates the stringified arguments with
 * single spaces for both output natives.
 */
using System;
using System.Text;

namespace Telsaren.VM;

public static class ConsoleNativeFunctions
{
    public static void Register(IExecutionNativeRegistry registry)
    {
        registry.DefineNative("Print", -1, static (execution, args) =>
        {
            execution.SendOutput(Join(execution, args) + "\n");
            return Value.NothingValue;
        });
        registry.DefineNative("Input", -1, static (execution, args) =>
        {
            if (args.Length > 0)
                execution.SendOutput(Join(execution, args));
            return Value.Str(execution.ReadInput());
        });
        registry.DefineNative("Chr", 1, static (_, args) => Value.Str(((char)(int)args[0].AsNumber).ToString()));
        // Returns the UTF-16 code of the first character; an empty string makes the index throw.
        registry.DefineNative("Asc", 1, static (_, args) => Value.Int(args[0].AsString[0]));
    }

    private static string Join(ITelsarenExecution execution, ReadOnlySpan<Value> args)
    {
        var builder = new StringBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0) builder.Append(' ');
            builder.Append(execution.StringifyValue(args[i]));
        }
        return builder.ToString();
    }
}
