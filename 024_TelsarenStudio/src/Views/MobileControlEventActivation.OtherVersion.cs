/*
 * Connects mobile designer clicks and menus on controls and the page to the main window. Each
 * entry point first uses ResolveTab to confirm that the designer belongs to the window's active
 * tab. Double-click and the control menu's Add Event Handler item both go through AddHandlerAsync.
 * That method asks the user to pick events, then adds handlers and switches the tab to code view.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class MobileControlEventActivation
{
    /// <summary>
    /// Returns the active tab only when its MobileDesigner is this exact designer instance, so
    /// input from a designer outside the active tab is ignored.
    /// </summary>
    private static ItemTabViewModel? ResolveTab(
        Control view,
        MobilePageDesignerViewModel designer)
    {
        return TopLevel.GetTopLevel(view) is Window { DataContext: MainWindowViewModel main }
            && main.ActiveTab is ItemTabViewModel tab
            && ReferenceEquals(tab.MobileDesigner, designer)
                ? tab
                : null;
    }

    internal static async Task AddHandlerAsync(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        ItemTabViewModel? tab = ResolveTab(view, designer);
        // Stops when there is no matching tab, an inspector edit is pending, the document is
        // missing, or controlId is not a control; an id found only among rows or columns also ends
        // here.
        if (tab is null
            || designer.HasPendingInspectorEdit
            || designer.Document?.Controls.TryGetValue(controlId, out MobileLayoutControl? control) != true)
        {
            return;
        }

        List<EventDefinitionItem> events = tab.GetAvailableControlEvents(
            control!.Name,
            control.Type.ToString());
        // If there are no events to pick or the solution is read-only, the flow ends before any
        // dialog opens.
        if (events.Count == 0
            || TopLevel.GetTopLevel(view) is not Window { DataContext: MainWindowViewModel main }
            || main.IsSolutionReadOnly)
        {
            return;
        }

        IReadOnlyList<EventDefinitionItem>? selected = await main.PickControlEventsAsync(
            control.Name,
            events);
        // The picker waits on the user, so every earlier check is repeated: the selection must be
        // non-empty, the same tab still active, the solution writable, and the control must still
        // exist under the name the handlers are generated for.
        if (selected is not { Count: > 0 }
            || designer.HasPendingInspectorEdit
            || !ReferenceEquals(ResolveTab(view, designer), tab)
            || main.IsSolutionReadOnly
            || designer.Document?.Controls.TryGetValue(controlId, out MobileLayoutControl? current) != true
            || current!.Name != control.Name)
        {
            return;
        }

        // Handlers are added by event name for the control's name, then the tab switches to code
        // view to show them.
        tab.AddControlEventHandlers(control.Name, selected.Select(item => item.Name));
        tab.IsCodeViewActive = true;
    }

    internal static async Task DoubleClickAsync(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        ItemTabViewModel? tab = ResolveTab(view, designer);
        if (tab is null || designer.HasPendingInspectorEdit)
        {
            return;
        }

        // The tab decides what a double-click means; only ShowEventPicker leads into the picker
        // flow, which runs its own checks again.
        if (tab.HandleMobileControlDoubleClick(controlId).Action
            == DesignerDoubleClickAction.ShowEventPicker)
        {
            await AddHandlerAsync(view, designer, controlId);
        }
    }

    internal static ContextMenu? CreateContextMenu(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        // A menu is built only for an id that names a control, row or column in the designer's
        // current document.
        if (ResolveTab(view, designer) is not { } tab
            || designer.Document is not { } document
            || (!document.Controls.ContainsKey(controlId)
                && !document.Rows.ContainsKey(controlId)
                && !document.Columns.ContainsKey(controlId)))
        {
            return null;
        }

        var menu = new ContextMenu();
        // Only controls get Add Event Handler; it is disabled while an inspector edit is pending
        // or when the control type offers no events.
        if (document.Controls.TryGetValue(controlId, out MobileLayoutControl? control))
        {
            var add = new MenuItem
            {
                Header = "Add Event Handler…",
                IsEnabled = !designer.HasPendingInspectorEdit
                    && tab.GetAvailableControlEvents(
                        control.Name,
                        control.Type.ToString()).Count > 0
            };
            add.Click += async (_, _) => await AddHandlerAsync(view, designer, controlId);
            menu.Items.Add(add);
            menu.Items.Add(new Separator());
        }

        // Enabled states are read once, while the menu is built, and gestures are chosen for the
        // current platform.
        foreach ((MobileDesignerEdit edit, string header) in new[] {
            (MobileDesignerEdit.Cut, "Cut"),
            (MobileDesignerEdit.Copy, "Copy"),
            (MobileDesignerEdit.Paste, "Paste"),
            (MobileDesignerEdit.Duplicate, "Duplicate"),
            (MobileDesignerEdit.Delete, "Delete")
        })
        {
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = MobileDesignerEditCommands.CanExecute(designer, edit),
                InputGesture = MobileDesignerEditCommands.Gesture(edit, OperatingSystem.IsMacOS())
            };
            item.Click += (_, _) =>
                MobileDesignerEditCommands.Execute(designer, edit);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        // The row, column and expander items act on the designer's current selection, not on
        // controlId.
        var placeInRow = new MenuItem
        {
            Header = "Place in Row",
            IsEnabled = designer.CanPlaceSelectionInRow()
        };
        placeInRow.Click += (_, _) => designer.PlaceSelectionInRow();
        menu.Items.Add(placeInRow);

        var moveOutOfRow = new MenuItem
        {
            Header = "Move out of Row",
            IsEnabled = designer.CanMoveSelectionOutOfRow()
        };
        moveOutOfRow.Click += (_, _) => designer.MoveSelectionOutOfRow();
        menu.Items.Add(moveOutOfRow);

        var placeInColumn = new MenuItem
        {
            Header = "Place in Column",
            IsEnabled = designer.CanPlaceSelectionInColumn()
        };
        placeInColumn.Click += (_, _) => designer.PlaceSelectionInColumn();
        menu.Items.Add(placeInColumn);

        var moveOutOfColumn = new MenuItem
        {
            Header = "Move out of Column",
            IsEnabled = designer.CanMoveSelectionOutOfColumn()
        };
        moveOutOfColumn.Click += (_, _) => designer.MoveSelectionOutOfColumn();
        menu.Items.Add(moveOutOfColumn);

        var moveOutOfExpander = new MenuItem
        {
            Header = "Move out of Expander",
            IsEnabled = designer.CanMoveSelectionOutOfExpander()
        };
        moveOutOfExpander.Click += (_, _) => designer.MoveSelectionOutOfExpander();
        menu.Items.Add(moveOutOfExpander);

        foreach (MobileDesignerEdit edit in new[] {
            MobileDesignerEdit.Earlier,
            MobileDesignerEdit.Later,
            MobileDesignerEdit.PrimaryStart,
            MobileDesignerEdit.PrimaryEnd,
            MobileDesignerEdit.SecondaryStart,
            MobileDesignerEdit.SecondaryEnd
        })
        {
            // Labels come from the toolbar so menu and toolbar match; Single throws unless
            // ToolbarItems has exactly one entry for each listed edit.
            string header = MobileDesignerEditCommands.ToolbarItems
                .Single(item => item.Edit == edit)
                .Label;
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = MobileDesignerEditCommands.CanExecute(designer, edit),
                InputGesture = MobileDesignerEditCommands.Gesture(edit, OperatingSystem.IsMacOS())
            };
            item.Click += (_, _) =>
                MobileDesignerEditCommands.Execute(designer, edit);
            menu.Items.Add(item);
        }

        return menu;
    }

    /// <summary>
    /// Builds the page's own menu, returning null unless the tab matches and the window's
    /// DataContext is a MainWindowViewModel.
    /// </summary>
    internal static ContextMenu? CreatePageContextMenu(
        Control view,
        MobilePageDesignerViewModel designer)
    {
        if (ResolveTab(view, designer) is null
            || TopLevel.GetTopLevel(view) is not Window { DataContext: MainWindowViewModel main })
        {
            return null;
        }

        var menu = new ContextMenu();
        // Runs the main window's AddEventHandlerCommand; starts disabled while an inspector edit
        // is pending or when CanAddEventHandler is false.
        menu.Items.Add(new MenuItem
        {
            Header = "Add Event Handler…",
            Command = main.AddEventHandlerCommand,
            IsEnabled = !designer.HasPendingInspectorEdit
                && main.CanAddEventHandler
        });
        return menu;
    }
}
