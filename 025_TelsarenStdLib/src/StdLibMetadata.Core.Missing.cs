/*
 * Sets the base type name of each core standard library type. All of them derive from Object
 * except RegExException, which derives from RuntimeException. Most types get only that base name
 * here. SpecialFolder and Shell also register their members: thirteen static read-only folder
 * properties, and a Shell with a constructor, overloaded run methods and output properties. Each
 * method works on the same BuiltInTypeRegistry and touches only the entries for its own type name.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    // The core types below are declared with the members their native groups register. A group
    // that registers no member (MathsMethods, EncodingMethods, VolumeMethods, TimeZoneMethods,
    // RegExMethods, PathGridMethods, JSONItemMethods, CompressionMethods, and LocaleMethods past
    // the Localise function) leaves its type declared alone.

    private static void RegisterMathsMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("Maths", TypeSymbol.Object.Name);

    private static void RegisterEncodingMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("Encoding", TypeSymbol.Object.Name);

    private static void RegisterVolumeMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("Volume", TypeSymbol.Object.Name);

    private static void RegisterTimeZoneMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("TimeZone", TypeSymbol.Object.Name);

    /// <summary>The shared folders SpecialFolderMethods implements; each is a FileSystemItem.</summary>
    private static void RegisterSpecialFolderMembers(BuiltInTypeRegistry r)
    {
        // The base name is set before the properties, as in every method here. All thirteen
        // properties pass true twice, for read-only and static, so they are reached as
        // SpecialFolder.Home and so on without an instance.
        r.SetTypeBaseName("SpecialFolder", TypeSymbol.Object.Name);
        r.RegisterProperty("SpecialFolder", "Home", TypeSymbol.FileSystemItem, true, true, "The user's home folder.");
        r.RegisterProperty("SpecialFolder", "Desktop", TypeSymbol.FileSystemItem, true, true, "The user's desktop folder.");
        r.RegisterProperty("SpecialFolder", "Documents", TypeSymbol.FileSystemItem, true, true, "The user's documents folder.");
        r.RegisterProperty("SpecialFolder", "Temporary", TypeSymbol.FileSystemItem, true, true, "The temporary folder.");
        r.RegisterProperty("SpecialFolder", "ApplicationData", TypeSymbol.FileSystemItem, true, true, "The per-user application data folder.");
        r.RegisterProperty("SpecialFolder", "CurrentDirectory", TypeSymbol.FileSystemItem, true, true, "The current working directory.");
        r.RegisterProperty("SpecialFolder", "Resources", TypeSymbol.FileSystemItem, true, true, "The application's resource files folder.");
        // The first seven descriptions always name a folder, while from Music onward each may give
        // Nothing, so script code should test those six before use.
        r.RegisterProperty("SpecialFolder", "Music", TypeSymbol.FileSystemItem, true, true, "The user's music folder, or Nothing.");
        r.RegisterProperty("SpecialFolder", "Pictures", TypeSymbol.FileSystemItem, true, true, "The user's pictures folder, or Nothing.");
        r.RegisterProperty("SpecialFolder", "Videos", TypeSymbol.FileSystemItem, true, true, "The user's videos folder, or Nothing.");
        r.RegisterProperty("SpecialFolder", "Downloads", TypeSymbol.FileSystemItem, true, true, "The user's downloads folder, or Nothing.");
        r.RegisterProperty("SpecialFolder", "Fonts", TypeSymbol.FileSystemItem, true, true, "The fonts folder, or Nothing.");
        r.RegisterProperty("SpecialFolder", "Applications", TypeSymbol.FileSystemItem, true, true, "The applications folder, or Nothing.");
    }

    /// <summary>The members ShellMethods implements, and the Timeout and WorkingDirectory it reads.</summary>
    private static void RegisterShellMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("Shell", TypeSymbol.Object.Name);
        // One array-of-String symbol is built once and shared by the four overloads that take an
        // arguments list.
        var arguments = TypeSymbol.ArrayOf(TypeSymbol.String);
        r.RegisterMethod("Shell", "Constructor", [], TypeSymbol.Shell, false, "Creates a shell.");
        // Execute and Start each have two overloads, told apart by parameter count. The one-string
        // form passes the command through the platform shell, and the two-argument form runs the
        // named program with the given arguments. Execute waits for the process and Start does
        // not.
        r.RegisterMethod("Shell", "Execute", [Param("command", TypeSymbol.String)], TypeSymbol.Void, false,
            "Runs a command through the platform shell and waits for it.");
        r.RegisterMethod("Shell", "Execute", [Param("command", TypeSymbol.String), Param("arguments", arguments)], TypeSymbol.Void, false,
            "Runs a program with the given arguments and waits for it.");
        r.RegisterMethod("Shell", "Start", [Param("command", TypeSymbol.String)], TypeSymbol.Void, false,
            "Starts a command through the platform shell without waiting.");
        r.RegisterMethod("Shell", "Start", [Param("command", TypeSymbol.String), Param("arguments", arguments)], TypeSymbol.Void, false,
            "Starts a program with the given arguments without waiting.");
        // Only a process begun without waiting can still be running, so Terminate and IsRunning
        // concern runs begun with Start.
        r.RegisterMethod("Shell", "Terminate", [], TypeSymbol.Void, false, "Ends the running process.");
        // Launch is the only Shell method registered with true before its description, unlike the
        // constructor and every other Shell method. It reports whether the program started as a
        // Boolean instead of leaving output in Result.
        r.RegisterMethod("Shell", "Launch", [Param("command", TypeSymbol.String)], TypeSymbol.Boolean, true,
            "Starts a program and returns True when it started.");
        r.RegisterMethod("Shell", "Launch", [Param("command", TypeSymbol.String), Param("arguments", arguments)], TypeSymbol.Boolean, true,
            "Starts a program with the given arguments and returns True when it started.");
        // Result, ErrorOutput and ExitCode are read-only and describe the last command, so each
        // run replaces the values from the one before.
        r.RegisterProperty("Shell", "Result", TypeSymbol.String, true, false, "The standard output of the last command.");
        r.RegisterProperty("Shell", "ErrorOutput", TypeSymbol.String, true, false, "The standard error of the last command.");
        r.RegisterProperty("Shell", "ExitCode", TypeSymbol.Integer, true, false, "The exit code of the last command.");
        r.RegisterProperty("Shell", "IsRunning", TypeSymbol.Boolean, true, false, "True while a started process runs.");
        // Timeout and WorkingDirectory are the only writable Shell properties and are set before a
        // run to shape it. Duration.Infinite makes Execute wait without limit.
        r.RegisterProperty("Shell", "Timeout", TypeSymbol.Duration, false, false, "How long Execute waits for the command; Duration.Infinite waits forever.");
        r.RegisterProperty("Shell", "WorkingDirectory", TypeSymbol.String, false, false, "The folder the command runs in.");
    }

    private static void RegisterRegExOptionsMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("RegExOptions", TypeSymbol.Object.Name);

    private static void RegisterRegExMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("RegEx", TypeSymbol.Object.Name);

    private static void RegisterRegExMatchMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("RegExMatch", TypeSymbol.Object.Name);

    private static void RegisterRegExGroupMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("RegExGroup", TypeSymbol.Object.Name);

    /// <summary>
    /// RegExException is the one type here whose base is RuntimeException rather than Object, which
    /// places it among the runtime exceptions.
    /// </summary>
    private static void RegisterRegExExceptionMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("RegExException", TypeSymbol.RuntimeException.Name);

    private static void RegisterPathGridMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("PathGrid", TypeSymbol.Object.Name);

    private static void RegisterLocaleMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("Locale", TypeSymbol.Object.Name);

    private static void RegisterJSONItemMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("JSONItem", TypeSymbol.Object.Name);

    private static void RegisterCompressionMembers(BuiltInTypeRegistry r)
        => r.SetTypeBaseName("Compression", TypeSymbol.Object.Name);
}
