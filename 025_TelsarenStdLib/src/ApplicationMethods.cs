/*
 * Exposes the host application's identity to scripts as shared, read-only properties of
 * Application, each evaluated on read from the current execution. A missing name or locale list
 * gives an empty string or an empty array rather than nothing. Version joins the three numeric
 * parts, so 2, 5 and 1 give "2.5.1".
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>The Application members: the app's name, identifier, version and locales as the host gives them.</summary>
internal static class ApplicationMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeSharedProperty("Application", "Name", (execution, _) => Value.Str(execution.AppName ?? ""));
        registry.RegisterNativeSharedProperty("Application", "BundleIdentifier", (execution, _) => Value.Str(execution.AppBundleIdentifier ?? ""));
        registry.RegisterNativeSharedProperty("Application", "MajorVersion", (execution, _) => Value.Int(execution.AppMajorVersion));
        registry.RegisterNativeSharedProperty("Application", "MinorVersion", (execution, _) => Value.Int(execution.AppMinorVersion));
        registry.RegisterNativeSharedProperty("Application", "PatchVersion", (execution, _) => Value.Int(execution.AppPatchVersion));
        registry.RegisterNativeSharedProperty("Application", "Version", (execution, _) =>
            Value.Str($"{execution.AppMajorVersion}.{execution.AppMinorVersion}.{execution.AppPatchVersion}"));
        // Without a dark-mode provider the answer is false.
        registry.RegisterNativeSharedProperty("Application", "IsDarkMode", (execution, _) => Value.Bool(execution.IsDarkModeProvider?.Invoke() == true));
        registry.RegisterNativeSharedProperty("Application", "SupportedLocales", (execution, _) =>
            execution.CreateArray((execution.AppSupportedLocaleIdentifiers ?? []).Select(identifier =>
            {
                // Each identifier becomes a new Locale object whose $identifier field holds it.
                var locale = execution.CreateNativeInstance("Locale");
                locale.AsObject.SetField("$identifier", Value.Str(identifier));
                return locale;
            }).ToArray()));
    }
}
