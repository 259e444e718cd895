/*
 * Groups four path strings into one immutable record that is compared by value.
 */
namespace Telsaren.Studio.Services;

internal sealed record MobileNativeBuildCandidate(
    string AppBundlePath,
    string ArchivePath,
    string AppDsymPath,
    string OutputDirectory);
