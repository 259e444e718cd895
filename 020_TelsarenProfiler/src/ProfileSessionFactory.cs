using Telsaren.VM;

namespace Telsaren.Profiler;

/// <summary>
/// The factory ProfileSessionLoader finds in this assembly: each run gets a new collector.
/// </summary>
public sealed class ProfileSessionFactory : IProfileSessionFactory
{
    public IProfileSession Create() => new ProfileCollector();
}
