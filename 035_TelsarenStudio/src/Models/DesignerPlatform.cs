/*
 * Names the three OS families the designer knows, and Current detects the running one, treating
 * any OS other than macOS or Linux as Windows.
 */
using System.Runtime.InteropServices;

namespace Telsaren.Studio.Models;

public enum DesignerPlatform
{
    Windows,
    MacOS,
    Linux
}

public static class DesignerPlatformHelper
{
    public static DesignerPlatform Current
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return DesignerPlatform.MacOS;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return DesignerPlatform.Linux;
            return DesignerPlatform.Windows;
        }
    }
}
