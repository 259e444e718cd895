/*
 * Holds the extension host protocol's string constants: transport kinds, the output message kind
 * and its two stream names, the cancel command, and four execution statuses. The transport names
 * are kebab-case, unlike the camelCase external-agent transport names, so the two sets of values
 * are not interchangeable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

public static class ExtensionHostTransportKinds
{
    public const string NamedPipe = "named-pipe";
    public const string UnixDomainSocket = "unix-domain-socket";
}

public static class ExtensionHostMessageKinds
{
    public const string Output = "output";
}

public static class ExtensionHostOutputStreams
{
    public const string StandardOutput = "stdout";
    public const string StandardError = "stderr";
}

public static class ExtensionHostControlCommands
{
    public const string Cancel = "cancel";
}

public static class ExtensionHostExecutionStatuses
{
    public const string Success = "success";
    public const string CompileError = "compile_error";
    public const string RuntimeError = "runtime_error";
    public const string Failed = "failed";
}
