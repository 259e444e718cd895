using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Tests;

// Add Event Handler… on a window's Button, confirmed with an event in the picker, opens
// the code view on the new handler, also when another handler was shown before.
public sealed class AddEventHandlerTests
{
    [AvaloniaFact]
    public void AddEventHandlerShowsTheNewHandlerInTheCodeView()
    {
        var (_, _, tab, view, host) = WindowDesignerEditTests.Open();
        var button = tab.DesignerControls.Single();
        foreach (var eventName in new[] { "MouseDown", "Pressed" })
        {
            DesignerContextMenuFactory.CreateControlMenu(view, tab, button).Items.OfType<MenuItem>()
                .Single(item => Equals(item.Header, "Add Event Handler…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var picker = DesktopSolutionRunTests.PumpUntil(() => host.OwnedWindows.OfType<EventHandlerPickerDialog>().FirstOrDefault());
            var list = picker.FindControl<ListBox>("EventList")!;
            list.SelectedItem = list.Items.OfType<EventDefinitionItem>().Single(item => item.Name == eventName);
            picker.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            DesktopSolutionRunTests.PumpUntil(() => tab.IsCodeViewActive ? tab : null);

            Assert.Equal("Button1_" + eventName, tab.CurrentMemberInfo?.Name);
            tab.IsCodeViewActive = false;
        }
    }
}
