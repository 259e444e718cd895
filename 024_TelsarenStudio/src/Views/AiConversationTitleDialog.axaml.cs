/*
 * Window for renaming a conversation: it prefills and selects the current title, and on Rename
 * stores the trimmed text in ResultTitle and closes, while Cancel or any other close leaves
 * ResultTitle null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class AiConversationTitleDialog : Window
{
    public string? ResultTitle { get; private set; }

    public AiConversationTitleDialog()
    {
        InitializeComponent();
    }

    public AiConversationTitleDialog(string currentTitle)
        : this()
    {
        var titleBox = this.FindControl<TextBox>("TitleBox")!;
        titleBox.Text = currentTitle;
        titleBox.AttachedToVisualTree += (_, _) =>
        {
            titleBox.Focus();
            titleBox.SelectAll();
        };

        this.FindControl<Button>("RenameButton")!.Click += (_, _) =>
        {
            var title = titleBox.Text?.Trim();
            // Blank or whitespace-only input keeps the dialog open without setting a result.
            if (string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            ResultTitle = title;
            Close();
        };

        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
    }
}
