// Objo Standard Library metadata
//
// This file declares all standard library types to the semantic analyzer.
// The actual implementations live in Objo.VM. This metadata allows the compiler
// to type-check stdlib usage without knowing VM internals.
//
// When adding a new type or method to stdlib:
// 1. Update this file to declare it
// 2. Implement it in Objo.VM
// 3. The semantic analyzer will automatically allow it

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata {
    /// <summary>
    /// Registers the members scripts can use on the System and System.Platforms names. When
    /// includeHostActions is false, Beep, OpenURL and both Quit overloads are left out of the
    /// registry. When includeBlockingSleep is false, Sleep is left out. Both flags default to true,
    /// and every other member here is registered whatever their values.
    /// </summary>
    private static void RegisterSystemMembers(BuiltInTypeRegistry r, bool includeHostActions = true, bool includeBlockingSleep = true) {
        // ReferenceEquals takes two Object parameters, so any pair of values type-checks as
        // arguments. The description says it tests reference identity, not value equality.
        r.RegisterMethod("System", "ReferenceEquals", new() {
            Param("a", TypeSymbol.Object),
            Param("b", TypeSymbol.Object)
        }, TypeSymbol.Boolean, true, description: "Returns True if both values are the same runtime reference.");
        // This is the first of three blocks gated by includeHostActions. OpenURL and the two Quit
        // overloads use the same check further down, so a caller that passes false removes all
        // four registrations together.
        if (includeHostActions) {
            r.RegisterMethod("System", "Beep", new(), TypeSymbol.Void, true, description: "Plays the system alert sound.");
        }
        // Ticks and TicksMilliseconds are both typed Double. By their descriptions they read the
        // same monotonic clock, one in seconds and one in milliseconds.
        r.RegisterProperty("System", "Ticks", TypeSymbol.Double, true, true, description: "High-resolution monotonic timestamp in seconds.");
        r.RegisterProperty("System", "TicksMilliseconds", TypeSymbol.Double, true, true, description: "High-resolution monotonic timestamp in milliseconds.");
        r.RegisterProperty("System", "AllocationCount", TypeSymbol.Integer, true, true, description: "Lifetime number of objects allocated by the virtual machine.");
        // Sleep has its own flag, separate from the host actions. A caller can therefore exclude
        // blocking sleep while keeping Beep, OpenURL and Quit, or the reverse.
        if (includeBlockingSleep) {
            r.RegisterMethod("System", "Sleep", new() {
                Param("duration", TypeSymbol.Duration)
            }, TypeSymbol.Void, true, description: "Pauses execution for the specified duration.");
        }
        // Platform is typed TypeSymbol.SystemPlatforms. The Windows, macOS and Linux members
        // registered under System.Platforms at the end of this method have the same type, so a
        // comparison between them type-checks.
        r.RegisterProperty("System", "Platform", TypeSymbol.SystemPlatforms, true, true, description: "The current operating system as a System.Platforms value.");
        RegisterSystemArchitectureMembers(r);
        // These three Boolean properties sit alongside Platform as direct checks for a single
        // operating system.
        r.RegisterProperty("System", "IsMacOS", TypeSymbol.Boolean, true, true, description: "True if running on macOS.");
        r.RegisterProperty("System", "IsWindows", TypeSymbol.Boolean, true, true, description: "True if running on Windows.");
        r.RegisterProperty("System", "IsLinux", TypeSymbol.Boolean, true, true, description: "True if running on Linux.");
        r.RegisterProperty("System", "IsDebuggerAttached", TypeSymbol.Boolean, true, true, description: "True if the current VM has a debugger attached.");
        // By the description, a missing variable yields an empty string rather than a null. The
        // declared return type is a plain String.
        r.RegisterMethod("System", "EnvironmentVariable", new() {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.String, true, description: "Returns the value of the specified environment variable, or an empty string.");
        r.RegisterProperty("System", "Username", TypeSymbol.String, true, true,
            description: "The current operating system username, or an empty string if unavailable.");
        r.RegisterProperty("System", "ComputerName", TypeSymbol.String, true, true,
            description: "The current computer name, or an empty string if unavailable.");
        // All three address properties are arrays of String. The IPv4 and IPv6 variants are
        // described as subsets of LocalIPAddresses.
        r.RegisterProperty("System", "LocalIPAddresses", TypeSymbol.ArrayOf(TypeSymbol.String), true, true,
            description: "Local non-loopback IP addresses for active network interfaces.");
        r.RegisterProperty("System", "LocalIPv4Addresses", TypeSymbol.ArrayOf(TypeSymbol.String), true, true,
            description: "Local non-loopback IPv4 addresses for active network interfaces.");
        r.RegisterProperty("System", "LocalIPv6Addresses", TypeSymbol.ArrayOf(TypeSymbol.String), true, true,
            description: "Local non-loopback IPv6 addresses for active network interfaces.");
        if (includeHostActions) {
            r.RegisterMethod("System", "OpenURL", new() {
                Param("url", TypeSymbol.String)
            }, TypeSymbol.Boolean, true, description: "Opens a URL with the operating system's default handler. Returns True if the launch request was accepted.");
        }
        r.RegisterProperty("System", "ProcessorCount", TypeSymbol.Integer, true, true,
            description: "The number of processors available.");
        r.RegisterProperty("System", "LocaleCode", TypeSymbol.String, true, true, description: "The current user-interface locale identifier.");
        r.RegisterProperty("System", "OSVersion", TypeSymbol.String, true, true, description: "The current operating system version.");
        r.RegisterProperty("System", "OSDescription", TypeSymbol.String, true, true, description: "A human-readable description of the current operating system.");
        // OSVersionAtLeast gets three overloads, told apart only by parameter count: one, two or
        // three Integer parameters. The description treats omitted parts as zero, so
        // OSVersionAtLeast(14) compares against 14.0.0.
        r.RegisterMethod("System", "OSVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the current operating system version is at least major.0.0.");
        // This two-parameter overload compares against major.minor.0. For example,
        // OSVersionAtLeast(10, 15) is described as a check against 10.15.0.
        r.RegisterMethod("System", "OSVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer),
            Param("minor", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the current operating system version is at least major.minor.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer),
            Param("minor", TypeSymbol.Integer),
            Param("patch", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the current operating system version is at least major.minor.patch.");
        if (includeHostActions) {
            r.RegisterMethod("System", "Quit", new(), TypeSymbol.Void, true, description: "Requests application termination with exit code 0. Desktop applications follow graceful window and app closing events.");
            // This overload marks exitCode with hasDefault: true. It is registered next to the
            // parameterless overload above, which is described as using exit code 0.
            r.RegisterMethod("System", "Quit", new() { Param("exitCode", TypeSymbol.Integer, hasDefault: true) }, TypeSymbol.Void, true, description: "Requests application termination with the specified exit code. Desktop applications follow graceful window and app closing events.");
        }
        r.RegisterProperty("System", "ExecutablePath", TypeSymbol.String, true, true, description: "The full path of the current executable.");
        r.RegisterProperty("System", "WorkingDirectory", TypeSymbol.String, true, true, description: "The current working directory.");
        // Write, ErrorPrint and ErrorWrite each take one Object parameter, so any value
        // type-checks as the argument. They differ only in target stream and trailing newline, as
        // their descriptions state.
        r.RegisterMethod("System", "Write", new() {
            Param("value", TypeSymbol.Object)
        }, TypeSymbol.Void, true, description: "Writes a value to standard output without a trailing newline.");
        r.RegisterMethod("System", "ErrorPrint", new() {
            Param("value", TypeSymbol.Object)
        }, TypeSymbol.Void, true, description: "Writes a value to standard error, followed by a newline.");
        r.RegisterMethod("System", "ErrorWrite", new() {
            Param("value", TypeSymbol.Object)
        }, TypeSymbol.Void, true, description: "Writes a value to standard error without a trailing newline.");
        r.RegisterProperty("System", "ObjoVersion", TypeSymbol.String, true, true, description: "The Objo runtime version.");
        // Version is registered with the same String type as ObjoVersion. It carries a
        // DeprecationInfo whose message names ObjoVersion as the replacement.
        r.RegisterProperty("System", "Version", TypeSymbol.String, true, true, description: "Compatibility alias for System.ObjoVersion.", deprecation: new DeprecationInfo("Use System.ObjoVersion instead."));
        // These overloads mirror OSVersionAtLeast: one, two or three Integer parameters, with
        // omitted minor and patch treated as zero. For example, ObjoVersionAtLeast(1, 2) compares
        // against 1.2.0.
        r.RegisterMethod("System", "ObjoVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the Objo runtime version is at least major.0.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer),
            Param("minor", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the Objo runtime version is at least major.minor.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", new() {
            Param("major", TypeSymbol.Integer),
            Param("minor", TypeSymbol.Integer),
            Param("patch", TypeSymbol.Integer)
        }, TypeSymbol.Boolean, true, description: "Returns True if the Objo runtime version is at least major.minor.patch.");
        // The platform constants are registered under the dotted owner name "System.Platforms" and
        // typed SystemPlatforms. This is what lets System.Platform be compared with
        // System.Platforms.Windows.
        r.RegisterProperty("System.Platforms", "Windows", TypeSymbol.SystemPlatforms, true, true, description: "Windows operating system.");
        r.RegisterProperty("System.Platforms", "macOS", TypeSymbol.SystemPlatforms, true, true, description: "macOS operating system.");
        r.RegisterProperty("System.Platforms", "Linux", TypeSymbol.SystemPlatforms, true, true, description: "Linux operating system.");
    }

    /// <summary>
    /// Registers the members of the Application name: build-setting properties, appearance state
    /// and three events. Unlike the System registration, it takes no flags, so every member here is
    /// always registered.
    /// </summary>
    private static void RegisterApplicationMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty("Application", "Name", TypeSymbol.String, true, true,
            description: "The application name from build settings.");
        r.RegisterProperty("Application", "BundleIdentifier", TypeSymbol.String, true, true,
            description: "The effective app bundle identifier from project identity metadata.");
        // SupportedLocales is an array of Locale, not of String. Its elements therefore type-check
        // as Locale values.
        r.RegisterProperty("Application", "SupportedLocales", TypeSymbol.ArrayOf(TypeSymbol.Locale), true, true,
            description: "The locales declared in project settings as supported by the application.");
        // MajorVersion, MinorVersion and PatchVersion are typed Integer. The Version property
        // below is a String that the description defines as their dotted form, so versions 2, 5
        // and 1 give "2.5.1".
        r.RegisterProperty("Application", "MajorVersion", TypeSymbol.Integer, true, true,
            description: "The major version number from build settings.");
        r.RegisterProperty("Application", "MinorVersion", TypeSymbol.Integer, true, true,
            description: "The minor version number from build settings.");
        r.RegisterProperty("Application", "PatchVersion", TypeSymbol.Integer, true, true,
            description: "The patch version number from build settings.");
        r.RegisterProperty("Application", "Version", TypeSymbol.String, true, true,
            description: "The full version string (major.minor.patch) from build settings.");
        // IsDarkMode reports the current appearance. The AppearanceChanged event below is the
        // notification for changes to it.
        r.RegisterProperty("Application", "IsDarkMode", TypeSymbol.Boolean, true, true,
            description: "True when the host application is currently using a dark appearance.");
        // AppearanceChanged passes an empty parameter list and no return type, so handlers receive
        // no arguments.
        r.RegisterEvent("Application", "AppearanceChanged", new List<ParameterDescriptor>(),
            description: "Called when the application UI theme or its light/dark appearance changes.");
        // UnhandledException is the only event here given a return type, TypeSymbol.Boolean, and
        // its description is passed positionally. A handler result of True is described as
        // suppressing the error.
        r.RegisterEvent("Application", "UnhandledException", new() { Param("error", TypeSymbol.RuntimeException) }, TypeSymbol.Boolean,
            "Called when an unhandled exception occurs. Return True to suppress the error.");
        // UnobservedTaskException passes the same RuntimeException parameter as UnhandledException
        // but no return type. No handler result is declared for this event.
        r.RegisterEvent("Application", "UnobservedTaskException", new() { Param("error", TypeSymbol.RuntimeException) },
            description: "Called when a task failed and nothing awaited it.");
    }
}
