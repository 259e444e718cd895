using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class MobileOperationFailureDialog : Window
{
    internal bool OpenSetup { get; private set; }

    public MobileOperationFailureDialog()
    {
        InitializeComponent();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("SetupButton")!.Click += (_, _) =>
        {
            OpenSetup = true;
            Close();
        };
    }

    internal MobileOperationFailureDialog(TelsarenProject project, string operation, MobileOperationFailure failure)
        : this()
    {
        Title = operation + " Failed";
        this.FindControl<TextBlock>("HeadingText")!.Text = operation + " failed for " + project.Name;
        this.FindControl<SelectableTextBlock>("ReasonText")!.Text = failure.Message;
        this.FindControl<SelectableTextBlock>("CodeText")!.Text = failure.Code;
        this.FindControl<Button>("SetupButton")!.IsVisible = failure.CanOpenSetup;
    }
}
