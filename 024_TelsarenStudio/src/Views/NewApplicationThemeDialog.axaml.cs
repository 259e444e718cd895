/*
 * Lets the user enter a theme name and pick a base theme. Every edit to the name or change of
 * selection re-runs validation, which shows or hides the error text and enables or disables
 * Create. Create closes the dialog with the trimmed name and the chosen base's id, and Cancel
 * closes it with no result.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class NewApplicationThemeDialog : Window
{
    /// <summary>
    /// Suggests a default name and passes no existing names to check against.
    /// </summary>
    public NewApplicationThemeDialog() : this(new ApplicationThemeCreationRequest("Untitled Theme", System.Array.Empty<string>()))
    {
    }

    internal NewApplicationThemeDialog(ApplicationThemeCreationRequest request)
    {
        InitializeComponent();
        var name = this.FindControl<TextBox>("NameBox")!;
        var bases = this.FindControl<ComboBox>("BasePicker")!;
        var create = this.FindControl<Button>("CreateButton")!;
        var error = this.FindControl<TextBlock>("ErrorText")!;
        name.Text = request.SuggestedName;
        bases.ItemsSource = ApplicationThemeBaseOption.Choices;
        // `Single` throws unless exactly one choice has this id.
        bases.SelectedItem = ApplicationThemeBaseOption.Choices.Single(x => x.Id == "telsaren.fluent");
        create.IsEnabled = Validate();
        name.TextChanged += (_, _) => create.IsEnabled = Validate();
        bases.SelectionChanged += (_, _) => create.IsEnabled = Validate();
        create.Click += (_, _) =>
        {
            // Validation runs again here rather than trusting the button's enabled state.
            if (Validate() && bases.SelectedItem is ApplicationThemeBaseOption selected)
                Close(new ApplicationThemeCreationOptions(name.Text!.Trim(), selected.Id));
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        // Selecting all the text lets typing replace the suggested name straight away.
        Opened += (_, _) => { name.Focus(); name.SelectAll(); };

        bool Validate()
        {
            // A null message means the name is acceptable; any other value is shown as the error.
            error.Text = ApplicationThemeCreationOptions.ValidateName(name.Text, request.ExistingNames);
            error.IsVisible = error.Text != null;
            return error.Text == null && bases.SelectedItem is ApplicationThemeBaseOption;
        }
    }
}
