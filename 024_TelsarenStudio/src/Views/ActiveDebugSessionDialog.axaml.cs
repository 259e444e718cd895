/*
 * Window that asks whether to quit or cancel, storing the chosen button in Result before closing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Telsaren.Studio.Views;

public partial class ActiveDebugSessionDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so closing without either button reports Cancel.
    /// </summary>
    public ActiveDebugSessionResult Result { get; private set; } = ActiveDebugSessionResult.Cancel;

    public ActiveDebugSessionDialog()
    {
        InitializeComponent();

        QuitButton.Click += (_, _) =>
        {
            Result = ActiveDebugSessionResult.Quit;
            Close();
        };

        CancelButton.Click += (_, _) =>
        {
            Result = ActiveDebugSessionResult.Cancel;
            Close();
        };
    }
}
