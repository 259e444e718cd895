/*
 * Builds the inspector sections that list, open, remove and add window event handlers for a
 * toolbar document, its items, and the menus embedded in items. Each section lists the bindings
 * whose event name matches case-insensitively, then shows an add button whose state depends on
 * which windows using this toolbar still lack a binding. The three add paths run the same steps:
 * normalise the target's name if needed, work out which windows are free, pick an owner through
 * ResolveOwnerAsync, and add a binding through UpdateDocument or UpdateItem unless one already
 * exists. Each path then opens the owner's tab so it can add the handler code, and navigates to
 * the method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

/// <summary>
/// Editor view for toolbar files.
/// </summary>
public partial class ToolbarEditorView : UserControl, IMenuToolbarClipboardEditor
{
	/// <summary>
	/// Shows handlers bound to the toolbar document itself rather than to one item; each row
	/// removes its binding through CreateRemoveWindowHandlerAction.
	/// </summary>
	private void AddRootHandlerInspector(string eventName)
	{
		AddSection($"{eventName} Handler");

		foreach (ToolbarHandlerBinding handler in _document.Handlers
			.Where(handler => handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
			_inspector.Children.Add(CreateToolbarHandlerRow(_document.Name, eventName, handler, CreateRemoveWindowHandlerAction(handler)));

		// A window counts as available only if no document-level binding for this event names it
		// as owner.
		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			_document.Handlers.Any(handler =>
				handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		// The button is hidden when windows use this toolbar and all of them are already bound.
		// When no window uses the toolbar at all, the button is still shown but disabled, since
		// the count is zero. Example: two windows, both bound, means no button; zero windows means
		// a greyed-out button.
		if (availableOwners.Count == 0 && FindToolbarOwners().Count > 0)
			return;

		Button addButton = new()
		{
			Content = HandlerActionLabel("Add Window Handler", availableOwners.Count),
			IsEnabled = availableOwners.Count > 0,
			Padding = new Thickness(8, 4),
			FontSize = 11
		};
		// The click recomputes the available owners instead of reusing this list, so it acts on
		// the document as it is when clicked.
		addButton.Click += async (_, _) => await AddRootWindowHandlerAsync(eventName);
		_inspector.Children.Add(addButton);
	}

	private void AddEmbeddedMenuHandlerControls(ToolbarNode toolbarItem, MenuNode node, Panel targetPanel)
	{
		// Menu nodes with no handler event get no controls at all.
		string? eventName = GetMenuHandlerEventName(node);
		if (eventName is null)
			return;

		StackPanel panel = new()
		{
			Spacing = 4,
			Margin = new Thickness(0, 4, 0, 4)
		};
		// The header falls back to the node's display text when its name is blank.
		panel.Children.Add(new TextBlock
		{
			Text = $"{(string.IsNullOrWhiteSpace(node.Name) ? node.DisplayText : node.Name)} · {eventName}",
			FontSize = 10,
			Foreground = GetBrush("MenuEditorSecondaryText", Brushes.Gray)
		});

		// Only Window-owned bindings are listed and counted here; bindings with other owner kinds
		// are left out of this panel.
		foreach (MenuHandlerBinding handler in node.Handlers
			.Where(handler => handler.OwnerKind == MenuHandlerOwnerKind.Window
				&& handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
		{
			Grid row = new()
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
				ColumnSpacing = 4
			};
			TextBlock label = new()
			{
				Text = handler.OwnerName,
				FontSize = 10,
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = GetBrush("MenuEditorText", Brushes.Black)
			};
			row.Children.Add(label);

			Button open = new() { Content = "Open", FontSize = 9, Padding = new Thickness(4, 1) };
			open.Click += CreateNavigateEmbeddedHandlerClick(handler);
			Grid.SetColumn(open, 1);
			row.Children.Add(open);

			Button remove = new() { Content = "Remove", FontSize = 9, Padding = new Thickness(4, 1) };
			remove.Click += CreateRemoveEmbeddedHandlerClick(toolbarItem, node, handler);
			Grid.SetColumn(remove, 2);
			row.Children.Add(remove);
			panel.Children.Add(row);
		}

		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			node.Handlers.Any(handler =>
				handler.OwnerKind == MenuHandlerOwnerKind.Window
				&& handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		// This is the same show-or-hide rule as the other inspectors, written as a positive
		// condition.
		if (availableOwners.Count > 0 || FindToolbarOwners().Count == 0)
		{
			Button add = new()
			{
				Content = HandlerActionLabel($"Add {eventName} Handler", availableOwners.Count),
				IsEnabled = availableOwners.Count > 0,
				FontSize = 9,
				Padding = new Thickness(5, 2),
				HorizontalAlignment = HorizontalAlignment.Left
			};
			// Ids are captured rather than the objects, so the async handler looks up the current
			// item and node when it runs.
			add.Click += async (_, _) => await AddEmbeddedMenuHandlerAsync(toolbarItem.Id, node.Id);
			panel.Children.Add(add);
		}

		targetPanel.Children.Add(panel);
	}

	/// <summary>
	/// Lists handlers for one event of a single toolbar item, with the same add-button rules as the
	/// document-level section.
	/// </summary>
	private void AddHandlerInspector(ToolbarNode item, string eventName)
	{
		AddSection($"Window Handler: {eventName}");

		foreach (ToolbarHandlerBinding handler in item.Handlers
			.Where(handler => handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
		{
			Grid row = new()
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
				ColumnSpacing = 5
			};
			row.Children.Add(new TextBlock
			{
				Text = $"{handler.OwnerName} → {item.Name}.{eventName}()",
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = GetBrush("MenuEditorText", Brushes.Black)
			});

			Button open = new() { Content = "Open", FontSize = 10, Padding = new Thickness(5, 2) };
			open.Click += (_, _) => NavigateToHandler(handler);
			Grid.SetColumn(open, 1);
			row.Children.Add(open);

			Button remove = new() { Content = "Remove", FontSize = 10, Padding = new Thickness(5, 2) };
			remove.Click += CreateRemoveWindowEventHandlerClick(item, handler);
			Grid.SetColumn(remove, 2);
			row.Children.Add(remove);
			_inspector.Children.Add(row);
		}

		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			item.Handlers.Any(handler =>
				handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		if (availableOwners.Count == 0 && FindToolbarOwners().Count > 0)
			return;

		Button addButton = new()
		{
			Content = HandlerActionLabel("Add Window Handler", availableOwners.Count),
			IsEnabled = availableOwners.Count > 0,
			Padding = new Thickness(8, 4),
			FontSize = 11
		};
		addButton.Click += async (_, _) => await AddWindowEventHandlerAsync(item.Id, eventName);
		_inspector.Children.Add(addButton);
	}

	/// <summary>
	/// The label column takes the remaining width and the two buttons size to their content. The
	/// remove behaviour is supplied by the caller, so one row layout serves the different binding
	/// kinds.
	/// </summary>
	private Control CreateToolbarHandlerRow(string targetName, string eventName, ToolbarHandlerBinding handler, Action removeAction)
	{
		Grid row = new()
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
			ColumnSpacing = 5
		};
		row.Children.Add(new TextBlock
		{
			Text = $"{handler.OwnerName} → {targetName}.{eventName}()",
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = GetBrush("MenuEditorText", Brushes.Black)
		});

		Button open = new() { Content = "Open", FontSize = 10, Padding = new Thickness(5, 2) };
		open.Click += (_, _) => NavigateToHandler(handler);
		Grid.SetColumn(open, 1);
		row.Children.Add(open);

		Button remove = new() { Content = "Remove", FontSize = 10, Padding = new Thickness(5, 2) };
		remove.Click += (_, _) => removeAction();
		Grid.SetColumn(remove, 2);
		row.Children.Add(remove);
		return row;
	}

	/// <summary>
	/// An ellipsis marks that the click may open a picker. With exactly one free owner the click
	/// adds the handler directly, so no ellipsis is shown. Example: a count of 2 gives "Add Window
	/// Handler…".
	/// </summary>
	private static string HandlerActionLabel(string baseLabel, int availableOwnerCount) =>
		availableOwnerCount == 1 ? baseLabel : baseLabel + "…";

	/// <summary>
	/// Does nothing when no view model is subscribed, because owner lookup depends on it.
	/// </summary>
	private async Task AddRootWindowHandlerAsync(string eventName)
	{
		if (_subscribedVm is null)
			return;

		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			_document.Handlers.Any(handler =>
				handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		SourceFile? owner = await ResolveOwnerAsync(eventName, availableOwners);
		if (owner is null)
			return;

		// The default method name joins the document name and the event, e.g. "MainToolbar" and
		// "Click" give "MainToolbar_Click". If a binding already exists for this owner and event,
		// its method name is reused and no duplicate is added.
		string method = _document.Name + "_" + eventName;
		ToolbarHandlerBinding? existing = _document.Handlers.FirstOrDefault(handler =>
			handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
			&& handler.OwnerName.Equals(owner.Name, StringComparison.OrdinalIgnoreCase));

		if (existing is null)
		{
			UpdateDocument(document => document.Handlers.Add(new ToolbarHandlerBinding
			{
				EventName = eventName,
				OwnerName = owner.Name,
				MethodName = method
			}));
		}
		else
			method = existing.MethodName;

		ItemTabViewModel? targetTab = GetOrCreateTargetTab(owner);
		// When no tab is found, code generation is skipped, but navigation is still attempted.
		targetTab?.AddToolbarEventHandler(_document.Name, eventName);
		NavigateToHandler(owner.Name, method);
	}

	private async Task AddEmbeddedMenuHandlerAsync(string toolbarItemId, string menuNodeId)
	{
		if (_subscribedVm is null)
			return;

		ToolbarNode? toolbarItem = _document.FindItem(toolbarItemId);
		MenuNode? node = FindMenuNode(toolbarItem?.Menu, menuNodeId);
		string? eventName = node is null ? null : GetMenuHandlerEventName(node);
		if (toolbarItem is null || node is null || eventName is null)
			return;

		// The name is made unique before the method name is derived from it, so generated methods
		// follow the stored name. The base name passed depends on whether the node is a menu or a
		// menu item.
		string normalisedName = NormaliseUniqueMenuNodeName(node.Name, node.Id, node.IsMenu ? "menu" : "menuItem");
		if (!node.Name.Equals(normalisedName, StringComparison.Ordinal))
		{
			UpdateItem(toolbarItemId, item =>
			{
				MenuNode? updatedNode = FindMenuNode(item.Menu, menuNodeId);
				if (updatedNode is not null)
					updatedNode.Name = normalisedName;
			});
			// The item and node are read again from _document after the rename, so later steps see
			// the renamed node; if the node has vanished, the add is abandoned.
			toolbarItem = _document.FindItem(toolbarItemId);
			node = FindMenuNode(toolbarItem?.Menu, menuNodeId);
			if (node is null)
				return;
		}

		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			node.Handlers.Any(handler =>
				handler.OwnerKind == MenuHandlerOwnerKind.Window
				&& handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		SourceFile? owner = await ResolveOwnerAsync(eventName, availableOwners);
		if (owner is null)
			return;

		string method = node.Name + "_" + eventName;
		MenuHandlerBinding? existing = node.Handlers.FirstOrDefault(handler =>
			handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
			&& handler.OwnerKind == MenuHandlerOwnerKind.Window
			&& handler.OwnerName.Equals(owner.Name, StringComparison.OrdinalIgnoreCase));

		if (existing is null)
		{
			UpdateItem(toolbarItemId, item =>
			{
				MenuNode? updatedNode = FindMenuNode(item.Menu, menuNodeId);
				if (updatedNode is null)
					return;

				updatedNode.Handlers.Add(new MenuHandlerBinding
				{
					EventName = eventName,
					OwnerKind = MenuHandlerOwnerKind.Window,
					OwnerName = owner.Name,
					MethodName = method
				});
			});
		}
		else
			method = existing.MethodName;

		ItemTabViewModel? targetTab = GetOrCreateTargetTab(owner);
		targetTab?.AddToolbarEventHandler(node.Name, eventName);
		NavigateToHandler(owner.Name, method);
	}

	/// <summary>
	/// Passing null makes the item's primary event the target.
	/// </summary>
	private Task AddWindowHandlerAsync(string itemId) =>
		AddWindowEventHandlerAsync(itemId, null);

	private async Task AddWindowEventHandlerAsync(string itemId, string? selectedEventName)
	{
		if (_subscribedVm is null)
			return;

		ToolbarNode? item = _document.FindItem(itemId);
		// An item without a primary event has no events to bind, so nothing happens.
		if (item?.PrimaryEventName is null)
			return;

		string normalisedName = NormaliseUniqueToolbarItemName(item.Name, item.Id);
		if (!item.Name.Equals(normalisedName, StringComparison.Ordinal))
		{
			UpdateItem(itemId, node => node.Name = normalisedName);
			item = _document.FindItem(itemId);
			if (item is null)
				return;
		}

		string eventName = selectedEventName ?? item.PrimaryEventName;
		// An explicitly chosen event must be one of the item's EventNames, checked with Contains.
		if (eventName is null || !item.EventNames.Contains(eventName))
			return;

		List<SourceFile> availableOwners = FindAvailableHandlerOwners(ownerName =>
			item.Handlers.Any(handler =>
				handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
				&& handler.OwnerName.Equals(ownerName, StringComparison.OrdinalIgnoreCase)));

		SourceFile? owner = await ResolveOwnerAsync(eventName, availableOwners);
		if (owner is null)
			return;

		string method = item.Name + "_" + eventName;
		ToolbarHandlerBinding? existing = item.Handlers.FirstOrDefault(handler =>
			handler.EventName.Equals(eventName, StringComparison.OrdinalIgnoreCase)
			&& handler.OwnerName.Equals(owner.Name, StringComparison.OrdinalIgnoreCase));

		if (existing is null)
		{
			UpdateItem(itemId, node =>
			{
				node.Handlers.Add(new ToolbarHandlerBinding
				{
					EventName = eventName,
					OwnerName = owner.Name,
					MethodName = method
				});
			});
		}
		else
			method = existing.MethodName;

		ItemTabViewModel? targetTab = GetOrCreateTargetTab(owner);
		targetTab?.AddToolbarEventHandler(item.Name, eventName);
		// Navigation uses a fresh binding built from the resolved owner and method, rather than
		// the stored one.
		NavigateToHandler(new ToolbarHandlerBinding { EventName = eventName, OwnerName = owner.Name, MethodName = method });
	}

	/// <summary>
	/// Windows that use this toolbar, looked up by the toolbar's source file name. Returns an empty
	/// list when no view model is subscribed.
	/// </summary>
	private List<SourceFile> FindToolbarOwners()
	{
		return _subscribedVm?.FindWindowsUsingToolbar(_subscribedVm.SourceFile.Name) ?? new List<SourceFile>();
	}

	/// <summary>
	/// The predicate returns true for a window that is already bound, and those windows are
	/// excluded.
	/// </summary>
	private List<SourceFile> FindAvailableHandlerOwners(Func<string, bool> hasBinding)
	{
		return FindToolbarOwners()
			.Where(window => !hasBinding(window.Name))
			.ToList();
	}

	/// <summary>
	/// Returns null for no windows, or when the picker is cancelled. A single window is returned
	/// without prompting. For several, a modal picker is shown over the containing Window; if the
	/// view is not hosted in a Window, the first candidate is taken.
	/// </summary>
	private async Task<SourceFile?> ResolveOwnerAsync(string eventName, IReadOnlyList<SourceFile> windows)
	{
		if (windows.Count == 0)
			return null;

		if (windows.Count == 1)
			return windows[0];

		if (TopLevel.GetTopLevel(this) is not Window owner)
			return windows[0];

		var options = windows
			.Select(window => new MenuHandlerOwnerChoice
			{
				OwnerName = window.Name,
				Label = window.Name,
				Description = $"Adds a {eventName} handler to {window.Name}."
			})
			.ToList();

		var dialog = new MenuHandlerOwnerPickerDialog(
			"Choose which window should own this toolbar handler.",
			options);

		await dialog.ShowDialog(owner);

		if (!dialog.Confirmed || dialog.SelectedOwner is null)
			return null;

		// The chosen entry is mapped back to its SourceFile by case-insensitive name.
		return windows.FirstOrDefault(window =>
			window.Name.Equals(dialog.SelectedOwner.OwnerName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Returns the tab that should receive the generated handler, or null if none is available.
	/// </summary>
	private ItemTabViewModel? GetOrCreateTargetTab(SourceFile owner)
	{
		if (_subscribedVm is null)
			return null;

		// Route through MainWindowViewModel so the owner tab is opened/focused.
		// If that tab is already open, return the exact tab instance.
		if (_mainVm is not null)
		{
			_mainVm.OpenFileCommand.Execute(owner);
			// The tab is matched by reference to the same SourceFile; this returns null if the
			// command opened no matching ItemTabViewModel.
			return _mainVm.OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(tab => ReferenceEquals(tab.SourceFile, owner));
		}

		// Without a main view model, a standalone tab is built that shares this editor's undo
		// manager and project. It is not added to any tab list here.
		ItemTabViewModel target = new(owner, _subscribedVm.UndoManager);
		if (_subscribedVm.Project is not null)
			target.SetProject(_subscribedVm.Project);
		return target;
	}
}
