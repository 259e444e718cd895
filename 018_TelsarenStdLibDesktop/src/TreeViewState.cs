using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Telsaren.VM;
using System.Collections.ObjectModel;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Per-control state for the native Avalonia TreeView backend.
/// </summary>
internal class TreeViewState
{
    public const int DefaultRowHeight = 32;

    public Avalonia.Controls.TreeView TreeView { get; set; } = null!;
    public VM.VM Vm { get; set; } = null!;
    public VM.TelsarenInstance Instance { get; set; } = null!;

    public ObservableCollection<TreeViewNodeState> RootNodes { get; } = new();

    public int RowHeight { get; set; } = DefaultRowHeight;
    public bool AllowDragReorder { get; set; }

    /// <summary>
    /// Whether this state's retained native storage reference has already been released.
    /// </summary>
    public bool NativeStorageReleased { get; set; }

    /// <summary>
    /// Raised when the control must be repainted.
    /// </summary>
    public event EventHandler? PaintInvalidated;

    /// <summary>
    /// Raised when only the given nodes must be repainted.
    /// </summary>
    public event Action<IReadOnlySet<TreeViewNodeState>>? NodesPaintInvalidated;

    /// <summary>
    /// Requests a repaint of the whole control from any thread.
    /// </summary>
    public void InvalidatePaint()
    {
        // Calls from other threads are re-posted to the UI thread, where the control may be
        // touched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Background priority lets pending input and layout run before the repaint.
            Dispatcher.UIThread.Post(InvalidatePaint, DispatcherPriority.Background);
            return;
        }

        PaintInvalidated?.Invoke(this, EventArgs.Empty);
        TreeView.InvalidateVisual();
    }

    /// <summary>
    /// Requests a repaint of the given nodes from any thread.
    /// </summary>
    public void InvalidateNodesPaint(IEnumerable<TreeViewNodeState> nodes)
    {
        // Materialised and deduplicated before posting, so a lazy sequence is never enumerated
        // later on the UI thread.
        var distinct = nodes.ToHashSet();
        // An empty request does nothing and posts nothing.
        if (distinct.Count == 0)
        {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted call passes the already built set, so the UI thread does not repeat the
            // enumeration of the caller's sequence.
            Dispatcher.UIThread.Post(() => InvalidateNodesPaint(distinct),
                DispatcherPriority.Background);
            return;
        }

        // Unlike InvalidatePaint, this does not call InvalidateVisual; repainting is left to the
        // subscribers.
        NodesPaintInvalidated?.Invoke(distinct);
    }

    // Drag-reordering state.
    public TreeViewNodeState? DragSource { get; set; }
    /// <summary>
    /// Pointer position where the drag began, used to tell a click from a drag.
    /// </summary>
    public Point DragStartPoint { get; set; }
    public bool IsDragging { get; set; }
    public TreeViewNodeState? CurrentDropTarget { get; set; }
    public DropPosition CurrentDropPosition { get; set; }

    // Inline editing state.
    public TreeViewNodeState? EditingNode { get; set; }
    public TreeViewItem? EditingItem { get; set; }
    public TextBox? EditingTextBox { get; set; }
    /// <summary>
    /// Text held before editing began, so an edit can be cancelled back to it.
    /// </summary>
    public string EditingOldText { get; set; } = "";

    // Drag visuals.
    public Canvas? DropIndicatorCanvas { get; set; }
    public Line? DropIndicatorLine { get; set; }
    public Border? DropHighlight { get; set; }
}
