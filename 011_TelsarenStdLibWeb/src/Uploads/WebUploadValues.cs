/*
 * Upload lifecycle states and the error reasons an upload can end with.
 */
namespace Telsaren.StdLib.Web.Uploads;

public enum WebFileUploadStateValue
{
    Pending,
    Uploading,
    Completed,
    Cancelled,
    Failed
}

public enum WebFileUploadErrorValue
{
    None,
    FileTooLarge,
    TotalTooLarge,
    TooManyFiles,
    FileTypeNotAccepted,
    HostLimitExceeded,
    StorageUnavailable,
    Interrupted,
    InvalidFile,
    Unknown
}
