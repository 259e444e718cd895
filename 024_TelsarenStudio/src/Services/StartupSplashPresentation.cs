/*
 * Decides whether and when to show the StartupWindow during startup. A RevealDelay wait starts at
 * construction. When it ends, or when a solution request arrives after it has ended, Reveal shows
 * the window. The window is branded if the splash is enabled and plain if only a solution was
 * requested. Nothing is shown if the window is already visible, the app is quitting, or a
 * MainWindow or ChooseSolutionWindow is visible. EnsureDialogOwner shows the window plain at once
 * so dialogs have an owner. Dispose marks the presentation finished and cancels the wait, after
 * which nothing is shown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Services;

// Choose a single Startup presentation: plain while a normal folder opens, or
// branded when an action dialog is genuinely the first visible experience.
internal sealed class StartupSplashPresentation : IDisposable
{
    internal static readonly TimeSpan RevealDelay = TimeSpan.FromMilliseconds(400);
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly StartupWindow _window;
    private readonly bool _showStartupSplash;
    private readonly CancellationTokenSource _cancellation;
    private bool _hasSolutionRequest;
    private bool _delayElapsed;
    private bool _finished;

    // Completing before any visible main or dialog window prevents a later
    // startup splash from racing that user interaction.
    internal StartupSplashPresentation(
        IClassicDesktopStyleApplicationLifetime desktop,
        StartupWindow window,
        bool showStartupSplash,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken token)
    {
        _desktop = desktop;
        _window = window;
        _showStartupSplash = showStartupSplash;
        // The source is linked so that both the caller's token and Dispose stop the pending wait.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The task is discarded; cancellation raised through the linked token is caught inside the
        // method.
        _ = RevealWhenNeededAsync(delay);
    }

    internal void SolutionRequested()
    {
        _hasSolutionRequest = true;
        if (_delayElapsed)
            Reveal();
    }

    internal void EnsureDialogOwner()
    {
        if (!_window.IsVisible)
            Show(branded: false);
    }

    private async Task RevealWhenNeededAsync(Func<TimeSpan, CancellationToken, Task> delay)
    {
        var token = _cancellation.Token;
        try
        {
            await delay(RevealDelay, token);
            // _finished is checked again because Dispose may run while the wait is in progress.
            if (_finished || token.IsCancellationRequested)
                return;

            _delayElapsed = true;
            Reveal();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private void Reveal()
    {
        if (_finished || App.IsQuitting || _window.IsVisible)
            return;
        if (!_showStartupSplash && !_hasSolutionRequest)
            return;
        if (_desktop.Windows.Any(window => window.IsVisible &&
            (window is MainWindow || window is ChooseSolutionWindow)))
        {
            return;
        }

        Show(_showStartupSplash);
    }

    private void Show(bool branded)
    {
        if (_finished || App.IsQuitting)
            return;
        _window.SetStartupBranding(branded);
        // The lifetime's MainWindow is set only when none exists, so an existing main window keeps
        // that role.
        _desktop.MainWindow ??= _window;
        _window.Show();
    }

    public void Dispose()
    {
        _finished = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
