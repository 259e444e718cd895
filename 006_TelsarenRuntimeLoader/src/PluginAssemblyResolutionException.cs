/*
 * Internal exception type that carries nothing beyond its message.
 */
namespace Telsaren.Runtime.Loader;

internal sealed class PluginAssemblyResolutionException : Exception
{
    public PluginAssemblyResolutionException(string message)
        : base(message)
    {
    }
}
