/*
 * Immutable records describe methods, fields and properties as bound values. BoundMethod's
 * positional parameters seed some of its init-only properties, and the remaining array properties
 * start out empty. Callers can override any of these in an object initializer or a `with`
 * expression.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public sealed record BoundMethod(
    string Id,
    string DisplayName,
    ImmutableArray<BoundSymbol> Parameters,
    BoundValueType ReturnType,
    BoundBlock Body,
    BoundSourcePoint Source)
{
    /// <summary>
    /// Defaults to the positional DisplayName, so a method displayed as "Run" also has RuntimeName
    /// "Run" unless an initializer sets it.
    /// </summary>
    public string RuntimeName { get; init; } = DisplayName;

    public string? DeclaringType { get; init; }

    public BoundMethodKind Kind { get; init; }

    /// <summary>
    /// Defaults to Parameters.Length, so with three parameters and no initializer, MinimumArity is
    /// 3.
    /// </summary>
    public int MinimumArity { get; init; } = Parameters.Length;

    public bool HasParamArray { get; init; }

    public bool IsAsync { get; init; }

    /// <summary>
    /// The array properties start as ImmutableArray.Empty rather than default, so reading Length or
    /// enumerating them works without an IsDefault check.
    /// </summary>
    public ImmutableArray<string> TypeParameters { get; init; } = ImmutableArray<string>.Empty;

    public ImmutableArray<string> LexicalTypeParameters { get; init; } = ImmutableArray<string>.Empty;

    public ImmutableArray<BoundExpression?> ParameterDefaults { get; init; } = ImmutableArray<BoundExpression?>.Empty;

    public ImmutableArray<string> MetadataParameterTypes { get; init; } = ImmutableArray<string>.Empty;

    public ImmutableArray<byte> MetadataParameterFlags { get; init; } = ImmutableArray<byte>.Empty;

    public string? MetadataReturnType { get; init; }

    public ImmutableArray<BoundSymbol> Captures { get; init; } = ImmutableArray<BoundSymbol>.Empty;

    public ImmutableArray<int> ClosureEdges { get; init; } = ImmutableArray<int>.Empty;
}

public sealed record BoundField(string Name, BoundValueType Type, BoundExpression? Default)
{
    public bool IsShared { get; init; }

    public bool IsReadonly { get; init; }

    public bool IsDebuggerHidden { get; init; }
}

public sealed record BoundProperty(
    string Name,
    BoundValueType Type,
    string? GetterRuntimeName,
    string? SetterRuntimeName,
    bool IsShared,
    bool IsComputed,
    bool IsReadonly);
