using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Reads of script values the web natives share: a field a control instance may not hold yet (its
/// backing fields start unset), and checked receivers and arguments.
/// </summary>
internal static class WebInstanceFields
{
    /// <summary>The object a native member was called on; <paramref name="member"/> names it in the error.</summary>
    public static TelsarenInstance ExpectInstance(this Value value, string member)
        => value.IsObject ? value.AsObject
            : throw new RuntimeError($"{member} requires an object.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>A String argument; <paramref name="member"/> names it in the error.</summary>
    public static string ExpectStr(this Value value, string member)
        => value.IsString ? value.AsString
            : throw new RuntimeError($"{member} requires a String.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>The field's value, or null when the instance holds no such field.</summary>
    public static Value? LookupField(this TelsarenObject instance, string name)
        => instance is TelsarenInstance fields && fields.TryGetField(name, out var value) ? value : null;
}
