namespace Telsaren.Studio.Models;

/// <summary>
/// Which compilation a source takes part in. Application is 0, so it is the default value.
/// </summary>
public enum CompilationTarget
{
    Application = 0,
    Test = 1,
    // Names other callers use for the application compilation.
    Run = Application,
    Debug = Application,
}
