/*
 * Shows a count as an overlay on the Windows taskbar button of each tracked window, using the
 * shell's ITaskbarList3 COM interface. Track adds a window once and drops it when it closes.
 * SetCount stores the count and applies it again to every tracked window. The COM object is
 * created on first use and released by Dispose, which first clears the overlays by setting the
 * count to zero.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The application badge on Windows: an overlay on each tracked window's taskbar button, with
/// the count as its description; a zero count removes the overlay.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsApplicationBadge : IDisposable
{
    /// <summary>
    /// Class id from which the taskbar COM object is created.
    /// </summary>
    private static readonly Guid TaskbarListClass = new("56FDF344-FD6D-11d0-958A-006097C9A090");
    private const int InformationIcon = 32516;
    private readonly List<Window> _windows = [];
    private ITaskbarList3? _taskbar;
    private long _count;

    internal void Track(Window window)
    {
        // Tracking the same window twice is ignored, so the Closed handler is attached only once.
        if (_windows.Contains(window)) return;
        _windows.Add(window);
        window.Closed += (_, _) => _windows.Remove(window);
        Apply(window);
    }

    internal void SetCount(long count)
    {
        _count = count;
        foreach (var window in _windows) Apply(window);
    }

    public void Dispose()
    {
        SetCount(0);
        _windows.Clear();
        if (_taskbar is not null) Marshal.ReleaseComObject(_taskbar);
        _taskbar = null;
    }

    private void Apply(Window window)
    {
        // A window with no native handle yet, or a zero handle, is skipped; it gets the overlay at
        // the next SetCount.
        if (window.TryGetPlatformHandle()?.Handle is not { } handle || handle == 0) return;
        try
        {
            _taskbar ??= CreateTaskbar();
            // A count of zero passes a null icon and a null description, which removes the
            // overlay; otherwise the count becomes the description in invariant culture, so 12
            // gives "12".
            var icon = _count == 0 ? 0 : LoadIcon(0, InformationIcon);
            _taskbar.SetOverlayIcon(handle, icon, _count == 0 ? null : _count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (COMException)
        {
            // A taskbar without overlay support leaves the button as it is.
        }
    }

    private static ITaskbarList3 CreateTaskbar()
    {
        // HrInit is called before the object is used.
        var taskbar = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(TaskbarListClass)!)!;
        taskbar.HrInit();
        return taskbar;
    }

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint iconName);

    /// <summary>
    /// The methods must stay in this order to match the COM vtable; the ones before SetOverlayIcon
    /// hold their slots even though they are not called.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int flags);
        void RegisterTab(nint tab, nint mdi);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint insertBefore);
        void SetTabActive(nint tab, nint mdi, uint reserved);
        void ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarSetImageList(nint hwnd, nint imageList);
        void SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
    }
}
