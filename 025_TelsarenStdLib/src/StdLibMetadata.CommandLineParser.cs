/*
 * Declares the script-visible surface of the built-in CommandLineParser type by recording each
 * member's name, parameters, return type and description in the registry passed in. Only metadata
 * is recorded here; no argument parsing happens in this code. The descriptions imply a usage
 * order: construct, add options, attach validators, call Parse, then read values and the error and
 * help properties. Several option methods are registered twice under one name, once with three
 * parameters and once with an added defaultValue.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers all standard library methods with their types into the registry.
/// </summary>
public static partial class StdLibMetadata
{

    /// <summary>
    /// Each RegisterMethod or RegisterProperty call adds one member entry to r, keyed by the type
    /// name "CommandLineParser" and the member name.
    /// </summary>
    private static void RegisterCommandLineParserMembers(BuiltInTypeRegistry r)
    {
        // The constructor is registered as a method named "Constructor" whose return type is the
        // CommandLineParser type itself, taking one string.
        r.RegisterMethod("CommandLineParser", "Constructor",
            new List<ParameterDescriptor> { Param("appDescription", TypeSymbol.String) },
            TypeSymbol.CommandLineParser,
            description: "Creates a new CommandLineParser with the given application description.");

        // Only a three-parameter form is registered for boolean options, since the description
        // fixes the default at False instead of taking a defaultValue.
        r.RegisterMethod("CommandLineParser", "AddBooleanOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Adds a boolean flag option. Defaults to False.");

        // The three-parameter form is described as a required option; the four-parameter entry
        // below makes the same name optional.
        r.RegisterMethod("CommandLineParser", "AddStringOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Adds a required string option.");

        // The defaultValue parameter is String here, matching the option's value type.
        r.RegisterMethod("CommandLineParser", "AddStringOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Adds an optional string option with a default value.");

        // Required integer form, with no default.
        r.RegisterMethod("CommandLineParser", "AddIntegerOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Adds a required integer option.");

        // The defaultValue parameter is Integer here, matching the option's value type.
        r.RegisterMethod("CommandLineParser", "AddIntegerOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.Integer) },
            TypeSymbol.Void,
            description: "Adds an optional integer option with a default value.");

        // Required double form, with no default.
        r.RegisterMethod("CommandLineParser", "AddDoubleOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Adds a required double option.");

        // The defaultValue parameter is Double here, matching the option's value type.
        r.RegisterMethod("CommandLineParser", "AddDoubleOption",
            new List<ParameterDescriptor> { Param("longName", TypeSymbol.String), Param("shortName", TypeSymbol.String), Param("description", TypeSymbol.String), Param("defaultValue", TypeSymbol.Double) },
            TypeSymbol.Void,
            description: "Adds an optional double option with a default value.");

        // Validation methods
        r.RegisterMethod("CommandLineParser", "ValidateFileExists",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Validates that the option value is an existing file path.");

        // Takes only the option name, like ValidateFileExists, and checks a folder instead of a
        // file.
        r.RegisterMethod("CommandLineParser", "ValidateFolderExists",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Validates that the option value is an existing folder path.");

        // All allowed extensions arrive as a single comma-separated string, for example
        // ".txt,.md", not as an array.
        r.RegisterMethod("CommandLineParser", "ValidateFileExtension",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String), Param("extensions", TypeSymbol.String) },
            TypeSymbol.Void,
            description: "Validates that the option value has an allowed file extension (comma-separated, e.g. \".txt,.md\").");

        // min and max are both Double, so one entry serves any numeric option, and the description
        // gives the range as inclusive.
        r.RegisterMethod("CommandLineParser", "ValidateRange",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String), Param("min", TypeSymbol.Double), Param("max", TypeSymbol.Double) },
            TypeSymbol.Void,
            description: "Validates that a numeric option value is within [min, max].");

        // Built with an explicit ParameterDescriptor instead of Param so that IsArray can be set,
        // making args an array of strings. False is returned for --help as well as for errors, so
        // callers need HasErrors or HelpRequested to tell them apart.
        r.RegisterMethod("CommandLineParser", "Parse",
            new List<ParameterDescriptor> { new ParameterDescriptor { Name = "args", Type = TypeSymbol.String, IsArray = true } },
            TypeSymbol.Boolean,
            description: "Parses the command-line arguments. Returns True on success, False on errors or --help.");

        // Each value getter takes the option name given when the option was added and returns that
        // option's value type.
        r.RegisterMethod("CommandLineParser", "BooleanValue",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.Boolean,
            description: "Returns the parsed boolean value for the named option.");

        // Returns String for options added with AddStringOption.
        r.RegisterMethod("CommandLineParser", "StringValue",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.String,
            description: "Returns the parsed string value for the named option.");

        // Returns Integer for options added with AddIntegerOption.
        r.RegisterMethod("CommandLineParser", "IntegerValue",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.Integer,
            description: "Returns the parsed integer value for the named option.");

        // Returns Double for options added with AddDoubleOption.
        r.RegisterMethod("CommandLineParser", "DoubleValue",
            new List<ParameterDescriptor> { Param("optionName", TypeSymbol.String) },
            TypeSymbol.Double,
            description: "Returns the parsed double value for the named option.");

        // The array type comes from TypeSymbol.ArrayOf here, unlike Parse's parameter, which marks
        // a String type with IsArray.
        r.RegisterProperty("CommandLineParser", "Errors",
            TypeSymbol.ArrayOf(TypeSymbol.String), isReadOnly: true, description: "An array of error messages from the last parse.");

        // Described as reflecting only the most recent Parse call.
        r.RegisterProperty("CommandLineParser", "HasErrors",
            TypeSymbol.Boolean, isReadOnly: true, description: "True if the last parse produced errors.");

        // Per its description, set when either --help or -h is passed.
        r.RegisterProperty("CommandLineParser", "HelpRequested",
            TypeSymbol.Boolean, isReadOnly: true, description: "True if --help or -h was passed.");

        // Read-only, so scripts read the generated help text but cannot assign it.
        r.RegisterProperty("CommandLineParser", "HelpText",
            TypeSymbol.String, isReadOnly: true, description: "The auto-generated help text.");

        // Unlike the other properties, this one is registered with isReadOnly: false, so scripts
        // may assign it.
        r.RegisterProperty("CommandLineParser", "AppVersion",
            TypeSymbol.String, isReadOnly: false, description: "The application version string, shown with --version.");
    }
    
}
