/*
 * Avalonia code-behind that gives each new view its own view model.
 */
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class LocalisationEditorView : UserControl
{
    public LocalisationEditorView()
    {
        // Set before InitializeComponent, so XAML bindings find this context as they load.
        DataContext = new LocalisationEditorViewModel();
        InitializeComponent();
    }
}
