/*
 * Declares the Git runtime availability states and a locator that resolves the runtime.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal enum GitRuntimeAvailability
{
    Available,
    Missing,
    Damaged,
    UnsupportedPlatform
}

internal interface IGitRuntimeLocator
{
    GitRuntimeResolution Locate();
}
