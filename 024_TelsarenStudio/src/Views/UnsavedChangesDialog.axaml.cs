/*
 * Asks what to do about unsaved changes and stores the choice from its buttons in Result before
 * closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class UnsavedChangesDialog : Window
{
    /// <summary>
    /// Stays Cancel if the window closes without any button being pressed.
    /// </summary>
    public UnsavedChangesResult Result { get; private set; } = UnsavedChangesResult.Cancel;

    public UnsavedChangesDialog()
    {
        InitializeComponent();

        // Must run after InitializeComponent, which loads the named buttons.
        this.FindControl<Button>("SaveButton")!.Click += (_, _) => { Result = UnsavedChangesResult.Save; Close(); };
        this.FindControl<Button>("DontSaveButton")!.Click += (_, _) => { Result = UnsavedChangesResult.DontSave; Close(); };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => { Result = UnsavedChangesResult.Cancel; Close(); };
    }
}
