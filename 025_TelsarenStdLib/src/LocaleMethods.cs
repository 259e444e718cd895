using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The Localise global functions over the execution's localisation provider, and the token
/// substitution the providers share: "{name}" in a string is replaced by the value given for name.
/// </summary>
internal static class LocaleMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // Localise(key), Localise(key, locale), Localise(key, values), Localise(key, locale, values):
        // one global, told apart by argument count and kind.
        vm.DefineNative("Localise", -1, (execution, args) => args.Length switch
        {
            1 => Localise(execution, args[0], default, default),
            2 when args[1].IsDictionary => Localise(execution, args[0], default, args[1]),
            2 => Localise(execution, args[0], args[1], default),
            3 => Localise(execution, args[0], args[1], args[2]),
            _ => throw new RuntimeError("Localise takes a key, an optional Locale and optional values.",
                SourceLocation.None, ErrorCategory.InvalidArgument)
        });
    }

    /// <summary>Without a provider, or for an unknown key, the key itself is the text.</summary>
    private static Value Localise(ITelsarenExecution execution, Value key, Value locale, Value values)
    {
        var text = key.IsString
            ? key.AsString
            : throw new RuntimeError("Localise expects a String key.", SourceLocation.None, ErrorCategory.TypeMismatch);
        var localeIdentifier = locale.IsObject && locale.AsObject.TryGetField("$identifier", out var identifier) && identifier.IsString
            ? identifier.AsString
            : CultureInfoName();
        var tokens = values.IsDictionary ? TokenValues(execution, values) : null;
        var provider = execution.LocalisationProvider;
        return Value.Str(provider is null
            ? ApplyTokenValues(text, tokens)
            : provider.Localise(text, localeIdentifier, tokens));
    }

    private static string CultureInfoName()
        => System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } name
            ? name
            : LocalisationResourceProvider.DefaultLocaleIdentifier;

    private static Dictionary<string, string> TokenValues(ITelsarenExecution execution, Value values)
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in values.AsDictionary)
            tokens[key.IsString ? key.AsString : execution.StringifyValue(key)] =
                value.IsString ? value.AsString : execution.StringifyValue(value);
        return tokens;
    }

    /// <summary>Replaces each "{name}" whose name has a value; other braces stay as written.</summary>
    public static string ApplyTokenValues(string text, IReadOnlyDictionary<string, string>? values)
    {
        if (values is null || values.Count == 0 || text.IndexOf('{') < 0) return text;
        var result = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var open = text.IndexOf('{', index);
            var close = open < 0 ? -1 : text.IndexOf('}', open + 1);
            if (close < 0)
            {
                result.Append(text, index, text.Length - index);
                break;
            }

            result.Append(text, index, open - index);
            var name = text.Substring(open + 1, close - open - 1);
            if (values.TryGetValue(name, out var value)) result.Append(value);
            else result.Append(text, open, close - open + 1);
            index = close + 1;
        }

        return result.ToString();
    }
}
