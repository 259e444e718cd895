/*
 * Keeps the inspector's class-name text box in step with the view model and turns keys and focus
 * loss into name edits. Enter and losing focus pass the box text to CompleteInitialSourceNameEdit;
 * Escape restores the view model's name and calls EndInitialSourceNameEdit.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Telsaren.Studio.Views;

public partial class InspectorView : UserControl
{
    private void SyncClassNameBox(string name, TextBox box)
    {
        // Skips unless the name already equals the view model's ClassName and the box is shown and
        // enabled.
        if (_viewModel?.ClassName != name || box == null || !box.IsVisible || !box.IsEnabled)
        {
            return;
        }

        if (!string.Equals(box.Text, name, StringComparison.Ordinal))
        {
            box.Text = name;
        }

        // Puts the caret after the last character.
        box.CaretIndex = name.Length;
    }

    private static void FocusAndSelectAll(TextBox box)
    {
        box.Focus();
        box.SelectAll();
    }

    private void OnClassNameKeyDown(TextBox className, KeyEventArgs args)
    {
        if (_viewModel == null)
        {
            return;
        }

        if (args.Key == Key.Enter)
        {
            // A null Text commits as an empty name.
            var newName = className.Text ?? "";
            _viewModel.ClassName = newName;
            _viewModel.CompleteInitialSourceNameEdit(newName);
            args.Handled = true;
            return;
        }

        if (args.Key == Key.Escape)
        {
            className.Text = _viewModel.ClassName;
            _viewModel.EndInitialSourceNameEdit();
            args.Handled = true;
        }
    }

    private void OnClassNameLostFocus(TextBox className)
    {
        _viewModel?.CompleteInitialSourceNameEdit(className.Text ?? "");
    }
}
