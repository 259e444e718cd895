using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

/// <summary>
/// Dialog for editing the AI system prompt. Standard Save / Cancel / Reset
/// layout — Close the window to abandon, Save to persist, Reset to repopulate
/// the editor with the canonical default.
/// </summary>
public partial class SystemPromptDialog : Window
{
    private readonly string _defaultPrompt;

    /// <summary>
    /// Null when the dialog was cancelled or closed without saving; an empty string means Save was
    /// pressed with an empty editor, so callers must tell the two apart.
    /// </summary>
    public string? ResultPrompt { get; private set; }

    /// <summary>
    /// Parameterless form leaves the buttons unwired.
    /// </summary>
    public SystemPromptDialog()
    {
        InitializeComponent();
        _defaultPrompt = "";
    }

    public SystemPromptDialog(string currentPrompt, string defaultPrompt)
        : this()
    {
        _defaultPrompt = defaultPrompt;
        var box = this.FindControl<TextBox>("PromptBox")!;
        box.Text = currentPrompt;

        this.FindControl<Button>("SaveButton")!.Click += (_, _) =>
        {
            ResultPrompt = box.Text ?? "";
            Close();
        };

        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            ResultPrompt = null;
            Close();
        };

        this.FindControl<Button>("ResetButton")!.Click += (_, _) =>
        {
            // Only refills the editor; nothing is stored until Save, so Cancel after Reset keeps
            // the previous prompt.
            box.Text = _defaultPrompt;
        };
    }
}
