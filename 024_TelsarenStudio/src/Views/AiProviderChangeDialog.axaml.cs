/*
 * Window asking whether to branch a conversation after the AI provider changed: it names both
 * providers, and only BranchButton sets Confirmed to true before closing, so Cancel or any other
 * close leaves it false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class AiProviderChangeDialog : Window
{
    public bool Confirmed { get; private set; }

    public AiProviderChangeDialog()
    {
        InitializeComponent();
    }

    public AiProviderChangeDialog(string priorProvider, string currentProvider)
        : this()
    {
        this.FindControl<TextBlock>("ProviderText")!.Text =
            $"This conversation used {priorProvider}. Studio is now configured to use {currentProvider}.";
        this.FindControl<Button>("BranchButton")!.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
    }
}
