using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The HTMLViewer on Avalonia's NativeWebView (WebKitGTK on Linux): it shows the HTML or the page
/// the programme sets, adds its user style sheet, theme colours and host bridge to each page, and
/// sends followed links to the system browser when OpenLinksInBrowser is on.
/// </summary>
internal static class HTMLViewerMethods
{
    private sealed class ViewerState
    {
        internal NativeWebView View = null!;
        internal string Html = "", Source = "", BaseUrl = "", UserAgent = "", UserStyleSheet = "";
        internal bool BridgeEnabled, UseThemeColours, OpenLinksInBrowser = true;
        internal Value DownloadPolicy = Value.Int(HTMLViewerDownloadPolicyMethods.Ask);
        internal double LastZoom;
        /// <summary>Set while the view loads what the programme asked for, so that navigation is not a followed link.</summary>
        internal bool Loading;
        /// <summary>Whether the web engine is there to load pages (set when its adapter is made).</summary>
        internal bool Ready;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NativeWebView, ViewerState> States = new();

    internal static void Register(VM.VM vm)
    {
        vm.TryGetGlobal("Control", out var control);
        var type = new TelsarenClass("HTMLViewer");
        type.InheritFrom(control.AsClass);
        vm.RegisterBuiltInClass(type);
        vm.RegisterNativeMethod("HTMLViewer", "Constructor", 0, (v, args) =>
        {
            var state = Dispatcher.UIThread.Invoke(() => Create(new ViewerState()));
            ControlMethods.AttachWithEvents(v, args[0].AsObject, state);
            return Value.NothingValue;
        });
        Text(vm, "HTML", s => s.Html, (s, value) => { s.Html = value; Show(s); });
        Text(vm, "Source", s => s.Source, (s, value) => { s.Source = value; s.Html = ""; Show(s); });
        Text(vm, "BaseURL", s => s.BaseUrl, (s, value) => { s.BaseUrl = value; if (s.Html.Length > 0) Show(s); });
        Text(vm, "UserAgent", s => s.UserAgent, (s, value) => { s.UserAgent = value; if (value.Length > 0) s.View.UserAgent = value; });
        Text(vm, "UserStyleSheet", s => s.UserStyleSheet, (s, value) => { s.UserStyleSheet = value; Decorate(s); });
        Flag(vm, "BridgeEnabled", s => s.BridgeEnabled, (s, on) => { s.BridgeEnabled = on; Decorate(s); });
        Flag(vm, "UseThemeColours", s => s.UseThemeColours, (s, on) => { s.UseThemeColours = on; Decorate(s); });
        Flag(vm, "OpenLinksInBrowser", s => s.OpenLinksInBrowser, (s, on) => s.OpenLinksInBrowser = on);
        vm.RegisterNativeProperty("HTMLViewer", "DownloadPolicy", (_, args) => Get(args[0]).DownloadPolicy);
        vm.RegisterNativePropertySetter("HTMLViewer", "DownloadPolicy", (_, args) => Get(args[0]).DownloadPolicy = args[1]);
    }

    private static ViewerState Get(Value receiver) => States.TryGetValue(ControlMethods.Native<NativeWebView>(receiver), out var state)
        ? state : throw new RuntimeError("The HTMLViewer has not been initialised.", Telsaren.Compiler.SourceLocation.None);

    private static void Text(VM.VM vm, string name, Func<ViewerState, string> get, Action<ViewerState, string> set)
    {
        vm.RegisterNativeProperty("HTMLViewer", name, (_, args) => Value.Str(get(Get(args[0]))));
        vm.RegisterNativePropertySetter("HTMLViewer", name, (_, args) =>
        {
            var state = Get(args[0]);
            var text = ControlMethods.RequireStringPropertyValue(args[1], "HTMLViewer", name);
            Dispatcher.UIThread.Invoke(() => set(state, text));
            return args[1];
        });
    }

    private static void Flag(VM.VM vm, string name, Func<ViewerState, bool> get, Action<ViewerState, bool> set)
    {
        vm.RegisterNativeProperty("HTMLViewer", name, (_, args) => Value.Bool(get(Get(args[0]))));
        vm.RegisterNativePropertySetter("HTMLViewer", name, (_, args) =>
        {
            var state = Get(args[0]);
            var on = ControlMethods.RequireBoolPropertyValue(args[1], "HTMLViewer", name);
            Dispatcher.UIThread.Invoke(() => set(state, on));
            return args[1];
        });
    }

    private static ControlState Create(ViewerState state)
    {
        var view = new NativeWebView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        PreferHeadlessWithoutDisplay(view);
        state.View = view;
        States.Add(view, state);
        view.EnvironmentRequested += (_, args) =>
        {
            // On Linux the view is WebKitGTK (Debian's libwebkit2gtk-4.1), drawn offscreen into the window.
            if (args is LinuxWpeWebViewEnvironmentRequestedEventArgs wpe) wpe.PreferWebKitGtkInstead = true;
            if (args is GtkWebViewEnvironmentRequestedEventArgs linux) linux.ExperimentalOffscreen = true;
        };
        view.AdapterCreated += (_, _) =>
        {
            state.Ready = true;
            state.LastZoom = ApplyLinuxGtkZoom(view, state.LastZoom);
            if (state.UserAgent.Length > 0) view.UserAgent = state.UserAgent;
            Show(state);
        };
        view.NavigationStarted += (_, args) =>
        {
            if (state.Loading || !state.OpenLinksInBrowser || args.Request is not { IsAbsoluteUri: true } uri || uri.Scheme is not ("http" or "https" or "mailto")) return;
            args.Cancel = true;
            _ = TopLevel.GetTopLevel(view)?.Launcher.LaunchUriAsync(uri);
        };
        view.NewWindowRequested += (_, args) => args.Handled = true;
        view.NavigationCompleted += (_, _) =>
        {
            state.Loading = false;
            state.LastZoom = ApplyLinuxGtkZoom(view, state.LastZoom);
            Decorate(state);
        };
        var host = new Border { Width = 300, Height = 200, Child = view, ClipToBounds = true };
        ControlMethods.AllowExplicitSize(host);
        return new ControlState { AvaloniaControl = host, InnerControl = view };
    }

    /// <summary>Loads the HTML (against BaseURL) or else the Source address; on the UI thread.</summary>
    private static void Show(ViewerState state)
    {
        if (!state.Ready) return;
        if (state.Html.Length > 0)
        {
            state.Loading = true;
            state.View.NavigateToString(state.Html, Uri.TryCreate(state.BaseUrl, UriKind.Absolute, out var baseUrl) ? baseUrl : null!);
        }
        else if (Uri.TryCreate(state.Source, UriKind.Absolute, out var source))
        {
            state.Loading = true;
            state.View.Navigate(source);
        }
    }

    /// <summary>Adds the user style sheet, the theme's colours and the host bridge to the page shown.</summary>
    private static void Decorate(ViewerState state)
    {
        if (!state.Ready) return;
        var css = state.UserStyleSheet;
        // The page takes the light or dark colours of the application's theme.
        if (state.UseThemeColours && Application.Current is { } app)
            css = $"html{{color-scheme:{(app.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light")}}}\n" + css;
        var script = "(function(){var s=document.getElementById('telsaren-user-style');" +
            "if(!s){s=document.createElement('style');s.id='telsaren-user-style';(document.head||document.documentElement).appendChild(s);}" +
            $"s.textContent={System.Text.Json.JsonSerializer.Serialize(css)};}})();";
        if (state.BridgeEnabled) script += PdfViewerServer.HostBridgeScript;
        _ = state.View.InvokeScript(script);
    }

    /// <summary>With no X display (a headless run) the view takes the engine-less headless adapter, as WebKitGTK cannot start.</summary>
    internal static void PreferHeadlessWithoutDisplay(NativeWebView view)
    {
        if (OperatingSystem.IsLinux() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            view.AdapterPreference = [WebViewAdapterType.Headless];
    }

    /// <summary>
    /// Matches a WebKitGTK view's zoom to its window's render scaling, which the offscreen view
    /// does not follow by itself; returns the zoom now applied.
    /// </summary>
    internal static double ApplyLinuxGtkZoom(NativeWebView view, double applied)
    {
        var scaling = TopLevel.GetTopLevel(view)?.RenderScaling ?? 1;
        if (!OperatingSystem.IsLinux() || scaling == applied || view.TryGetPlatformHandle() is not IGtkWebViewPlatformHandle gtk) return applied;
        webkit_web_view_set_zoom_level(gtk.WebKitWebView, scaling);
        return scaling;
    }

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_web_view_set_zoom_level(IntPtr view, double level);
}

/// <summary>The file name a download or saved copy is suggested under: its last path part, without characters no file name takes.</summary>
internal static class HTMLViewerDownloadPathPolicy
{
    internal static string SanitiseSuggestedFileName(string? name)
    {
        var file = Path.GetFileName((name ?? "").Replace('\\', '/'));
        file = new string(file.Where(ch => !char.IsControl(ch) && Array.IndexOf(Path.GetInvalidFileNameChars(), ch) < 0).ToArray()).Trim(' ', '.');
        return file.Length == 0 ? "download" : file;
    }
}
