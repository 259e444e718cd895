/*
 * Keeps this note editor subscribed to whichever ItemTabViewModel is its DataContext, focuses the
 * name box when that model asks, and copies the edit/preview radio choice into IsNotePreviewMode.
 * Focus requests come as FocusNameRequested events or as a pending target seen on rebinding, and
 * both use one deferred handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Markdown.Avalonia;
using Markdown.Avalonia.Plugins;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class NoteEditorView : UserControl
    {
        private ItemTabViewModel? _boundViewModel;

        public NoteEditorView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, System.EventArgs e)
        {
            // Detaching from the previous model stops an old tab's focus requests from reaching
            // this view.
            if (_boundViewModel != null)
            {
                _boundViewModel.FocusNameRequested -= OnFocusNameRequested;
            }

            _boundViewModel = DataContext as ItemTabViewModel;

            if (_boundViewModel != null)
            {
                _boundViewModel.FocusNameRequested += OnFocusNameRequested;
            }

            // Covers a request made before this view was bound, which the event alone would miss.
            if (_boundViewModel?.PendingFocusTarget == ItemTabFocusTarget.NameField)
            {
                OnFocusNameRequested();
            }
        }

        private void OnFocusNameRequested()
        {
            // Background priority lets higher-priority queued work run before the field's
            // visibility is checked.
            Dispatcher.UIThread.Post(() =>
            {
                var nameField = this.FindControl<TextBox>("NoteNameField");
                // Returning early leaves the pending target unconsumed, so a later rebinding can
                // retry.
                if (nameField == null || !nameField.IsVisible)
                    return;

                nameField.Focus();
                nameField.SelectAll();
                _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
            }, DispatcherPriority.Background);
        }

        private void OnEditChecked(object? sender, RoutedEventArgs e)
        {
            if (sender is RadioButton { IsChecked: true })
            {
                // The flag is only written when it actually changes.
                if (_boundViewModel != null && _boundViewModel.IsNotePreviewMode)
                {
                    _boundViewModel.IsNotePreviewMode = false;
                }
            }
        }

        private void OnPreviewChecked(object? sender, RoutedEventArgs e)
        {
            if (sender is RadioButton { IsChecked: true })
            {
                if (_boundViewModel != null && !_boundViewModel.IsNotePreviewMode)
                {
                    _boundViewModel.IsNotePreviewMode = true;
                }
            }
        }
    }
}
