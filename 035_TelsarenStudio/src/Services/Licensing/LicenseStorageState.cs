/*
 * Snapshot of local licence storage: the paths checked, whether each file exists, their sizes and
 * modification times, and flags about the saved record, all keyed by a Status string. HasProblem
 * and UserMessage both switch on Status, so a new status value has to be handled in both places.
 * The nullable members can stay unset when a snapshot has nothing to report for them.
 */
namespace Telsaren.Studio.Services.Licensing;

public sealed record LicenseStorageState
{
    /// <summary>
    /// The default "not-checked" status counts as no problem, so an untouched snapshot never raises
    /// a warning.
    /// </summary>
    public string Status { get; init; } = "not-checked";

    public string Detail { get; init; } = "License storage has not been checked.";

    public string DirectoryPath { get; init; } = "";

    public string LicenseStatePath { get; init; } = "";

    public string SecretPath { get; init; } = "";

    public bool DirectoryExists { get; init; }

    public bool LicenseStateExists { get; init; }

    public bool SecretExists { get; init; }

    public long? LicenseStateBytes { get; init; }

    public long? SecretBytes { get; init; }

    public DateTimeOffset? LicenseStateModifiedAt { get; init; }

    public DateTimeOffset? SecretModifiedAt { get; init; }

    public bool? HasProtectedLicenseKey { get; init; }

    public bool? HasInstanceId { get; init; }

    public bool? HasSignature { get; init; }

    public int? SignatureVersion { get; init; }

    /// <summary>
    /// Everything outside these five statuses is a problem, including "not-available" and any
    /// unrecognised string.
    /// </summary>
    public bool HasProblem => Status is not
        ("not-checked" or "loaded" or "saved" or "cleared" or "migrated");

    /// <summary>
    /// Statuses without a fixed message, such as "not-checked" and "not-available", fall back to
    /// Detail, so NotAvailable() shows its own detail sentence.
    /// </summary>
    public string UserMessage => Status switch
    {
        "loaded" => "Local licence data was loaded successfully.",
        "saved" => "Local licence data was saved successfully.",
        "cleared" => "Local licence data was cleared.",
        "migrated" => "Migrated an older licence record to the current format.",
        "license-file-missing" => "No saved licence activation file was found.",
        "secret-missing" => "The saved licence activation exists, but its local secret file is missing.",
        "secret-read-failed" => "The saved licence activation exists, but its local secret file could not be read.",
        "signature-missing" => "The saved licence activation is missing its integrity signature.",
        "signature-invalid" => "The saved licence activation has an invalid integrity signature.",
        "signature-mismatch" => "The saved licence activation does not match this local secret file.",
        "json-invalid" => "The saved licence activation file is not valid JSON.",
        "license-file-empty" => "The saved licence activation file is empty.",
        "load-failed" => "The saved licence activation file could not be read.",
        "save-failed" => "The licence activation could not be saved locally.",
        "clear-failed" => "The local licence activation could not be cleared.",
        "key-unprotect-failed" => "The saved licence key could not be read from local storage.",
        _ => Detail
    };

    /// <summary>
    /// Because "not-available" is outside the list of healthy statuses, a snapshot built here
    /// reports HasProblem as true.
    /// </summary>
    public static LicenseStorageState NotAvailable()
    {
        return new LicenseStorageState
        {
            Status = "not-available",
            Detail = "This licence service does not expose local storage diagnostics."
        };
    }
}
