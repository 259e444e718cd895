/*
 * Implements the MarkdownViewer control for the Telsaren VM. Each instance owns a
 * MarkdownViewerState whose Border wraps a ScrollViewer around a StackPanel that the renderer
 * fills from the parsed Markdown. Register declares the class and its events and builds the state
 * on the UI thread in the constructor. It maps the state from its Border through a weak table, so
 * property accessors, which receive the Border, can find it again. Setters change the state and
 * usually re-render, and style properties replace the immutable style record with a changed copy.
 * Link presses travel to the VM thread for LinkPressed handlers, then back to the UI thread to
 * open the browser.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Telsaren.MarkdownCore;
using Telsaren.Runtime.UI;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The MarkdownViewer: its MarkdownText rendered by MarkdigAvaloniaRenderer into a scrolled,
/// bordered document in the viewer's style. A pressed link raises LinkPressed, and opens in the
/// browser when no handler reports it handled; the user can select text with the pointer and copy it.
/// </summary>
internal static class MarkdownViewerMethods
{
    /// <summary>One viewer: its view, its render state and the settings the renderer does not hold.</summary>
    public sealed class MarkdownViewerState
    {
        /// <summary>
        /// The render target: MarkdigAvaloniaRenderer fills this panel, and selection resolves
        /// pointer positions against it.
        /// </summary>
        private readonly StackPanel _document = new();
        private string _markdown = "";
        /// <summary>
        /// Where a drag selection started. It is null when no left-button press landed on text, so
        /// pointer moves then select nothing.
        /// </summary>
        private MarkdownTextSelection.Position? _anchor;

        public MarkdownViewerState()
        {
            Scroller = new ScrollViewer { Content = _document, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            Border = new Border { Child = Scroller, ClipToBounds = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            // ActivateLink reads LinkActivated only when a link fires, so the handler assigned
            // later by the constructor is the one used. Local images join the asset root (or the
            // working directory), BasePath and the link path: root /app, BasePath docs and
            // img/a.png give /app/docs/img/a.png. As with Path.Combine, a rooted link path
            // discards the earlier parts.
            Render = new MarkdownRenderState(_document)
            {
                ActivateLink = url => LinkActivated?.Invoke(url),
                LoadLocalImage = path => new Bitmap(Path.Combine(StdLibDesktopRegistry.AssetRootDirectory ?? Environment.CurrentDirectory, BasePath, path)),
                MaximumImageDownloadSize = MarkdownViewerDefaults.DefaultMaximumImageDownloadSize,
            };
            _document.PointerPressed += (_, e) =>
            {
                // Only a left-button press with selection enabled starts a selection. It clears
                // the old selection first, so a click off text leaves nothing selected.
                if (!SelectionEnabled || !e.GetCurrentPoint(_document).Properties.IsLeftButtonPressed) return;
                MarkdownTextSelection.Clear(_document);
                _anchor = MarkdownTextSelection.TryResolve(_document, e.GetPosition(_document), out var at) ? at : null;
            };
            _document.PointerMoved += (_, e) =>
            {
                // While the button stays down, the selection is re-applied from the anchor to the
                // point under the pointer. A point that resolves to no text leaves the last
                // selection in place.
                if (_anchor is { } anchor && e.GetCurrentPoint(_document).Properties.IsLeftButtonPressed
                    && MarkdownTextSelection.TryResolve(_document, e.GetPosition(_document), out var current))
                    MarkdownTextSelection.Apply(_document, anchor, current);
            };
            // Release ends the drag but keeps the selection, so it can still be copied.
            _document.PointerReleased += (_, _) => _anchor = null;
            Border.KeyDown += (_, e) =>
            {
                // Ctrl+C copies the selected text; the clipboard write is started and not awaited.
                if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control) && TopLevel.GetTopLevel(Border)?.Clipboard is { } clipboard)
                    _ = clipboard.SetTextAsync(MarkdownTextSelection.GetText(_document));
            };
            // Focusable lets the border take keyboard focus and so receive the KeyDown handler
            // above.
            Border.Focusable = true;
        }

        /// <summary>The viewer as it is placed.</summary>
        public Border Border { get; }

        internal ScrollViewer Scroller { get; }
        internal MarkdownRenderState Render { get; }
        /// <summary>
        /// The folder, joined after the asset root, that local image paths are resolved against.
        /// </summary>
        internal string BasePath { get; set; } = "";
        internal string StyleName { get; set; } = "";
        internal bool OpenLinksInBrowser { get; set; } = true;
        internal bool PreserveScrollPosition { get; set; } = true;
        internal bool SelectionEnabled { get; set; } = true;
        internal bool HasBorder { get; set; }
        /// <summary>
        /// Kept even while HasBorder is false, so turning the border back on restores this width.
        /// </summary>
        internal int BorderWidth { get; set; } = 1;
        /// <summary>
        /// Assigned by the VM constructor to forward pressed links to LinkPressed.
        /// </summary>
        internal Action<string>? LinkActivated { get; set; }
        internal Action? Rendered { get; set; }

        public string MarkdownText
        {
            get => _markdown;
            set
            {
                // Every assignment re-renders and raises Rendered, even when the text is
                // unchanged.
                _markdown = value;
                Refresh();
                Rendered?.Invoke();
            }
        }

        /// <summary>Renders the Markdown again in the current style, keeping the scroll position when asked to.</summary>
        internal void Refresh()
        {
            // Taken before re-rendering so the previous position can be restored. With
            // PreserveScrollPosition off, the view returns to the default offset of 0,0.
            var offset = Scroller.Offset;
            MarkdigAvaloniaRenderer.Render(Render, MarkdownDocumentService.Parse(_markdown, Render.AllowRawHtml));
            // The background and border colours are re-read from the style on each render, which
            // is how colour property changes reach the frame.
            Border.Background = new SolidColorBrush(Color.FromUInt32(Render.Style.BackgroundColour));
            Border.BorderBrush = new SolidColorBrush(Color.FromUInt32(Render.Style.BorderColour));
            Scroller.Offset = PreserveScrollPosition ? offset : default;
        }
    }

    /// <summary>
    /// Keyed weakly by the viewer's Border, so a state lives as long as its Border, and accessors
    /// that receive the Border can find it.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, MarkdownViewerState> Viewers = new();

    /// <summary>A viewer for the theme editor's gallery, configured by the caller.</summary>
    public static MarkdownViewerState CreateThemePreview(Action<MarkdownViewerState> configure)
    {
        var state = new MarkdownViewerState();
        configure(state);
        return state;
    }

    internal static void Register(VM.VM vm)
    {
        const string type = "MarkdownViewer";
        var viewer = new TelsarenClass(type);
        vm.TryGetGlobal("Control", out var control);
        viewer.InheritFrom(control.AsClass);
        viewer.DeclareEvent("LinkPressed");
        viewer.DeclareEvent("Rendered");
        vm.RegisterBuiltInClass(viewer);
        vm.RegisterNativeMethod(type, "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // The controls are built on the UI thread. Invoke waits for them, so the state is
            // ready before it is attached on the VM thread below.
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                var markdown = new MarkdownViewerState();
                markdown.Border.Width = 300;
                markdown.Border.Height = 200;
                ControlMethods.AllowExplicitSize(markdown.Border);
                // A link its LinkPressed handlers do not report handled opens in the browser, when the viewer allows it.
                markdown.LinkActivated = url => v.EnqueueCallback(owner =>
                {
                    // Runs on the VM thread. Only a Bool true result counts as handled, so a
                    // handler that returns nothing still lets the link open. Only absolute URIs
                    // are launched, so a link such as page.md or #top is reported but never
                    // opened. The launch is posted back to the UI thread, where the Border's top
                    // level supplies the launcher.
                    var handled = owner.InvokeEventForHost(Value.Obj(instance), type, "LinkPressed", [Value.Str(url)]);
                    if (!(handled.IsBool && handled.AsBool) && markdown.OpenLinksInBrowser && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                        Dispatcher.UIThread.Post(() => _ = TopLevel.GetTopLevel(markdown.Border)?.Launcher.LaunchUriAsync(uri));
                });
                // Queued as a VM event each time MarkdownText is assigned.
                markdown.Rendered = () => ControlMethods.QueueEvent(v, instance, "Rendered");
                // Registered before the Border is handed to the VM, so property accessors find
                // this state.
                Viewers.Add(markdown.Border, markdown);
                return new ControlState { AvaloniaControl = markdown.Border };
            });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });

        // Registers a VM property that is read and written through the Border's state. After a
        // set, the document re-renders unless render is false. False is passed for settings that
        // touch only the frame or the scroll, or that re-render by themselves.
        void Setting(string name, Func<MarkdownViewerState, Value> get, Action<MarkdownViewerState, Value> set, bool render = true) =>
            ControlMethods.RegisterProperty<Border>(vm, type, name, b => get(Viewers.GetOrCreateValue(b)), (b, v) =>
            {
                var state = Viewers.GetOrCreateValue(b);
                set(state, v);
                if (render) state.Refresh();
            });
        // The style is a record, so a set builds a changed copy with with and stores it, and then
        // Setting re-renders.
        void Style(string name, Func<MarkdownStyleOptions, Value> get, Func<MarkdownStyleOptions, Value, MarkdownStyleOptions> set) =>
            Setting(name, s => get(s.Render.Style), (s, v) => s.Render.Style = set(s.Render.Style, v));
        string Text(Value v, string name) => ControlMethods.RequireStringPropertyValue(v, type, name);
        bool Flag(Value v, string name) => ControlMethods.RequireBoolPropertyValue(v, type, name);
        double Number(Value v, string name) => ControlMethods.RequireFloatPropertyValue(v, type, name);
        // Integer settings are clamped into 0..int.MaxValue before the cast, so -5 becomes 0 and a
        // 64-bit value above the int range becomes int.MaxValue.
        int Whole(Value v, string name) => (int)Math.Clamp(ControlMethods.RequireIntPropertyValue(v, type, name), 0, int.MaxValue);
        uint Colour(Value v, string name) => ControlMethods.RequireColourPropertyValue(v, type, name).ToUInt32();

        // render is false here because the MarkdownText setter already refreshes and raises
        // Rendered.
        Setting("MarkdownText", s => Value.Str(s.MarkdownText), (s, v) => s.MarkdownText = Text(v, "MarkdownText"), render: false);
        Setting("BasePath", s => Value.Str(s.BasePath), (s, v) => s.BasePath = Text(v, "BasePath"));
        Setting("MaximumImageDownloadSize", s => Value.Int(s.Render.MaximumImageDownloadSize), (s, v) => s.Render.MaximumImageDownloadSize = Whole(v, "MaximumImageDownloadSize"));
        // Named Markdown styles belong to the web's style sheets; the desktop keeps the name for the programme.
        Setting("MarkdownStyleName", s => Value.Str(s.StyleName), (s, v) => s.StyleName = Text(v, "MarkdownStyleName"), render: false);
        // Re-renders because the parse in Refresh reads AllowRawHtml.
        Setting("AllowRawHTML", s => Value.Bool(s.Render.AllowRawHtml), (s, v) => s.Render.AllowRawHtml = Flag(v, "AllowRawHTML"));
        Setting("OpenLinksInBrowser", s => Value.Bool(s.OpenLinksInBrowser), (s, v) => s.OpenLinksInBrowser = Flag(v, "OpenLinksInBrowser"), render: false);
        Setting("PreserveScrollPosition", s => Value.Bool(s.PreserveScrollPosition), (s, v) => s.PreserveScrollPosition = Flag(v, "PreserveScrollPosition"), render: false);
        Setting("SelectionEnabled", s => Value.Bool(s.SelectionEnabled), (s, v) => s.SelectionEnabled = Flag(v, "SelectionEnabled"), render: false);
        Setting("WrapText", s => Value.Bool(s.Render.WrapText), (s, v) => s.Render.WrapText = Flag(v, "WrapText"));
        Setting("HasBorder", s => Value.Bool(s.HasBorder), (s, v) =>
        {
            s.HasBorder = Flag(v, "HasBorder");
            // The drawn thickness follows HasBorder: while it is false the border stays 0 wide,
            // and BorderWidth keeps its value.
            s.Border.BorderThickness = new Thickness(s.HasBorder ? s.BorderWidth : 0);
        }, render: false);
        Setting("BorderThickness", s => Value.Int(s.BorderWidth), (s, v) =>
        {
            s.BorderWidth = Whole(v, "BorderThickness");
            // Setting 3 while HasBorder is false stores 3 but leaves the drawn thickness at 0.
            s.Border.BorderThickness = new Thickness(s.HasBorder ? s.BorderWidth : 0);
        }, render: false);
        // The setter makes all four corners equal, so reading the top-left corner reports the
        // whole radius.
        Setting("CornerRadius", s => Value.Int((int)s.Border.CornerRadius.TopLeft), (s, v) => s.Border.CornerRadius = new CornerRadius(Whole(v, "CornerRadius")), render: false);
        // Only the horizontal part of the offset changes; Whole clamps negative values to 0.
        Setting("ScrollX", s => Value.Int((int)s.Scroller.Offset.X), (s, v) => s.Scroller.Offset = s.Scroller.Offset.WithX(Whole(v, "ScrollX")), render: false);
        Setting("ScrollY", s => Value.Int((int)s.Scroller.Offset.Y), (s, v) => s.Scroller.Offset = s.Scroller.Offset.WithY(Whole(v, "ScrollY")), render: false);
        Style("Padding", s => Value.Int(s.Padding), (s, v) => s with { Padding = Whole(v, "Padding") });
        Style("CodeFontName", s => Value.Str(s.CodeFontName), (s, v) => s with { CodeFontName = Text(v, "CodeFontName") });
        Style("BaseFontSize", s => Value.Dbl(s.BaseFontSize), (s, v) => s with { BaseFontSize = Number(v, "BaseFontSize") });
        Style("LineSpacing", s => Value.Dbl(s.LineSpacing), (s, v) => s with { LineSpacing = Number(v, "LineSpacing") });
        Style("Heading1Scale", s => Value.Dbl(s.Heading1Scale), (s, v) => s with { Heading1Scale = Number(v, "Heading1Scale") });
        Style("Heading2Scale", s => Value.Dbl(s.Heading2Scale), (s, v) => s with { Heading2Scale = Number(v, "Heading2Scale") });
        Style("Heading3Scale", s => Value.Dbl(s.Heading3Scale), (s, v) => s with { Heading3Scale = Number(v, "Heading3Scale") });
        Style("Heading4Scale", s => Value.Dbl(s.Heading4Scale), (s, v) => s with { Heading4Scale = Number(v, "Heading4Scale") });
        Style("CodeFontSize", s => Value.Dbl(s.CodeFontSize), (s, v) => s with { CodeFontSize = Number(v, "CodeFontSize") });
        // The properties are found by reflection, so any uint property of the style record becomes
        // a viewer property without being listed here.
        foreach (var property in typeof(MarkdownStyleOptions).GetProperties().Where(property => property.PropertyType == typeof(uint)))
        {
            // Each colour of the style (BackgroundColour, TextColour, LinkColour, …) is a property of the same name.
            var name = property.Name;
            Style(name, s => Value.Colour((uint)property.GetValue(s)!), (s, v) =>
            {
                // with { } copies the record first. SetValue then changes only the copy, and the
                // style the renderer holds stays as it was until Setting stores the new one.
                var copy = s with { };
                property.SetValue(copy, Colour(v, name));
                return copy;
            });
        }
    }
}
