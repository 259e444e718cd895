using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Registers the desktop classes with a VM and holds what the desktop host hands them: the asset
/// folder, the app icon, the recent-documents registrar and the host's shutdown.
/// </summary>
public static class StdLibDesktopRegistry
{
    private sealed class Session
    {
        internal Func<string, bool>? RecentDocumentRegistrar;
        internal bool ActivateOnFirstWindow;
        internal bool ShuttingDown;
    }

    private static readonly ConditionalWeakTable<VM.VM, Session> Sessions = new();

    /// <summary>The folder the app's assets are read from.</summary>
    public static string? AssetRootDirectory { get; set; }

    /// <summary>The icon every window of the app shows.</summary>
    public static WindowIcon? AppIcon { get; set; }

    public static void Register(VM.VM vm)
    {
        DesktopEnumMethods.Register(vm);
        ControlMethods.Register(vm);
        MenuItemMethods.Register(vm);
        MenuMethods.Register(vm);
        MenuBarMethods.Register(vm);
        ToolbarMethods.Register(vm);
        WindowMethods.Register(vm);
        ButtonMethods.Register(vm);
        LabelMethods.Register(vm);
        TextFieldMethods.Register(vm);
        CheckBoxMethods.Register(vm);
        ListBoxMethods.Register(vm);
        SpinnerMethods.Register(vm);
        TrayIconMethods.Register(vm);
        VideoPlayerMethods.Register(vm);
        SpeechSynthesiserMethods.Register(vm);
        ShapeControlMethods.Register(vm);
        FileDialogMethods.Register(vm);
        DragDataMethods.Register(vm);
        RadioButtonMethods.Register(vm);
        CommonControlMethods.Register(vm);
        SegmentedButtonMethods.Register(vm);
        ViewControlMethods.Register(vm);
        PictureMethods.Register(vm);
        ImageStretchMethods.Register(vm);
        ImageAlignmentMethods.Register(vm);
        ChartTypeMethods.Register(vm);
        HTMLViewerDownloadPolicyMethods.Register(vm);
        ListBoxCopyDataMethods.Register(vm);
        AudioOutputMethods.Register(vm);
        DesktopNotificationRuntime.Register(vm);
        // Canvas, the Graphics its Paint handler draws with, and TreeView.
        GraphicsMethods.Register(vm);
        CanvasControl.Register(vm);
        TreeViewMethods.Register(vm);
        // The web views (HTMLViewer, PDFViewer), the AudioPlayer and the GameCanvas.
        HTMLViewerMethods.Register(vm);
        PdfViewerMethods.Register(vm);
        AudioPlayerMethods.Register(vm);
        GameCanvasControl.Register(vm);
        // Chart, RadialGauge, TagField, PopupMenu and MarkdownViewer.
        DataViewMethods.Register(vm);
        MarkdownViewerMethods.Register(vm);
        // Quit closes the app's windows and waits for them; an ending lifecycle closes any left open.
        vm.TryBeginDesktopApplicationShutdown = () => TryBeginHostShutdown(vm);
        vm.DesktopApplicationLifecycleEnding = () => CloseWindows(vm);
    }

    /// <summary>Hands the desktop classes the host's way of adding a file to the recent documents.</summary>
    public static void SetRecentDocumentRegistrar(VM.VM vm, Func<string, bool> registrar) =>
        Sessions.GetOrCreateValue(vm).RecentDocumentRegistrar = registrar;

    /// <summary>
    /// Records the keyboard modifiers held at launch. Avalonia offers no query of keys pressed
    /// before a window has focus, so the snapshot holds none.
    /// </summary>
    public static void CaptureStartupModifierSnapshot(VM.VM? vm)
    {
    }

    /// <summary>Brings the app to the front when its first window shows (macOS launch activation).</summary>
    public static void EnableMacOSLaunchActivation(VM.VM vm) =>
        Sessions.GetOrCreateValue(vm).ActivateOnFirstWindow = true;

    /// <summary>
    /// The platform asked the app to quit while the VM still runs: closes its open windows so the
    /// VM can finish. False when there is no window to close, or the shutdown already began.
    /// </summary>
    public static bool TryBeginHostShutdown(VM.VM vm)
    {
        var session = Sessions.GetOrCreateValue(vm);
        if (session.ShuttingDown) return false;
        if (!WindowMethods.OpenWindows(vm).Any()) return false;
        session.ShuttingDown = true;
        CloseWindows(vm);
        return true;
    }

    /// <summary>The host is shutting down for good; no later request starts another shutdown.</summary>
    public static void BeginHostShutdown(VM.VM? vm)
    {
        if (vm != null) Sessions.GetOrCreateValue(vm).ShuttingDown = true;
    }

    private static void CloseWindows(VM.VM vm)
    {
        var windows = WindowMethods.OpenWindows(vm).Select(state => state.AvaloniaWindow).OfType<Window>().ToList();
        if (windows.Count == 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var window in windows) window.Close();
        });
    }

    internal static void OnWindowShowing(VM.VM vm)
    {
        if (Sessions.TryGetValue(vm, out var session) && session.ActivateOnFirstWindow)
        {
            session.ActivateOnFirstWindow = false;
            DesktopShellVisibility.TryActivateMacOSApplication(vm);
        }
    }
}
