/*
 * Carries the result of overload resolution: the selected descriptor, the candidate overloads, and
 * the names and kind of the call target.
 */
using System;
using System.Collections.Generic;


namespace Telsaren.Compiler;


public sealed class ResolvedOverloadInfo
{
    public required MemberDescriptor SelectedOverload { get; init; }

    /// <summary>
    /// Falls back to an empty array rather than null when an initialiser leaves it unset.
    /// </summary>
    public IReadOnlyList<MemberDescriptor> Overloads { get; init; } = Array.Empty<MemberDescriptor>();

    public string DeclaringTypeName { get; init; } = null!;

    public string CallableName { get; init; } = "";

    public string RuntimeName { get; init; } = "";

    public bool IsBuiltIn { get; init; }

    public bool IsExtensionMethod { get; init; }

    public string? ExtensionDeclaringTypeName { get; init; }

    public ResolvedCallTargetKind TargetKind { get; init; }
}
