/*
 * Registers the System.ProcessArchitecture and System.OSArchitecture properties, both typed as the
 * SystemArchitectures enum, then exposes each member of that enum as a property on the enum's own
 * type name, described from its member name.
 */
using System.Linq;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

    private static void RegisterSystemArchitectureMembers(Telsaren.Compiler.BuiltInTypeRegistry r)
    {
        r.RegisterProperty("System", "ProcessArchitecture", Telsaren.Compiler.TypeSymbol.SystemArchitectures, true, true, "The architecture of the running application process, or Unknown if unavailable.");
        r.RegisterProperty("System", "OSArchitecture", Telsaren.Compiler.TypeSymbol.SystemArchitectures, true, true, "The best-effort operating system architecture, or Unknown if unavailable. May differ from ProcessArchitecture under emulation.");
        // Single throws unless exactly one enum definition holds this exact type instance, so a
        // missing or duplicated SystemArchitectures definition fails here.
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
}
