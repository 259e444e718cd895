/*
 * Declares the loader's call layouts, member kinds and provider outcomes, plus a delegate that
 * turns a finished provider task and its outcome into a VM value.
 */
using System.Threading.Tasks;
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

internal enum PluginCallLayout
{
    Constructor,
    Instance,
    Shared,
}

internal enum PluginMemberKind
{
    Constructor,
    Method,
    SharedMethod,
    PropertyGetter,
    PropertySetter,
    SharedPropertyGetter,
    SharedPropertySetter,
    AsyncMethod,
    AsyncSharedMethod,
}

internal enum ProviderOutcome
{
    Succeeded,
    Faulted,
    Cancelled,
}

internal delegate Value ProviderSettle(ProviderOutcome outcome, Task providerTask);
