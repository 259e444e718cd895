/*
 * Review submission phases in ascending order, from prepared through listing and screenshot upload
 * to submitted.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal enum MobileReviewPhase
{
    Prepared = 0,
    CreatingVersion = 1,
    UploadingListing = 2,
    UploadingScreenshots = 3,
    ListingReady = 4,
    CreatingSubmission = 5,
    AddingVersion = 6,
    ResolvingItem = 7,
    Submitting = 8,
    Submitted = 9,
}
