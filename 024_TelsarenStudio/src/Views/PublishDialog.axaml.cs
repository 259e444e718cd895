/*
 * Shows a publish summary for one project: its target runtimes, its output folders, its Windows
 * and Linux package format choices, and readiness checks for macOS, Windows and Linux. The
 * internal constructor fills the summary texts and sets up the format sections first. It then
 * applies the three readiness reports and computes the Publish button state last. The format radio
 * buttons re-run section visibility and button state whenever they change. A macOS report that
 * cannot continue blocks Publish for every format. A Windows report that cannot continue blocks
 * only while MSIX is selected. Confirmed reports which button closed the window.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Avalonia.Markup.Xaml;
using System.Linq;

namespace Telsaren.Studio.Views;

public partial class PublishDialog : Window
{
    /// <summary>
    /// Default host checks. The internal constructor replaces these with the delegates it is given.
    /// </summary>
    private readonly Func<bool> _isWindowsHost = OperatingSystem.IsWindows;
    private readonly Func<bool> _isLinuxHost = OperatingSystem.IsLinux;
    /// <summary>
    /// Set only by BlockNonWindowsPublish and never cleared. It disables Publish whatever formats
    /// are selected.
    /// </summary>
    private bool _nonWindowsPublishBlockedByReadiness;
    /// <summary>
    /// Unlike the non-Windows flag, this one disables Publish only while
    /// SelectedWindowsPublishFormat is Msix.
    /// </summary>
    private bool _windowsPublishBlockedByReadiness;
    /// <summary>
    /// The Windows readiness section can become visible only when this is true and MSIX is the
    /// selected format.
    /// </summary>
    private bool _windowsReadinessApplies;
    /// <summary>
    /// Makes SelectedWindowsPublishFormat fall back to an unpackaged folder instead of MSIX when
    /// neither the folder nor the ZIP button is checked.
    /// </summary>
    private bool _isCommandLineWindowsPublish;
    private bool _linuxReadinessApplies;
    private string? _nonWindowsPublishBlockedMessage;
    private string? _windowsPublishBlockedMessage;

    /// <summary>
    /// Only loads the XAML layout. Summaries, format sections and readiness data stay unfilled, and
    /// no button handlers are attached.
    /// </summary>
    public PublishDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The order matters. The format setup must check the radio buttons before
    /// ApplyWindowsReadiness reads SelectedWindowsPublishFormat to decide section visibility. The
    /// final UpdatePublishButtonState covers the case where no readiness report applies and nothing
    /// else has updated the button.
    /// </summary>
    internal PublishDialog(
        TelsarenProject project,
        string? solutionFilePath,
        MacPublishReadinessReport? macReadiness = null,
        WindowsPublishReadinessReport? windowsReadiness = null,
        LinuxPublishReadinessReport? linuxReadiness = null,
        Func<bool>? isWindowsHost = null,
        Func<bool>? isLinuxHost = null)
        : this()
    {
        // A null delegate keeps the real OperatingSystem check.
        _isWindowsHost = isWindowsHost ?? OperatingSystem.IsWindows;
        _isLinuxHost = isLinuxHost ?? OperatingSystem.IsLinux;
        ProjectValueText.Text = $"{project.Name} ({project.Type})";
        TargetsValueText.Text = BuildTargetSummary(project);
        OutputValueText.Text = BuildOutputSummary(project, solutionFilePath);
        ApplyWindowsPublishFormat(project);
        ApplyLinuxPublishFormat(project);
        ApplyMacReadiness(macReadiness);
        ApplyWindowsReadiness(windowsReadiness);
        ApplyLinuxReadiness(linuxReadiness);
        UpdatePublishButtonState();

        // Confirmed is set before Close so a caller reading it after the window closes sees the
        // choice. Closing the window any other way leaves it false.
        PublishButton.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };

        CancelButton.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };
    }

    public bool Confirmed { get; private set; }

    /// <summary>
    /// The folder button wins, then the ZIP button, then the fallback. For example, a command-line
    /// project with neither button checked yields UnpackagedFolder. A desktop project with MSIX or
    /// nothing checked yields Msix.
    /// </summary>
    public WindowsPublishFormat SelectedWindowsPublishFormat =>
        this.FindControl<RadioButton>("WindowsFolderRadioButton")?.IsChecked == true
            ? WindowsPublishFormat.UnpackagedFolder
            : this.FindControl<RadioButton>("WindowsZipRadioButton")?.IsChecked == true
                ? WindowsPublishFormat.PortableZip
                : _isCommandLineWindowsPublish
                    ? WindowsPublishFormat.UnpackagedFolder
                    : WindowsPublishFormat.Msix;

    /// <summary>
    /// Anything other than a checked portable button, including a missing control, counts as
    /// AppImage.
    /// </summary>
    public LinuxPublishFormat SelectedLinuxPublishFormat =>
        this.FindControl<RadioButton>("LinuxPortableRadioButton")?.IsChecked == true
            ? LinuxPublishFormat.PortableArchive
            : LinuxPublishFormat.AppImage;

    private void ApplyWindowsPublishFormat(TelsarenProject project)
    {
        var targets = PublishTargetSelection.FromProject(project);
        // Only Desktop and CommandLine projects reach the Windows format choice; Linux formats are
        // offered only for Desktop projects.
        if (project.Type != ProjectType.Desktop && project.Type != ProjectType.CommandLine)
            return; // No Windows target configured for this project type.

        // The match is ordinal and case-sensitive: "win-x64" matches, but "Win-x64" does not.
        if (!targets.ConfiguredRids.Any(rid => rid.StartsWith("win-", StringComparison.Ordinal)))
            return; // Windows isn't part of this publish profile.

        // Command-line projects always publish as an unpackaged folder, so the
        // MSIX option is hidden for them.
        var isCommandLine = project.Type == ProjectType.CommandLine;
        _isCommandLineWindowsPublish = isCommandLine;

        // The section is revealed only after both the project-type check and the RID check pass.
        this.FindControl<Border>("WindowsPublishFormatSection")!.IsVisible = true;

        var msixOption = this.FindControl<StackPanel>("WindowsMsixOption")!;
        var msixButton = this.FindControl<RadioButton>("WindowsMsixRadioButton")!;
        var folderButton = this.FindControl<RadioButton>("WindowsFolderRadioButton")!;
        var zipButton = this.FindControl<RadioButton>("WindowsZipRadioButton")!;
        // MSIX is hidden, disabled and unchecked so that only the folder or ZIP can be chosen.
        // Both descriptions are reworded for a command-line app.
        if (isCommandLine)
        {
            msixOption.IsVisible = false;
            msixButton.IsEnabled = false;
            msixButton.IsChecked = false;
            folderButton.IsChecked = true;
            this.FindControl<TextBlock>("WindowsFolderDescriptionText")!.Text =
                "Places the complete runnable command-line application directly in the target output folder.";
            this.FindControl<TextBlock>("WindowsZipDescriptionText")!.Text =
                "Creates a ZIP containing the complete runnable command-line application and its dependencies.";
        }
        else if (_isWindowsHost())
        {
            msixOption.IsVisible = true;
            msixButton.IsEnabled = true;
            msixButton.IsChecked = true;
        }
        else
        {
            // Off Windows MSIX stays selectable, but the portable ZIP is the default.
            msixOption.IsVisible = true;
            msixButton.IsEnabled = true;
            this.FindControl<RadioButton>("WindowsZipRadioButton")!.IsChecked = true;
        }

        // Handlers are attached after the defaults are set, so the initial IsChecked assignments
        // above do not raise them.
        msixButton.IsCheckedChanged += OnWindowsPublishFormatChanged;
        folderButton.IsCheckedChanged += OnWindowsPublishFormatChanged;
        zipButton.IsCheckedChanged += OnWindowsPublishFormatChanged;
    }

    private void ApplyLinuxPublishFormat(TelsarenProject project)
    {
        // Linux formats apply only to Desktop projects. A command-line project with linux- RIDs
        // gets no Linux format section.
        if (project.Type != ProjectType.Desktop)
            return;

        // Same ordinal prefix rule as the Windows check, here with "linux-".
        if (!PublishTargetSelection.FromProject(project).ConfiguredRids
                .Any(rid => rid.StartsWith("linux-", StringComparison.Ordinal)))
            return;

        this.FindControl<Border>("LinuxPublishFormatSection")!.IsVisible = true;

        // AppImage is the default on a Linux host; elsewhere default to the
        // portable archive.
        if (_isLinuxHost())
            this.FindControl<RadioButton>("LinuxAppImageRadioButton")!.IsChecked = true;
        else
            this.FindControl<RadioButton>("LinuxPortableRadioButton")!.IsChecked = true;

        this.FindControl<RadioButton>("LinuxAppImageRadioButton")!.IsCheckedChanged += OnLinuxPublishFormatChanged;
        this.FindControl<RadioButton>("LinuxPortableRadioButton")!.IsCheckedChanged += OnLinuxPublishFormatChanged;
    }

    private void ApplyMacReadiness(MacPublishReadinessReport? macReadiness)
    {
        // A null report or one that does not apply to the selected targets leaves the macOS
        // section hidden.
        if (macReadiness == null || !macReadiness.AppliesToSelection)
            return;

        this.FindControl<Border>("MacReadinessSection")!.IsVisible = true;
        this.FindControl<TextBlock>("MacReadinessSummaryText")!.Text = macReadiness.Summary;

        var panel = this.FindControl<StackPanel>("MacReadinessChecksPanel")!;
        // Clearing first makes the panel hold exactly this report's checks, in report order.
        panel.Children.Clear();
        foreach (var check in macReadiness.Checks)
            panel.Children.Add(CreateReadinessCheckTextBlock(check));

        // A macOS block is not tied to any format radio button, so it goes through the
        // format-independent flag.
        if (!macReadiness.CanContinueWithCurrentPublish)
        {
            BlockNonWindowsPublish(
                "Publish is currently blocked because a required prerequisite for the current macOS publish flow is missing. Fix the item marked with a red cross above and try again.");
        }
    }

    /// <summary>
    /// Shows summary and checks but leaves section visibility to UpdateWindowsPublishFormatState,
    /// which hides them unless MSIX is selected.
    /// </summary>
    private void ApplyWindowsReadiness(WindowsPublishReadinessReport? windowsReadiness)
    {
        if (windowsReadiness == null || !windowsReadiness.AppliesToSelection)
            return;

        _windowsReadinessApplies = true;
        this.FindControl<TextBlock>("WindowsReadinessSummaryText")!.Text = windowsReadiness.Summary;

        var panel = this.FindControl<StackPanel>("WindowsReadinessChecksPanel")!;
        panel.Children.Clear();
        foreach (var check in windowsReadiness.Checks)
            panel.Children.Add(CreateReadinessCheckTextBlock(check));

        // Only records the block. UpdatePublishButtonState applies it solely while MSIX is
        // selected, so folder or ZIP stays publishable.
        if (!windowsReadiness.CanContinueWithCurrentPublish)
        {
            _windowsPublishBlockedByReadiness = true;
            _windowsPublishBlockedMessage =
                "MSIX Publish is currently blocked because a required prerequisite is missing. Fix the item marked with a red cross above, or choose an unpackaged folder or portable ZIP.";
        }

        UpdateWindowsPublishFormatState();
    }

    /// <summary>
    /// Linux readiness only fills the display; no Linux result ever disables Publish.
    /// </summary>
    private void ApplyLinuxReadiness(LinuxPublishReadinessReport? linuxReadiness)
    {
        if (linuxReadiness == null || !linuxReadiness.AppliesToSelection)
            return;

        _linuxReadinessApplies = true;
        this.FindControl<TextBlock>("LinuxReadinessSummaryText")!.Text = linuxReadiness.Summary;

        var panel = this.FindControl<StackPanel>("LinuxReadinessChecksPanel")!;
        panel.Children.Clear();
        foreach (var check in linuxReadiness.Checks)
            panel.Children.Add(CreateReadinessCheckTextBlock(check));

        // Hides the section unless AppImage is selected.
        UpdateLinuxPublishFormatState();
    }

    /// <summary>
    /// The first message wins, and later calls are ignored, so the shown reason never changes once
    /// a block is set.
    /// </summary>
    private void BlockNonWindowsPublish(string message)
    {
        if (_nonWindowsPublishBlockedByReadiness)
            return;

        _nonWindowsPublishBlockedByReadiness = true;
        _nonWindowsPublishBlockedMessage = message;
        UpdatePublishButtonState();
    }

    private void OnWindowsPublishFormatChanged(object? sender, RoutedEventArgs e)
    {
        UpdateWindowsPublishFormatState();
    }

    private void OnLinuxPublishFormatChanged(object? sender, RoutedEventArgs e)
    {
        UpdateLinuxPublishFormatState();
    }

    private void UpdateWindowsPublishFormatState()
    {
        // Re-evaluated on every radio change, so switching away from MSIX hides the Windows
        // checks.
        this.FindControl<Border>("WindowsReadinessSection")!.IsVisible =
            _windowsReadinessApplies && SelectedWindowsPublishFormat == WindowsPublishFormat.Msix;

        UpdatePublishButtonState();
    }

    private void UpdateLinuxPublishFormatState()
    {
        this.FindControl<Border>("LinuxReadinessSection")!.IsVisible =
            _linuxReadinessApplies && SelectedLinuxPublishFormat == LinuxPublishFormat.AppImage;

        UpdatePublishButtonState();
    }

    private void UpdatePublishButtonState()
    {
        // The non-Windows message takes precedence. With a macOS block and a blocked MSIX
        // selection, the macOS text shows, and switching to ZIP keeps Publish disabled.
        var windowsMsixBlocked = SelectedWindowsPublishFormat == WindowsPublishFormat.Msix && _windowsPublishBlockedByReadiness;
        var blocked = _nonWindowsPublishBlockedByReadiness || windowsMsixBlocked;
        var blockedText = this.FindControl<TextBlock>("PublishBlockedText")!;
        blockedText.IsVisible = blocked;
        blockedText.Text = _nonWindowsPublishBlockedByReadiness
            ? _nonWindowsPublishBlockedMessage
            : (windowsMsixBlocked ? _windowsPublishBlockedMessage : null);
        this.FindControl<Button>("PublishButton")!.IsEnabled = !_nonWindowsPublishBlockedByReadiness && !windowsMsixBlocked;
    }

    /// <summary>
    /// Builds a two-column row: an auto-sized status icon, then a wrapping, selectable message
    /// whose bold title prefix is followed by ": " and the formatted message.
    /// </summary>
    private Control CreateReadinessCheckTextBlock(PublishReadinessCheck check)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };

        var iconHost = UiIconFactory.CreateStatusIcon(
            GetStatusIconKind(check.Status),
            GetStatusBrush(check.Status),
            14);

        iconHost.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        // Aligns the icon with the top of the text, so it stays beside the first line when the
        // message wraps.
        iconHost.Margin = new Avalonia.Thickness(0, 2, 0, 0);

        var messageBlock = new SelectableTextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var titleRun = new Avalonia.Controls.Documents.Bold();
        titleRun.Inlines.Add(new Avalonia.Controls.Documents.Run(BuildTitlePrefix(check)));
        messageBlock.Inlines.Add(titleRun);
        messageBlock.Inlines.Add(new Avalonia.Controls.Documents.Run(": "));
        foreach (var inline in BuildMessageInlines(check.Message))
            messageBlock.Inlines.Add(inline);

        row.Children.Add(iconHost);
        Grid.SetColumn(messageBlock, 1);
        row.Children.Add(messageBlock);

        return row;
    }

    /// <summary>
    /// Splits on backticks. Even-indexed pieces become plain runs and odd-indexed pieces become
    /// bold. For example, "Run `dotnet` first" splits into "Run ", "dotnet" and " first", which
    /// come out plain, bold, plain. Skipping empty pieces keeps the original indexes, so a leading
    /// backtick still bolds the next piece. Text after an unmatched backtick comes out bold.
    /// </summary>
    private static IEnumerable<Avalonia.Controls.Documents.Inline> BuildMessageInlines(string message)
    {
        var segments = message.Split('`');
        for (var i = 0; i < segments.Length; i++)
        {
            if (string.IsNullOrEmpty(segments[i]))
                continue;

            if (i % 2 == 0)
            {
                yield return new Avalonia.Controls.Documents.Run(segments[i]);
            }
            else
            {
                var run = new Avalonia.Controls.Documents.Bold();
                run.Inlines.Add(new Avalonia.Controls.Documents.Run(segments[i]));
                yield return run;
            }
        }
    }

    private static string BuildTitlePrefix(PublishReadinessCheck check)
    {
        // Statuses outside these three, such as Ready, show the bare title.
        return check.Status switch
        {
            PublishReadinessStatus.Info => $"{check.Title} (Optional)",
            PublishReadinessStatus.Warning => $"{check.Title} (Check)",
            PublishReadinessStatus.Error => $"{check.Title} (Required)",
            _ => check.Title
        };
    }

    /// <summary>
    /// Info and Warning share the warning icon. Unknown statuses get the neutral icon.
    /// </summary>
    private static UiStatusIconKind GetStatusIconKind(PublishReadinessStatus status)
    {
        return status switch
        {
            PublishReadinessStatus.Ready => UiStatusIconKind.Success,
            PublishReadinessStatus.Info => UiStatusIconKind.Warning,
            PublishReadinessStatus.Warning => UiStatusIconKind.Warning,
            PublishReadinessStatus.Error => UiStatusIconKind.Error,
            _ => UiStatusIconKind.Neutral
        };
    }

    /// <summary>
    /// Each status picks a theme brush key. The named colour is used when that key is not found.
    /// </summary>
    private IBrush GetStatusBrush(PublishReadinessStatus status)
    {
        return status switch
        {
            PublishReadinessStatus.Ready => GetBrush("StatusSuccessText", Brushes.ForestGreen),
            PublishReadinessStatus.Info => GetBrush("StatusWarningText", Brushes.DarkGoldenrod),
            PublishReadinessStatus.Warning => GetBrush("StatusWarningText", Brushes.DarkGoldenrod),
            PublishReadinessStatus.Error => GetBrush("StatusErrorText", Brushes.Firebrick),
            _ => GetBrush("StatusNeutralText", Brushes.Gray)
        };
    }

    private IBrush GetBrush(string key, IBrush fallback)
    {
        // Looks up the key for the current theme variant. A resource that exists but is not an
        // IBrush also yields the fallback.
        return this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;
    }

    private static string BuildTargetSummary(TelsarenProject project)
    {
        // Lists the same configured RIDs that the format sections test for win- and linux-
        // prefixes.
        return PublishTargetSelection.FormatTargetList(PublishTargetSelection.FromProject(project).ConfiguredRids);
    }

    private static string BuildOutputSummary(TelsarenProject project, string? solutionFilePath)
    {
        // Output folders depend on the solution path, which may be null. Both resolving and
        // formatting are delegated to PublishOutputPathResolver.
        var outputDirectories = PublishOutputPathResolver.GetPublishOutputDirectories(project, solutionFilePath);
        return PublishOutputPathResolver.FormatOutputDirectorySummary(outputDirectories);
    }
}
