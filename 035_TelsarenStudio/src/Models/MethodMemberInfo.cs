namespace Telsaren.Studio.Models;

/// <summary>
/// A Sub, Function, Constructor, Destructor or Event member with its signature parts.
/// </summary>
public class MethodMemberInfo : MemberInfo
{
    /// <summary>The declared return type, or empty when there is none.</summary>
    public string ReturnType { get; set; } = "";

    public List<ParameterInfo> Parameters { get; set; } = [];

    /// <summary>The generic parameter list without "(Of" and ")", e.g. "T, U As Comparable".</summary>
    public string TypeParameters { get; set; } = "";

    public bool IsAsync { get; set; }

    public bool IsOverride { get; set; }
}

/// <summary>
/// One parameter of a method declaration as written: name, type and modifiers.
/// </summary>
public class ParameterInfo
{
    public string Name { get; set; } = "";
    public string TypeName { get; set; } = "";
    public bool IsArray { get; set; }
    public bool IsOptional { get; set; }
    public bool IsByRef { get; set; }
    public bool IsParamArray { get; set; }

    /// <summary>The receiver of an extension method (the "Extends" parameter).</summary>
    public bool IsExtends { get; set; }

    public bool IsAssigns { get; set; }

    /// <summary>The default value's source text, or null when there is none.</summary>
    public string? DefaultValue { get; set; }
}
