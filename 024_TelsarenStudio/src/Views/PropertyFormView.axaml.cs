using Avalonia.Controls;
using Avalonia.Input;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>The member editor of a property, shown by ItemContentView when a property is selected.</summary>
public partial class PropertyFormView : UserControl
{
    public PropertyFormView()
    {
        InitializeComponent();

        var nameField = this.FindControl<TextBox>("PropertyNameField")!;
        // As in the constant form: the name binding writes back on LostFocus, so Enter commits it.
        nameField.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter || DataContext is not ItemTabViewModel vm)
                return;
            vm.PropertyName = nameField.Text ?? "";
            vm.CommitMemberNameEdit(vm.PropertyName);
            args.Handled = true;
        };
        nameField.LostFocus += (_, _) => (DataContext as ItemTabViewModel)?.CommitMemberNameEdit(nameField.Text ?? "");
    }
}
