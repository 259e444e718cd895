/*
 * Describes a mobile export: the method, build configuration, debug capability, and optional
 * TestFlight and App Review choices. Two presets cover a debuggable simulator build and a
 * non-debuggable App Store package in Release. OutputDirectory maps the method to its own
 * subfolder under a base output directory resolved from the solution file and project name.
 */
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.Models;

internal sealed record MobileExportSelection(
    MobileExportMethod Method,
    string Configuration,
    bool DebugCapability)
{
    internal MobilePublicationChoice? TestFlight { get; init; }
    internal MobileReviewChoice? AppReview { get; init; }

    internal static MobileExportSelection BuildDefault => new(
        MobileExportMethod.SimulatorApp,
        "Release",
        DebugCapability: true);

    internal static MobileExportSelection Publish => new(
        MobileExportMethod.AppStoreIpa,
        "Release",
        DebugCapability: false);

    internal string OutputDirectory(string solutionFile, string projectName)
    {
        // The flag passed to the resolver is true only for App Store packages; each method then
        // gets a leaf folder, so a simulator build ends in "iOS Simulator". Enum values outside
        // the three listed throw.
        var baseOutput = PublishOutputPathResolver.GetBaseOutputDirectory(
            solutionFile,
            projectName,
            Method == MobileExportMethod.AppStoreIpa);
        var leaf = Method switch
        {
            MobileExportMethod.SimulatorApp => "iOS Simulator",
            MobileExportMethod.DevelopmentDeviceApp => "iOS Device",
            MobileExportMethod.AppStoreIpa => "App Store",
            _ => throw new ArgumentOutOfRangeException(nameof(Method))
        };
        return Path.Combine(baseOutput, leaf);
    }
}

internal sealed record MobilePublicationChoice(
    MobilePublishingConnection Connection,
    string GroupId,
    Guid? PendingOperationId,
    int? ProposedBuildNumber = null)
{
    /// <summary>
    /// Returns a fixed label that shows no connection, group or build details.
    /// </summary>
    public override string ToString() => "Saved Apple TestFlight destination";
}
