/*
 * Groups the documents, application data, temporary and resources directory paths into one record.
 */
namespace Telsaren.VM.Hosting;

public sealed record MobileStoragePaths(
    string Documents,
    string ApplicationData,
    string Temporary,
    string Resources);
