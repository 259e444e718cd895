using Telsaren.Studio.Services.MobilePublishing;

namespace Telsaren.Studio.Models;

/// <summary>The user's exact choice of destination and live-app text before confirming a High-risk review.</summary>
internal sealed record MobileReviewChoice(
    MobilePublishingConnection Connection,
    string Version,
    string BuildId,
    MobileAppStoreMetadata Listing,
    bool Submit,
    bool UploadNewBuild = false,
    System.Guid? PendingReviewId = null,
    System.Guid? PendingUploadId = null,
    int? ProposedBuildNumber = null)
{
    /// <summary>
    /// ToString returns a fixed label, so logging or displaying the record never prints the
    /// version, build id or listing text.
    /// </summary>
    public override string ToString() => "Saved Apple App Review destination";
}
