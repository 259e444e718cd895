namespace Telsaren.Studio.Services
{
    /// <summary>The Studio version that last saved a solution, set against the running one.</summary>
    internal sealed record SolutionCompatibilityCheck(
        SolutionCompatibilityStatus Status,
        string SavedStudioVersion,
        string CurrentStudioVersion);
}
