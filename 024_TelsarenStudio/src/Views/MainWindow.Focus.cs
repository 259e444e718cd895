using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Where keyboard focus sits in the main window, and the file pickers it opens.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// File pickers over this window's storage provider.
    /// </summary>
    internal IFilePickerDialogs PickerDialogs => new StorageProviderFilePickers(StorageProvider);

    private TextBox? GetFocusedTextBox() => FocusManager?.GetFocusedElement() as TextBox;

    private bool IsFocusWithin(Visual visual) =>
        FocusManager?.GetFocusedElement() is Visual focused
        && (ReferenceEquals(focused, visual) || visual.IsVisualAncestorOf(focused));

    private static T? FindDescendant<T>(Visual root) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault();
}
