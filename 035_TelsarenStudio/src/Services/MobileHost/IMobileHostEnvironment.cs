/*
 * Abstracts the host machine for mobile setup: operating system details, environment variables,
 * file and directory checks, directory listings and text file reads.
 */
namespace Telsaren.Studio.Services.MobileHost;

internal interface IMobileHostEnvironment
{
    string OperatingSystem { get; }

    string Architecture { get; }

    string OperatingSystemVersion { get; }

    string GetEnvironmentVariable(string name);

    bool DirectoryExists(string path);

    bool FileExists(string path);

    IReadOnlyList<string> ListApplicationsDirectoryEntries();

    IReadOnlyList<string> ListDirectoryEntries(string path);

    string TryReadAllTextFile(string path);
}
