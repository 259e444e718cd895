namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Upload phases. Failed, Cancelled and ReadyForReview come after the main sequence, so the numbers
/// do not give the order of progress.
/// </summary>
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
}
