using System.Linq;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Registers the System and System.Platforms members on the given registry. Turning off
    /// includeHostActions drops Beep, OpenURL and both Quit overloads, and turning off
    /// includeBlockingSleep drops Sleep; every other member is always registered.
    /// </summary>
    private static void RegisterSystemMembers(Telsaren.Compiler.BuiltInTypeRegistry r, bool includeHostActions = true, bool includeBlockingSleep = true)
    {
        // System
        r.RegisterMethod("System", "ReferenceEquals", [Param("a", Telsaren.Compiler.TypeSymbol.Object), Param("b", Telsaren.Compiler.TypeSymbol.Object)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if both values are the same runtime reference.");
        if (includeHostActions) r.RegisterMethod("System", "Beep", [], Telsaren.Compiler.TypeSymbol.Void, true, "Plays the system alert sound.");
        r.RegisterProperty("System", "Ticks", Telsaren.Compiler.TypeSymbol.Double, true, true, "High-resolution monotonic timestamp in seconds.");
        r.RegisterProperty("System", "TicksMilliseconds", Telsaren.Compiler.TypeSymbol.Double, true, true, "High-resolution monotonic timestamp in milliseconds.");
        r.RegisterProperty("System", "AllocationCount", Telsaren.Compiler.TypeSymbol.Integer, true, true, "Lifetime number of objects allocated by the virtual machine.");
        if (includeBlockingSleep) r.RegisterMethod("System", "Sleep", [Param("duration", Telsaren.Compiler.TypeSymbol.Duration)], Telsaren.Compiler.TypeSymbol.Void, true, "Pauses execution for the specified duration.");
        r.RegisterProperty("System", "Platform", Telsaren.Compiler.TypeSymbol.SystemPlatforms, true, true, "The current operating system as a System.Platforms value.");
        // Architecture members are registered between Platform and IsMacOS, so any order-sensitive
        // consumer of the registry sees them in that position.
        RegisterSystemArchitectureMembers(r);
        r.RegisterProperty("System", "IsMacOS", Telsaren.Compiler.TypeSymbol.Boolean, true, true, "True if running on macOS.");
        r.RegisterProperty("System", "IsWindows", Telsaren.Compiler.TypeSymbol.Boolean, true, true, "True if running on Windows.");
        r.RegisterProperty("System", "IsLinux", Telsaren.Compiler.TypeSymbol.Boolean, true, true, "True if running on Linux.");
        r.RegisterProperty("System", "IsDebuggerAttached", Telsaren.Compiler.TypeSymbol.Boolean, true, true, "True if the current VM has a debugger attached.");
        // EnvironmentVariable is documented to return an empty string, never a null, so scripts
        // cannot tell an unset variable from one set to an empty value.
        r.RegisterMethod("System", "EnvironmentVariable", [Param("name", Telsaren.Compiler.TypeSymbol.String)], Telsaren.Compiler.TypeSymbol.String, true, "Returns the value of the specified environment variable, or an empty string.");
        r.RegisterProperty("System", "Username", Telsaren.Compiler.TypeSymbol.String, true, true, "The current operating system username, or an empty string if unavailable.");
        r.RegisterProperty("System", "ComputerName", Telsaren.Compiler.TypeSymbol.String, true, true, "The current computer name, or an empty string if unavailable.");
        r.RegisterProperty("System", "LocalIPAddresses", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.String), true, true, "Local non-loopback IP addresses for active network interfaces.");
        r.RegisterProperty("System", "LocalIPv4Addresses", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.String), true, true, "Local non-loopback IPv4 addresses for active network interfaces.");
        r.RegisterProperty("System", "LocalIPv6Addresses", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.String), true, true, "Local non-loopback IPv6 addresses for active network interfaces.");
        if (includeHostActions) r.RegisterMethod("System", "OpenURL", [Param("url", Telsaren.Compiler.TypeSymbol.String)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Opens a URL with the operating system's default handler. Returns True if the launch request was accepted.");
        r.RegisterProperty("System", "ProcessorCount", Telsaren.Compiler.TypeSymbol.Integer, true, true, "The number of processors available.");
        r.RegisterProperty("System", "LocaleCode", Telsaren.Compiler.TypeSymbol.String, true, true, "The current user-interface locale identifier.");
        r.RegisterProperty("System", "OSVersion", Telsaren.Compiler.TypeSymbol.String, true, true, "The current operating system version.");
        r.RegisterProperty("System", "OSDescription", Telsaren.Compiler.TypeSymbol.String, true, true, "A human-readable description of the current operating system.");
        // The three OSVersionAtLeast overloads treat omitted parts as zero, so
        // OSVersionAtLeast(12) compares against 12.0.0 and OSVersionAtLeast(12, 3) against 12.3.0.
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the current operating system version is at least major.0.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer), Param("minor", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the current operating system version is at least major.minor.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer), Param("minor", Telsaren.Compiler.TypeSymbol.Integer), Param("patch", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the current operating system version is at least major.minor.patch.");
        // Quit is registered only together with the other host actions, so a script that calls it
        // fails to compile when includeHostActions is false.
        if (includeHostActions) r.RegisterMethod("System", "Quit", [], Telsaren.Compiler.TypeSymbol.Void, true, "Requests application termination with exit code 0. Desktop applications follow graceful window and app closing events.");
        // This overload marks exitCode optional while the parameterless Quit above stays
        // registered too, so a call with no argument matches both signatures and the registry's
        // overload rules decide which one applies.
        if (includeHostActions) r.RegisterMethod("System", "Quit", [Param("exitCode", Telsaren.Compiler.TypeSymbol.Integer, isOptional: true)], Telsaren.Compiler.TypeSymbol.Void, true, "Requests application termination with the specified exit code. Desktop applications follow graceful window and app closing events.");
        r.RegisterProperty("System", "ExecutablePath", Telsaren.Compiler.TypeSymbol.String, true, true, "The full path of the current executable.");
        r.RegisterProperty("System", "WorkingDirectory", Telsaren.Compiler.TypeSymbol.String, true, true, "The current working directory.");
        r.RegisterMethod("System", "Write", [Param("value", Telsaren.Compiler.TypeSymbol.Object)], Telsaren.Compiler.TypeSymbol.Void, true, "Writes a value to standard output without a trailing newline.");
        r.RegisterMethod("System", "ErrorPrint", [Param("value", Telsaren.Compiler.TypeSymbol.Object)], Telsaren.Compiler.TypeSymbol.Void, true, "Writes a value to standard error, followed by a newline.");
        r.RegisterMethod("System", "ErrorWrite", [Param("value", Telsaren.Compiler.TypeSymbol.Object)], Telsaren.Compiler.TypeSymbol.Void, true, "Writes a value to standard error without a trailing newline.");
        r.RegisterProperty("System", "ObjoVersion", Telsaren.Compiler.TypeSymbol.String, true, true, "The Objo runtime version.");
        // Version stays registered for existing scripts but carries deprecation info that points
        // callers to ObjoVersion.
        r.RegisterProperty("System", "Version", Telsaren.Compiler.TypeSymbol.String, true, true, "Compatibility alias for System.ObjoVersion.", new Telsaren.Compiler.DeprecationInfo("Use System.ObjoVersion instead."));
        // The ObjoVersionAtLeast overloads follow the same rule against the runtime version, so
        // ObjoVersionAtLeast(1, 2) compares against 1.2.0.
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the Objo runtime version is at least major.0.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer), Param("minor", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the Objo runtime version is at least major.minor.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", Telsaren.Compiler.TypeSymbol.Integer), Param("minor", Telsaren.Compiler.TypeSymbol.Integer), Param("patch", Telsaren.Compiler.TypeSymbol.Integer)], Telsaren.Compiler.TypeSymbol.Boolean, true, "Returns True if the Objo runtime version is at least major.minor.patch.");

        // System.Platforms
        r.RegisterProperty("System.Platforms", "Windows", Telsaren.Compiler.TypeSymbol.SystemPlatforms, true, true, "Windows operating system.");
        r.RegisterProperty("System.Platforms", "macOS", Telsaren.Compiler.TypeSymbol.SystemPlatforms, true, true, "macOS operating system.");
        r.RegisterProperty("System.Platforms", "Linux", Telsaren.Compiler.TypeSymbol.SystemPlatforms, true, true, "Linux operating system.");
    }

    private static void RegisterSystemArchitectureMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        r.RegisterProperty("System", "ProcessArchitecture", Telsaren.Compiler.TypeSymbol.SystemArchitectures, true, true, "The architecture of the running application process, or Unknown if unavailable.");
        r.RegisterProperty("System", "OSArchitecture", Telsaren.Compiler.TypeSymbol.SystemArchitectures, true, true, "The best-effort operating system architecture, or Unknown if unavailable. May differ from ProcessArchitecture under emulation.");
        // Architecture constants come from the single enum definition whose Type is the same
        // object as TypeSymbol.SystemArchitectures, so adding a member to that enum exposes it
        // here with no edit. Single throws if that enum is missing or defined twice.
        foreach (Telsaren.Compiler.BuiltInEnumRegistry.Member member in Telsaren.Compiler.BuiltInEnumRegistry.All.Single(definition => ReferenceEquals(definition.Type, Telsaren.Compiler.TypeSymbol.SystemArchitectures)).Members)
        {
            r.RegisterProperty(
                Telsaren.Compiler.TypeSymbol.SystemArchitectures.Name,
                member.Name,
                Telsaren.Compiler.TypeSymbol.SystemArchitectures,
                true,
                true,
                member.Name == "Unknown" ? "The architecture could not be determined." : $"The {member.Name} architecture.");
        }
    }

    /// <summary>
    /// Registers the Application members, whose values are documented to come from build settings
    /// and project metadata rather than from the running operating system.
    /// </summary>
    private static void RegisterApplicationMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        r.RegisterProperty("Application", "Name", Telsaren.Compiler.TypeSymbol.String, true, true, "The application name from build settings.");
        r.RegisterProperty("Application", "BundleIdentifier", Telsaren.Compiler.TypeSymbol.String, true, true, "The effective app bundle identifier from project identity metadata.");
        r.RegisterProperty("Application", "SupportedLocales", Telsaren.Compiler.TypeSymbol.ArrayOf(Telsaren.Compiler.TypeSymbol.Locale), true, true, "The locales declared in project settings as supported by the application.");
        r.RegisterProperty("Application", "MajorVersion", Telsaren.Compiler.TypeSymbol.Integer, true, true, "The major version number from build settings.");
        r.RegisterProperty("Application", "MinorVersion", Telsaren.Compiler.TypeSymbol.Integer, true, true, "The minor version number from build settings.");
        r.RegisterProperty("Application", "PatchVersion", Telsaren.Compiler.TypeSymbol.Integer, true, true, "The patch version number from build settings.");
        // Version is documented as the major.minor.patch string, so with MajorVersion 2,
        // MinorVersion 5 and PatchVersion 1 it reads "2.5.1".
        r.RegisterProperty("Application", "Version", Telsaren.Compiler.TypeSymbol.String, true, true, "The full version string (major.minor.patch) from build settings.");
        r.RegisterProperty("Application", "IsDarkMode", Telsaren.Compiler.TypeSymbol.Boolean, true, true, "True when the host application is currently using a dark appearance.");
        // AppearanceChanged takes no parameters and passes null as its return type, so its
        // handlers return nothing.
        r.RegisterEvent("Application", "AppearanceChanged", [], null, "Called when the application UI theme or its light/dark appearance changes.");
        // UnhandledException handlers return a Boolean, and returning True suppresses the error.
        r.RegisterEvent("Application", "UnhandledException", [Param("error", Telsaren.Compiler.TypeSymbol.RuntimeException)], Telsaren.Compiler.TypeSymbol.Boolean, "Called when an unhandled exception occurs. Return True to suppress the error.");
    }
}
