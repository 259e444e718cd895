namespace Telsaren.Studio.Models;

public enum MemberKind
{
    Method,
    Constant,
    Property,
    Enum,
    ComputedProperty,
    TypeLevel
}

/// <summary>
/// Parsed metadata for a single member (method or type-level entry) in an Telsaren class.
/// </summary>
public class MemberInfo
{
    public string Name { get; set; } = "";
    public string AccessModifier { get; set; } = "";
    public string Body { get; set; } = "";
    public MemberKind Kind { get; set; }

    /// <summary>Line containing the opening brace (or keyword), relative to body start.</summary>
    public int OpenerLine { get; set; }

    /// <summary>Line containing the closing brace, relative to body start.</summary>
    public int CloserLine { get; set; }

    public string OpenerText { get; set; } = "";
    public string CloserText { get; set; } = "";

    /// <summary>First body line after the opener (may be Opener+1 for empty bodies).</summary>
    public int BodyStartLine { get; set; }

    /// <summary>
    /// Falls back to the line after the opener when BodyStartLine was never set past it; for
    /// example opener 4 and body start 0 gives 5.
    /// </summary>
    public int GetBodyStartLine() =>
        BodyStartLine > OpenerLine ? BodyStartLine : OpenerLine + 1;

    /// <summary>Header region: from member start up to (not including) BodyStartLine.</summary>
    public int GetHeaderEndLine() => GetBodyStartLine() - 1;

    /// <summary>
    /// Substring match, so any modifier text containing "Shared" in any casing counts.
    /// </summary>
    public bool IsShared => AccessModifier.Contains("Shared", StringComparison.OrdinalIgnoreCase);
    public bool IsAbstract { get; set; }
    public string? Description { get; set; }
    public int DescriptionStartLine { get; set; }
    public int DescriptionEndLine { get; set; }
    public bool IsDeprecated { get; set; }
    public string? DeprecationMessage { get; set; }
    public bool IsTypeDeclaration { get; set; }
}

public class ConstantMemberInfo : MemberInfo
{
    public string TypeName { get; set; } = "";
    public string Value { get; set; } = "";
}

public class PropertyMemberInfo : MemberInfo
{
    public string TypeName { get; set; } = "";
    public string? DefaultValue { get; set; }
    public bool IsReadonly { get; set; }
    public bool IsArray { get; set; }
}

public class EnumValueInfo
{
    public string Name { get; set; } = "";
    public string? ExplicitValue { get; set; }
}

public class EnumMemberInfo : MemberInfo
{
    public List<EnumValueInfo> Values { get; set; } = [];
}

public class ComputedPropertyMemberInfo : MemberInfo
{
    public string TypeName { get; set; } = "";
    public bool HasSetter { get; set; }
    public bool IsArray { get; set; }
    public int GetterOpenerLine { get; set; }
    public int GetterBodyStartLine { get; set; }
    public int GetterCloserLine { get; set; }
    public int SetterOpenerLine { get; set; }
    public int SetterBodyStartLine { get; set; }
    public int SetterCloserLine { get; set; }
    public string GetterBody { get; set; } = "";
    public string SetterBody { get; set; } = "";
}
