using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

/// <summary>Small single-field modal for naming an IDE script.</summary>
public partial class IdeScriptNameDialog : Window
{
    /// <summary>
    /// apply returns an error message (keep the dialog open), or null when
    /// the name was applied and the dialog closes.
    /// </summary>
    public IdeScriptNameDialog() : this("", _ => null) { }

    /// <summary>
    /// Takes the stem without the extension; the ".objoscript" suffix is a fixed label beside the
    /// box and is never part of the text passed to apply.
    /// </summary>
    internal IdeScriptNameDialog(string name, Func<string, string?> apply, string title = "Rename IDE Script", string confirmText = "Rename")
    {
        InitializeComponent();
        Title = title;
        var nameBox = this.FindControl<TextBox>("NameBox")!;
        var errorText = this.FindControl<TextBlock>("ErrorText")!;
        nameBox.Text = name;
        this.FindControl<Button>("RenameButton")!.Content = confirmText;

        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("RenameButton")!.Click += (_, _) =>
        {
            // A cleared box can yield null Text, so apply always receives a string, possibly
            // empty.
            string? err = apply(nameBox.Text ?? "");
            if (err == null)
                Close();
            else
            {
                // The error stays shown until a later attempt succeeds and closes the dialog.
                errorText.Text = err;
                errorText.IsVisible = true;
            }
        };
        // Selecting on open lets typing replace the whole current name at once.
        Opened += (_, _) => { nameBox.Focus(); nameBox.SelectAll(); };
    }
}
