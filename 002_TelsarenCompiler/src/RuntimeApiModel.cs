using System.Collections.Generic;

namespace Telsaren.Compiler;

/// <summary>
/// Describes a call to a precompiled runtime global that requires special
/// argument treatment (e.g. some arguments are lowered as references).
/// </summary>
/// <param name="RuntimeName">Name of the precompiled runtime global.</param>
/// <param name="ByRefParameters">
/// For each parameter (in order), whether the argument is lowered as a
/// reference (<c>true</c>) or a normal value (<c>false</c>).
/// </param>
public sealed record ResolvedRuntimeGlobalCallInfo(
    string RuntimeName,
    IReadOnlyList<bool> ByRefParameters);

/// <summary>
/// Describes a runtime member call: the target kind, the declaring type and
/// member name needed to emit the call, plus whether the member is shared.
/// </summary>
/// <param name="TargetKind">What kind of call target this is.</param>
/// <param name="DeclaringType">Runtime type name used to construct the call.</param>
/// <param name="Name">Member name as it appears at the call site.</param>
/// <param name="IsShared">Whether the member is shared.</param>
public sealed record ResolvedRuntimeMemberCallInfo(
    ResolvedCallTargetKind TargetKind,
    string DeclaringType,
    string Name,
    bool IsShared);
