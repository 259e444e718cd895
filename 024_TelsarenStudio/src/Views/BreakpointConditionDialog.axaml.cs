/*
 * Edits a breakpoint condition in a window: the caller reads Confirmed and ResultCondition once it
 * closes. OK and Clear both confirm (Clear yields null), while Cancel leaves ResultCondition
 * untouched.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class BreakpointConditionDialog : Window
{
    public string? ResultCondition { get; private set; }
    public bool Confirmed { get; private set; }

    public BreakpointConditionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The button handlers are wired only here, so the parameterless constructor gives a window
    /// whose buttons do nothing.
    /// </summary>
    public BreakpointConditionDialog(string? currentCondition) : this()
    {
        var box = this.FindControl<TextBox>("ConditionBox")!;
        box.Text = currentCondition ?? "";
        this.FindControl<Button>("OkButton")!.Click += (_, _) =>
        {
            Confirmed = true;
            // Blank input becomes null, meaning no condition; otherwise it is trimmed, so " x > 3
            // " gives "x > 3".
            ResultCondition = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };
        this.FindControl<Button>("ClearButton")!.Click += (_, _) =>
        {
            Confirmed = true;
            ResultCondition = null;
            Close();
        };
    }
}
