/*
 * Registers compile-time descriptions of the System script type's members, and of the three
 * System.Platforms values, into the given BuiltInTypeRegistry. Each method entry carries an owner
 * name, a member name, a parameter list built with Param, a return type and a description. Each
 * property entry carries an owner name, a member name, a type and a description. Architecture
 * members are handed off to RegisterSystemArchitectureMembers partway through the list. No runtime
 * behaviour is implemented here, only signatures.
 */
using System.Collections.Generic;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Every call below passes the literal owner "System" or "System.Platforms" first, so a
    /// misspelled owner files the member under a different name.
    /// </summary>
    private static void RegisterStudioScriptSystemMembers(BuiltInTypeRegistry r)
    {
        // Both parameters are Object, so any pair of script values type-checks against this
        // signature.
        r.RegisterMethod("System", "ReferenceEquals", new List<ParameterDescriptor> {
            Param("a", TypeSymbol.Object), Param("b", TypeSymbol.Object) },
            TypeSymbol.Boolean, true, "Returns True if both values are the same runtime reference.");
        // Ticks and TicksMilliseconds share the Double type and differ only in unit, so a Ticks
        // reading of 1.5 matches a TicksMilliseconds reading of 1500.
        r.RegisterProperty("System", "Ticks", TypeSymbol.Double, true, true, "High-resolution monotonic timestamp in seconds.");
        r.RegisterProperty("System", "TicksMilliseconds", TypeSymbol.Double, true, true, "High-resolution monotonic timestamp in milliseconds.");
        // Unlike the timestamps, this count is typed Integer.
        r.RegisterProperty("System", "AllocationCount", TypeSymbol.Integer, true, true, "Lifetime number of objects allocated by the virtual machine.");
        // The parameter is a Duration rather than a plain number, so callers must pass a
        // Duration-typed value.
        r.RegisterMethod("System", "Sleep", new List<ParameterDescriptor> {
            Param("duration", TypeSymbol.Duration) }, TypeSymbol.Void, true,
            "Pauses execution for the specified duration.");
        // Platform is typed SystemPlatforms, the same type given to the three System.Platforms
        // entries at the end, so they can be compared with it.
        r.RegisterProperty("System", "Platform", TypeSymbol.SystemPlatforms, true, true, "The current operating system as a System.Platforms value.");
        // The architecture-related System members are registered by this separate helper with the
        // same registry.
        RegisterSystemArchitectureMembers(r);
        r.RegisterProperty("System", "IsMacOS", TypeSymbol.Boolean, true, true, "True if running on macOS.");
        r.RegisterProperty("System", "IsWindows", TypeSymbol.Boolean, true, true, "True if running on Windows.");
        r.RegisterProperty("System", "IsLinux", TypeSymbol.Boolean, true, true, "True if running on Linux.");
        r.RegisterProperty("System", "IsDebuggerAttached", TypeSymbol.Boolean, true, true, "True if the current VM has a debugger attached.");
        r.RegisterProperty("System", "ProcessorCount", TypeSymbol.Integer, true, true, "The number of processors available.");
        r.RegisterProperty("System", "LocaleCode", TypeSymbol.String, true, true, "The current user-interface locale identifier.");
        r.RegisterProperty("System", "OSVersion", TypeSymbol.String, true, true, "The current operating system version.");
        r.RegisterProperty("System", "OSDescription", TypeSymbol.String, true, true, "A human-readable description of the current operating system.");
        // OSVersionAtLeast is registered three times with one, two and three Integer parameters,
        // so overloads differ by count alone. Omitted parts count as zero, so OSVersionAtLeast(14)
        // tests for at least 14.0.0.
        r.RegisterMethod("System", "OSVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the current operating system version is at least major.0.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer), Param("minor", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the current operating system version is at least major.minor.0.");
        r.RegisterMethod("System", "OSVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer), Param("minor", TypeSymbol.Integer),
            Param("patch", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the current operating system version is at least major.minor.patch.");
        // Write, ErrorPrint and ErrorWrite all accept Object and differ only in output stream and
        // trailing newline.
        r.RegisterMethod("System", "Write", new List<ParameterDescriptor> {
            Param("value", TypeSymbol.Object) }, TypeSymbol.Void, true,
            "Writes a value to standard output without a trailing newline.");
        r.RegisterMethod("System", "ErrorPrint", new List<ParameterDescriptor> {
            Param("value", TypeSymbol.Object) }, TypeSymbol.Void, true,
            "Writes a value to standard error, followed by a newline.");
        r.RegisterMethod("System", "ErrorWrite", new List<ParameterDescriptor> {
            Param("value", TypeSymbol.Object) }, TypeSymbol.Void, true,
            "Writes a value to standard error without a trailing newline.");
        r.RegisterProperty("System", "ObjoVersion", TypeSymbol.String, true, true, "The Objo runtime version.");
        // Version keeps the same String type as ObjoVersion and carries DeprecationInfo naming it,
        // so swapping one for the other needs no type change.
        r.RegisterProperty("System", "Version", TypeSymbol.String, true, true, "Compatibility alias for System.ObjoVersion.",
            new DeprecationInfo("Use System.ObjoVersion instead."));
        // Uses the same one-, two- and three-parameter overload pattern as OSVersionAtLeast, with
        // missing parts read as zero.
        r.RegisterMethod("System", "ObjoVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the Objo runtime version is at least major.0.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer), Param("minor", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the Objo runtime version is at least major.minor.0.");
        r.RegisterMethod("System", "ObjoVersionAtLeast", new List<ParameterDescriptor> {
            Param("major", TypeSymbol.Integer), Param("minor", TypeSymbol.Integer),
            Param("patch", TypeSymbol.Integer) }, TypeSymbol.Boolean, true,
            "Returns True if the Objo runtime version is at least major.minor.patch.");
        // The three platform values are registered as SystemPlatforms-typed properties on the
        // "System.Platforms" owner.
        r.RegisterProperty("System.Platforms", "Windows", TypeSymbol.SystemPlatforms, true, true, "Windows operating system.");
        r.RegisterProperty("System.Platforms", "macOS", TypeSymbol.SystemPlatforms, true, true, "macOS operating system.");
        r.RegisterProperty("System.Platforms", "Linux", TypeSymbol.SystemPlatforms, true, true, "Linux operating system.");
    }
}
