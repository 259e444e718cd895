/*
 * Shows where a plugin package archive sits in the Plugin Library and hosts that view in a plugin
 * details window. The location view keeps its current inspection delegate in _inspect as a token.
 * Reset clears the token, LoadAsync and ShowCatalogueLocation replace it, and awaited results are
 * applied only while the same delegate is still current, so a later load or a closed window
 * discards earlier ones. Copy and reveal inspect the archive again before using its path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed class PluginArchiveLocationView : StackPanel
{
    private readonly SelectableTextBlock _path;
    private readonly TextBlock _status;
    private readonly Button _copy;
    private readonly Button _reveal;
    private readonly StackPanel _actions;
    /// <summary>
    /// Current inspection, compared by reference after each await to detect a newer load or a
    /// reset.
    /// </summary>
    private Func<Task<PluginLibraryArchiveInspection?>>? _inspect;

    /// <summary>
    /// Receives the freshly inspected path when the user asks to reveal it; by default it does
    /// nothing.
    /// </summary>
    internal Action<string> RevealArchive { get; set; } = static _ => { };

    /// <summary>
    /// A null status hides the whole view; any status shows it with no path.
    /// </summary>
    public void Reset(string? status = null)
    {
        _inspect = null;
        IsVisible = status != null;
        ShowLocation(null, status);
    }

    public async Task<PluginLibraryArchiveInspection?> LoadAsync(
        PluginLibraryService library,
        PackageId packageId,
        SemanticVersion version,
        string archiveSha256)
    {
        // Resetting first makes any pending inspection stop matching _inspect before the new one
        // starts.
        Reset("Checking the Plugin Library…");
        var inspect = InspectArchive(library, packageId, version, archiveSha256);
        _inspect = inspect;
        return await RefreshLocationAsync(inspect);
    }

    public void ShowCatalogueLocation(
        PluginLibraryService library,
        PluginLibraryCatalogueItem item)
    {
        var package = item.Package;
        // The catalogue already knows the path, so it is shown at once without inspecting, while
        // the stored delegate lets copy and reveal re-check the archive; an invalid package is
        // reported as different bytes.
        _inspect = InspectArchive(library, package.PackageId, package.Version, package.ArchiveSha256);
        IsVisible = true;
        ShowInspection(
            item.ArchivePath,
            package.IsValid ? null : LibraryPackageUnavailability.DifferentBytes);
    }

    private static Func<Task<PluginLibraryArchiveInspection?>> InspectArchive(
        PluginLibraryService library,
        PackageId packageId,
        SemanticVersion version,
        string archiveSha256)
    {
        // Each call starts a new inspection on the thread pool, keeping the UI thread free and
        // re-reading the library every time.
        return () => Task.Run(() => library.InspectExactArchive(packageId, version, archiveSha256));
    }

    private async Task<PluginLibraryArchiveInspection?> RefreshLocationAsync(
        Func<Task<PluginLibraryArchiveInspection?>> inspect)
    {
        // Only IO and access errors become a status message; other exceptions reach the caller.
        try
        {
            var result = await inspect();
            // A newer load or a reset replaced this delegate, so the result is dropped and null
            // returned for the caller to ignore.
            if (!ReferenceEquals(_inspect, inspect))
                return null;
            ShowInspection(result.Path, result.Unavailability);
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (ReferenceEquals(_inspect, inspect))
                ShowLocation(null, "Could not read the Plugin Library: " + ex.Message);
            return null;
        }
    }

    private void ShowInspection(string? path, LibraryPackageUnavailability? unavailability)
    {
        // No unavailability means no status; for Unreadable, a null path means the archive could
        // not be found rather than read.
        var status = unavailability switch
        {
            LibraryPackageUnavailability.NotInstalled => "The exact package is missing from your Plugin Library.",
            LibraryPackageUnavailability.DifferentBytes => "This version is installed with different package bytes.",
            LibraryPackageUnavailability.Unreadable => path == null
                ? "The installed archive is missing or inaccessible."
                : "The installed archive is damaged or unreadable.",
            _ => null,
        };
        ShowLocation(path, status);
    }

    private void ShowLocation(string? path, string? status)
    {
        _path.Text = path;
        _path.IsVisible = _actions.IsVisible = path != null;
        _copy.IsEnabled = _reveal.IsEnabled = path != null;
        _status.Text = status;
        _status.IsVisible = status != null;
    }

    private async Task UsePathAsync(bool copy)
    {
        // Ignores clicks when nothing was loaded or when the actions are hidden or disabled by a
        // copy or reveal already running.
        if (_inspect is not { } inspect || !_actions.IsVisible || !_copy.IsEnabled)
            return;
        // Disabling both buttons prevents a second run; ShowLocation re-enables them when the
        // refreshed inspection still has a path.
        _copy.IsEnabled = _reveal.IsEnabled = false;
        var path = (await RefreshLocationAsync(inspect))?.Path;
        if (path == null || !ReferenceEquals(_inspect, inspect))
            return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null)
            return;
        try
        {
            if (copy)
            {
                var clipboard = top.Clipboard;
                if (clipboard != null)
                    await clipboard.SetTextAsync(path);
            }
            else
            {
                RevealArchive(path);
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are not shown over the newer state.
            if (!ReferenceEquals(_inspect, inspect))
                return;
            _status.Text = copy
                ? "Could not copy the archive path: " + ex.Message
                : "Could not reveal the archive: " + ex.Message;
            _status.IsVisible = true;
        }
    }

    private async void CopyPath(object? s, RoutedEventArgs e) => await UsePathAsync(true);

    private async void RevealPath(object? s, RoutedEventArgs e) => await UsePathAsync(false);
}

internal sealed class PluginDetailsWindow : Window
{
    public PluginDetailsWindow(MainWindowViewModel studio, LockPackage package, bool canSwitchVersion)
    {
        Title = "Plugin Details";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var details = new TextBlock
        {
            Text = studio.TryDescribePluginPackage(package.PackageId.Value, package.Version.Value),
            TextWrapping = TextWrapping.Wrap,
        };
        var location = new PluginArchiveLocationView();
        // Embedded packages have no library archive, so no load starts and only a note is shown.
        if (package.Storage == "embedded")
        {
            location.Reset("This package is embedded in the legacy solution.");
        }
        else
        {
            Opened += async (_, _) =>
            {
                var inspection = await location.LoadAsync(
                    new PluginLibraryService(),
                    package.PackageId,
                    package.Version,
                    package.ArchiveSha256);
                // Skips the update if the window is hidden or the load was dropped or failed.
                if (IsVisible && inspection != null)
                {
                    details.Text = studio.DescribePluginPackage(package, inspection.Archive);
                }
            };
        }
        // Clearing the token makes a load still running discard its result after close.
        Closed += (_, _) => location.Reset();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
        };
        if (canSwitchVersion)
        {
            var versionShortcut = new Button { Content = "Choose Installed Version…" };
            // True tells the owner the user wants to pick another installed version; the Close
            // button returns false.
            versionShortcut.Click += (_, _) => Close(true);
            buttons.Children.Add(versionShortcut);
        }
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close(false);
        buttons.Children.Add(close);
        var root = new DockPanel { Margin = new Avalonia.Thickness(20) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer
        {
            MaxHeight = 520,
            Content = new StackPanel
            {
                Spacing = 16,
                Children = { details, location },
            },
        });
        Content = root;
    }
}
