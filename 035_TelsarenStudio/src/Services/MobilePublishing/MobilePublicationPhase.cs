/*
 * Phases of a mobile publication, numbered 0 to 29. The numbers do not follow progress order:
 * Failed and Cancelled sit at 12 and 13, between upload phases and ReadyForReview at 14, so a
 * less-than comparison of values does not tell which phase came later.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal enum MobilePublicationPhase
{
    Prepared = 0,
    Exported = 1,
    CreatingUpload = 2,
    UploadCreated = 3,
    ReservingFile = 4,
    FileReserved = 5,
    Uploading = 6,
    FileUploaded = 7,
    CommittingFile = 8,
    Processing = 9,
    Distributing = 10,
    ReadyForTesting = 11,
    Failed = 12,
    Cancelled = 13,
    ReadyForReview = 14,
    // The phases the publication store, the operation and the result views name.
    Building = 15,
    Submitted = 16,
    Processed = 17,
    AssignedToGroup = 18,
    ReadyForTestFlight = 19,
    SubmittedForBetaReview = 20,
    Invited = 21,
    ExportPreserved = 22,
    WaitingForReview = 23,
    Approved = 24,
    Uploaded = 25,
    Stopped = 26,
    Published = 27,
    ActionRequired = 28,
    RecoveryRequired = 29,
}
