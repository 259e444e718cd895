/*
 * Builds the application or worker compiler API catalog from the StdLib factories. Inside each
 * factory's callback, optional host APIs are registered first and the testing types second.
 */
using Telsaren.Compiler;
using Telsaren.StdLib;

namespace Telsaren.Testing;

public static class TestingApiCatalog
{
    public static BuiltInApiCatalog Create(Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        return StdLibMetadata.CreateApplicationCatalog(registry =>
        {
            registerHostApis?.Invoke(registry);
            // The testing types are registered after the host APIs, so they are present whatever
            // the host adds.
            TestingApiDefinition.RegisterMetadata(registry);
        });
    }

    public static BuiltInApiCatalog CreateWorker(Action<BuiltInTypeRegistry>? registerHostApis = null)
    {
        return StdLibMetadata.CreateWorkerCatalog(registry =>
        {
            registerHostApis?.Invoke(registry);
            TestingApiDefinition.RegisterMetadata(registry);
        });
    }
}
