/*
 * Holds what planning one plugin package produces. It carries the identity strings copied from the
 * package, the loaded entry assembly, and lists of exported types, enums, members and events,
 * which PluginPackageRegistrar appends to as registration calls pass its checks. PlannedMember and
 * PlannedEvent each record one accepted registration together with its handler or binder.
 */
using System.Reflection;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// ParameterTypeSignature is the parameter part split from the declared signature, and it is empty
/// for property accessors; Arity is derived from it, or fixed at 0 for getters and 1 for setters.
/// </summary>
internal sealed record PlannedMember(
    PluginMemberKind Kind, string TypeName, string MemberName,
    string ParameterTypeSignature, int Arity,
    TelsarenMethodHandler? Handler)
{
    public string? RuntimeConstructorAlias { get; set; }
    public TelsarenAsyncConcurrency Concurrency { get; init; }
    public bool SafeWhilePending { get; init; }
}

internal sealed record PlannedEvent(string TypeName, string EventName, string Signature,
    TelsarenEventCoalescing Coalescing, TelsarenEventBinder Binder)
{
    public string Context { get; set; } = "";
}

internal sealed class PluginPackagePlan
{
    public required string PackageId { get; init; }
    public required string Version { get; init; }
    public required string ApiSha256 { get; init; }
    public required string EntryAssembly { get; init; }
    public required string EntryType { get; init; }
    public required Assembly EntryAssemblyInstance { get; init; }

    /// <summary>
    /// This is recomputed on every enumeration and yields type names before enum names.
    /// </summary>
    public IEnumerable<string> ExportedNames =>
        Types.Select(t => t.QualifiedName).Concat(Enums.Select(e => e.QualifiedName));
    public List<PlannedType> Types { get; } = [];
    public List<PlannedEnum> Enums { get; } = [];
    public List<PlannedMember> Members { get; } = [];
    public List<PlannedEvent> Events { get; } = [];
}
