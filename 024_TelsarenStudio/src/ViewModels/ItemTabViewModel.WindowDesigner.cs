using System.ComponentModel;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The window (or container) document of a desktop designer tab, and writing its controls back
/// to the source file's layout after each change.
/// </summary>
public partial class ItemTabViewModel
{
    private int _designerLayoutEditDepth;

    /// <summary>
    /// Set once the controls and window settings have been read from the source's layout; until
    /// then nothing is written back, so an unread layout is never replaced by defaults.
    /// </summary>
    private bool _designerLayoutLoaded;

    /// <summary>The root's background colour as read, written back unchanged.</summary>
    private int? _designerRootBackgroundColour;

    [ObservableProperty] public partial double DesignerWindowWidth { get; set; } = 640;
    [ObservableProperty] public partial double DesignerWindowHeight { get; set; } = 480;
    [ObservableProperty] public partial string DesignerWindowTitle { get; set; } = "";
    [ObservableProperty] public partial double DesignerWindowLeft { get; set; }
    [ObservableProperty] public partial double DesignerWindowTop { get; set; }
    [ObservableProperty] public partial bool DesignerWindowResizeable { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowHasResizeButton { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowMinimisable { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowMaximisable { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowFullScreen { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowHasCloseButton { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowStayInFront { get; set; }
    [ObservableProperty] public partial bool DesignerWindowTitleBarVisible { get; set; } = true;
    [ObservableProperty] public partial bool DesignerWindowHasBackgroundColour { get; set; }
    [ObservableProperty] public partial bool DesignerWindowTransparentBackground { get; set; }
    [ObservableProperty] public partial double DesignerWindowOpacity { get; set; } = 1.0;
    [ObservableProperty] public partial int DesignerWindowMinimumWidth { get; set; }
    [ObservableProperty] public partial int DesignerWindowMinimumHeight { get; set; }
    [ObservableProperty] public partial int DesignerWindowMaximumWidth { get; set; }
    [ObservableProperty] public partial int DesignerWindowMaximumHeight { get; set; }
    [ObservableProperty] public partial bool DesignerContainerClipContents { get; set; } = true;
    [ObservableProperty] public partial DesignerPlatform? DesignerPlatform { get; set; }
    [ObservableProperty] public partial string DesignerMenuBar { get; set; } = "";
    [ObservableProperty] public partial string DesignerToolbar { get; set; } = "";

    /// <summary>The theme variant the designer surface previews; not part of the layout.</summary>
    [ObservableProperty] public partial ThemeVariant? DesignerPreviewThemeVariant { get; set; }

    /// <summary>True inside <see cref="BeginDesignerLayoutEdit"/>, which writes the layout once at its end.</summary>
    private bool IsDesignerLayoutEditInProgress => _designerLayoutEditDepth > 0;

    /// <summary>Groups several control changes so the layout is written once, when the scope ends.</summary>
    internal IDisposable BeginDesignerLayoutEdit()
    {
        _designerLayoutEditDepth++;
        return new DesignerLayoutEditScope(this);
    }

    /// <summary>
    /// Records a designer change that has already been applied; undo and redo apply it again
    /// and write the layout.
    /// </summary>
    public void PushPropertyUndoAction(Action undo, Action redo)
    {
        _undoManager.Push(new DesignerChangeUndoAction(
            () => { undo(); SerializeLayout(); },
            () => { redo(); SerializeLayout(); }));
        SerializeLayout();
    }

    public void PushUndoAction(IUndoAction action) => _undoManager.Push(action);

    /// <summary>The inspector's explicit-value marks changed; views of the selection refresh.</summary>
    internal void NotifyDesignerOverrideStateChanged() => OnPropertyChanged(nameof(SelectedDesignerControl));

    /// <summary>Writes the designer controls and window settings to the source file's layout.</summary>
    internal void SerializeLayout()
    {
        if (!_designerLayoutLoaded || _suppressDesignerLayoutSerialization || IsDesignerLayoutEditInProgress || !IsDesignerLayoutFile) return;
        _sourceFile.Layout = LayoutSerializer.Serialize(
            DesignerControls,
            DesignerWindowWidth,
            DesignerWindowHeight,
            DesignerWindowTitle,
            DesignerWindowResizeable,
            DesignerWindowHasResizeButton,
            DesignerWindowMinimisable,
            DesignerWindowMaximisable,
            DesignerWindowFullScreen,
            DesignerWindowHasCloseButton,
            DesignerWindowStayInFront,
            DesignerWindowTitleBarVisible,
            DesignerPlatform,
            DesignerMenuBar,
            DesignerWindowLeft,
            DesignerWindowTop,
            IsContainerFile ? "Container" : "Window",
            _designerRootBackgroundColour,
            rootClipContents: DesignerContainerClipContents,
            minimumWidth: DesignerWindowMinimumWidth,
            minimumHeight: DesignerWindowMinimumHeight,
            maximumWidth: DesignerWindowMaximumWidth,
            maximumHeight: DesignerWindowMaximumHeight,
            toolbar: DesignerToolbar,
            rootHasBackgroundColour: DesignerWindowHasBackgroundColour,
            opacity: DesignerWindowOpacity,
            transparentBackground: DesignerWindowTransparentBackground);
    }

    /// <summary>Reads the window or container settings and its controls from the source file's layout.</summary>
    internal void LoadDesignerLayout()
    {
        if (!IsDesignerLayoutFile) return;
        var layout = LayoutSerializer.Deserialize(_sourceFile.Layout);
        bool oldSuppression = _suppressDesignerLayoutSerialization;
        _suppressDesignerLayoutSerialization = true;
        try
        {
            DesignerWindowWidth = layout.Width;
            DesignerWindowHeight = layout.Height;
            DesignerWindowTitle = layout.Title;
            DesignerWindowLeft = layout.Left;
            DesignerWindowTop = layout.Top;
            DesignerWindowResizeable = layout.Resizeable;
            DesignerWindowHasResizeButton = layout.HasResizeButton;
            DesignerWindowMinimisable = layout.Minimisable;
            DesignerWindowMaximisable = layout.Maximisable;
            DesignerWindowFullScreen = layout.FullScreen;
            DesignerWindowHasCloseButton = layout.HasCloseButton;
            DesignerWindowStayInFront = layout.StayInFront;
            DesignerWindowTitleBarVisible = layout.TitleBarVisible;
            DesignerWindowTransparentBackground = layout.TransparentBackground;
            DesignerWindowOpacity = layout.Opacity;
            DesignerWindowMinimumWidth = layout.MinimumWidth;
            DesignerWindowMinimumHeight = layout.MinimumHeight;
            DesignerWindowMaximumWidth = layout.MaximumWidth;
            DesignerWindowMaximumHeight = layout.MaximumHeight;
            DesignerWindowHasBackgroundColour = layout.HasBackgroundColour;
            DesignerContainerClipContents = layout.ClipContents;
            DesignerPlatform = layout.Platform;
            DesignerMenuBar = layout.MenuBar;
            DesignerToolbar = layout.Toolbar;
            _designerRootBackgroundColour = layout.BackgroundColour;
            SelectedDesignerControls.Clear();
            DesignerControls.Clear();
            foreach (var control in layout.Controls)
                DesignerControls.Add(control);
        }
        finally
        {
            _suppressDesignerLayoutSerialization = oldSuppression;
        }
        _designerLayoutLoaded = true;
        RebuildDesignerHierarchy();
    }

    /// <summary>A window setting edited in the inspector is written to the layout at once.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is { } name
            && name != nameof(DesignerPreviewThemeVariant)
            && (name.StartsWith("DesignerWindow", StringComparison.Ordinal)
                || name is nameof(DesignerContainerClipContents) or nameof(DesignerPlatform) or nameof(DesignerMenuBar) or nameof(DesignerToolbar)))
            SerializeLayout();
    }

    private sealed class DesignerLayoutEditScope(ItemTabViewModel tab) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            tab._designerLayoutEditDepth--;
            tab.SerializeLayout();
        }
    }

    private sealed class DesignerChangeUndoAction(Action undo, Action redo) : IUndoAction
    {
        public void Undo() => undo();

        public void Redo() => redo();
    }
}
