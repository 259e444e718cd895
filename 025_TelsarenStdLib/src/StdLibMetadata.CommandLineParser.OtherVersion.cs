/*
 * Declares to the compiler what scripts can see of the CommandLineParser type: a constructor,
 * option-adding methods, validation rules, a Parse method, typed value getters and status
 * properties. Each entry passes a type name, member name, parameter types, result type and
 * description to the BuiltInTypeRegistry, so no argument parsing happens here. The descriptions
 * imply a call sequence for scripts: construct, add options, attach validations by option name,
 * call Parse, then read values, Errors or HelpText.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Each registration keys on the literal "CommandLineParser", so renaming the type means
    /// changing every first argument below.
    /// </summary>
    private static void RegisterCommandLineParserMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as a method named "Constructor" whose result is the
        // CommandLineParser type symbol, taking one string.
        r.RegisterMethod("CommandLineParser", "Constructor",
            [Param("appDescription", TypeSymbol.String)],
            TypeSymbol.CommandLineParser,
            description: "Creates a new CommandLineParser with the given application description.");

        // Boolean options take no default argument, unlike the other option kinds; per the
        // description they start as False.
        r.RegisterMethod("CommandLineParser", "AddBooleanOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds a boolean flag option. Defaults to False.");

        r.RegisterMethod("CommandLineParser", "AddStringOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds a required string option.");
        // This second entry reuses the name AddStringOption with a fourth defaultValue parameter,
        // so scripts have both a three-argument form for a required option and a four-argument
        // form for an optional one.
        r.RegisterMethod("CommandLineParser", "AddStringOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds an optional string option with a default value.");

        // AddIntegerOption and AddDoubleOption repeat the same pair of shapes as AddStringOption,
        // each with a defaultValue typed to match the option.
        r.RegisterMethod("CommandLineParser", "AddIntegerOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds a required integer option.");
        r.RegisterMethod("CommandLineParser", "AddIntegerOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.Integer)],
            TypeSymbol.Void,
            description: "Adds an optional integer option with a default value.");

        r.RegisterMethod("CommandLineParser", "AddDoubleOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Adds a required double option.");
        // The default for a double option is typed Double, so the registry records a different
        // parameter type than in the integer overload.
        r.RegisterMethod("CommandLineParser", "AddDoubleOption",
            [Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.Double)],
            TypeSymbol.Void,
            description: "Adds an optional double option with a default value.");

        // Validation rules
        r.RegisterMethod("CommandLineParser", "ValidateFileExists",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Validates that the option value is an existing file path.");
        // Validations refer to options by a name string rather than a handle, so the name must
        // match the longName or shortName used when the option was added, as the getters below
        // also require.
        r.RegisterMethod("CommandLineParser", "ValidateFolderExists",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Validates that the option value is an existing folder path.");
        // Extensions arrive as one comma-separated string such as ".txt,.md", not as an array.
        r.RegisterMethod("CommandLineParser", "ValidateFileExtension",
            [Param("optionName", TypeSymbol.String), Param("extensions", TypeSymbol.String)],
            TypeSymbol.Void,
            description: "Validates that the option value has an allowed file extension (comma-separated, e.g. \".txt,.md\").");
        // Both bounds are Double, so an integer option's range is also given as doubles; per the
        // description both ends are inclusive.
        r.RegisterMethod("CommandLineParser", "ValidateRange",
            [Param("optionName", TypeSymbol.String), Param("min", TypeSymbol.Double), Param("max", TypeSymbol.Double)],
            TypeSymbol.Void,
            description: "Validates that a numeric option value is within [min, max].");

        // Parsing
        r.RegisterMethod("CommandLineParser", "Parse",
            [new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true }],
            TypeSymbol.Boolean,
            description: "Parses the command-line arguments. Returns True on success, False on errors or --help.");

        // Value getters
        r.RegisterMethod("CommandLineParser", "BooleanValue",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.Boolean,
            description: "Returns the parsed boolean value for the named option.");
        // Every getter takes the option name and returns a value typed to match its option kind;
        // calling the wrong getter for an option's kind is not prevented by these signatures.
        r.RegisterMethod("CommandLineParser", "StringValue",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.String,
            description: "Returns the parsed string value for the named option.");
        r.RegisterMethod("CommandLineParser", "IntegerValue",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.Integer,
            description: "Returns the parsed integer value for the named option.");
        r.RegisterMethod("CommandLineParser", "DoubleValue",
            [Param("optionName", TypeSymbol.String)],
            TypeSymbol.Double,
            description: "Returns the parsed double value for the named option.");

        // Properties
        r.RegisterProperty("CommandLineParser", "Errors", TypeSymbol.ArrayOf(TypeSymbol.String),
            hasGetter: true, hasSetter: false, description: "An array of error messages from the last parse.");
        // HasErrors and Errors both describe the most recent Parse call.
        r.RegisterProperty("CommandLineParser", "HasErrors", TypeSymbol.Boolean,
            hasGetter: true, hasSetter: false, description: "True if the last parse produced errors.");
        // Per Parse's description, help counts as an unsuccessful parse, so a False from Parse may
        // mean help was requested rather than an error; this flag tells the two apart.
        r.RegisterProperty("CommandLineParser", "HelpRequested", TypeSymbol.Boolean,
            hasGetter: true, hasSetter: false, description: "True if --help or -h was passed.");
        r.RegisterProperty("CommandLineParser", "HelpText", TypeSymbol.String,
            hasGetter: true, hasSetter: false, description: "The auto-generated help text.");
        // AppVersion is the only property registered with a setter; the other four are read-only.
        r.RegisterProperty("CommandLineParser", "AppVersion", TypeSymbol.String,
            hasGetter: true, hasSetter: true, description: "The application version string, shown with --version.");
    }
}
