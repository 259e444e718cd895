/*
 * Runs a remote debugger server behind an Avalonia window and mirrors its log and status events
 * into the UI. Server options come from the startup arguments plus the name and port fields, and
 * the server runs as a background task. The Start/Stop button either calls Start or cancels the
 * shared CancellationTokenSource. The finally block in RunServerAsync then resets _cts, _running
 * and the controls, however the server ends. Closing the window is held back until that task has
 * finished.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.RemoteDebugging;

namespace Telsaren.RemoteDebugger;

public partial class MainWindow : Window
{
    private const string StoppedStatusClass = "stopped";
    private const string ListeningStatusClass = "listening";
    private const string ConnectedStatusClass = "connected";
    private const string DebuggingStatusClass = "debugging";
    /// <summary>
    /// UpdateStatus removes every class in this list from the dot before adding the new one, so
    /// only one status class stays applied. Any new status class must be listed here too.
    /// </summary>
    private static readonly string[] StatusClasses =
    [
        StoppedStatusClass,
        ListeningStatusClass,
        ConnectedStatusClass,
        DebuggingStatusClass
    ];
    private readonly StringBuilder _logBuilder = new();
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    private bool _running;
    private bool _closeRequested;

    private readonly RemoteServerArguments _options;
    private readonly RemoteDebuggerSettings _settings;

    public MainWindow() : this(new RemoteServerArguments())
    {
    }

    public MainWindow(RemoteServerArguments options, RemoteDebuggerSettings? settings = null)
    {
        InitializeComponent();
        Title = RemoteDebuggerBuildInfo.WindowTitleText;
        _options = options;
        _settings = settings ?? new RemoteDebuggerSettings();

        var nameTextBox = this.FindControl<TextBox>("NameTextBox")!;
        var portUpDown = this.FindControl<NumericUpDown>("PortUpDown")!;
        var startButton = this.FindControl<Button>("StartStopButton")!;
        var clearButton = this.FindControl<Button>("ClearButton")!;

        // A name passed as an argument wins over the saved one. When neither is non-blank, the
        // placeholder shows the machine name, which GetAdvertiseName also falls back to.
        var savedName = options.Name ?? _settings.LoadName();
        if (!string.IsNullOrWhiteSpace(savedName))
            nameTextBox.Text = savedName;
        else
            nameTextBox.PlaceholderText = Environment.MachineName + " (default)";
        nameTextBox.LostFocus += (_, _) => _settings.SaveName(nameTextBox.Text);

        startButton.Click += (_, _) =>
        {
            // While running, a click only requests cancellation. The label and _running change
            // later, when the finally block in RunServerAsync runs.
            if (_running)
                _cts?.Cancel();
            else
                Start((int)(portUpDown.Value ?? 9740));
        };

        CopyLogButton.Click += async (_, _) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(_logBuilder.ToString());
        };

        clearButton.Click += (_, _) =>
        {
            _logBuilder.Clear();
            this.FindControl<TextBlock>("LogText")!.Text = "";
        };

        if (options.Port is { } initialPort && initialPort > 0)
            portUpDown.Value = initialPort;

        // The server starts automatically once the window opens. A port given as an argument is
        // used directly; otherwise the spinner value is used, defaulting to 9740.
        Opened += (_, _) => Start(options.Port ?? (int)(portUpDown.Value ?? 9740));
        Closing += OnClosing;
    }

    private string GetAdvertiseName()
    {
        var custom = this.FindControl<TextBox>("NameTextBox")!.Text?.Trim();
        return string.IsNullOrEmpty(custom) ? Environment.MachineName : custom;
    }

    private void Start(int port)
    {
        // Prevents a second server when a click and the Opened handler both reach Start.
        if (_running) return;
        _running = true;
        SetRunningControls(true);

        _cts = new CancellationTokenSource();
        // The with-expression replaces only Port and Name; every other setting comes from the
        // arguments and the build version.
        var serverOptions = _options.ToServerOptions(RemoteDebuggerBuildInfo.Version) with
        {
            Port = port,
            Name = GetAdvertiseName()
        };
        var server = new RemoteDebuggerServer(serverOptions, EmbeddedHostResolver.Resolve);
        server.LogMessage += Log;
        server.Ready += ep =>
        {
            Log($"Listening on {ep}");
            Console.WriteLine($"Ready on {ep}");
        };
        server.StatusChanged += status =>
        {
            var text = status.ToString();
            // ConnectedDebugging and Debugging share one colour class. Any status not listed here
            // falls through to the listening class.
            var statusClass = status switch
            {
                RemoteServerStatus.Stopped => StoppedStatusClass,
                RemoteServerStatus.Connected => ConnectedStatusClass,
                RemoteServerStatus.ConnectedDebugging or RemoteServerStatus.Debugging => DebuggingStatusClass,
                _ => ListeningStatusClass
            };
            UpdateStatus(text, statusClass);
        };

        _serverTask = RunServerAsync(server, _cts.Token);
    }

    private async Task RunServerAsync(RemoteDebuggerServer server, CancellationToken ct)
    {
        try
        {
            await server.RunAsync(ct);
        }
        catch (Exception ex)
        {
            Log($"ERROR: {ex.Message}");
        }
        finally
        {
            // This runs after success, failure or cancellation. Clearing _cts lets the next Start
            // create a fresh source.
            _cts?.Dispose();
            _cts = null;
            _running = false;
            SetRunningControls(false);
            Log("Stopped");
        }
    }

    private void SetRunningControls(bool running)
    {
        this.FindControl<TextBox>("NameTextBox")!.IsEnabled = !running;
        this.FindControl<NumericUpDown>("PortUpDown")!.IsEnabled = !running;
        var btn = this.FindControl<Button>("StartStopButton")!;
        btn.Content = running ? "Stop" : "Start";
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        // If no server was started, or it has already stopped, the window closes normally.
        if (_serverTask is null || _serverTask.IsCompleted)
            return;

        // The first close is cancelled while the server shuts down, and Close is called again
        // afterwards. On that second pass the task is complete, so the window closes.
        // _closeRequested makes repeated close attempts in the meantime do nothing.
        args.Cancel = true;
        if (_closeRequested)
            return;

        _closeRequested = true;
        _cts?.Cancel();
        await _serverTask;
        Close();
    }

    private void Log(string message)
    {
        // The timestamp records when Log was called, not when the posted UI update runs.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        Dispatcher.UIThread.Post(() =>
        {
            _logBuilder.AppendLine(line);
            // The whole accumulated log is reassigned to the text block on every message.
            this.FindControl<TextBlock>("LogText")!.Text = _logBuilder.ToString();
            this.FindControl<ScrollViewer>("LogScroller")!.ScrollToEnd();
        });
    }

    private void UpdateStatus(string text, string statusClass)
    {
        Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<TextBlock>("StatusText")!.Text = text;
            var dot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("StatusDot")!;
            foreach (var existing in StatusClasses)
                dot.Classes.Remove(existing);
            dot.Classes.Add(statusClass);
        });
    }
}
