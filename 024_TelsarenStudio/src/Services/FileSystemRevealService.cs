using System.Diagnostics;

namespace Telsaren.Studio.Services;

/// <summary>
/// Shows files and folders in the platform's file manager.
/// </summary>
internal static class FileSystemRevealService
{
    /// <summary>
    /// Shows the item selected in its folder where the file manager can select it (Finder,
    /// Explorer); elsewhere the containing folder is opened.
    /// </summary>
    public static void RevealItem(string path)
    {
        if (OperatingSystem.IsMacOS())
            Start(new ProcessStartInfo("open") { ArgumentList = { "-R", path } });
        else if (OperatingSystem.IsWindows())
            Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } });
        else
            ShowPath(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);
    }

    /// <summary>
    /// Opens a folder, or the folder holding a file, in the file manager.
    /// </summary>
    public static void ShowPath(string path)
    {
        var folder = File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path;
        if (OperatingSystem.IsMacOS())
            Start(new ProcessStartInfo("open") { ArgumentList = { folder } });
        else if (OperatingSystem.IsWindows())
            Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder } });
        else
            Start(new ProcessStartInfo("xdg-open") { ArgumentList = { folder } });
    }

    private static void Start(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = false;
        try
        {
            Process.Start(startInfo)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No file manager could be started; there is nothing else to show.
        }
    }
}
