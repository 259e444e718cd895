using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public class MobileOperationFailureDialog : Window
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal Button SetupButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal Button CloseButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal TextBlock HeadingText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal SelectableTextBlock ReasonText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    internal SelectableTextBlock CodeText;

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

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        SetupButton = nameScope?.Find<global::Avalonia.Controls.Button>("SetupButton");
        CloseButton = nameScope?.Find<global::Avalonia.Controls.Button>("CloseButton");
        HeadingText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("HeadingText");
        ReasonText = nameScope?.Find<global::Avalonia.Controls.SelectableTextBlock>("ReasonText");
        CodeText = nameScope?.Find<global::Avalonia.Controls.SelectableTextBlock>("CodeText");
    }
}
