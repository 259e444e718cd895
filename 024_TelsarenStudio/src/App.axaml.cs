using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Views;

namespace Telsaren.Studio;

/// <summary>
/// The Studio's application: it starts on the startup window, opens the solution named on the
/// command line (or shows the solution chooser), and gives every main window one place for the
/// application-wide actions: new windows, the About window, error messages, themes and gestures.
/// </summary>
public partial class App : Application
{
    private static ChooseSolutionWindow? s_chooser;

    /// <summary>The update check shared by every main window.</summary>
    internal static StudioUpdateSession? UpdateChecks { get; private set; }

    /// <summary>Folders last chosen in each kind of file picker, for the whole session.</summary>
    internal static FilePickerFolderHistory FilePickerFolderHistory { get; } = new();

    /// <summary>Replaces the project removal window when set (tests answer it themselves).</summary>
    internal static Func<ProjectRemovalConfirmation, Task<bool>>? RemoveProjectConfirmation { get; set; }

    internal static bool IsQuitting { get; private set; }

    private static ApplicationShutdownCoordinator? s_shutdown;

    /// <summary>Quits the application, asking first about unsaved changes (File > Exit).</summary>
    internal static void RequestShutdown() => Desktop?.TryShutdown();

    internal static bool IsChooserOpen => s_chooser is not null;

    internal static bool IsDarkMode => Current?.ActualThemeVariant == ThemeVariant.Dark;

    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ApplyTheme();
            UpdateChecks = new StudioUpdateSession(new UpdateCheckService());
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
            s_shutdown = new ApplicationShutdownCoordinator(
                () => desktop.Windows.OfType<IApplicationShutdownParticipant>().ToList(),
                () => desktop.TryShutdown(),
                () => IsQuitting = false);
            desktop.ShutdownRequested += (_, args) =>
            {
                IsQuitting = true;
                // Unsaved changes or a debug session are confirmed first; the coordinator shuts
                // down again once they are answered.
                if (s_shutdown.ShouldDeferShutdown())
                    args.Cancel = true;
            };

            // The first argument that is not an option names the solution to open.
            var solutionPath = desktop.Args?.FirstOrDefault(arg => !arg.StartsWith('-'));
            var startup = new StartupWindow();
            var splash = new StartupSplashPresentation(desktop, startup, PreferencesService.Load().ShowStartupSplash,
                (delay, token) => Task.Delay(delay, token), CancellationToken.None);
            if (solutionPath is null)
            {
                ShowChooser(ChooserCategory.RecentSolutions);
                splash.Dispose();
            }
            else
            {
                splash.SolutionRequested();
                _ = OpenAtStartupAsync(solutionPath, startup, splash);
            }
            _ = UpdateChecks.CheckAutomaticallyAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task OpenAtStartupAsync(string path, StartupWindow startup, StartupSplashPresentation splash)
    {
        // The startup window shows the load's progress once it takes longer than the splash delay,
        // and becomes visible at once when an error has to be shown over it.
        var opened = await OpenSolutionWindowAsync(path, startup, splash.EnsureDialogOwner);
        splash.Dispose();
        if (!opened)
            ShowChooser(ChooserCategory.RecentSolutions);
        startup.Close();
    }

    /// <summary>
    /// Reads the solution at path while the owner shows the loading state, then opens it in a new
    /// main window. A failure is reported over the owner (made ready first by beforeDialog) and
    /// gives false.
    /// </summary>
    private static async Task<bool> OpenSolutionWindowAsync(string path, Window owner, Action? beforeDialog = null)
    {
        using var cancellation = new CancellationTokenSource();
        TelsarenSolution solution;
        using (new SolutionLoadingFeedback(owner, $"Opening {System.IO.Path.GetFileName(path)}…", cancellation.Cancel))
        {
            try
            {
                solution = await Task.Run(() => SolutionReader.Load(path), cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                beforeDialog?.Invoke();
                await ShowOpenErrorAsync($"The solution could not be opened: {ex.Message}", owner);
                return false;
            }
        }
        var window = await ShowMainWindowAsync(solution, cancellation.Token);
        PreferencesService.AddRecentProject(solution.Name, solution.FilePath ?? path);
        return window is not null;
    }

    /// <summary>Creates a main window with its view model and loads the solution into it.</summary>
    private static async Task<MainWindow?> ShowMainWindowAsync(TelsarenSolution? solution, CancellationToken token)
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        vm.NewWindowRequested += ShowChooser;
        vm.RequestOpenSolutionErrorDialog = message => ShowOpenErrorAsync(message, window);
        if (Desktop is { } desktop && desktop.MainWindow is null or StartupWindow)
            desktop.MainWindow = window;
        window.Show();
        if (solution is not null)
            await vm.LoadSolutionForOpeningAsync(solution, token);
        return window;
    }

    /// <summary>Opens the solution file in a window of its own, reporting a failure over owner.</summary>
    internal static void CreateWindowFromFile(string path, Window owner)
    {
        _ = OpenSolutionWindowAsync(path, owner);
    }

    /// <summary>
    /// Shows the solution chooser on the given category (one chooser at a time). Its choice opens
    /// in a new main window; cancelling only closes it.
    /// </summary>
    internal static void ShowChooser(ChooserCategory category)
    {
        if (s_chooser is { } open)
        {
            open.Activate();
            return;
        }

        var recent = PreferencesService.Load().RecentProjects;
        var vm = new ChooseSolutionViewModel(ChooseSolutionViewModel.ResolveInitialCategory(category, recent.Count));
        var chooser = new ChooseSolutionWindow(vm, recent);
        s_chooser = chooser;
        chooser.Closed += (_, _) => s_chooser = null;
        vm.SolutionCreated += solution =>
        {
            // The main window shows before the chooser closes, so the application keeps a window.
            _ = ShowMainWindowAsync(solution, CancellationToken.None);
            chooser.Close();
        };
        vm.SolutionFileChosen += path =>
        {
            _ = OpenChosenAsync(chooser, path);
        };
        vm.ExampleChosen += example =>
        {
            _ = OpenChosenAsync(chooser, example.FilePath);
        };
        vm.Cancelled += chooser.Close;
        if (Desktop is { } desktop)
            desktop.MainWindow ??= chooser;
        chooser.Show();
    }

    private static async Task OpenChosenAsync(ChooseSolutionWindow chooser, string path)
    {
        if (await OpenSolutionWindowAsync(path, chooser))
            chooser.Close();
    }

    internal static async Task ShowAboutWindowAsync(Window owner)
    {
        await new AboutWindow().ShowDialog(owner);
    }

    /// <summary>Shows a message over owner with one button that closes it.</summary>
    internal static Task ShowOpenErrorAsync(string message, Window owner)
    {
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        var dialog = new Window
        {
            Title = "Telsaren Studio",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    ok,
                },
            },
        };
        ok.Click += (_, _) => dialog.Close();
        return owner.IsVisible ? dialog.ShowDialog(owner) : ShowAloneAsync(dialog);
    }

    private static Task ShowAloneAsync(Window window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }

    internal static void MinimizeWindow(Window window) => window.WindowState = WindowState.Minimized;

    /// <summary>The macOS Window menu: Minimize (Cmd+M) and Zoom for the given window.</summary>
    internal static NativeMenuItem CreateMacOSWindowMenu(Window window)
    {
        var minimize = new NativeMenuItem("Minimize") { Gesture = new KeyGesture(Key.M, KeyModifiers.Meta) };
        minimize.Click += (_, _) => MinimizeWindow(window);
        var zoom = new NativeMenuItem("Zoom");
        zoom.Click += (_, _) => window.WindowState =
            window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        return new NativeMenuItem("Window") { Menu = new NativeMenu { minimize, zoom } };
    }

    /// <summary>
    /// On macOS a file panel needs the application's Edit menu for its text field's shortcuts;
    /// the scope adds one for as long as the picker is open. Elsewhere it does nothing.
    /// </summary>
    internal static IDisposable BeginMacOSFilePickerEditMenuScope()
    {
        if (!OperatingSystem.IsMacOS() || Current is null)
            return new MenuScope(null, null);
        var menu = NativeMenu.GetMenu(Current) ?? new NativeMenu();
        NativeMenu.SetMenu(Current, menu);
        var edit = new NativeMenuItem("Edit")
        {
            Menu = new NativeMenu
            {
                new NativeMenuItem("Cut") { Gesture = new KeyGesture(Key.X, KeyModifiers.Meta) },
                new NativeMenuItem("Copy") { Gesture = new KeyGesture(Key.C, KeyModifiers.Meta) },
                new NativeMenuItem("Paste") { Gesture = new KeyGesture(Key.V, KeyModifiers.Meta) },
                new NativeMenuItem("Select All") { Gesture = new KeyGesture(Key.A, KeyModifiers.Meta) },
            },
        };
        menu.Items.Add(edit);
        return new MenuScope(menu, edit);
    }

    private sealed class MenuScope(NativeMenu? menu, NativeMenuItem? item) : IDisposable
    {
        public void Dispose()
        {
            if (menu is not null && item is not null)
                menu.Items.Remove(item);
        }
    }

    /// <summary>Settings: Ctrl+Comma, or Cmd+Comma on macOS.</summary>
    internal static bool IsSettingsKeyGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.OemComma && modifiers == (isMac ? KeyModifiers.Meta : KeyModifiers.Control);

    /// <summary>Documentation: Cmd+? (Cmd+Shift+/) on macOS, F1 elsewhere.</summary>
    internal static bool IsDocumentationKeyGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        isMac
            ? key == Key.OemQuestion && modifiers == (KeyModifiers.Meta | KeyModifiers.Shift)
            : key == Key.F1 && modifiers == KeyModifiers.None;

    /// <summary>
    /// On Linux a focused text box takes Ctrl+Comma as typing, so the window handles the Settings
    /// shortcut on the way down instead.
    /// </summary>
    internal static bool ShouldHandleSettingsShortcutEarlyForLinux(bool handlesSettings, Key key, KeyModifiers modifiers) =>
        handlesSettings && OperatingSystem.IsLinux() && IsSettingsKeyGesture(key, modifiers, isMac: false);

    /// <summary>The comma typed by a Settings shortcut that was handled early is swallowed once.</summary>
    internal static bool ShouldSuppressLinuxSettingsShortcutTextInput(bool suppressNextComma, string? text) =>
        suppressNextComma && text == ",";

    /// <summary>Saves the theme choice ("Light", "Dark" or "System") and applies it.</summary>
    internal static void SetTheme(string theme)
    {
        var preferences = PreferencesService.Load();
        preferences.Theme = theme;
        PreferencesService.Save(preferences);
        ApplyThemeVariant(theme);
    }

    /// <summary>Applies the saved theme.</summary>
    internal static void ApplyTheme() => ApplyThemeVariant(PreferencesService.Load().Theme);

    /// <summary>"Light" and "Dark" fix the variant; anything else follows the system.</summary>
    internal static void ApplyThemeVariant(string? variant)
    {
        if (Current is null)
            return;
        Current.RequestedThemeVariant = variant switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    // The TranslationCell template's editor works as the localisation editor's own cells do: while
    // it has focus, a text edit of its cell is open on the editor that shows it (when editing is
    // allowed), and leaving it ends the edit.
    private void OnTranslationEditorFocused(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && FindLocalisationEditor(control) is { CanEdit: true } editor)
            editor.BeginTextEdit(control.DataContext as LocalisationValueCellViewModel);
    }

    private void OnTranslationEditorUnfocused(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control)
            FindLocalisationEditor(control)?.EndTextEdit();
    }

    private static LocalisationEditorViewModel? FindLocalisationEditor(Control control) =>
        control.FindAncestorOfType<LocalisationEditorView>()?.DataContext as LocalisationEditorViewModel;
}
