/*
 * Keeps a State for each script parser object in a weak table, and every native member finds it
 * through Get. The script must call Constructor first, then declare options, then register
 * validations, which look their option up at once. Parse resets the values and errors and walks
 * the argument array. It then fills in defaults or "required" errors for options that got no
 * value, and runs the validations last. The value accessors and the Errors, HelpRequested and
 * HelpText properties only read what Parse left behind.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for CommandLineParser: declared options (--long or -s, a value after the name
/// or after '='), validations applied after parsing, and the parsed values. --help or -h stops
/// parsing and sets HelpRequested; --version prints AppVersion when it is set.
/// </summary>
internal static class CommandLineParserMethods
{
    private const string Type = "CommandLineParser";

    /// <summary>
    /// ToString().ToLowerInvariant() of this enum appears in help text and error messages, so
    /// renaming a member changes what users see.
    /// </summary>
    private enum Kind { Boolean, String, Integer, Double }

    /// <summary>
    /// A null DefaultValue makes the option required; Boolean options always get False, so they are
    /// never required.
    /// </summary>
    private sealed class Option(string longName, string shortName, string description, Kind kind, Value? defaultValue)
    {
        public string LongName { get; } = longName;
        public string ShortName { get; } = shortName;
        public string Description { get; } = description;
        public Kind Kind { get; } = kind;
        public Value? DefaultValue { get; } = defaultValue;
    }

    private sealed class State(string description)
    {
        public string Description { get; } = description;
        public List<Option> Options { get; } = [];
        public List<Func<State, string?>> Validations { get; } = [];
        /// <summary>
        /// Keys are long names without dashes, compared ordinally, so "Out" and "out" are different
        /// options.
        /// </summary>
        public Dictionary<string, Value> Values { get; } = new(StringComparer.Ordinal);
        public List<string> Errors { get; } = [];
        public bool HelpRequested { get; set; }
    }

    /// <summary>
    /// The weak keys drop a parser's state when its script object is collected; nothing removes
    /// entries explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, State> States = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod(Type, "Constructor", 1, (_, args) =>
        {
            // AddOrUpdate means running Constructor again on the same object replaces its state,
            // dropping every declared option and validation.
            States.AddOrUpdate(args[0].AsObject, new State(args[1].AsString));
            return Value.NothingValue;
        });

        registry.RegisterNativeMethod(Type, "AddBooleanOption", 3, (_, args) => Add(args, Kind.Boolean, Value.False));
        registry.RegisterNativeMethod(Type, "AddStringOption", 3, (_, args) => Add(args, Kind.String, null));
        // For instance methods args[0] is the receiver, so the arguments are long name, short
        // name, description and, for the four-argument forms, args[4] as the default.
        registry.RegisterNativeMethod(Type, "AddStringOption", 4, (_, args) => Add(args, Kind.String, Value.Str(args[4].AsString)));
        registry.RegisterNativeMethod(Type, "AddIntegerOption", 3, (_, args) => Add(args, Kind.Integer, null));
        registry.RegisterNativeMethod(Type, "AddIntegerOption", 4, (_, args) => Add(args, Kind.Integer, Value.Int(args[4].AsInt)));
        registry.RegisterNativeMethod(Type, "AddDoubleOption", 3, (_, args) => Add(args, Kind.Double, null));
        registry.RegisterNativeMethod(Type, "AddDoubleOption", 4, (_, args) => Add(args, Kind.Double, Value.Dbl(args[4].AsNumber)));

        registry.RegisterNativeMethod(Type, "ValidateFileExists", 1, (_, args) => Validate(args, (name, value) =>
            File.Exists(value.AsString) ? null : $"--{name}: file not found: {value.AsString}"));
        registry.RegisterNativeMethod(Type, "ValidateFolderExists", 1, (_, args) => Validate(args, (name, value) =>
            Directory.Exists(value.AsString) ? null : $"--{name}: folder not found: {value.AsString}"));
        registry.RegisterNativeMethod(Type, "ValidateFileExtension", 2, (_, args) =>
        {
            // Matching is a plain suffix test that ignores case, so with "png, .JPG" the entries
            // are "png" and ".JPG", and "photo.jpg" passes.
            var extensions = args[2].AsString.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return Validate(args, (name, value) =>
                extensions.Any(extension => value.AsString.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    ? null
                    : $"--{name}: expected a file ending in {string.Join(", ", extensions)}");
        });
        registry.RegisterNativeMethod(Type, "ValidateRange", 3, (_, args) =>
        {
            // The bounds are read once at registration and are inclusive; the check reads the
            // value as a number, so it works for integer and double options.
            var (min, max) = (args[2].AsNumber, args[3].AsNumber);
            return Validate(args, (name, value) =>
                value.AsNumber >= min && value.AsNumber <= max
                    ? null
                    : string.Create(CultureInfo.InvariantCulture, $"--{name}: {value.AsNumber} is outside [{min}, {max}]"));
        });

        // Returns true only when there are no errors; help and version output also return false.
        registry.RegisterNativeMethod(Type, "Parse", 1, (e, args) => Value.Bool(Parse(e, args[0].AsObject, Get(args[0]), args[1])));

        registry.RegisterNativeMethod(Type, "BooleanValue", 1, (_, args) => ValueOf(args, Kind.Boolean));
        registry.RegisterNativeMethod(Type, "StringValue", 1, (_, args) => ValueOf(args, Kind.String));
        registry.RegisterNativeMethod(Type, "IntegerValue", 1, (_, args) => ValueOf(args, Kind.Integer));
        registry.RegisterNativeMethod(Type, "DoubleValue", 1, (_, args) => ValueOf(args, Kind.Double));

        // Each read builds a new script array from the current error list.
        registry.RegisterNativeProperty(Type, "Errors", (e, args) => e.CreateArray(Get(args[0]).Errors.Select(Value.Str).ToArray()));
        registry.RegisterNativeProperty(Type, "HasErrors", (_, args) => Value.Bool(Get(args[0]).Errors.Count > 0));
        registry.RegisterNativeProperty(Type, "HelpRequested", (_, args) => Value.Bool(Get(args[0]).HelpRequested));
        registry.RegisterNativeProperty(Type, "HelpText", (_, args) => Value.Str(HelpText(args[0].AsObject, Get(args[0]))));
    }

    private static Value Add(ReadOnlySpan<Value> args, Kind kind, Value? defaultValue)
    {
        var state = Get(args[0]);
        // Leading dashes are stripped, so "--verbose" and "verbose" declare the same long name,
        // and an empty short name means the option has none.
        var longName = args[1].AsString.TrimStart('-');
        var shortName = args[2].AsString.TrimStart('-');
        // Fails on an empty long name (for example "--" alone) and when the long name, or a
        // non-empty short name, matches an earlier option.
        if (longName.Length == 0 || state.Options.Any(option => option.LongName == longName || (shortName.Length > 0 && option.ShortName == shortName)))
            throw new RuntimeError($"The option '{longName}' is empty or declared twice.", SourceLocation.None, ErrorCategory.InvalidArgument);
        state.Options.Add(new Option(longName, shortName, args[3].AsString, kind, defaultValue));
        return Value.NothingValue;
    }

    private static Value Validate(ReadOnlySpan<Value> args, Func<string, Value, string?> check)
    {
        var state = Get(args[0]);
        var name = Find(state, args[1].AsString).LongName;
        // The option is resolved now, by long or short name, and an unknown name throws at
        // registration. When the option has no value at check time the validation reports nothing,
        // because the required check covers that case.
        state.Validations.Add(parsed => parsed.Values.TryGetValue(name, out var value) ? check(name, value) : null);
        return Value.NothingValue;
    }

    private static bool Parse(ITelsarenExecution execution, TelsarenInstance instance, State state, Value arguments)
    {
        // Clearing first lets Parse run more than once on the same parser without old values or
        // errors surviving.
        state.Values.Clear();
        state.Errors.Clear();
        state.HelpRequested = false;
        var items = arguments.AsArray.Select(item => item.AsString).ToArray();
        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            // Items are checked in order, so anything before --help has already been parsed; the
            // help text is printed and parsing stops at once.
            if (item is "--help" or "-h")
            {
                state.HelpRequested = true;
                execution.SendOutput(HelpText(instance, state) + Environment.NewLine);
                return false;
            }

            // --version is special only when AppVersion is a non-empty string; otherwise it goes
            // through normal lookup and is unknown unless an option named "version" was declared.
            if (item == "--version" && Version(instance) is { Length: > 0 } version)
            {
                execution.SendOutput(version + Environment.NewLine);
                return false;
            }

            string name = item;
            string? inline = null;
            var separator = item.IndexOf('=');
            // Only an '=' after the first character splits the item: "--out=a=b" gives name
            // "--out" and value "a=b", while "=x" stays whole.
            if (separator > 0)
                (name, inline) = (item[..separator], item[(separator + 1)..]);
            // "--x" matches long names and "-x" matches short names. A bare word, "-" or "--"
            // matches nothing because declared names are never empty, so it is reported as
            // unknown.
            var option = name.StartsWith("--", StringComparison.Ordinal)
                ? state.Options.FirstOrDefault(o => o.LongName == name[2..])
                : name.StartsWith('-') ? state.Options.FirstOrDefault(o => o.ShortName.Length > 0 && o.ShortName == name[1..]) : null;
            if (option is null)
            {
                state.Errors.Add($"Unknown argument '{item}'.");
                continue;
            }

            if (option.Kind == Kind.Boolean)
            {
                // "--flag" and "--flag=yes" give true and only "--flag=false" (any case) gives
                // false; a Boolean never takes the next item.
                state.Values[option.LongName] = Value.Bool(inline is null || !inline.Equals("false", StringComparison.OrdinalIgnoreCase));
                continue;
            }

            // Without an inline value the next item is taken and skipped, even if it starts with a
            // dash: "--name -x" stores "-x" as the name.
            var text = inline ?? (index + 1 < items.Length ? items[++index] : null);
            if (text is null)
            {
                state.Errors.Add($"--{option.LongName} requires a value.");
                continue;
            }

            // Integers use the integer number style and doubles the float style, both with
            // invariant culture, so "1e3" is a valid double but not a valid integer.
            Value? parsed = option.Kind switch
            {
                Kind.Integer => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) ? Value.Int(integer) : null,
                Kind.Double => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? Value.Dbl(number) : null,
                _ => Value.Str(text),
            };
            // A value that does not parse is not stored, so the default pass below may still fill
            // in the default, or add a second "is required" error.
            if (parsed is null)
                state.Errors.Add($"--{option.LongName}: '{text}' is not a valid {option.Kind.ToString().ToLowerInvariant()}.");
            else
                state.Values[option.LongName] = parsed.Value;
        }

        // This runs after every item is read, so an option given on the command line always wins
        // over its default.
        foreach (var option in state.Options.Where(o => !state.Values.ContainsKey(o.LongName)))
        {
            if (option.DefaultValue is { } defaultValue)
                state.Values[option.LongName] = defaultValue;
            else
                state.Errors.Add($"--{option.LongName} is required.");
        }

        // Validations run after defaults, so a default value is checked too, and their errors come
        // after the parsing errors.
        foreach (var validation in state.Validations)
        {
            if (validation(state) is { } error)
                state.Errors.Add(error);
        }

        return state.Errors.Count == 0;
    }

    private static Value ValueOf(ReadOnlySpan<Value> args, Kind kind)
    {
        var state = Get(args[0]);
        var option = Find(state, args[1].AsString);
        // Asking for a value of the wrong kind throws even before Parse.
        if (option.Kind != kind)
            throw new RuntimeError($"--{option.LongName} is a {option.Kind} option.", SourceLocation.None, ErrorCategory.TypeMismatch);
        // Before Parse, or after a failed Parse that left no value, the default is returned; a
        // required option with no value throws.
        return state.Values.TryGetValue(option.LongName, out var value)
            ? value
            : option.DefaultValue ?? throw new RuntimeError($"--{option.LongName} has no value; call Parse first.", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    /// <summary>
    /// The layout is the description, then " (version)" when AppVersion is set, then a blank line,
    /// "Options:" and one line per option. Each option line is two spaces, its names padded to 32
    /// characters, the description and any default. For example: "  -o, --output &lt;string&gt;"
    /// padded, then the description, then " (default: out.txt)".
    /// </summary>
    private static string HelpText(TelsarenInstance instance, State state)
    {
        var text = new StringBuilder(state.Description);
        if (Version(instance) is { Length: > 0 } version)
            text.Append(" (").Append(version).Append(')');
        text.AppendLine().AppendLine().AppendLine("Options:");
        foreach (var option in state.Options)
        {
            var names = option.ShortName.Length > 0 ? $"-{option.ShortName}, --{option.LongName}" : $"--{option.LongName}";
            if (option.Kind != Kind.Boolean)
                names += $" <{option.Kind.ToString().ToLowerInvariant()}>";
            // Boolean options never show a default, and required options show none because they
            // have no default.
            var note = option.Kind == Kind.Boolean || option.DefaultValue is null ? "" : $" (default: {Format(option.DefaultValue.Value)})";
            // PadRight does not cut names longer than 32 characters, so the description then
            // follows the names directly.
            text.Append("  ").Append(names.PadRight(32)).Append(option.Description).AppendLine(note);
        }

        // The last line has no line ending, and Parse adds Environment.NewLine when it prints the
        // help.
        text.Append("  ").Append("-h, --help".PadRight(32)).Append("Show this help");
        return text.ToString();
    }

    /// <summary>
    /// Anything that is neither a string nor a double is formatted through AsInt with invariant
    /// culture.
    /// </summary>
    private static string Format(Value value) => value.IsString ? value.AsString
        : value.IsDouble ? value.AsDouble.ToString(CultureInfo.InvariantCulture)
        : value.AsInt.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing AppVersion field or one that is not a string counts as empty, which turns off the
    /// version suffix and the --version handling.
    /// </summary>
    private static string Version(TelsarenInstance instance)
        => instance.TryGetField("AppVersion", out var version) && version.IsString ? version.AsString : "";

    private static Option Find(State state, string name)
    {
        name = name.TrimStart('-');
        // Options are searched in declaration order, matching either the long name or a non-empty
        // short name, with or without leading dashes.
        return state.Options.FirstOrDefault(option => option.LongName == name || (option.ShortName.Length > 0 && option.ShortName == name))
            ?? throw new RuntimeError($"No option named '{name}'.", SourceLocation.None, ErrorCategory.KeyNotFound);
    }

    /// <summary>
    /// Every member except Constructor goes through here, so using a parser before Constructor ran
    /// is a runtime error.
    /// </summary>
    private static State Get(Value receiver)
        => States.TryGetValue(receiver.AsObject, out var state)
            ? state
            : throw new RuntimeError("CommandLineParser has not been constructed.", SourceLocation.None, ErrorCategory.NothingReference);
}
