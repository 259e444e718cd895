using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>The EndOfLine constants: the line endings of each platform and of this one.</summary>
internal static class EndOfLineMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        foreach (var (name, text) in new[]
        {
            ("Windows", "\r\n"), ("CRLF", "\r\n"), ("macOS", "\n"), ("Linux", "\n"), ("Unix", "\n"),
            ("LF", "\n"), ("CR", "\r"), ("Native", Environment.NewLine)
        })
        {
            registry.RegisterNativeSharedProperty("EndOfLine", name, (_, _) => Value.Str(text));
        }
    }
}
