using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Names one overload by its owner, name and written parameter types, e.g.
/// "Shape.Move(Integer,Integer)", so an overload's description or source can be told apart from
/// its siblings.
/// </summary>
internal static class MemberSignatureKey
{
    public static string Create(string typeName, MemberDescriptor signature) =>
        typeName + "." + signature.Name + "(" + string.Join(",", WrittenParameters(signature).Select(ParameterTypeText)) + ")";

    /// <summary>True when a parsed method is the source of this overload: same name and parameter types in order.</summary>
    public static bool Matches(MemberDescriptor signature, MethodMemberInfo method)
    {
        var expected = WrittenParameters(signature).Select(ParameterTypeText).ToList();
        return string.Equals(signature.Name, method.Name, StringComparison.OrdinalIgnoreCase)
               && expected.Count == method.Parameters.Count
               && expected.Zip(method.Parameters, (type, parameter) => string.Equals(
                   type, Normalise(parameter.TypeName), StringComparison.OrdinalIgnoreCase)).All(same => same);
    }

    private static IEnumerable<ParameterDescriptor> WrittenParameters(MemberDescriptor signature) =>
        signature.Parameters.Where(parameter => !parameter.IsExtends);

    private static string ParameterTypeText(ParameterDescriptor parameter) =>
        Normalise((parameter.DeclaredTypeName ?? parameter.Type.Name) + (parameter.IsArray ? "()" : ""));

    private static string Normalise(string typeText) =>
        string.Concat(typeText.Where(ch => !char.IsWhiteSpace(ch)));
}
