/*
 * Immutable records describe an API surface: types and enums hold their members and values, and
 * each member holds its parameters and optional metadata. A member can turn its stored constant
 * text into a typed value and build a display signature from its parameter type names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Telsaren.Runtime.Abstractions;

public sealed record ApiMember
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<ApiParameter> Parameters { get; init; }
    public string? ReturnTypeName { get; init; }
    public bool IsShared { get; init; }
    /// <summary>
    /// A member counts as read-only unless its metadata sets this to false.
    /// </summary>
    public bool IsReadonly { get; init; } = true;
    public bool IsAsync { get; init; }
    public string? ConstantValue { get; init; }

    /// <summary>Type-safe constant value; invalid metadata is a contract error.</summary>
    public object? GetConstantValue()
    {
        // A value is returned only when the text parses for the declared type name. For example,
        // Integer with "-5" gives long -5, while Double with "NaN", or any unknown type name,
        // falls through to the error.
        if (Kind == "constant" && ConstantValue is { } s)
        {
            switch (ReturnTypeName)
            {
                case "Boolean" when bool.TryParse(s, out var b): return b;
                case "Integer" when long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i): return i;
                case "Double" when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d): return d;
                case "String": return s;
            }
        }
        throw new PluginContractException([new PluginDiagnostic("OBP2005", PluginDiagnosticSeverity.Error,
            $"Constant '{Name}' must declare a valid Boolean, Integer, finite Double or String literal.")]);
    }

    public string? Coalescing { get; init; }
    public string? Description { get; init; }
    public string? Deprecation { get; init; }
    public IReadOnlyList<string> Hosts { get; init; } = PluginHosts.All;

    /// <summary>
    /// Only methods with parameters get a list of parameter type names, as in Add(Integer,Integer).
    /// Other kinds and parameterless methods give the bare name.
    /// </summary>
    public string Signature => Kind != "method" || Parameters.Count == 0 ? Name :
        $"{Name}({string.Join(",", Parameters.Select(p => p.TypeName))})";
}

public sealed record ApiType
{
    public required string Name { get; init; }
    public string? BaseTypeName { get; init; }
    public string? Description { get; init; }
    public string? Deprecation { get; init; }
    public required IReadOnlyList<ApiMember> Members { get; init; }
}

public sealed record ApiEnumValue
{
    public required string Name { get; init; }
    public required long Value { get; init; }
    public string? Description { get; init; }
}

public sealed record ApiEnum
{
    public required string Name { get; init; }
    public required string UnderlyingTypeName { get; init; }
    public required IReadOnlyList<ApiEnumValue> Values { get; init; }
    public string? Description { get; init; }
}
