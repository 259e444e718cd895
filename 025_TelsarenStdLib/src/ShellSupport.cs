using System.Diagnostics;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Start information for Shell.Launch: the program is started and left to run on its own, so
/// nothing is redirected.
/// </summary>
internal static class ProcessLaunch
{
    public static ProcessStartInfo CreateShellStartInfo(string command, string? workingDirectory)
    {
        var startInfo = new ProcessStartInfo { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" };
        if (OperatingSystem.IsWindows())
        {
            startInfo.FileName = "cmd";
            startInfo.Arguments = $"/s /c \"{command}\"";
        }
        else
        {
            startInfo.FileName = "/bin/sh";
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);
        }

        return startInfo;
    }

    public static ProcessStartInfo CreateDirectStartInfo(string command, IEnumerable<string> arguments, string? workingDirectory)
    {
        var startInfo = new ProcessStartInfo(command) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }
}

public static partial class SharedNativeGroups
{
    /// <summary>
    /// Array.Any / Array.All: calls the predicate with each element in order and stops at the
    /// first element that decides the answer (True for Any, False for All).
    /// </summary>
    private static Value Test(ITelsarenExecution execution, ReadOnlySpan<Value> args, bool requireAll)
    {
        var predicate = args[1];
        foreach (var element in args[0].AsArray.ToArray())
        {
            var result = execution.InvokeCallbackOwned(predicate, [element]);
            if (!result.IsBool)
                throw new RuntimeError("The Array predicate must return a Boolean.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
            if (result.AsBool != requireAll) return Value.Bool(!requireAll);
        }

        return Value.Bool(requireAll);
    }
}
