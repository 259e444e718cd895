/*
 * Hosts a loading status line and a cancel button, where the caller supplies the cancel action and
 * can move keyboard focus to the button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class SolutionLoadingView : UserControl
{
    public SolutionLoadingView()
    {
        InitializeComponent();
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Once);
    }

    internal string Status
    {
        get => StatusText.Text ?? "";
        set => StatusText.Text = value;
    }

    internal void OnCancel(Action cancel)
    {
        // Each call attaches another handler that is never removed, so calling it twice runs both
        // actions on one click.
        CancelButton.Click += (_, _) => cancel();
    }

    internal void FocusCancel()
    {
        CancelButton.Focus();
    }
}
