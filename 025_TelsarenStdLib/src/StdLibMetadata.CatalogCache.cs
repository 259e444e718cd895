/*
 * Caches one built-in API catalog per kind, each built by its factory on the first read of its
 * Value and then reused. The factories all get null as their first argument, and the two web
 * catalogs differ only in their second argument.
 */
using System;
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    public static partial class StdLibMetadata
    {

        private static readonly object _lock = new();

        /// <summary>
        /// ExecutionAndPublication means concurrent first readers block while a single thread runs
        /// the factory. If the factory throws, that exception is cached and rethrown on every later
        /// read.
        /// </summary>
        private static readonly Lazy<BuiltInApiCatalog> ApplicationCatalogValue =
            new(() => CreateApplicationCatalog(null), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly Lazy<BuiltInApiCatalog> AutomationCatalogValue =
            new(() => CreateAutomationCatalog(null), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly Lazy<BuiltInApiCatalog> WorkerCatalogValue =
            new(() => CreateWorkerCatalog(null), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Passing false here and true in the next field gives two separately cached catalogs from
        /// the same factory.
        /// </summary>
        private static readonly Lazy<BuiltInApiCatalog> WebCatalogValue =
            new(() => CreateWebCatalog(null, false), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly Lazy<BuiltInApiCatalog> LegacyWebDrawingCatalogValue =
            new(() => CreateWebCatalog(null, true), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly Lazy<BuiltInApiCatalog> WebCanvasClientCatalogValue =
            new(() => CreateWebCanvasClientCatalog(null), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// This is built independently of the others, so reading it never forces another catalog to
        /// be built.
        /// </summary>
        private static readonly Lazy<BuiltInApiCatalog> StudioScriptStdLibCatalogValue =
            new(() => CreateStudioScriptCatalog(null), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }
}
