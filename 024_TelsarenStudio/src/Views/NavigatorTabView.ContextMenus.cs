/*
 * Builds the right-click menus for the solution navigator's project, plugin-package and
 * source-file nodes, appending items and separators to a caller-supplied ContextMenu in a fixed
 * order. Most click handlers set SelectedNavigatorNode to the clicked node before running a
 * view-model command that is given null, so that command acts on the current selection. Other
 * handlers pass the node, project or source file directly. Enabled states, labels and which items
 * appear are all decided once, when the menu is built, and are not refreshed while it is open.
 * Handlers that open dialogs or use the clipboard look up this view's top-level, and do nothing if
 * that lookup fails.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Telsaren.Studio.Views;

/// <summary>
/// Context menus (project, plugin leaf, source file, folder) for the solution navigator.
/// </summary>
public partial class NavigatorTabView
{
	/// <summary>
	/// Adds the project menu. It adds nothing when the node carries no project. Items go in groups:
	/// folder and insert, themes for desktop projects only, asset import, plugins, tests, paste,
	/// then localisation, the mobile-only entries, rename and delete.
	/// </summary>
	internal void AddProjectContextMenuItems(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
	{
		var project = node.Project;
		if (project == null) return;

		// Offering to make the active project current would do nothing, so this entry and its
		// separator are left out for the active project.
		if (vm.ActiveProject != project)
		{
			var setCurrentMenuItem = new MenuItem
			{
				Header = "Set as Current Project"
			};
			setCurrentMenuItem.Click += (_, _) => vm.SetActiveProjectCommand.Execute(project);
			menu.Items.Add(setCurrentMenuItem);
			menu.Items.Add(new Separator());
		}

		AddNewFolderMenuItem(menu, vm, node);
		AddInsertMenuItems(menu, vm, node);
		menu.Items.Add(new Separator());

		// Theme entries exist only for desktop projects, the ones application themes apply to.
		if (project.Type == ProjectType.Desktop)
		{
			AddThemeMenuItems(menu, vm, project);
			menu.Items.Add(new Separator());
		}

		AddAssetImportMenuItems(menu, vm, node);

		var addPluginMenuItem = new MenuItem
		{
			Header = "Add Plugin Package…",
			IsEnabled = !vm.IsSolutionReadOnly
		};
		addPluginMenuItem.Click += async (_, _) =>
		{
			// The picker is a MainWindow method, so the click is ignored when this view is hosted
			// in any other kind of top-level.
			if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
				await mainWindow.PickPluginPackageAsync(vm, project, createPackage: false);
		};
		menu.Items.Add(addPluginMenuItem);

		menu.Items.Add(new Separator());

		AddProjectTestMenuItems(menu, vm, node);
		menu.Items.Add(new Separator());

		menu.Items.Add(CreatePasteMenuItem(vm, node));
		menu.Items.Add(new Separator());

		var localisationMenuItem = new MenuItem
		{
			Header = "Localisation..."
		};
		localisationMenuItem.Click += async (_, _) =>
		{
			// Selecting the node first keeps the navigator selection in step with the project
			// whose settings dialog is opening.
			vm.SelectedNavigatorNode = node;
			await OpenProjectLocalisationSettingsAsync(vm, project);
		};
		menu.Items.Add(localisationMenuItem);

		// Navigation, mobile setup and project duplication are offered only for mobile projects.
		if (project.Type == ProjectType.Mobile)
		{
			var navigationMenuItem = new MenuItem
			{
				Header = "Navigation..."
			};
			navigationMenuItem.Click += async (_, _) =>
			{
				if (TopLevel.GetTopLevel(this) is Window owner)
					await new MobileNavigationWindow(vm, project).ShowDialog(owner);
			};
			menu.Items.Add(navigationMenuItem);

			menu.Items.Add(new MenuItem
			{
				Header = "Mobile Setup...",
				Command = vm.OpenMobileSetupCommand
			});

			var duplicateMenuItem = new MenuItem
			{
				Header = "Duplicate Project",
				IsEnabled = !vm.IsSolutionReadOnly
			};
			duplicateMenuItem.Click += (_, _) => vm.DuplicateMobileProject(project);
			menu.Items.Add(duplicateMenuItem);
		}

		var renameMenuItem = new MenuItem
		{
			Header = "Rename Project",
			IsEnabled = !vm.IsSolutionReadOnly
		};
		renameMenuItem.Click += (_, _) => vm.RenameProjectCommand.Execute(node);
		menu.Items.Add(renameMenuItem);

		// CanDeleteProject is checked while the menu is built, so the Delete entry and its
		// separator are either fully present or fully absent.
		if (vm.CanDeleteProject)
		{
			menu.Items.Add(new Separator());
			var deleteMenuItem = new MenuItem
			{
				Header = "Delete Project"
			};
			deleteMenuItem.Click += async (_, _) => await vm.DeleteProjectCommand.ExecuteAsync(project);
			menu.Items.Add(deleteMenuItem);
		}
	}

	/// <summary>
	/// Adds the project-level test entries. Add Unit Test reaches its target by selection, while
	/// Run Tests passes the node straight to the runner without a debugger.
	/// </summary>
	private static void AddProjectTestMenuItems(ContextMenu menu, MainWindowViewModel vm, NavigatorNodeViewModel node)
	{
		var addUnitTestMenuItem = new MenuItem
		{
			Header = "Add Unit Test...",
			IsEnabled = !vm.IsSolutionReadOnly
		};
		addUnitTestMenuItem.Click += (_, _) =>
		{
			vm.SelectedNavigatorNode = node;
			vm.AddUnitTestCommand.Execute(null);
		};
		menu.Items.Add(addUnitTestMenuItem);

		var runTestsMenuItem = new MenuItem
		{
			Header = "Run Tests"
		};
		runTestsMenuItem.Click += async (_, _) => await vm.RunTestsForNavigatorNodeAsync(node, debug: false);
		menu.Items.Add(runTestsMenuItem);
	}

	/// <summary>
	/// Each import entry selects the node and then awaits a command given null, so the import lands
	/// in whatever node is selected at that moment.
	/// </summary>
	internal static void AddAssetImportMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
	{
		var addImageAssetsMenuItem = new MenuItem
		{
			Header = "Add Image Assets..."
		};
		addImageAssetsMenuItem.Click += async (_, _) =>
		{
			mainVm.SelectedNavigatorNode = node;
			await mainVm.AddImageAssetsCommand.ExecuteAsync(null);
		};
		menu.Items.Add(addImageAssetsMenuItem);

		var addResourcesMenuItem = new MenuItem
		{
			Header = "Add Resource Files..."
		};
		addResourcesMenuItem.Click += async (_, _) =>
		{
			mainVm.SelectedNavigatorNode = node;
			await mainVm.AddProjectResourcesCommand.ExecuteAsync(null);
		};
		menu.Items.Add(addResourcesMenuItem);

		var addResourceFolderMenuItem = new MenuItem
		{
			Header = "Add Resource Folder..."
		};
		addResourceFolderMenuItem.Click += async (_, _) =>
		{
			mainVm.SelectedNavigatorNode = node;
			await mainVm.AddProjectResourceFolderCommand.ExecuteAsync(null);
		};
		menu.Items.Add(addResourceFolderMenuItem);
	}

	/// <summary>
	/// Adds the entries for a plugin package leaf, and adds nothing when the node has no
	/// PluginPackageId. A leaf whose Project is null belongs to shared code, which changes the
	/// remove label.
	/// </summary>
	internal void AddPluginLeafContextMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
	{
		var pluginId = node.PluginPackageId;
		if (pluginId == null) return;

		var showDetailsItem = new MenuItem
		{
			Header = "Details…"
		};
		showDetailsItem.Click += (_, _) => mainVm.ShowPluginDetailsCommand.Execute(pluginId);
		menu.Items.Add(showDetailsItem);

		// The version options are fetched here only to decide whether the entry appears. They are
		// fetched again on click, because installed versions can change while the menu is open.
		if (mainVm.GetPluginVersionSwitchOptions(pluginId, node.Project).Count > 0)
		{
			var switchVersionItem = new MenuItem
			{
				Header = "Switch to Installed Version…"
			};
			switchVersionItem.Click += async (_, _) =>
			{
				var owner = Avalonia.Controls.TopLevel.GetTopLevel(this) as Window;
				if (owner is null) return;

				var options = mainVm.GetPluginVersionSwitchOptions(pluginId, node.Project);
				// If nothing is left to switch to by the time of the click, no dialog is shown.
				if (options.Count == 0) return;

				// The switch dialog lists the options and runs the chosen switch.
				await PluginVersionSwitchWindow.OfferAsync(owner, mainVm, options);
			};
			menu.Items.Add(switchVersionItem);
		}

		var removeFromProjectItem = new MenuItem
		{
			Header = node.Project == null ? "Remove from Shared Code" : "Remove from Project",
			IsEnabled = !mainVm.IsSolutionReadOnly
		};
		removeFromProjectItem.Click += (_, _) =>
			mainVm.RemovePluginPackageCommand.Execute((pluginId, node.Project));
		menu.Items.Add(removeFromProjectItem);
	}

	/// <summary>
	/// Opens the project settings dialog modally on its Localisation section. The callback hands
	/// the before and after settings snapshots to CommitProjectSettings, so applying the changes is
	/// left to the view model. Without a Window owner it returns without showing anything.
	/// </summary>
	private async Task OpenProjectLocalisationSettingsAsync(MainWindowViewModel mainVm, TelsarenProject project)
	{
		if (TopLevel.GetTopLevel(this) is not Window owner) return;
		var window = new ProjectSettingsWindow(
			mainVm.CreateProjectSettingsViewModel(project),
			(oldSnapshot, newSnapshot) => mainVm.CommitProjectSettings(project, oldSnapshot, newSnapshot),
			initialSection: ProjectSettingsSection.Localisation);
		await window.ShowDialog(owner);
	}

	/// <summary>
	/// Adds the source-file menu, and adds nothing when the node has no SourceFile. The file's
	/// kind, build scope, name and project decide which groups appear.
	/// </summary>
	internal void AddSourceFileContextMenuItems(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel node)
	{
		if (node.SourceFile == null) return;

		var printSourceMenuItem = new MenuItem
		{
			Header = "Print / Export PDF…"
		};
		printSourceMenuItem.Click += (_, _) =>
		{
			PrintSourceWindow.Show(mainVm, SourcePrintScope.SelectedItems, new[] { node.SourceFile });
		};
		menu.Items.Add(printSourceMenuItem);
		menu.Items.Add(new Separator());

		// The file named App, in any letter case, is protected: it gets no build-scope conversion,
		// delete, duplicate or rename entries.
		var isAppFile = node.SourceFile.Name.Equals("App", System.StringComparison.OrdinalIgnoreCase);
		var sourceFile = node.SourceFile;
		// This is true only for a web page whose name matches the project's DefaultWebPage,
		// ignoring case. For example, page "index" with default "Index" gives true. With no
		// project, the null-conditional yields null and the "== true" test turns that into false.
		// A true value disables both Set as Default and Delete.
		var isDefaultWebPage = sourceFile.Kind == SourceKind.WebPage
			? node.Project?.BuildSettings.DefaultWebPage.Equals(node.SourceFile.Name,
				System.StringComparison.OrdinalIgnoreCase) == true
			: false;

		var openSourceMenuItem = new MenuItem
		{
			Header = "Open in Tab"
		};
		openSourceMenuItem.Click += (_, _) =>
		{
			var clickedFile = node.SourceFile;
			// The open is queued at Background priority, so it runs after the menu click has
			// finished being handled rather than inside it.
			Dispatcher.UIThread.Post(() => mainVm.OpenFileCommand.Execute(clickedFile),
				DispatcherPriority.Background);
		};
		menu.Items.Add(openSourceMenuItem);

		// Classes, web pages, interfaces and windows get the entry that generates missing
		// interface members.
		var supportsFormatting = sourceFile.Kind is
			SourceKind.Class or
			SourceKind.WebPage or
			SourceKind.Interface or
			SourceKind.Window;
		if (supportsFormatting)
		{
			var formatSourceMenuItem = new MenuItem
			{
				Header = "Generate Missing Interface Members",
				IsEnabled = !mainVm.IsSolutionReadOnly
			};
			formatSourceMenuItem.Click += async (_, _) =>
			{
				await mainVm.GenerateInterfaceMembersAsync(node.SourceFile);
			};
			menu.Items.Add(formatSourceMenuItem);
		}

		// Default-page, test and build-scope entries need an owning project, so nodes without one
		// skip the whole group.
		if (node.Project != null)
		{
			menu.Items.Add(new Separator());

			if (sourceFile.Kind == SourceKind.WebPage)
			{
				var setAsDefaultWebPageMenuItem = new MenuItem
				{
					Header = "Set as Default Web Page",
					IsEnabled = !isDefaultWebPage
				};
				setAsDefaultWebPageMenuItem.Click += (_, _) => mainVm.SetDefaultWebPage(node);
				menu.Items.Add(setAsDefaultWebPageMenuItem);
				menu.Items.Add(new Separator());
			}

			// Files in Application scope are offered a new unit test. Files in any other scope are
			// offered Run Tests and Debug Test, which differ only in the debug flag.
			if (node.SourceFile.BuildScope == SourceBuildScope.Application)
			{
				var addUnitTestMenuItem = new MenuItem
				{
					Header = "Add Unit Test...",
				};
				addUnitTestMenuItem.Click += (_, _) =>
				{
					mainVm.SelectedNavigatorNode = node;
					mainVm.AddUnitTestCommand.Execute(null);
				};
				menu.Items.Add(addUnitTestMenuItem);
			}
			else
			{
				var runTestsMenuItem = new MenuItem
				{
					Header = "Run Tests"
				};
				runTestsMenuItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node, debug: false);
				menu.Items.Add(runTestsMenuItem);

				var debugTestsMenuItem = new MenuItem
				{
					Header = "Debug Test"
				};
				debugTestsMenuItem.Click += async (_, _) => await mainVm.RunTestsForNavigatorNodeAsync(node, debug: true);
				menu.Items.Add(debugTestsMenuItem);
			}

			// Both target scopes are always listed, and the one the file is already in is
			// disabled.
			if (!isAppFile && SourceFile.SupportsTestScope(sourceFile.Kind))
			{
				var convertBuildScopeMenuItem = new MenuItem
				{
					Header = "Convert Build Scope...",
				};

				var applicationMenuItem = new MenuItem
				{
					Header = "Application",
					IsEnabled = node.SourceFile.BuildScope != SourceBuildScope.Application
				};
				applicationMenuItem.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Application);

				var testMenuItem = new MenuItem
				{
					Header = "Test",
					IsEnabled = node.SourceFile.BuildScope != SourceBuildScope.Test
				};
				testMenuItem.Click += (_, _) => mainVm.ConvertSourceBuildScope(node.SourceFile, SourceBuildScope.Test);

				convertBuildScopeMenuItem.Items.Add(applicationMenuItem);
				convertBuildScopeMenuItem.Items.Add(testMenuItem);
				menu.Items.Add(convertBuildScopeMenuItem);
			}
		}

		// Modules, which hold nested sources, also get the same insert entries as projects.
		if (sourceFile.Kind == SourceKind.Module)
		{
			menu.Items.Add(new Separator());
			AddInsertMenuItems(menu, mainVm, node);
		}

		if (mainVm.CanEditInspectorBehaviour(node))
		{
			menu.Items.Add(new Separator());
			var behaviourMenuItem = new MenuItem { Header = "Inspector Behaviour..." };
			behaviourMenuItem.Click += async (_, _) =>
			{
				mainVm.SelectedNavigatorNode = node;
				await mainVm.EditInspectorBehaviourAsync(node);
			};
			menu.Items.Add(behaviourMenuItem);
		}

		if (mainVm.CanToggleAvailableInDesigner(node))
		{
			menu.Items.Add(new Separator());
			// The label reflects the designer flag at build time, and the click toggles it
			// whichever way it currently stands.
			var label = node.SourceFile.AvailableInDesigner ? "Remove from Visual Designer" : "Make Available in Visual Designer";
			var availableInDesignerMenuItem = new MenuItem { Header = label };
			availableInDesignerMenuItem.Click += (_, _) =>
			{
				mainVm.SelectedNavigatorNode = node;
				mainVm.ToggleAvailableInDesigner(node);
			};
			menu.Items.Add(availableInDesignerMenuItem);
		}

		// Enums and modules can take members too, so this set is wider than the one used for
		// interface generation. The submenu header names the target file.
		var supportsMembers = sourceFile.Kind is
			SourceKind.Class or
			SourceKind.Module or
			SourceKind.WebPage or
			SourceKind.Enum or
			SourceKind.Interface or
			SourceKind.Window;
		if (supportsMembers)
		{
			menu.Items.Add(new Separator());
			var addMenu = new MenuItem { Header = $"Add to {node.SourceFile.Name}" };
			AddMemberMenuItems(addMenu, mainVm, node, sourceFile.Kind);
			menu.Items.Add(addMenu);
		}

		menu.Items.Add(new Separator());
		menu.Items.Add(CreateCopyMenuItem(mainVm, node));
		menu.Items.Add(CreatePasteMenuItem(mainVm, node));

		if (!isAppFile)
		{
			menu.Items.Add(new Separator());
			var deleteMenuItem = new MenuItem
			{
				Header = "Delete",
				IsEnabled = !isDefaultWebPage
			};
			deleteMenuItem.Click += (_, _) => mainVm.DeleteNavigatorItem(node);
			menu.Items.Add(deleteMenuItem);

			menu.Items.Add(new Separator());
			var duplicateMenuItem = new MenuItem
			{
				Header = "Duplicate"
			};
			// The shortcut is only displayed next to the item; the bool selects the macOS form of
			// the gesture.
			duplicateMenuItem.InputGesture = MainWindow.CreateDuplicateKeyGesture(OperatingSystem.IsMacOS());
			duplicateMenuItem.Click += (_, _) => mainVm.DuplicateNavigatorItem(node);
			menu.Items.Add(duplicateMenuItem);

			var renameMenuItem = new MenuItem
			{
				Header = "Rename"
			};
			renameMenuItem.Click += (_, _) => mainVm.RenameNavigatorItem(node);
			menu.Items.Add(renameMenuItem);
		}
	}

	/// <summary>
	/// Selects the given node before running AddFolderCommand with null, so the new folder is
	/// created under that node.
	/// </summary>
	private void AddNewFolderMenuItem(ContextMenu menu, MainWindowViewModel mainVm, NavigatorNodeViewModel folderNode)
	{
		var newFolderMenuItem = new MenuItem
		{
			Header = "New Folder"
		};
		newFolderMenuItem.Click += (_, _) =>
		{
			mainVm.SelectedNavigatorNode = folderNode;
			mainVm.AddFolderCommand.Execute(null);
		};
		menu.Items.Add(newFolderMenuItem);
	}

	/// <summary>
	/// Builds Copy. It writes the node's clipboard text only when both the text and the top-level
	/// clipboard exist, and otherwise does nothing.
	/// </summary>
	private MenuItem CreateCopyMenuItem(MainWindowViewModel mainVm, NavigatorNodeViewModel node)
	{
		var item = new MenuItem { Header = "Copy" };
		item.Click += async (_, _) =>
		{
			var text = GetNavigatorClipboardText(mainVm, node);
			var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
			if (clipboard != null && text != null)
				await clipboard.SetTextAsync(text);
		};
		return item;
	}

	/// <summary>
	/// Builds Paste. The clipboard is looked up at click time and wrapped in a reader delegate, so
	/// the paste logic pulls the text itself. When there is no clipboard, that delegate yields null
	/// text.
	/// </summary>
	private MenuItem CreatePasteMenuItem(MainWindowViewModel mainVm, NavigatorNodeViewModel targetNode)
	{
		var item = new MenuItem { Header = "Paste" };
		item.Click += async (_, _) =>
		{
			var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
			await PasteNavigatorClipboardAtAsync(mainVm, targetNode, () => clipboard != null
				? clipboard.TryGetTextAsync()
				: Task.FromResult<string?>(null));
		};
		return item;
	}
}
