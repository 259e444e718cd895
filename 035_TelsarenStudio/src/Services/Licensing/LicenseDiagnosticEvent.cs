/*
 * Immutable record of one licensing operation's outcome, with its time, status and detail text.
 */
namespace Telsaren.Studio.Services.Licensing;

public sealed record LicenseDiagnosticEvent(
    DateTimeOffset TimestampUtc,
    string Operation,
    string Status,
    string Detail);
