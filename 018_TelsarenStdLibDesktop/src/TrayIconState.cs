using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The native side of a TrayIcon: its backend, the pictures and menu it holds (retained while
/// held), its tooltip and visibility, and the handlers that follow the theme and menu changes.
/// </summary>
internal sealed class TrayIconState
{
    internal TrayIconState(ITrayIconBackend backend, VM.VM vm, TelsarenInstance instance, string identifier)
    {
        Backend = backend;
        Vm = vm;
        Instance = instance;
        Identifier = identifier;
        Availability = backend.Availability;
    }

    internal ITrayIconBackend Backend { get; }
    internal VM.VM Vm { get; }
    internal TelsarenInstance Instance { get; }
    internal string Identifier { get; }
    internal TelsarenInstance? Icon { get; set; }
    internal TelsarenInstance? LightModeIcon { get; set; }
    internal TelsarenInstance? DarkModeIcon { get; set; }
    internal TelsarenInstance? TemplateIcon { get; set; }
    internal TelsarenInstance? Menu { get; set; }
    internal string ToolTip { get; set; } = "";
    internal bool IsVisible { get; set; }
    internal int Availability { get; set; }
    internal bool IsDisposed { get; set; }
    internal bool IsNativeMenuRefreshWired { get; set; }
    internal Avalonia.Application? ThemeChangedApplication { get; set; }
    internal EventHandler? ThemeChangedHandler { get; set; }
    internal Action<TelsarenInstance>? MenuChangedHandler { get; set; }
}
