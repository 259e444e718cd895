/*
 * Marks the view model as seeking while the user presses the position slider, and clears the flag
 * on release, lost pointer capture or removal from the visual tree.
 */
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class AudioPreviewView : UserControl
{
    public AudioPreviewView()
    {
        InitializeComponent();

        var positionSlider = this.FindControl<Slider>("PositionSlider");
        if (positionSlider is not null)
        {
            // Tunnel routing runs this before the slider itself sees the press.
            positionSlider.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
                (_, _) => SetSeeking(true), Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // handledEventsToo lets this still run after the slider has marked the release
            // handled.
            positionSlider.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent,
                (_, _) => SetSeeking(false), Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
            positionSlider.PointerCaptureLost += (_, _) => SetSeeking(false);
        }

        // Clears the flag if the view goes away mid-drag.
        DetachedFromVisualTree += (_, _) => SetSeeking(false);
    }

    private void SetSeeking(bool seeking)
    {
        // Does nothing while DataContext is not an AudioPreviewViewModel.
        if (DataContext is AudioPreviewViewModel vm)
        {
            vm.IsSeeking = seeking;
        }
    }
}
