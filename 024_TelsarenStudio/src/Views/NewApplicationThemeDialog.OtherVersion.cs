/*
 * Asks for a new theme's name and base, re-validating on every name edit or base change to toggle
 * the Create button and error text. Create closes the window with the trimmed name and the base's
 * id; Cancel closes it with no result.
 */
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class NewApplicationThemeDialog : Window
{
    /// <summary>
    /// Starts with the suggested name "Untitled Theme" and an empty list of existing names, so no
    /// name counts as a duplicate.
    /// </summary>
    public NewApplicationThemeDialog() : this(new ApplicationThemeCreationRequest("Untitled Theme", [])) { }

    internal NewApplicationThemeDialog(ApplicationThemeCreationRequest request)
    {
        InitializeComponent();
        var name = this.FindControl<TextBox>("NameBox")!;
        var bases = this.FindControl<ComboBox>("BasePicker")!;
        var create = this.FindControl<Button>("CreateButton")!;
        var error = this.FindControl<TextBlock>("ErrorText")!;
        name.Text = request.SuggestedName;
        bases.ItemsSource = ApplicationThemeBaseOption.Choices;
        // Single throws unless exactly one choice has this id.
        bases.SelectedItem = ApplicationThemeBaseOption.Choices.Single(x => x.Id == "telsaren.fluent");
        // Checks the suggested name once before any edit fires TextChanged.
        create.IsEnabled = Validate();
        name.TextChanged += (_, _) => create.IsEnabled = Validate();
        bases.SelectionChanged += (_, _) => create.IsEnabled = Validate();
        create.Click += (_, _) =>
        {
            // Validates again at click time instead of trusting the button's enabled state.
            if (Validate() && bases.SelectedItem is ApplicationThemeBaseOption option)
                Close(new ApplicationThemeCreationOptions(name.Text.Trim(), option.Id));
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        bool Validate()
        {
            error.Text = ApplicationThemeCreationOptions.ValidateName(name.Text, request.ExistingNames);
            error.IsVisible = error.Text is not null;
            // Create is allowed only when ValidateName reports no error and a base option is
            // selected.
            return error.Text is null && bases.SelectedItem is ApplicationThemeBaseOption;
        }
    }
}
