/*
 * Handles the method editor's load and unload and lets callers move its text editor to a given
 * line. On load it wires and fills the metadata header, repeats the header refresh once more at
 * background priority, then runs any queued line navigation and focus requests. On unload it saves
 * the editor's view state. Line navigation works through the `_editor` field and does nothing
 * while that field or its document is absent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using ColorTextBlock.Avalonia;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        WireMethodMetadataHeaderControls();
        ApplyMethodMetadataHeaderDataContext(null);
        SyncMethodMetadataHeader();
        ApplyMethodMetadataPanelResizeState();
        // The same three header steps run again after UI work already queued at higher priority
        // has been processed.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyMethodMetadataHeaderDataContext(null);
            SyncMethodMetadataHeader();
            ApplyMethodMetadataPanelResizeState();
        }, DispatcherPriority.Background);
        QueuePendingLineNavigation();
        ApplyPendingFocusTarget();
    }

    private void OnUnloaded(object? sender, VisualTreeAttachmentEventArgs e)
    {
        CaptureEditorViewState();
    }

    /// <summary>
    /// The method name field takes priority when it is visible; otherwise the parameters field is
    /// tried. If neither is visible, nothing is focused and no pending target is consumed.
    /// </summary>
    private void ApplyPendingFocusTarget()
    {
        TextBox? nameField = this.FindControl<TextBox>("MethodNameField");
        if (nameField?.IsEffectivelyVisible == true)
        {
            nameField.Focus();
            nameField.SelectAll();
            _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
            return;
        }

        TextBox? headingField = this.FindControl<TextBox>("ParametersField");
        if (headingField?.IsEffectivelyVisible == true)
        {
            headingField.Focus();
            headingField.SelectAll();
            _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
        }
    }

    public bool CanGoToLine => _editor?.Document is { LineCount: > 0 };

    public int CurrentEditorLine => _editor?.TextArea.Caret.Line ?? 1;

    public int EditorLineCount => _editor?.Document.LineCount ?? 1;

    /// <summary>
    /// Out-of-range requests are clamped to the first or last line.
    /// </summary>
    public void GoToLine(int lineNumber)
    {
        if (_editor?.Document is null)
            return;

        var line = Math.Clamp(lineNumber, 1, _editor.Document.LineCount);
        _editor.TextArea.Caret.Offset = _editor.Document.GetLineByNumber(line).Offset;
        _editor.ScrollTo(line, 0);
        _editor.TextArea.Caret.BringCaretToView();
        _editor.Focus();
    }
}
