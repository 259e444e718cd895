using System;
using System.Collections.Generic;

namespace Telsaren.Compiler;

/// <summary>
/// Shared plugin-call identity encodings. The method and constructor dispatch
/// maps are keyed by these encodings, so every consumer must produce the same
/// string for the same member or its overloads would silently collapse.
/// </summary>
public static class PluginCallIdentity
{
    /// <summary>
    /// Argument identity over callable parameter type names, joined with ","
    /// and empty when there are no parameters.
    /// </summary>
    public static string ParameterTypeSignature(IReadOnlyList<string> parameterTypeNames) =>
        parameterTypeNames.Count == 0 ? "" : string.Join(",", parameterTypeNames);

    /// <summary>
    /// Trailing-segment dispatch name for a method; the parameter-type
    /// signature is appended after "/".
    /// </summary>
    public static string MethodDispatchName(string memberName, string parameterTypeSignature) =>
        memberName + "/" + parameterTypeSignature;

    /// <summary>Dispatch key of an instance plugin method overload.</summary>
    public static string InstanceMethodKey(string typeName, string memberName, string parameterTypeSignature) =>
        typeName + "." + memberName + "/" + parameterTypeSignature;

    /// <summary>Dispatch key of a static plugin method overload.</summary>
    public static string SharedMethodKey(string memberName, string parameterTypeSignature) =>
        memberName + "/" + parameterTypeSignature;

    /// <summary>Dispatch key of an exported plugin constructor overload.</summary>
    public static string ConstructorKey(string typeName, string parameterTypeSignature) =>
        typeName + ".Constructor/" + parameterTypeSignature;

    /// <summary>
    /// Splits a published <see cref="MemberDescriptor.Metadata"/> signature,
    /// shaped <c>Name(types)</c>, back into the exported member name and the
    /// text between the parentheses, so overloads do not collide onto one key.
    /// Text without a parenthesis is taken as a bare member name; returns false
    /// for empty text, a signature not ending in a parenthesis or an empty name.
    /// </summary>
    public static bool TrySplitMetadataSignature(string signature, out string memberName, out string parameterTypeSignature)
    {
        // Both outs start empty so every false return leaves them as empty strings rather than
        // unassigned.
        memberName = "";
        parameterTypeSignature = "";
        if (string.IsNullOrEmpty(signature))
        {
            return false;
        }

        // Only the first '(' splits the text, so "Add(Int32,(x))" yields name "Add" and parameter
        // text "Int32,(x)".
        var open = signature.IndexOf('(');
        if (open < 0)
        {
            // A bare name such as "Count" is accepted with an empty parameter signature, matching
            // a parameterless overload's key.
            memberName = signature;
            return true;
        }

        // An opening parenthesis without a closing one at the very end, as in "Add(Int32", is
        // rejected instead of guessed at.
        if (!signature.EndsWith(')'))
        {
            return false;
        }

        memberName = signature[..open];
        // For "Add(Int32,String)" this gives "Int32,String"; "Add()" gives an empty signature.
        parameterTypeSignature = signature[(open + 1)..^1];
        // A signature starting with '(' has no member name and is refused.
        return memberName.Length > 0;
    }
}
