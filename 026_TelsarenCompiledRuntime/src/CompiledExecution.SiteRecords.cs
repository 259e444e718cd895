/*
 * Declares private record types nested in CompiledExecution that hold a call site's lookup result:
 * a compiled method and/or native entry, with its type, member name, arity, type hierarchy and
 * version numbers. Also defines a native member key with a case-insensitive comparer, and a scope
 * that reports method exit to a profiling sink when disposed.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry,
    IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry,
    IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection,
    IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    private sealed record SourceSite(
        TelsarenClass Type,
        string Name,
        ulong Version,
        TelsarenClass[] Hierarchy,
        CompiledMethod Method,
        int Arity);

    private sealed record PluginNativeSite(
        TelsarenClass Type,
        string Name,
        int Arity,
        ulong NativeVersion,
        ulong DispatchVersion,
        TelsarenClass[] Hierarchy,
        string Owner,
        NativeEntry Entry);

    private sealed record ObjectNativeSite(
        TelsarenClass Type,
        string Name,
        int Arity,
        ulong NativeVersion,
        ulong DispatchVersion,
        TelsarenClass[] Hierarchy,
        string Owner,
        NativeEntry Entry,
        CompiledMethod Method);

    private sealed record TokenState(CancellationToken Token);

    /// <summary>
    /// The record's generated equality compares Type and Name case-sensitively;
    /// NativeMemberKeyComparer gives the case-insensitive form.
    /// </summary>
    private readonly record struct NativeMemberKey(
        NativeMemberKind Kind,
        string Type,
        string Name,
        int Arity) : IEquatable<NativeMemberKey>
    {
        public override string ToString() => $"{Kind}:{Type}.{Name}/{Arity}";
    }

    private sealed class NativeMemberKeyComparer : IEqualityComparer<NativeMemberKey>
    {
        internal static readonly NativeMemberKeyComparer Instance = new();

        /// <summary>
        /// Two keys with the same kind and arity and names "Foo"/"Run" and "FOO"/"run" count as
        /// equal.
        /// </summary>
        public bool Equals(NativeMemberKey left, NativeMemberKey right) =>
            left.Kind == right.Kind
            && left.Arity == right.Arity
            && StringComparer.OrdinalIgnoreCase.Equals(left.Type, right.Type)
            && StringComparer.OrdinalIgnoreCase.Equals(left.Name, right.Name);

        /// <summary>
        /// Hashes the strings with the same case-insensitive comparer, so keys that compare equal
        /// always hash alike.
        /// </summary>
        public int GetHashCode(NativeMemberKey key) => HashCode.Combine(
            (int)key.Kind,
            key.Arity,
            StringComparer.OrdinalIgnoreCase.GetHashCode(key.Type),
            StringComparer.OrdinalIgnoreCase.GetHashCode(key.Name));
    }

    private sealed class ProfileMethodScope(
        IExecutionProfileSink sink,
        ExecutionProfileMethod method,
        object? activity) : IDisposable
    {
        /// <summary>
        /// A null sink makes Dispose do nothing; otherwise exit is reported with the method and
        /// activity given at construction.
        /// </summary>
        public void Dispose() => sink?.MethodExited(method, activity);
    }
}
