namespace Telsaren.Compiler;

/// <summary>A property found on a type: the type that declares it and its (specialised) descriptor.</summary>
public readonly record struct PropertyLookupResult(string DeclaringTypeName, MemberDescriptor Descriptor);

/// <summary>The overloads of a method found on a type, with the type that declares them.</summary>
public readonly record struct MethodLookupResult(string DeclaringTypeName, IReadOnlyList<MemberDescriptor> Overloads);

/// <summary>An event found on a type, with the type that declares it.</summary>
public readonly record struct EventLookupResult(string DeclaringTypeName, MemberDescriptor Descriptor);

/// <summary>Where the candidate overloads of a call came from.</summary>
public enum CallResolutionSource
{
    UserDefinedMethod,
    UntypedGlobalMethod,
    BuiltInMethod,
    BuiltInGlobalFunction,
    BuiltInSuperMethod,
    Builtin,
    Runtime
}

/// <summary>
/// The candidate overloads of one call. SkipFirstParam is set for extension calls, whose first
/// parameter is the receiver; IsImplicitSelfCall for a bare name resolved on the current class.
/// </summary>
public readonly record struct CallResolution(
    IReadOnlyList<MemberDescriptor> Overloads,
    bool SkipFirstParam,
    bool IsImplicitSelfCall,
    CallResolutionSource Source,
    string? DeclaringTypeName);

/// <summary>The overloads of a generic call with their type parameters substituted, and the substitution used.</summary>
public readonly record struct GenericCallSpecialization(
    IReadOnlyList<MemberDescriptor> Overloads,
    IReadOnlyDictionary<string, TypeSymbol> Substitutions);

/// <summary>The event a RaiseEvent, AddHandler, RemoveHandler or handler declaration resolved to.</summary>
public sealed record ResolvedEventInfo(string DeclaringTypeName, MemberDescriptor Descriptor);

/// <summary>A module member reached by its bare name.</summary>
public sealed record ResolvedModuleMemberInfo(string DeclaringModuleName, string MemberName, bool IsReadonly, TypeSymbol Type);

/// <summary>
/// A method configured by the host as an event handler: the owner type and method (such as
/// "Button1_Click"), the member that holds the event source ("Button1"), the event, and the
/// event source's type.
/// </summary>
public sealed record EventHandlerSourceInfo(string OwnerTypeName, string MethodName, string EventSourceName, string EventName, string EventSourceTypeName);

/// <summary>How control leaves a statement (list); flags combine across branches.</summary>
[Flags]
public enum StatementFlow
{
    None = 0,
    FallThrough = 1,
    FunctionExit = 2,
    LoopExit = 4,
    LoopContinue = 8
}

/// <summary>The outcome of evaluating an expression as a compile-time constant.</summary>
public enum ConstantEvaluationStatus
{
    Success,
    NotConstant,
    Invalid
}

/// <summary>The construct that adds most to a complexity score, and where it stands.</summary>
public sealed record ComplexityContributor(SourceLocation Location, int Score, string Description, int Length);

/// <summary>A complexity score and its largest contributor, if any.</summary>
public readonly record struct ComplexityAnalysis(int Score, ComplexityContributor? LargestContributor);
