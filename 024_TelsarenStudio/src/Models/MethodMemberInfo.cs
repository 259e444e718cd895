using System.Collections.Generic;

namespace Telsaren.Studio.Models;

/// <summary>A parsed method, function, constructor or event handler of a class source.</summary>
public class MethodMemberInfo : MemberInfo
{
    public List<ParameterInfo> Parameters { get; set; } = new();
    public string ReturnType { get; set; } = "";
    public bool IsArrayReturn { get; set; }
    public string TypeParameters { get; set; } = "";
    public bool IsAsync { get; set; }
}

/// <summary>One parameter of a parsed method as written in its opener.</summary>
public sealed class ParameterInfo
{
    public string Name { get; set; } = "";
    public string TypeName { get; set; } = "";
    public bool IsOptional { get; set; }
    public bool IsParamArray { get; set; }
    public bool IsExtends { get; set; }
}
