/*
 * Connects the inspector's name editors to its view model. On construction it attaches Enter,
 * Escape and focus-loss handlers to the class name box. Whenever DataContext changes, it moves a
 * fixed set of handlers from the previous view model to the new one. These handlers focus a named
 * text box and select its text on request, and write a normalised source name back into the class
 * name box.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class InspectorView : UserControl
{
    private InspectorViewModel? _viewModel => DataContext as InspectorViewModel;

    /// <summary>
    /// Remembers which view model holds the handlers. By the time DataContextChanged fires,
    /// _viewModel already returns the new context, so this field is the only way to unsubscribe
    /// from the old one.
    /// </summary>
    private InspectorViewModel? _subscribedViewModel;

    public InspectorView()
    {
        InitializeComponent();
        var className = this.FindControl<TextBox>("ClassNameBox")!;
        AttachClassNameHandlers(className);
        // Rename (the navigator's, a new item's) puts the node kind's name field in edit.
        Action focusClassName = () => FocusAndSelectAll(className);
        Action focusSolutionName = () => FocusAndSelectAll(this.FindControl<TextBox>("SolutionNameBox")!);
        Action focusProjectName = () => FocusAndSelectAll(this.FindControl<TextBox>("ProjectNameBox")!);
        Action focusAssetName = () => FocusAndSelectAll(this.FindControl<TextBox>("AssetNameBox")!);
        Action focusResourceName = () => FocusAndSelectAll(this.FindControl<TextBox>("ResourceNameBox")!);
        Action focusFolderName = () => FocusAndSelectAll(this.FindControl<TextBox>("FolderNameBox")!);
        // Each handler is stored in a local so that the same delegate instance is passed to both
        // += and -=. A fresh lambda would not match and would not be removed.
        Action<string> syncClassName = name => SyncClassNameBox(className, name);
        DataContextChanged += (_, _) =>
        {
            if (_subscribedViewModel is { } previous)
            {
                previous.FocusNameRequested -= focusClassName;
                previous.FocusSolutionNameRequested -= focusSolutionName;
                previous.FocusProjectNameRequested -= focusProjectName;
                previous.FocusImageAssetNameRequested -= focusAssetName;
                previous.FocusProjectResourceNameRequested -= focusResourceName;
                previous.FocusFolderNameRequested -= focusFolderName;
                previous.SourceNameNormalised -= syncClassName;
            }
            _subscribedViewModel = _viewModel;
            if (_subscribedViewModel is { } current)
            {
                current.FocusNameRequested += focusClassName;
                current.FocusSolutionNameRequested += focusSolutionName;
                current.FocusProjectNameRequested += focusProjectName;
                current.FocusImageAssetNameRequested += focusAssetName;
                current.FocusProjectResourceNameRequested += focusResourceName;
                current.FocusFolderNameRequested += focusFolderName;
                current.SourceNameNormalised += syncClassName;
            }
        };
    }

    // Keeps the class name editor in step with the committed class name and
    // puts the caret at its end.
    private void SyncClassNameBox(TextBox box, string name)
    {
        // Only a name equal to the view model's current ClassName is applied. Hidden or disabled
        // boxes are left untouched.
        if (_viewModel?.ClassName != name || box == null || !box.IsVisible || !box.IsEnabled)
            return;
        // Ordinal comparison means a case-only change counts as different. For example, "player"
        // becomes "Player" in the box.
        if (!string.Equals(box.Text, name, StringComparison.Ordinal))
            box.Text = name;
        box.CaretIndex = name.Length;
    }

    private static void FocusAndSelectAll(TextBox box)
    {
        box.Focus();
        box.SelectAll();
    }

    // Enter commits the typed class name, Escape restores the current one,
    // and leaving the box commits what was typed.
    private void AttachClassNameHandlers(TextBox className)
    {
        className.KeyDown += (_, args) =>
        {
            if (_viewModel == null)
                return;
            if (args.Key == Key.Enter)
            {
                // A null Text becomes an empty string before it is committed.
                string name = className.Text ?? "";
                _viewModel.ClassName = name;
                _viewModel.CompleteInitialSourceNameEdit(name);
                args.Handled = true;
                return;
            }
            if (args.Key == Key.Escape)
            {
                className.Text = _viewModel.ClassName;
                // Escape ends the initial edit without calling CompleteInitialSourceNameEdit.
                _viewModel.EndInitialSourceNameEdit();
                args.Handled = true;
            }
        };
        // Focus loss calls CompleteInitialSourceNameEdit but, unlike Enter, never assigns
        // ClassName.
        className.LostFocus += (_, _) =>
            _viewModel?.CompleteInitialSourceNameEdit(className.Text ?? "");
    }
}
