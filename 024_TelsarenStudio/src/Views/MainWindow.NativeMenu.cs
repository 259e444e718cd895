/*
 * Builds the platform's native menu bar from the in-window MainMenu and attaches it to the window.
 * Mirror copies each MenuItem recursively and records every named item in a dictionary, so
 * BuildNativeMenu can look items up by name. The local Item function falls back to a new,
 * unattached NativeMenuItem when no copy exists. A NativeMenuScope holds these items with the
 * window and view model, keeps them current on view-model property changes and submenu Opening
 * events, and handles copy, cut and paste itself. The menu is set on the window only after every
 * hook and dynamic submenu is in place.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds the platform menu bar (the macOS global menu) as a mirror of the in-window menu: each
    /// native item raises its in-window item's Click, which runs the same command or handler. The
    /// NativeMenuScope keeps the items whose state follows the view model (PropertyChangedHandler).
    /// Items the in-window menu has no action for exist only for that state and are not shown.
    /// </summary>
    private void BuildNativeMenu(MainWindowViewModel vm)
    {
        // Keyed by the in-window item's Name; if a name repeats, the later copy replaces the
        // earlier one.
        var mirrored = new Dictionary<string, NativeMenuItem>();
        var nativeMenu = new NativeMenu();
        // Without a MainMenu the native menu stays empty, and every Item lookup below returns an
        // unattached item.
        if (this.FindControl<Menu>("MainMenu") is { } mainMenu)
        {
            // Only MenuItem children become top-level entries; anything else at the top level is
            // dropped.
            foreach (var child in mainMenu.Items)
                if (child is MenuItem top)
                    nativeMenu.Items.Add(Mirror(top, mirrored));
        }

        // A fallback item is never added to nativeMenu, so it can carry state but never appears.
        // The header is used only for that fallback, and a mirrored item keeps the header it was
        // given.
        NativeMenuItem Item(string name, string header) =>
            mirrored.TryGetValue(name, out var item) ? item : new NativeMenuItem(header);

        // Status, debug and View headers start from the view model's current text, and the scope
        // updates them afterwards.
        var scope = new NativeMenuScope
        {
            window = this,
            vm = vm,
            nativeMenu = nativeMenu,
            newSolution = Item("NewSolutionMenuItem", "New Solution…"),
            solutionChooser = Item("SolutionChooserMenuItem", "Solution Chooser…"),
            printSource = Item("PrintSourceMenuItem", "Print…"),
            save = Item("SaveMenuItem", "Save"),
            saveAs = Item("SaveSolutionAsMenuItem", "Save As…"),
            insertContainer = Item("InsertContainerMenuItem", "Container"),
            insertWindow = Item("InsertWindowMenuItem", "Window"),
            insertMenuBar = Item("InsertMenuBarMenuItem", "Menu Bar"),
            insertToolbar = Item("InsertToolbarMenuItem", "Toolbar"),
            insertNavigationBar = Item("InsertNavigationBarMenuItem", "Navigation Bar"),
            insertWebContainer = Item("InsertWebContainerMenuItem", "Web Container"),
            insertInterface = Item("InsertInterfaceMenuItem", "Interface"),
            insertModule = Item("InsertModuleMenuItem", "Module"),
            insertEnumeration = Item("InsertEnumerationMenuItem", "Enumeration"),
            insertClass = Item("InsertClassMenuItem", "Class"),
            insertFolder = Item("InsertFolderMenuItem", "Folder"),
            insertImageAssets = Item("InsertImageAssetsMenuItem", "Image Assets…"),
            insertProjectResources = Item("InsertProjectResourcesMenuItem", "Resources…"),
            insertProjectResourceFolder = Item("InsertProjectResourceFolderMenuItem", "Resource Folder…"),
            insertConstant = Item("InsertConstantMenuItem", "Constant"),
            insertMultipleFields = Item("InsertMultipleFieldsMenuItem", "Multiple Fields…"),
            insertConstructor = Item("InsertConstructorMenuItem", "Constructor"),
            insertDestructor = Item("InsertDestructorMenuItem", "Destructor"),
            insertEvent = Item("InsertEventMenuItem", "Event"),
            insertEventHandler = Item("InsertEventHandlerMenuItem", "Event Handler"),
            insertMethod = Item("InsertMethodMenuItem", "Method"),
            insertExtensionMethod = Item("InsertExtensionMethodMenuItem", "Extension Method"),
            insertProperty = Item("InsertPropertyMenuItem", "Property"),
            insertComputedProperty = Item("InsertComputedPropertyMenuItem", "Computed Property"),
            insertNote = Item("InsertNoteMenuItem", "Note"),
            addProject = Item("AddProjectMenuItem", "Add Project…"),
            deleteProject = Item("DeleteProjectMenuItem", "Delete Project"),
            pluginLibrary = Item("PluginLibraryMenuItem", "Plugin Library…"),
            newSolutionScript = Item("NewIdeScriptMenuItem", "New Script"),
            importSolutionScript = Item("ImportSolutionScriptMenuItem", "Import Script…"),
            addCurrentScript = Item("AddCurrentScriptMenuItem", "Add Current Script to Solution"),
            runCurrentIdeScript = Item("RunCurrentIdeScriptMenuItem", "Run Script"),
            debugCurrentIdeScript = Item("DebugCurrentIdeScriptMenuItem", "Debug Script"),
            stopIdeScript = Item("StopIdeScriptMenuItem", "Stop Script"),
            refreshSourceControl = Item("RefreshSourceControlMenuItem", "Refresh"),
            setupSourceControl = Item("SetupSourceControlMenuItem", "Set Up Repository"),
            createBranchSourceControl = Item("CreateBranchSourceControlMenuItem", "Create Branch…"),
            switchSourceControl = Item("SwitchSourceControlMenuItem", "Switch Branch…"),
            commitSourceControl = Item("CommitSourceControlMenuItem", "Commit…"),
            sourceControlStatus = Item("SourceControlStatusMenuItem", vm.SourceControlAvailabilityText),
            run = Item("RunMenuItem", "Run"),
            profileApp = Item("ProfileAppMenuItem", "Profile"),
            openWebApp = Item("OpenWebAppMenuItem", "Open Web App"),
            build = Item("BuildMenuItem", "Build"),
            publish = Item("PublishMenuItem", "Publish…"),
            resumePause = Item("ResumePauseMenuItem", vm.DebugResumePauseMenuHeader),
            stopDebugging = Item("StopDebuggingMenuItem", "Stop"),
            stepSubmenu = Item("StepMenuItem", "Step"),
            stepOver = Item("StepOverMenuItem", "Step Over"),
            stepInto = Item("StepIntoMenuItem", "Step Into"),
            stepOut = Item("StepOutMenuItem", "Step Out"),
            profileRemotely = Item("ProfileRemotelyMenuItem", "Profile Remotely"),
            mobileTarget = Item("MobileTargetMenuItem", "Mobile Target"),
            mobilePreview = Item("MobilePreviewMenuItem", "Preview"),
            mobileSimulator = Item("MobileSimulatorMenuItem", "Simulator"),
            mobileDevice = Item("MobileDeviceMenuItem", "Device"),
            mobileReset = Item("ResetMobilePreviewDataMenuItem", "Reset Mobile Preview Data"),
            runSolutionTests = Item("RunSolutionTestsMenuItem", "Run All Tests in Solution"),
            runActiveProjectTests = Item("RunActiveProjectTestsMenuItem", "Run Tests of Project"),
            runTestAtCaret = Item("RunTestAtCaretMenuItem", "Run Test at Caret"),
            debugTestAtCaret = Item("DebugTestAtCaretMenuItem", "Debug Test at Caret"),
            rerunFailedTests = Item("RerunFailedTestsMenuItem", "Rerun Failed Tests"),
            stopTests = Item("StopTestsMenuItem", "Stop Tests"),
            addUnitTest = Item("AddUnitTestMenuItem", "Unit Test"),
            addTestHelper = Item("AddTestHelperMenuItem", "Test Helper"),
            analyse = Item("AnalyseMenuItem", "Analyse"),
            breakpointToggle = Item("BreakpointToggleMenuItem", vm.BreakpointToggleHeader),
            clearAllBreakpoints = Item("ClearAllBreakpointsMenuItem", "Clear All Breakpoints"),
            showAllBreakpoints = Item("ShowAllBreakpointsMenuItem", "Show All Breakpoints"),
            viewLeftSidebar = Item("ViewLeftSidebarMenuItem", vm.LeftSidebarMenuHeader),
            viewBottomPanel = Item("ViewBottomPanelMenuItem", vm.BottomPanelMenuHeader),
            viewAiAssistant = Item("ViewAiAssistantMenuItem", vm.ChatPanelMenuHeader),
            viewAiAssistantLocation = Item("ViewAiAssistantLocationMenuItem", vm.ChatPanelLocationMenuHeader)
        };
        // ??= keeps the submenu Mirror already created and only makes a new one for a fallback
        // item; the scope stores the resulting menu.
        scope.openRecentMenu = Item("OpenRecentMenuItem", "Open Recent").Menu ??= new NativeMenu();
        // The item is kept in a field, not only its menu, so the Run Remotely submenu can be
        // rebuilt later.
        _nativeRunRemotelyMenuItem = Item("RunRemotelyMenuItem", "Run Remotely");
        _nativeRunRemotelyMenuItem.Menu ??= new NativeMenu();
        _nativeRunPersonalScriptsMenu = Item("RunPersonalScriptsMenuItem", "Run").Menu ??= new NativeMenu();
        _nativeEditPersonalScriptsMenu = Item("EditPersonalScriptsMenuItem", "Edit").Menu ??= new NativeMenu();

        // Opening is hooked only when the item has a submenu; a fallback top-level item has none,
        // so the hook is skipped.
        if (Item("FileMenu", "File").Menu is { } fileMenu)
            fileMenu.Opening += scope.OnFileMenuOpening;
        if (Item("EditMenu", "Edit").Menu is { } editMenu)
            editMenu.Opening += scope.OnEditMenuOpening;
        if (Item("ViewMenu", "View").Menu is { } viewMenu)
            viewMenu.Opening += scope.OnViewMenuOpening;
        if (Item("ScriptsMenu", "Scripts").Menu is { } scriptsMenu)
            scriptsMenu.Opening += scope.OnIdeScriptsMenuOpening;
        // Mirror gives these three items no Click, so these handlers are their only action.
        Item("CopyMenuItem", "Copy").Click += scope.OnShortcutCopy;
        Item("CutMenuItem", "Cut").Click += scope.OnShortcutCut;
        Item("PasteMenuItem", "Paste").Click += scope.OnShortcutPaste;

        // Subscribes on every call to BuildNativeMenu.
        vm.PropertyChanged += scope.PropertyChangedHandler;
        // Sets the Insert items' initial state before any property change arrives.
        scope.UpdateInsertMenuState();
        RebuildNativeRunRemotelyMenu(vm);
        RebuildNativePersonalIdeScriptsMenu(vm);
        // Attached last, so the window receives the menu only once its items, hooks and dynamic
        // submenus exist.
        NativeMenu.SetMenu(this, nativeMenu);
    }

    /// <summary>
    /// A native copy of an in-window menu item and its submenu. Copy, cut and paste are routed by
    /// the scope's own handlers, so their native items do not raise the in-window Click.
    /// </summary>
    private static NativeMenuItem Mirror(MenuItem source, Dictionary<string, NativeMenuItem> mirrored)
    {
        // A header that is not a string becomes empty, and every underscore is removed; for
        // example, "_File" becomes "File".
        var item = new NativeMenuItem((source.Header as string ?? string.Empty).Replace("_", string.Empty))
        {
            Gesture = source.InputGesture
        };
        // An unnamed item is still copied but cannot be looked up by name later.
        if (source.Name is { } name)
            mirrored[name] = item;
        // These four named items always get a submenu, even when the in-window item has no
        // children yet. An item that gets a submenu is given no Click.
        if (source.Items.Count > 0 || source.Name is "RunRemotelyMenuItem" or "OpenRecentMenuItem" or "RunPersonalScriptsMenuItem" or "EditPersonalScriptsMenuItem")
        {
            item.Menu = new NativeMenu();
            foreach (var child in source.Items)
            {
                // Children other than MenuItem and Separator are skipped.
                if (child is MenuItem childItem)
                    item.Menu.Items.Add(Mirror(childItem, mirrored));
                else if (child is Separator)
                    item.Menu.Items.Add(new NativeMenuItemSeparator());
            }
        }
        else if (source.Name is not ("CopyMenuItem" or "CutMenuItem" or "PasteMenuItem"))
        {
            // The lambda captures the in-window item and raises Click on it at click time, so
            // handlers attached after the copy was made still run.
            item.Click += (_, _) => source.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
        return item;
    }
}
