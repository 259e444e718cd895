/*
 * Backs a form that edits a constant's name and type. It tracks the ItemTabViewModel supplied as
 * data context and moves its focus-request subscription whenever the data context changes. It
 * fills the type autocomplete box from the main window view model's completion provider. Edits in
 * the name box are committed to the view model on Enter or loss of focus.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Controls;
using Avalonia.Threading;

namespace Telsaren.Studio.Views;

public partial class ConstantFormView : UserControl
{
    /// <summary>
    /// Remembered so the FocusNameRequested handler can be detached from this model when another
    /// data context arrives.
    /// </summary>
    private ItemTabViewModel? _boundViewModel;

    public ConstantFormView()
    {
        this.InitializeComponent();

        var nameField = this.FindControl<TextBox>("ConstantNameField");
        if (nameField != null)
        {
            nameField.KeyDown += (_, args) =>
            {
                if (_boundViewModel == null)
                    return;

                // Enter stores the text in ConstantName, then commits it; Escape puts ConstantName
                // back into the box, discarding the typing.
                if (args.Key == Key.Enter)
                {
                    var newName = nameField.Text ?? "";
                    _boundViewModel.ConstantName = newName;
                    _boundViewModel.CommitMemberNameEdit(newName);
                    args.Handled = true;
                }
                else if (args.Key == Key.Escape)
                {
                    nameField.Text = _boundViewModel.ConstantName;
                    args.Handled = true;
                }
            };
            // Also commits the box's current text on blur, so leaving the field after Escape
            // commits the restored name.
            nameField.LostFocus += (_, _) => _boundViewModel?.CommitMemberNameEdit(nameField.Text ?? "");
        }

        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_boundViewModel != null)
            _boundViewModel.FocusNameRequested -= OnFocusNameRequested;

        _boundViewModel = DataContext as ItemTabViewModel;
        if (_boundViewModel != null)
            _boundViewModel.FocusNameRequested += OnFocusNameRequested;

        RefreshTypeAutoComplete();

        if (_boundViewModel?.PendingFocusTarget == ItemTabFocusTarget.NameField)
            OnFocusNameRequested();
    }

    private void RefreshTypeAutoComplete()
    {
        var field = this.FindControl<TypeAutoCompleteBox>("ConstantTypeField");
        if (field == null)
            return;

        var main = FindMainViewModel();
        if (main != null)
        {
            field.TypeNames = main.CompletionProvider.GetAvailableTypeNames();
            return;
        }

        // Before the view is attached to a window the lookup yields null, so it retries once at
        // Loaded priority; if that also fails, TypeNames stays unchanged.
        Dispatcher.UIThread.Post(() =>
        {
            var deferred = FindMainViewModel();
            if (deferred != null)
                field.TypeNames = deferred.CompletionProvider.GetAvailableTypeNames();
        }, DispatcherPriority.Loaded);
    }

    private MainWindowViewModel? FindMainViewModel()
    {
        return (TopLevel.GetTopLevel(this) as Window)?.DataContext as MainWindowViewModel;
    }

    private void OnFocusNameRequested()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var nameField = this.FindControl<TextBox>("ConstantNameField");
            // The pending target is consumed only when the box is visible and focused; otherwise
            // it stays set.
            if (nameField != null && nameField.IsVisible)
            {
                nameField.Focus();
                nameField.SelectAll();
                _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
            }
        }, DispatcherPriority.Background);
    }
}
