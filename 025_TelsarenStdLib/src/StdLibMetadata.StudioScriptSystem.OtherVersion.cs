/*
 * Declares, for the compiler's built-in type registry, the static members that Studio embedded
 * script sees in the System namespace, along with the three values under System.Platforms. Each
 * call records a name, its parameter list or type, its return type and a description. No runtime
 * behaviour lives here. Every property is registered as static with a getter and no setter
 * argument, so scripts can only read them. Methods with the same name are registered several times
 * with different parameter counts to form overloads.
 */
using Telsaren.Compiler;
using TS = Telsaren.Compiler.TypeSymbol;

namespace Telsaren.StdLib;

/// <summary>
/// Metadata-only registrations for StdLib namespaces.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>Registers System namespace members for Studio embedded script.</summary>
    private static void RegisterStudioScriptSystemMembers(BuiltInTypeRegistry r)
    {
        // System.ReferenceEquals
        r.RegisterMethod("System", "ReferenceEquals",
            [Param("a", TS.Object), Param("b", TS.Object)],
            TS.Boolean, isStatic: true,
            description: "Returns True if both values are the same runtime reference.");
        // Ticks and TicksMilliseconds share the Double type and differ only in unit, so a value of
        // 1.5 from Ticks corresponds to 1500.0 from TicksMilliseconds.
        r.RegisterProperty("System", "Ticks", TS.Double, isStatic: true, hasGetter: true, description: "High-resolution monotonic timestamp in seconds.");
        r.RegisterProperty("System", "TicksMilliseconds", TS.Double, isStatic: true, hasGetter: true, description: "High-resolution monotonic timestamp in milliseconds.");
        // AllocationCount is typed Integer rather than Double, unlike the two timestamps above it.
        r.RegisterProperty("System", "AllocationCount", TS.Integer, isStatic: true, hasGetter: true, description: "Lifetime number of objects allocated by the virtual machine.");
        // Sleep takes a Duration, not a number, so a bare Integer or Double argument only
        // type-checks if the compiler converts it to Duration.
        r.RegisterMethod("System", "Sleep", [Param("duration", TS.Duration)],
            TS.Void, isStatic: true,
            description: "Pauses execution for the specified duration.");
        // Platform uses the same SystemPlatforms type as the three members registered at the end
        // of this method, so scripts can compare System.Platform against System.Platforms.Windows
        // and get a Boolean result.
        r.RegisterProperty("System", "Platform", TS.SystemPlatforms, isStatic: true, hasGetter: true, description: "The current operating system as a System.Platforms value.");
        // Architecture members are registered on the same registry by a separate helper, placed
        // between Platform and the IsMacOS, IsWindows and IsLinux flags.
        RegisterSystemArchitectureMembers(r);
        r.RegisterProperty("System", "IsMacOS", TS.Boolean, isStatic: true, hasGetter: true, description: "True if running on macOS.");
        r.RegisterProperty("System", "IsWindows", TS.Boolean, isStatic: true, hasGetter: true, description: "True if running on Windows.");
        r.RegisterProperty("System", "IsLinux", TS.Boolean, isStatic: true, hasGetter: true, description: "True if running on Linux.");
        r.RegisterProperty("System", "IsDebuggerAttached", TS.Boolean, isStatic: true, hasGetter: true, description: "True if the current VM has a debugger attached.");
        r.RegisterProperty("System", "ProcessorCount", TS.Integer, isStatic: true, hasGetter: true, description: "The number of processors available.");
        r.RegisterProperty("System", "LocaleCode", TS.String, isStatic: true, hasGetter: true, description: "The current user-interface locale identifier.");
        r.RegisterProperty("System", "OSVersion", TS.String, isStatic: true, hasGetter: true, description: "The current operating system version.");
        r.RegisterProperty("System", "OSDescription", TS.String, isStatic: true, hasGetter: true, description: "A human-readable description of the current operating system.");
        // OSVersionAtLeast has three overloads told apart by how many Integer arguments they take.
        // Omitted parts count as zero, so OSVersionAtLeast(10, 2) is checked against 10.2.0.
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the current operating system version is at least major.0.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", TS.Integer), Param("minor", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the current operating system version is at least major.minor.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", [Param("major", TS.Integer), Param("minor", TS.Integer), Param("patch", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the current operating system version is at least major.minor.patch.");
        // Write, ErrorPrint and ErrorWrite accept an Object, so any script value passes type
        // checking. They differ only in the target stream and whether a newline is added.
        r.RegisterMethod("System", "Write", [Param("value", TS.Object)],
            TS.Void, isStatic: true, description: "Writes a value to standard output without a trailing newline.");
        r.RegisterMethod("System", "ErrorPrint", [Param("value", TS.Object)],
            TS.Void, isStatic: true, description: "Writes a value to standard error, followed by a newline.");
        r.RegisterMethod("System", "ErrorWrite", [Param("value", TS.Object)],
            TS.Void, isStatic: true, description: "Writes a value to standard error without a trailing newline.");
        r.RegisterProperty("System", "ObjoVersion", TS.String, isStatic: true, hasGetter: true,
            description: "The Objo runtime version.");
        // Version keeps the String type of ObjoVersion and carries a DeprecationInfo, so existing
        // scripts still compile while being pointed to ObjoVersion.
        r.RegisterProperty("System", "Version", TS.String, isStatic: true, hasGetter: true,
            description: "Compatibility alias for System.ObjoVersion.", deprecation: new DeprecationInfo("Use System.ObjoVersion instead."));
        // ObjoVersionAtLeast follows the same three-overload pattern as OSVersionAtLeast, padding
        // missing minor or patch parts with zero.
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the Objo runtime version is at least major.0.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", TS.Integer), Param("minor", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the Objo runtime version is at least major.minor.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", [Param("major", TS.Integer), Param("minor", TS.Integer), Param("patch", TS.Integer)], TS.Boolean,
            isStatic: true, description: "Returns True if the Objo runtime version is at least major.minor.patch.");

        // System.Platforms
        r.RegisterProperty("System.Platforms", "Windows", TS.SystemPlatforms, isStatic: true, hasGetter: true, description: "Windows operating system.");
        // The member name is spelled macOS with a lowercase m, unlike the IsMacOS property, so
        // scripts must write System.Platforms.macOS exactly.
        r.RegisterProperty("System.Platforms", "macOS", TS.SystemPlatforms, isStatic: true, hasGetter: true, description: "macOS operating system.");
        r.RegisterProperty("System.Platforms", "Linux", TS.SystemPlatforms, isStatic: true, hasGetter: true, description: "Linux operating system.");
    }
}
