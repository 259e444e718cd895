/*
 * Builds the window shown after a publish, turning each publish result into a card that lists its
 * artifacts and a state summary derived from each artifact's kind and signing flags. For web
 * projects, a card whose executable matches the platform this tool runs on, and that creates no
 * deployment kit, gets controls that start the published app through a PublishedWebTestSession,
 * wait for its routes and open a browser. Other web cards get server setup guidance, which opens a
 * bundled documentation window or falls back to the online guide. All test sessions share one
 * cancellation source; closing the window cancels it and disposes every session.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Telsaren.Studio.Views;

public partial class PublishResultsDialog : Window
{
    /// <summary>
    /// Used only when no local documentation library can be loaded; it is opened through the shell.
    /// </summary>
    private const string OnlineWebDeploymentGuideUrl = "https://docs.product.example/#/web-deploy-digitalocean";
    /// <summary>
    /// Holds one session per local test card, so closing the window can dispose any session the
    /// user never stopped.
    /// </summary>
    private readonly List<PublishedWebTestSession> _testSessions = [];
    /// <summary>
    /// Its token goes to each start and route wait. Cancelling it on close makes those awaits end
    /// with OperationCanceledException, which the Start handler ignores.
    /// </summary>
    private readonly CancellationTokenSource _testLifetime = new();
    /// <summary>
    /// Stays null when only the parameterless constructor runs, which is why later reads use
    /// _project?.
    /// </summary>
    private TelsarenProject? _project;
    /// <summary>
    /// Keeps at most one documentation window open. It is reset to null when that window closes.
    /// </summary>
    private DocumentationWindow? _documentationWindow;

    /// <summary>
    /// Only wires up teardown; results are shown only through the internal constructor below.
    /// </summary>
    public PublishResultsDialog()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            // Cancellation comes first so pending starts stop waiting before their sessions are
            // disposed. The source itself is disposed last, once nothing here will read its token
            // again.
            _testLifetime.Cancel();
            foreach (var session in _testSessions)
                session.Dispose();
            _testLifetime.Dispose();
        };
    }

    internal PublishResultsDialog(
        TelsarenProject project,
        IReadOnlyList<PublishResult> results)
        : this()
    {
        _project = project;
        // Web projects swap the title and hide the metadata summary, because the deployment
        // section and the per-target next steps take its place.
        if (project.Type == ProjectType.Web)
        {
            ResultTitleText.Text = "Your app is ready";
            SummaryMetadataBorder.IsVisible = false;
        }

        // Flattens the artifacts of every result, so the count below covers all targets together.
        var artifacts = results
            .SelectMany(result => result.Artifacts)
            .ToList();
        // Folder names are compared without regard to case, so two runtime identifiers that map to
        // the same folder name yield only one label.
        var targetLabels = artifacts
            .Select(artifact => BuildTargetInfo.GetOutputFolderName(artifact.Rid))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: one artifact across two results gives "Publish produced 1 artifact across 2
        // targets." The target count is results.Count, not the number of distinct labels.
        SummaryText.Text = project.Type == ProjectType.Web
            ? "Your server application has been created. Choose your next step below."
            : $"Publish produced {artifacts.Count} artifact{(artifacts.Count == 1 ? "" : "s")} across {results.Count} target{(results.Count == 1 ? "" : "s")}.";
        ProjectValueText.Text = $"{project.Name} ({project.Type})";
        TargetsValueText.Text = string.Join(", ", targetLabels);
        ArtifactsValueText.Text = artifacts.Count.ToString();
        // Returns at once for non-web projects, leaving that section hidden.
        ConfigureWebDeploymentSection(project);

        PopulateResults(results);
        CloseButton.Click += (_, _) => Close();
    }

    private void PopulateResults(IReadOnlyList<PublishResult> results)
    {
        var panel = ResultsPanel;

        // Clearing first means a second call replaces the cards rather than appending duplicates.
        panel.Children.Clear();

        foreach (var result in results)
            panel.Children.Add(CreateTargetCard(result));
    }

    private Border CreateTargetCard(PublishResult result)
    {
        // The card is named after its first artifact's runtime identifier, and "unknown" is used
        // when the result has no artifacts.
        var primaryRid = result.Artifacts.FirstOrDefault()?.Rid ?? "unknown";
        var targetLabel = $"{BuildTargetInfo.GetOutputFolderName(primaryRid)} ({primaryRid})";

        var targetPanel = new StackPanel
        {
            Spacing = 10
        };
        targetPanel.Children.Add(new TextBlock
        {
            Text = targetLabel,
            FontWeight = FontWeight.SemiBold
        });

        // The web next-step block appears only when the result holds an artifact of kind
        // "executable".
        if (_project?.Type == ProjectType.Web &&
            result.Artifacts.FirstOrDefault(artifact => artifact.Kind == "executable") is { } executable)
        {
            // The in-dialog test is offered only when the executable targets the platform this
            // tool runs on and the publish creates no deployment kit; every other web target gets
            // server setup instructions, since the executable could not run here.
            if (result.WebPublishing is not { CreatesDeploymentKit: true } &&
                executable.Rid == BuildTargetInfo.GetCurrentPlatformRid())
                targetPanel.Children.Add(CreateWebTestInstructions(executable));
            else
                targetPanel.Children.Add(CreateServerInstructions(result, executable));
        }

        if (!string.IsNullOrWhiteSpace(result.PrimaryArtifactPath))
            targetPanel.Children.Add(CreateDetailLine("Primary output", result.PrimaryArtifactPath));

        var artifactPanel = new StackPanel
        {
            Spacing = 8
        };

        foreach (var artifact in result.Artifacts)
            artifactPanel.Children.Add(CreateArtifactCard(artifact));

        // Web projects tuck the artifact list into a collapsed expander; other projects show it
        // directly.
        if (_project?.Type == ProjectType.Web)
            targetPanel.Children.Add(new Expander
            {
                Header = "App details",
                Content = artifactPanel,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            });
        else
            targetPanel.Children.Add(artifactPanel);

        // Brushes come from the current theme, and transparent is used when a key is not found.
        return new Border
        {
            BorderBrush = GetBrush("PublishResultArtifactBorder", Brushes.Transparent),
            BorderThickness = new Avalonia.Thickness(1),
            Background = GetBrush("PublishResultCardBackground", Brushes.Transparent),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12),
            Child = targetPanel
        };
    }

    private void ConfigureWebDeploymentSection(TelsarenProject project)
    {
        if (project.Type != ProjectType.Web)
            return;

        // A default metadata object lets the fields below fill even when the project stores no
        // hosting settings.
        var hosting = project.Metadata.WebHosting ?? new WebHostingMetadata();
        WebDeploymentSection.IsVisible = true;
        WebListenUrlText.Text = hosting.GetDeploymentListenUrl();
        // Shows "Not configured" whenever normalising the public URL yields null.
        WebPublicUrlText.Text = WebHostingMetadata.NormalisePublicUrl(hosting.PublicUrl) ?? "Not configured";
        WebBrowserLaunchText.Text = hosting.OpenBrowserOnDeployment ? "Open the default browser" : "Do not open a browser";
        // Attached here, which is reached once per constructed dialog, so the handler is not added
        // twice.
        OpenWebDeploymentGuideButton.Click += (_, _) => OpenWebDeploymentGuide();
    }

    private Control CreateWebTestInstructions(PublishArtifact executable)
    {
        // Falls back to 8080 when the project has no hosting metadata or no deployment port.
        var port = _project?.Metadata.WebHosting?.DeploymentPort ?? 8080;
        // CreateWebTestCommand throws if the port fails validation, and that exception would
        // surface while the card is being built.
        var command = CreateWebTestCommand(executable, port);
        var instructions = new StackPanel
        {
            Spacing = 8
        };
        instructions.Children.Add(new TextBlock
        {
            Text = "Run this command in a terminal; press Ctrl+C there to stop it. Relative data paths use that terminal’s working directory.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        instructions.Children.Add(new SelectableTextBlock
        {
            Text = command,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontFamily = new Avalonia.Media.FontFamily("monospace"),
            Padding = new Avalonia.Thickness(8, 6),
            Classes = { "web-test-command" }
        });
        var copyCommand = new Button { Content = "Copy Test Command" };
        // Does nothing when no clipboard is available. After a copy, the label stays "Copied" for
        // the life of the button.
        copyCommand.Click += async (_, _) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;
            await clipboard.SetTextAsync(command);
            copyCommand.Content = "Copied";
        };
        instructions.Children.Add(copyCommand);

        var panel = new StackPanel { Spacing = 6 };
        var heading = new TextBlock
        {
            Text = "Try your finished app",
            FontWeight = FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 4, 0, 0)
        };
        panel.Children.Add(heading);
        panel.Children.Add(new TextBlock { Text = "Choose Start Test to open the published app in your browser. Stop it here when you’re finished.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(CreateLocalTestControls(executable));
        panel.Children.Add(new Expander
        {
            Header = "Terminal command",
            Content = instructions,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        });
        // Reveals the published executable in the system file browser.
        var revealButton = new Button { Content = "Reveal Executable" };
        revealButton.Click += (_, _) => FileSystemRevealService.RevealItem(executable.Path);
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8
        };
        actions.Children.Add(revealButton);
        panel.Children.Add(actions);
        return panel;
    }

    private Control CreateServerInstructions(PublishResult result, PublishArtifact executable)
    {
        // The kit is found by artifact kind and only picks the wording below. Showing the public
        // address depends separately on the WebPublishing flag.
        var kit = result.Artifacts.FirstOrDefault(artifact => artifact.Kind == "deployment-kit");
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Your next step: put your app online",
            FontWeight = FontWeight.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = kit != null
                ? "Your app and Ubuntu setup kit are ready. Follow the guide to create your server, upload these files and connect your HTTPS address."
                : "Copy this app to a server matching its platform. Follow the hosting reference for a supervised process and HTTPS proxy. For the beginner guide, publish for Linux with the Ubuntu setup kit.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // The public origin appears only when this publish creates a deployment kit, alongside a
        // note that it won't answer until the server setup is done.
        if (result.WebPublishing is { CreatesDeploymentKit: true } publishing)
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = publishing.PublicOrigin,
                FontSize = 18
            });
            panel.Children.Add(new TextBlock
            {
                Text = "This address will work after you complete the server setup.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }

        var guideButton = new Button
        {
            Content = "Set Up My Server",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        guideButton.Click += (_, _) => OpenWebDeploymentGuide();
        panel.Children.Add(guideButton);

        var filesButton = new Button
        {
            Content = "Show Files to Upload",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // Reveals the executable's location, since the files to upload sit beside it.
        filesButton.Click += (_, _) => FileSystemRevealService.RevealItem(executable.Path);
        panel.Children.Add(filesButton);

        return panel;
    }

    private Control CreateLocalTestControls(PublishArtifact executable)
    {
        // Local network access is off by default. The firewall hint is shown only while the box is
        // ticked.
        var networkAccess = new CheckBox
        {
            Content = "Allow other devices on my local network",
            IsChecked = false
        };
        var networkHint = new TextBlock
        {
            Text = "Connect your other device to the same local network or Wi-Fi. If your operating system’s firewall asks, allow incoming connections for this app.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false
        };
        networkAccess.IsCheckedChanged += (_, _) => networkHint.IsVisible = networkAccess.IsChecked == true;
        var addresses = new StackPanel
        {
            Spacing = 6
        };
        var start = new Button { Content = "Start Test" };
        var open = new Button
        {
            Content = "Open in Default Browser",
            IsEnabled = false
        };
        var stop = new Button
        {
            Content = "Stop Test",
            IsEnabled = false
        };
        var status = new TextBlock
        {
            Text = "Test data is kept separately from your project. Closing this window stops the test.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        // One session per test card, registered at once so the window's Closed handler disposes it
        // even if Stop is never pressed.
        var session = new PublishedWebTestSession();
        _testSessions.Add(session);
        // The test data folder is keyed by the executable's full path: the SHA-256 of its UTF-8
        // bytes, written as 64 lowercase hex characters and cut to the first 24. The same path
        // reuses its data on each run; different paths get separate folders.
        var executableHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(executable.Path)))).ToLowerInvariant()[..24];
        var dataDirectory = Path.Combine(
            StudioPaths.AppDataDirectory,
            "WebPublishTests",
            executableHash);

        // Shared by the Start handler, after a successful start, and by the Open button.
        void OpenBrowser()
        {
            // Covers a session that has stopped or has no browser URL yet, and tells the user how
            // to restart.
            if (!session.IsRunning || session.BrowserUrl == null)
            {
                status.Text = "The test has stopped. Choose Stop Test, then Start Test to try again.";
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the system's default handler. If that fails,
                // the status line shows the URL so the user can open it by hand.
                Process.Start(new ProcessStartInfo(session.BrowserUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                status.Text = $"Open {session.BrowserUrl} in your browser. {exception.Message}";
            }
        }

        start.Click += async (_, _) =>
        {
            // Disabling Start and the network box stops a second start, or a change of network
            // mode, while this start is under way.
            start.IsEnabled = false;
            networkAccess.IsEnabled = false;
            addresses.Children.Clear();
            status.Text = "Starting your published app…";

            try
            {
                await session.StartAsync(
                    executable,
                    dataDirectory,
                    _testLifetime.Token,
                    networkAccess.IsChecked == true,
                    _project?.Metadata.WebHosting);
                // Open and Stop are enabled, and the browser opened, only after the app's local
                // routes respond.
                await session.WaitForLocalRoutesAsync(_testLifetime.Token);
                open.IsEnabled = true;
                stop.IsEnabled = true;
                // BrowserUrl is asserted non-null because a start that reaches this point has set
                // it.
                addresses.Children.Add(CreateWebTestAddressList(
                    session.BrowserUrl!,
                    session.NetworkUrls,
                    networkAccess.IsChecked == true));
                status.Text = $"Test data: {dataDirectory}";
                OpenBrowser();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // A failed start unlocks Start and the network box so the user can retry, while
                // Open and Stop stay disabled. Cancellation, raised when the window closes,
                // changes nothing.
                status.Text = $"Couldn’t start the app. {exception.Message}";
                start.IsEnabled = true;
                networkAccess.IsEnabled = true;
            }
        };
        open.Click += (_, _) => OpenBrowser();
        stop.Click += (_, _) =>
        {
            // Stopping disposes the session but keeps it in the list, and the next Start Test
            // starts this same instance again.
            session.Dispose();
            addresses.Children.Clear();
            open.IsEnabled = stop.IsEnabled = false;
            start.IsEnabled = networkAccess.IsEnabled = true;
            status.Text = "Test stopped. Your test data is kept for next time.";
        };

        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8
        };
        actions.Children.Add(start);
        actions.Children.Add(open);
        actions.Children.Add(stop);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(networkAccess);
        panel.Children.Add(networkHint);
        panel.Children.Add(actions);
        panel.Children.Add(addresses);
        panel.Children.Add(status);
        return panel;
    }

    /// <summary>
    /// Always lists the loopback address. Network addresses, or a hint that none were found, appear
    /// only when local network serving was requested.
    /// </summary>
    internal static Control CreateWebTestAddressList(string browserUrl, IReadOnlyList<string> networkUrls, bool serveLocalNetwork)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "On this computer:" });
        panel.Children.Add(new SelectableTextBlock
        {
            Text = browserUrl,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        if (serveLocalNetwork)
        {
            panel.Children.Add(new TextBlock
            {
                Text = networkUrls.Count > 0
                    ? "On another device, open one of these addresses:"
                    : "No local-network IPv4 address was found. Check your network connection, then stop and restart the test.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            foreach (var url in networkUrls)
                panel.Children.Add(new SelectableTextBlock
                {
                    Text = url,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
        }

        return panel;
    }

    internal static string CreateWebTestCommand(PublishArtifact executable, int port)
    {
        ArgumentNullException.ThrowIfNull(executable);
        // Rejects an invalid port before any text is built.
        if (!WebHostingMetadata.IsValidPort(port))
            throw new ArgumentOutOfRangeException(nameof(port));

        // Windows is detected only by a "win-" runtime identifier prefix, ignoring case.
        var isWindows = executable.Rid.StartsWith("win-", StringComparison.OrdinalIgnoreCase);
        var quotedPath = executable.Path;
        // On Windows the path is single-quoted for the PowerShell call operator, with embedded
        // quotes doubled: C:\A's\app.exe becomes & 'C:\A''s\app.exe'. Elsewhere it uses POSIX
        // single quotes, where each quote closes, escapes and reopens: /tmp/it's/app becomes
        // '/tmp/it'\''s/app'.
        var command = isWindows
            ? "& '" + quotedPath.Replace("'", "''", StringComparison.Ordinal) + "'"
            : "'" + quotedPath.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
        var url = $"http://127.0.0.1:{port}";
        return $"{command} --urls {url} --public-url {url} --open-browser";
    }

    private void OpenWebDeploymentGuide()
    {
        // Brings an already open guide to the front instead of opening another.
        if (_documentationWindow != null)
        {
            _documentationWindow.Activate();
            return;
        }

        // A null result means no local library is available, and the online guide is used instead.
        var documentation = DocumentationLibrary.TryLoadDefault();
        if (documentation != null)
        {
            _documentationWindow = new DocumentationWindow(documentation);
            _documentationWindow.NavigateToPage("web-deploy-digitalocean.md");
            // Resetting the field when the window closes lets the next request create a fresh
            // window.
            _documentationWindow.Closed += (_, _) => _documentationWindow = null;
            // Shown with this dialog as owner, then activated so it comes to the front.
            _documentationWindow.Show(this);
            _documentationWindow.Activate();
            return;
        }

        // Any exception while launching the browser is swallowed, so in that case the button has
        // no visible effect.
        try
        {
            Process.Start(new ProcessStartInfo(OnlineWebDeploymentGuideUrl)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows an artifact's name and kind, its state summary and path, plus its optional submission
    /// ID, verified checks and notes.
    /// </summary>
    private Border CreateArtifactCard(PublishArtifact artifact)
    {
        var panel = new StackPanel
        {
            Spacing = 4
        };
        var header = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        header.Inlines!.Add(new Avalonia.Controls.Documents.Bold
        {
            Inlines =
            {
                new Avalonia.Controls.Documents.Run(artifact.DisplayName)
            }
        });
        header.Inlines.Add(new Avalonia.Controls.Documents.Run($" ({artifact.Kind})"));
        panel.Children.Add(header);
        panel.Children.Add(CreateDetailLine("State", BuildArtifactStateSummary(artifact)));
        panel.Children.Add(CreateDetailLine("Path", artifact.Path));
        // The submission line appears only when the ID is not blank.
        if (!string.IsNullOrWhiteSpace(artifact.SubmissionId))
            panel.Children.Add(CreateDetailLine("Apple submission", artifact.SubmissionId));

        // Each list appears only when it is non-null and has at least one entry.
        if (artifact.VerifiedChecks is { Count: > 0 })
            panel.Children.Add(CreateDetailList("Verified", artifact.VerifiedChecks, UiStatusIconKind.Success, "StatusSuccessText", Brushes.ForestGreen));

        if (artifact.Notes is { Count: > 0 })
            panel.Children.Add(CreateDetailList("Notes", artifact.Notes, UiStatusIconKind.Warning, "StatusWarningText", Brushes.DarkGoldenrod));

        return new Border
        {
            BorderBrush = GetBrush("PublishResultArtifactBorder", Brushes.Transparent),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(10),
            Child = panel
        };
    }

    /// <summary>
    /// Looks the key up for the current theme variant. The fallback is used when the key is missing
    /// or its value is not a brush.
    /// </summary>
    private IBrush GetBrush(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var value) &&
           value is IBrush brush
            ? brush
            : fallback;

    private static TextBlock CreateDetailLine(string label, string value)
    {
        var detail = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        detail.Inlines!.Add(new Avalonia.Controls.Documents.Bold
        {
            Inlines =
            {
                new Avalonia.Controls.Documents.Run($"{label}: ")
            }
        });
        detail.Inlines.Add(new Avalonia.Controls.Documents.Run(value));
        return detail;
    }

    /// <summary>
    /// Lays out a bold label in an auto-width column and the values in a star column. Each value
    /// row pairs a status icon with wrapping text.
    /// </summary>
    private Control CreateDetailList(
        string label,
        IReadOnlyList<string> values,
        UiStatusIconKind iconKind,
        string brushResourceKey,
        IBrush fallbackBrush)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 4
        };
        var labelBlock = new TextBlock
        {
            Text = $"{label}: ",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        grid.Children.Add(labelBlock);

        var valueHost = new StackPanel { Spacing = 2 };
        // The brush is resolved once and shared by every row's icon.
        var statusBrush = GetBrush(brushResourceKey, fallbackBrush);
        foreach (var value in values)
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 6
            };
            var icon = UiIconFactory.CreateStatusIcon(iconKind, statusBrush, 13);
            icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            // A 2-pixel top margin lines the 13-pixel icon up with the first text line, since both
            // are top-aligned.
            icon.Margin = new Avalonia.Thickness(0, 2, 0, 0);
            row.Children.Add(icon);
            var text = new TextBlock
            {
                Text = value,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            valueHost.Children.Add(row);
        }

        Grid.SetColumn(valueHost, 1);
        grid.Children.Add(valueHost);
        return grid;
    }

    /// <summary>
    /// Packaging and manifest kinds map to fixed labels. AppImage and MSIX labels also reflect
    /// signing, and any other kind, including "executable", falls through to the executable signing
    /// summary.
    /// </summary>
    private static string BuildArtifactStateSummary(PublishArtifact artifact)
    {
        if (artifact.Kind == "release-manifest")
            return "Summary";

        return artifact.Kind switch
        {
            "appx-manifest" or "packaging-instructions" => "Prepared",
            "msix-layout" or "msix-layout-archive" or "appdir-layout" or "appdir-layout-archive" => "Prepared for packaging",
            "appimage" =>
                artifact.AppImageSignature switch
                {
                    AppImageSignatureKind.Embedded => "Packaged, embedded GPG signature",
                    AppImageSignatureKind.Detached => "Packaged, detached GPG signature verified",
                    _ => "Packaged, unsigned"
                },
            "appimage-signature" => "Detached GPG signature",
            "msix-package" => artifact.IsSigned ? "Packaged, Signed" : "Packaged, Unsigned",
            "unpackaged-folder" => "Unpackaged",
            "portable-zip" => "Portable package",
            _ => BuildExecutableSigningSummary(artifact)
        };
    }

    /// <summary>
    /// Always yields at least one part. An ad-hoc signature overrides IsSigned; notarisation and
    /// stapling are appended. For example, an ad-hoc signed, notarised, unstapled artifact gives
    /// "Ad-hoc executable signature, Notarised".
    /// </summary>
    private static string BuildExecutableSigningSummary(PublishArtifact artifact)
    {
        var parts = new List<string>();
        if (artifact.HasAdHocExecutableSignature)
            parts.Add("Ad-hoc executable signature");
        else
            parts.Add(artifact.IsSigned ? "Signed" : "Unsigned");

        if (artifact.IsNotarized)
            parts.Add("Notarised");

        if (artifact.IsStapled)
            parts.Add("Stapled");

        return string.Join(", ", parts);
    }
}
