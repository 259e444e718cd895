/*
 * Loads Microsoft.NET.HostModel from a resource embedded in this assembly when the default load
 * context cannot find it; a module initializer hooks the resolver before other code in the module
 * runs.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Telsaren.Studio.Services;

internal static class SdkHostModelLoader
{
    private const string AssemblyName = "Microsoft.NET.HostModel";
    private const string ResourceName = "Telsaren.Studio.Core.Dependencies.Microsoft.NET.HostModel.dll";

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialise()
    {
        // Resolving fires only after normal probing fails, so a copy found on disk takes
        // precedence.
        AssemblyLoadContext.Default.Resolving += Resolve;
    }

    private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        // Returning null leaves every other assembly name to other handlers or normal failure.
        if (!string.Equals(assemblyName.Name, AssemblyName, StringComparison.Ordinal))
        {
            return null;
        }
        using Stream assemblyStream = typeof(SdkHostModelLoader).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Studio's embedded .NET host-model dependency is missing.");
        return context.LoadFromStream(assemblyStream);
    }
}
