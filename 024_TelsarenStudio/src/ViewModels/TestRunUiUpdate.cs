using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One change the Test Explorer applies during a run: a test has started (no result yet) or has
/// completed with its result.
/// </summary>
internal sealed record TestRunUiUpdate(string StableId, TestResult? Result)
{
    public static TestRunUiUpdate Started(string stableId) => new(stableId, null);

    public static TestRunUiUpdate Completed(TestResult result) => new(result.StableId, result);
}
