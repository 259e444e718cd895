/*
 * Builds the designer actions for mobile page controls: adding event handlers, handling
 * double-clicks, and the context menus for a control and for the page. Each entry point first
 * finds the item tab that owns the designer through the view's window. It does nothing when the
 * active tab belongs to another designer. Adding handlers lists the control's events, awaits the
 * main window's picker, then rechecks the tab, designer and control before it writes handlers and
 * switches to code view. Menu items fix their enabled state when the menu is built and run the
 * designer's edit commands on click.
 */
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

internal static class MobileControlEventActivation
{
    /// <summary>
    /// Returns the window's active item tab only when its mobile designer is this designer,
    /// otherwise null, so actions from a designer that is not in the active tab are ignored.
    /// </summary>
    private static ItemTabViewModel? ResolveTab(
        Control view,
        MobilePageDesignerViewModel designer) =>
        TopLevel.GetTopLevel(view) is Window
        {
            DataContext: MainWindowViewModel { ActiveTab: ItemTabViewModel tab }
        } && tab.MobileDesigner == designer
            ? tab
            : null;

    /// <summary>
    /// Lets the user pick events for one control and adds handlers for them. Nothing happens if no
    /// tab resolves, an inspector edit is pending, there is no document, the id names no control,
    /// the control has no events, or the solution is read-only.
    /// </summary>
    internal static async Task AddHandlerAsync(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        var tab = ResolveTab(view, designer);
        if (tab is null ||
            designer.HasPendingInspectorEdit ||
            designer.Document is not { } document ||
            !document.Controls.TryGetValue(controlId, out var control))
        {
            return;
        }

        var availableEvents = tab.GetAvailableControlEvents(
            control.Name,
            control.Type.ToString());
        if (availableEvents.Count == 0 ||
            TopLevel.GetTopLevel(view) is not Window
                { DataContext: MainWindowViewModel main })
        {
            return;
        }

        if (main.IsSolutionReadOnly)
        {
            return;
        }

        // The picker is awaited, so the document, tab or solution state may change meanwhile. The
        // checks below repeat the earlier ones and also require that the control still has the
        // same name, because handlers are added by name.
        var selectedEvents = await main.PickControlEventsAsync(
            control.Name,
            availableEvents);
        if (selectedEvents is null ||
            selectedEvents.Count == 0 ||
            designer.HasPendingInspectorEdit ||
            ResolveTab(view, designer) != tab ||
            main.IsSolutionReadOnly ||
            designer.Document is not { } currentDocument ||
            !currentDocument.Controls.TryGetValue(controlId, out var currentControl) ||
            currentControl.Name != control.Name)
        {
            return;
        }

        // Handlers are keyed on the name captured before the picker opened, which the check above
        // confirms still matches, and then the code view is shown.
        tab.AddControlEventHandlers(
            control.Name,
            selectedEvents.Select(item => item.Name));
        tab.IsCodeViewActive = true;
    }

    /// <summary>
    /// Lets the tab handle the double-click first and opens the event picker only when the result
    /// asks for that action.
    /// </summary>
    internal static async Task DoubleClickAsync(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        var tab = ResolveTab(view, designer);
        if (tab is null || designer.HasPendingInspectorEdit)
        {
            return;
        }
        var result = tab.HandleMobileControlDoubleClick(controlId);
        if (result.Action == DesignerDoubleClickAction.ShowEventPicker)
        {
            await AddHandlerAsync(view, designer, controlId);
        }
    }

    /// <summary>
    /// Builds the menu for a control, row or column id, or returns null if the id is in none of the
    /// document's three maps or no tab resolves. Only controls get the event item. Non-visual
    /// controls get only the clipboard edits, while others also get layout moves and ordering.
    /// </summary>
    internal static ContextMenu? CreateContextMenu(
        Control view,
        MobilePageDesignerViewModel designer,
        Guid controlId)
    {
        var tab = ResolveTab(view, designer);
        if (tab is null || designer.Document is not { } document ||
            (!document.Controls.ContainsKey(controlId) &&
             !document.Rows.ContainsKey(controlId) &&
             !document.Columns.ContainsKey(controlId)))
        {
            return null;
        }

        var contextMenu = new ContextMenu();
        if (document.Controls.TryGetValue(controlId, out var control))
        {
            // The enabled state is fixed when the menu is built; AddHandlerAsync runs all of its
            // checks again on click.
            var addHandlerItem = new MenuItem
            {
                Header = "Add Event Handler…",
                IsEnabled = !designer.HasPendingInspectorEdit &&
                            tab.GetAvailableControlEvents(
                                control.Name,
                                control.Type.ToString()).Count > 0
            };
            addHandlerItem.Click += async (_, _) =>
                await AddHandlerAsync(view, designer, controlId);
            contextMenu.Items.Add(addHandlerItem);
            contextMenu.Items.Add(new Separator());
        }

        foreach (var (edit, header) in new[]
        {
            (MobileDesignerEdit.Cut, "Cut"),
            (MobileDesignerEdit.Copy, "Copy"),
            (MobileDesignerEdit.Paste, "Paste"),
            (MobileDesignerEdit.Duplicate, "Duplicate"),
            (MobileDesignerEdit.Delete, "Delete")
        })
        {
            contextMenu.Items.Add(CreateEditMenuItem(designer, edit, header));
        }

        // control is null for rows and columns, so those go on to the layout items.
        if (control?.IsNonVisual == true)
        {
            return contextMenu;
        }

        contextMenu.Items.Add(new Separator());
        var placeItem = new MenuItem
        {
            Header = "Place in Row",
            IsEnabled = designer.CanPlaceSelectionInRow()
        };
        placeItem.Click += (_, _) => designer.PlaceSelectionInRow();
        contextMenu.Items.Add(placeItem);

        var moveOutOfRowItem = new MenuItem
        {
            Header = "Move out of Row",
            IsEnabled = designer.CanMoveSelectionOutOfRow()
        };
        moveOutOfRowItem.Click += (_, _) => designer.MoveSelectionOutOfRow();
        contextMenu.Items.Add(moveOutOfRowItem);

        var placeColumnItem = new MenuItem
        {
            Header = "Place in Column",
            IsEnabled = designer.CanPlaceSelectionInColumn()
        };
        placeColumnItem.Click += (_, _) => designer.PlaceSelectionInColumn();
        contextMenu.Items.Add(placeColumnItem);

        // The header depends on whether the selection is in a section, but both cases run the same
        // command.
        var moveOutOfColumnItem = new MenuItem
        {
            Header = designer.SelectionIsInSection
                ? "Move out of Section"
                : "Move out of Column",
            IsEnabled = designer.CanMoveSelectionOutOfColumn()
        };
        moveOutOfColumnItem.Click +=
            (_, _) => designer.MoveSelectionOutOfColumn();
        contextMenu.Items.Add(moveOutOfColumnItem);

        var moveOutOfExpanderItem = new MenuItem
        {
            Header = "Move out of Expander",
            IsEnabled = designer.CanMoveSelectionOutOfExpander()
        };
        moveOutOfExpanderItem.Click += (_, _) =>
            designer.MoveSelectionOutOfExpander();
        contextMenu.Items.Add(moveOutOfExpanderItem);

        // Offered only for rows other than the current footer row.
        if (document.Rows.ContainsKey(controlId) &&
            controlId != document.FooterRowId)
        {
            var moveToFooterItem = new MenuItem
            {
                Header = "Move to Footer",
                IsEnabled = designer.CanMoveSelectionToFooter()
            };
            moveToFooterItem.Click += (_, _) =>
                designer.MoveSelectionToFooter();
            contextMenu.Items.Add(moveToFooterItem);
        }

        // Headers come from the toolbar descriptions; Single throws if ToolbarItems has no entry,
        // or more than one, for any of these edits.
        foreach (var edit in new[]
        {
            MobileDesignerEdit.Earlier, MobileDesignerEdit.Later,
            MobileDesignerEdit.PrimaryStart, MobileDesignerEdit.PrimaryEnd,
            MobileDesignerEdit.SecondaryStart, MobileDesignerEdit.SecondaryEnd
        })
        {
            var header = MobileDesignerEditCommands.ToolbarItems
                .Single(item => item.Edit == edit).Description;
            contextMenu.Items.Add(CreateEditMenuItem(designer, edit, header));
        }

        return contextMenu;
    }
    /// <summary>
    /// Builds the menu for the page background, or returns null when no tab resolves or the window
    /// has no main view model. Its Select submenu lists controls by name, ignoring case.
    /// </summary>
    internal static ContextMenu? CreatePageContextMenu(
        Control view,
        MobilePageDesignerViewModel designer)
    {
        var tab = ResolveTab(view, designer);
        if (tab is null ||
            TopLevel.GetTopLevel(view) is not Window
                { DataContext: MainWindowViewModel main })
        {
            return null;
        }
        var contextMenu = new ContextMenu();
        // Bound to the main window's command rather than to AddHandlerAsync.
        var addItem = new MenuItem
        {
            Header = "Add Event Handler…",
            Command = main.AddEventHandlerCommand,
            IsEnabled = !designer.HasPendingInspectorEdit &&
                        main.CanAddEventHandler
        };
        contextMenu.Items.Add(addItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(CreateEditMenuItem(
            designer,
            MobileDesignerEdit.SelectAll,
            "Select All"));
        var selectItem = new MenuItem { Header = "Select" };
        // Controls are listed only for a valid document with no pending inspector edit; otherwise
        // the submenu stays empty and is disabled below.
        if (designer.HasValidDocument &&
            !designer.HasPendingInspectorEdit &&
            designer.Document is { } document)
        {
            foreach (var control in document.Controls.Values
                         .OrderBy(control => control.Name,
                             StringComparer.OrdinalIgnoreCase))
            {
                var controlItem = new MenuItem { Header = control.Name };
                controlItem.Click += (_, _) => designer.SelectControl(control.Id);
                selectItem.Items.Add(controlItem);
            }
        }
        selectItem.IsEnabled = selectItem.Items.Count > 0;
        contextMenu.Items.Add(selectItem);
        contextMenu.Items.Add(new Separator());
        var viewCodeItem = new MenuItem
        {
            Header = "View Code",
            IsEnabled = !designer.HasPendingInspectorEdit
        };
        // Rechecked on click because the enabled state was captured when the menu was built. It
        // clears the designer selection and member node, then shows and focuses the code editor.
        viewCodeItem.Click += (_, _) =>
        {
            if (designer.HasPendingInspectorEdit) return;
            designer.ClearSelection();
            tab.SelectedMemberNode = null;
            tab.IsCodeViewActive = true;
            tab.RequestEditorFocus();
        };
        contextMenu.Items.Add(viewCodeItem);
        return contextMenu;
    }
    /// <summary>
    /// Makes a menu item for one designer edit, enabled by CanExecute at build time, with the
    /// shortcut for the current platform (macOS or not) shown as its gesture.
    /// </summary>
    private static MenuItem CreateEditMenuItem(
        MobilePageDesignerViewModel designer,
        MobileDesignerEdit edit,
        string header)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = MobileDesignerEditCommands.CanExecute(designer, edit),
            InputGesture = MobileDesignerEditCommands.Gesture(edit, OperatingSystem.IsMacOS())
        };
        item.Click += (_, _) => MobileDesignerEditCommands.Execute(designer, edit);
        return item;
    }
}
