using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services;

public partial class CompletionProvider
{
    /// <summary>A shared property or constant offered through an imported module.</summary>
    internal sealed record ImportedModuleMember(string DeclaringTypeName, MemberDescriptor Descriptor);

    /// <summary>The accessible overloads of one imported module's method.</summary>
    internal sealed record ImportedModuleMethod(string DeclaringTypeName, IReadOnlyList<MemberDescriptor> Signatures);

    /// <summary>A member reachable as ".Name" where the expected type is known.</summary>
    internal sealed record ContextualDotShorthandMember(string Name, TypeSymbol ResultType, MemberDescriptor? Descriptor);

    /// <summary>A checked call's span, mapped to the authored file, with the overload the checker chose.</summary>
    private sealed record ResolvedOverloadSite(SourceLocation Start, SourceLocation End, ResolvedOverloadInfo Info);
}
