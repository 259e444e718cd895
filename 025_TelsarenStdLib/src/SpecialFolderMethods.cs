/*
 * Registers shared properties on SpecialFolder, each computing its directory on every read and
 * wrapping it in a FileSystemItem object. Paths from GetPath are redirected under
 * TELSAREN_TEST_FOLDER_ROOT when that variable is set; CurrentDirectory and Resources never are.
 * Properties built with CreateInstance return an object even for an empty path, while those built
 * with CreateOrNothing return Nothing when the host reports no folder.
 */
using Telsaren.VM;
namespace Telsaren.StdLib;

/// <summary>
/// Provides native host folders as shared FileSystemItem properties.
/// </summary>
internal static class SpecialFolderMethods
{
    public static void Register(VM.VM vm)
    {
        Register(new VM.VmNativeRegistry(vm));
    }

    internal static void Register(IExecutionNativeRegistry vm)
    {
        // ALWAYS AVAILABLE
        vm.RegisterNativeSharedProperty("SpecialFolder", "Home", (v, _) =>
            CreateInstance(v, GetPath("Home", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Desktop", (v, _) =>
            CreateInstance(v, GetPath("Desktop", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Documents", (v, _) =>
            CreateInstance(v, GetPath("Documents", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Temporary", (v, _) =>
            CreateInstance(v, GetPath("Temporary", () =>
                System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "ApplicationData", (v, _) =>
            CreateInstance(v, GetPath("ApplicationData", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData))));

        // CURRENT DIRECTORY
        vm.RegisterNativeSharedProperty("SpecialFolder", "CurrentDirectory", (v, _) =>
            CreateInstance(v, System.Environment.CurrentDirectory));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Resources", (v, _) =>
        {
            // A blank resource root falls back to the current directory; a root of /app gives
            // /app/Resources/Files.
            var root = string.IsNullOrWhiteSpace(v.ResourceRootDirectory)
                ? System.Environment.CurrentDirectory
                : v.ResourceRootDirectory;

            return CreateInstance(v, System.IO.Path.Combine(
                root,
                "Resources",
                "Files"));
        });

        // GetFolderPath returns an empty string for a folder the platform lacks, and these
        // properties then yield Nothing.
        vm.RegisterNativeSharedProperty("SpecialFolder", "Music", (v, _) =>
            CreateOrNothing(v, GetPath("Music", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Pictures", (v, _) =>
            CreateOrNothing(v, GetPath("Pictures", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Videos", (v, _) =>
            CreateOrNothing(v, GetPath("Videos", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Downloads", (v, _) =>
            CreateOrNothing(v, DownloadsPath));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Fonts", (v, _) =>
            CreateOrNothing(v, GetPath("Fonts", () =>
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts))));

        vm.RegisterNativeSharedProperty("SpecialFolder", "Applications", (v, _) =>
            CreateOrNothing(v, GetPath("Applications", () =>
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)
                    ? "/Applications"
                    : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                        ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles)
                        : "/usr/share/applications")));
    }

    /// <summary>The native Downloads directory, when the host provides one.</summary>
    internal static string DownloadsPath =>
        GetPath("Downloads", () =>
        {
            // No user profile gives an empty path, which CreateOrNothing turns into Nothing.
            var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(userProfile)
                ? ""
                : System.IO.Path.Combine(userProfile, "Downloads");
        });

    private static string GetPath(string name, Func<string> nativePath)
    {
        // Read on every call, so changing the variable affects the next property read.
        var root = System.Environment.GetEnvironmentVariable("TELSAREN_TEST_FOLDER_ROOT");
        // Unset means the native path; under a test root the native lambda is never run.
        if (root == null)
            return nativePath();

        // A value that is set but blank or relative throws, rather than falling back to the native
        // folder.
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Path.IsPathFullyQualified(root))
            throw new InvalidOperationException(
                "TELSAREN_TEST_FOLDER_ROOT must be an absolute test-owned directory.");

        // The property name becomes the folder name: root /t and Music give /t/Music.
        return System.IO.Path.Combine(root, name);
    }

    private static Value CreateInstance(ITelsarenExecution vm, string path)
        => FileSystemItemMethods.CreateInstance(vm, path);

    private static Value CreateOrNothing(ITelsarenExecution vm, string path)
        => string.IsNullOrEmpty(path) ? Value.NothingValue : CreateInstance(vm, path);
}
