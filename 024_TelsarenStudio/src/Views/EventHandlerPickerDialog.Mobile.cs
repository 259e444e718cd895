/*
 * Routes a double-click on a web designer control or component either to its code or to an event
 * picker. Each handler name is built as the item name, an underscore and the event name, then
 * looked up in the page code. If any such handler exists, the view model is asked to show code for
 * that item and nothing else happens. Otherwise the picker opens modally over the owning window,
 * and confirmed events get handlers added: in one call for controls, one call per event for
 * components.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Telsaren.Studio.Views;

/// <summary>
/// Handles double-clicks on web designer controls and components: opens the code view
/// when a handler already exists, otherwise lets the user pick events to add handlers for.
/// </summary>
internal static class WebControlEventActivation
{
    public static async Task HandleControlDoubleClickAsync(
        Control view,
        Studio.ViewModels.WebPageDesignerViewModel vm,
        Studio.ViewModels.WebDesignerItemViewModel control)
    {
        var items = WebControlEventPickerItems.Create(control.Type);
        var declaredMethods = Studio.Services.WebHandlerSource.DeclaredMethodNames(vm.Page.Code);

        // For example, a control named btnSave with a Click event counts as handled when
        // btnSave_Click is declared, and one match is enough.
        if (items.Any(item =>
                declaredMethods.Contains(control.Name + "_" + item.Name)))
        {
            vm.RequestControlCodeView(control.Name);
            return;
        }

        // Reaching here means no item matched above, so this keeps every item; the empty check
        // covers a type with no events.
        var availableEvents = items
            .Where(item => !declaredMethods.Contains(control.Name + "_" + item.Name))
            .ToList();
        if (availableEvents.Count == 0) return;

        // The dialog needs an owning Window, so a view that is not hosted in one shows nothing.
        var parent = TopLevel.GetTopLevel(view) as Window;
        if (parent == null) return;
        var dialog = new EventHandlerPickerDialog(control.Name, availableEvents);
        await dialog.ShowDialog(parent);
        // Cancelling or closing the dialog leaves the page code unchanged.
        if (!dialog.Confirmed) return;

        vm.AddControlEventHandlers(control.Name,
            dialog.SelectedEvents.Select(e => e.Name));
    }

    public static async Task HandleComponentDoubleClickAsync(
        Control view,
        Studio.ViewModels.WebPageDesignerViewModel vm,
        Studio.ViewModels.WebComponentItemViewModel timer)
    {
        // This checks the events listed on the component model, while the picker list below is
        // built from the component's type.
        if (timer.Model.Events.Any(name =>
                Studio.Services.WebHandlerSource.HasHandlerDeclaration(
                    vm.Page.Code, timer.Name + "_" + name)))
        {
            vm.RequestControlCodeView(timer.Name);
            return;
        }

        var availableEvents = WebControlEventPickerItems.CreateAvailable(
            timer.Type, timer.Name, vm.Page.Code);
        if (availableEvents.Count == 0) return;

        var parent = TopLevel.GetTopLevel(view) as Window;
        if (parent == null) return;
        var dialog = new EventHandlerPickerDialog(timer.Name, availableEvents);
        await dialog.ShowDialog(parent);
        if (!dialog.Confirmed) return;

        foreach (var selectedEvent in dialog.SelectedEvents)
            vm.AddComponentEventHandler(timer.Name, selectedEvent.Name);
    }
}
