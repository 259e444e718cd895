/*
 * Handles the view's load and attach events: on load it wires and syncs the method metadata header
 * and panel sizing, repeats that sync later at background priority, then queues pending line
 * navigation and focuses the first visible entry field.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.ViewModels;
using ModuleInfo = Telsaren.Studio.ViewModels.ModuleInfo;
using TypeInfo = Telsaren.Studio.ViewModels.TypeInfo;

namespace Telsaren.Studio.Views;

/// <summary>
/// View for editing method tabs.
/// </summary>
public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    #region Method Metadata Panel Resize

    private void OnViewControlLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WireMethodMetadataHeaderControls();
        ApplyMethodMetadataHeaderDataContext(null);
        SyncMethodMetadataHeader();
        ApplyMethodMetadataPanelResizeState();

        // Repeating the sync at Background priority lets it run after higher-priority layout work,
        // once the controls have been measured.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyMethodMetadataHeaderDataContext(null);
            SyncMethodMetadataHeader();
            ApplyMethodMetadataPanelResizeState();
        }, DispatcherPriority.Background);

        QueuePendingLineNavigation();
        ApplyPendingFocusTarget();
    }

    private void OnViewAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        CaptureEditorViewState();
    }

    /// <summary>
    /// Focuses and selects the name field, or else the parameters field, and tells the bound view
    /// model the request was consumed; if neither is visible, nothing is consumed.
    /// </summary>
    private void ApplyPendingFocusTarget()
    {
        var nameField = this.FindControl<TextBox>("MethodNameField");
        if (nameField is not null && nameField.IsEffectivelyVisible)
        {
            nameField.Focus();
            nameField.SelectAll();
            _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
            return;
        }

        var parametersField = this.FindControl<TextBox>("ParametersField");
        if (parametersField is not null && parametersField.IsEffectivelyVisible)
        {
            parametersField.Focus();
            parametersField.SelectAll();
            _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
        }
    }
}
#endregion
