/*
 * Drives the assistant chat panel. It lists the connections from preferences and the saved
 * conversations from the app-data folder, sends prompts through an orchestrator created on first
 * use, and applies the run's events to the current reply on the UI thread. IsChatBusy gates the
 * commands and pickers during a run. Every run ends by completing the reply, disposing the
 * provider and token source, and saving. Each conversation is a JSON file named by its id that
 * holds both the provider history and the shown transcript; loading one replaces both. Settings
 * are reloaded from preferences on every read.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.ConversationPersistence;
using Telsaren.Studio.Services.AI.Orchestration;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The AI assistant panel: the messages of the current conversation, the prompt, and the send and
/// stop commands. A message goes through the <see cref="ChatOrchestrator"/> to the provider made
/// from the active connection, with the Studio's tools registered by <see cref="AiToolProvider"/>.
/// </summary>
public sealed partial class ChatPanelViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Made on the first send or load and reused afterwards; switching conversations swaps its
    /// history through LoadHistory or ClearHistory.
    /// </summary>
    private ChatOrchestrator? _orchestrator;
    /// <summary>
    /// Set only while a run is active; CancelResponse signals through it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// The assistant entry that the running send fills. Apply ignores events while it is null,
    /// which is before the first send.
    /// </summary>
    private ChatMessageEntry? _reply;
    /// <summary>
    /// Also the saved file's name, so a new id means a new file.
    /// </summary>
    private string _conversationId = Guid.NewGuid().ToString("D");

    public ChatPanelViewModel(MainWindowViewModel main)
    {
        _main = main;
        RefreshAiConnections();
        RefreshConversations();
    }

    public ObservableCollection<ChatMessageEntry> Messages { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private string _inputText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseChat), nameof(CanSwitchConversation), nameof(CanSwitchConnection), nameof(RunningConnectionText))]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand), nameof(CancelResponseCommand), nameof(NewConversationCommand), nameof(DeleteConversationCommand))]
    private bool _isChatBusy;

    [ObservableProperty]
    private string _cumulativeTokensText = "";

    /// <summary>
    /// The saved connections the panel's picker offers; picking one makes it the active connection.
    /// </summary>
    public ObservableCollection<AiConnectionOption> AiConnections { get; } = [];

    public AiConnectionOption? SelectedAiConnection
    {
        // Read from preferences on each access, so the picker follows the saved active connection
        // id.
        get => AiConnections.FirstOrDefault(option => option.Id == Settings?.ActiveConnectionId);
        set
        {
            // Ignored during a run so that the connection cannot change under it. The choice is
            // saved at once, and the dependent properties are raised by hand because no backing
            // field changes.
            if (value is null || IsChatBusy)
                return;
            var preferences = PreferencesService.Load();
            preferences.AiSettings.ActivateConnection(value.Id);
            PreferencesService.Save(preferences);
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedConnection));
            OnPropertyChanged(nameof(CanUseChat));
            OnPropertyChanged(nameof(ChatInputWatermark));
            OnPropertyChanged(nameof(ConnectionPermissionText));
        }
    }

    public bool CanSwitchConnection => !IsChatBusy;

    public string ConnectionPermissionText => Settings?.AllowCodeEditing == true
        ? "This connection may change your code."
        : "Read-only: this connection cannot change your code.";

    public string RunningConnectionText =>
        IsChatBusy && Settings?.ActiveConnection is { } connection ? $"Running on {connection.Name}" : "";

    public string ChatInputWatermark => ChatProviderFactory.IsConfigured(Settings)
        ? "Ask the assistant about your solution"
        : "Choose an AI connection in Settings > AI Assistant to start";

    /// <summary>
    /// The saved conversations, newest first; picking one loads it.
    /// </summary>
    public ObservableCollection<AiConversationSummary> Conversations { get; } = [];

    public AiConversationSummary? SelectedConversation
    {
        get => Conversations.FirstOrDefault(c => c.Id == _conversationId);
        set
        {
            // Re-picking the current conversation does nothing. Otherwise the current one is saved
            // before the other loads, so switching does not drop messages.
            if (value is null || value.Id == _conversationId || IsChatBusy)
                return;
            PersistCurrentConversation();
            LoadConversation(value.Id);
            OnPropertyChanged();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConversationDiagnostics))]
    private string? _conversationDiagnostics;

    public bool HasConversationDiagnostics => !string.IsNullOrEmpty(ConversationDiagnostics);

    public bool HasSelectedConnection => Settings?.HasSelectedConnection == true;

    public bool CanUseChat => !IsChatBusy && ChatProviderFactory.IsConfigured(Settings);

    public bool CanSwitchConversation => !IsChatBusy;

    public bool ShowToolCalls => Settings?.ShowToolCalls ?? true;

    /// <summary>
    /// Each read loads preferences again; SendMessageAsync copies it once so that one run sees
    /// consistent values.
    /// </summary>
    private static AiSettings? Settings => PreferencesService.Load().AiSettings;

    private bool CanSend() => !IsChatBusy && !string.IsNullOrWhiteSpace(InputText);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendMessageAsync()
    {
        var settings = Settings;
        var provider = ChatProviderFactory.Create(settings);
        // A missing settings object and an unconfigured connection end the same way: a diagnostic
        // and no message added.
        if (settings is null || provider is null)
        {
            ConversationDiagnostics = "The AI assistant has no usable connection. Choose one in Settings > AI Assistant.";
            return;
        }

        // The prompt is taken and the box cleared before the await; the empty box also disables
        // sending through CanSend.
        string prompt = InputText.Trim();
        InputText = "";
        Messages.Add(new ChatMessageEntry { Role = ChatRole.User, Content = prompt, IsComplete = true });
        // Added empty before the run so that streamed events have an entry to fill.
        _reply = new ChatMessageEntry { Role = ChatRole.Assistant };
        Messages.Add(_reply);

        _orchestrator ??= CreateOrchestrator();
        _runCancellation = new CancellationTokenSource();
        IsChatBusy = true;
        try
        {
            // The working context limit comes from the configured context size and also bounds the
            // cumulative input limit below.
            int workingContext = settings.ResolveWorkingContextTokens(settings.ContextSize);
            var options = new ChatRunOptions
            {
                AllowWriteTools = settings.AllowCodeEditing,
                AllowNetworkTools = settings.WebSearch?.Enabled == true,
                MaximumOutputTokens = settings.MaximumOutputTokens,
                MaximumProviderCalls = settings.MaximumProviderCalls,
                MaximumContextTokens = settings.ContextSize,
                ContextLimitSource = settings.ContextSize is null ? ChatContextLimitSource.Unknown : ChatContextLimitSource.Configured,
                MaximumWorkingContextTokens = workingContext,
                MaximumCumulativeInputTokens = settings.ResolveMaximumCumulativeInputTokens(workingContext),
                ProviderInactivityTimeout = settings.ProviderInactivityTimeoutMinutes is { } minutes ? TimeSpan.FromMinutes(minutes) : null,
                ThinkingMode = settings.EnableThinking ? ChatThinkingMode.Enabled : ChatThinkingMode.Disabled,
            };
            var request = new ChatRunRequest(prompt, BuildSystemPrompt(settings), provider, options);
            var outcome = await _orchestrator.RunAsync(request, OnRunEventAsync, _runCancellation.Token);
            // A run that stops for any reason other than completion appends its message, after a
            // blank line unless the reply is still empty.
            if (outcome.Reason != ChatRunTerminationReason.Completed && outcome.Message is { Length: > 0 } message)
                _reply.AppendText((_reply.Content.Length > 0 ? "\n\n" : "") + message);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is swallowed and keeps what has already streamed. Any other exception's
            // message is appended like a stop message.
            _reply.AppendText((_reply.Content.Length > 0 ? "\n\n" : "") + exception.Message);
        }
        finally
        {
            // Runs after success, cancellation and failure, so the panel never stays busy.
            _reply.IsComplete = true;
            (provider as IDisposable)?.Dispose();
            _runCancellation.Dispose();
            _runCancellation = null;
            // Cleared before the save below, so a finished run is saved as not interrupted.
            IsChatBusy = false;
            if (_orchestrator.HasConversationDiagnostics)
                ConversationDiagnostics = JsonSerializer.Serialize(_orchestrator.CreateConversationDiagnosticReport());
            PersistCurrentConversation();
        }
    }

    private bool CanCancel() => IsChatBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelResponse() => _runCancellation?.Cancel();

    private bool CanStartConversation() => !IsChatBusy;

    [RelayCommand(CanExecute = nameof(CanStartConversation))]
    private void NewConversation()
    {
        // Saving first means starting over never loses the current transcript; an empty one is
        // skipped.
        PersistCurrentConversation();
        Messages.Clear();
        _orchestrator?.ClearHistory();
        ConversationDiagnostics = null;
        _conversationId = Guid.NewGuid().ToString("D");
        // The fresh id matches no saved summary, so the picker shows no selection.
        OnPropertyChanged(nameof(SelectedConversation));
    }

    [RelayCommand(CanExecute = nameof(CanStartConversation))]
    private void DeleteConversation()
    {
        // Removes the file for the current id, then resets the messages, the history and the id,
        // and re-reads the list.
        File.Delete(Path.Combine(ConversationsDirectory, _conversationId + ".json"));
        Messages.Clear();
        _orchestrator?.ClearHistory();
        ConversationDiagnostics = null;
        _conversationId = Guid.NewGuid().ToString("D");
        RefreshConversations();
    }

    /// <summary>Shows the saved connections again (Settings saved them): the picker and whether the chat can be used.</summary>
    internal void RefreshAiConnections()
    {
        AiConnections.Clear();
        // A null connection list shows as empty.
        foreach (var connection in Settings?.Connections ?? [])
            AiConnections.Add(new AiConnectionOption(connection.Id, connection.Name, connection.Description));
        OnPropertyChanged(nameof(SelectedAiConnection));
        OnPropertyChanged(nameof(HasSelectedConnection));
        OnPropertyChanged(nameof(CanUseChat));
        OnPropertyChanged(nameof(ChatInputWatermark));
        OnPropertyChanged(nameof(ConnectionPermissionText));
    }

    private void RefreshConversations()
    {
        Conversations.Clear();
        if (!Directory.Exists(ConversationsDirectory))
            return;
        // Files that fail to read or parse give null and are dropped by OfType; the rest are shown
        // newest update first.
        foreach (var document in Directory.EnumerateFiles(ConversationsDirectory, "*.json")
                     .Select(ReadConversation)
                     .OfType<AiConversationDocument>()
                     .OrderByDescending(d => d.UpdatedUtc))
        {
            Conversations.Add(new AiConversationSummary(document.Id, document.Title, document.FocusProjectName ?? "",
                document.UpdatedUtc, document.LastOpenedUtc, document.IsArchived));
        }
        // The selection getter searches this list, so it must be raised again after the rebuild.
        OnPropertyChanged(nameof(SelectedConversation));
    }

    private void LoadConversation(string id)
    {
        // A missing or unreadable file leaves the current conversation untouched.
        if (ReadConversation(Path.Combine(ConversationsDirectory, id + ".json")) is not { } document)
            return;
        _conversationId = document.Id;
        Messages.Clear();
        foreach (var message in document.Transcript)
            Messages.Add(message.ToViewModel());
        // Loaded messages are marked complete so that none appears to be still streaming.
        foreach (var message in Messages)
            message.IsComplete = true;
        _orchestrator ??= CreateOrchestrator();
        // Restoring the provider history lets the next send continue this conversation.
        _orchestrator.LoadHistory(document.CanonicalHistory);
        ConversationDiagnostics = null;
    }

    private static AiConversationDocument? ReadConversation(string path)
    {
        try
        {
            // A file holding JSON null also deserialises to null and is treated like a bad file.
            return JsonSerializer.Deserialize<AiConversationDocument>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the current conversation (the provider history and the shown transcript) to the
    /// conversations folder, so a reload or restart does not lose it. An empty conversation is not
    /// written.
    /// </summary>
    public void PersistCurrentConversation()
    {
        if (Messages.Count == 0)
            return;

        var settings = Settings;
        var document = new AiConversationDocument
        {
            Id = _conversationId,
            Title = Messages[0].Content.Length > 60 ? Messages[0].Content[..60] : Messages[0].Content,
            ProviderCompatibilityKey = AiConversationProviderIdentity.CreateCompatibilityKey(settings),
            ProviderName = AiConversationProviderIdentity.GetProviderName(settings),
            ConnectionName = settings?.ActiveConnection?.Name ?? "",
            ModelName = settings?.ModelName ?? "",
            IsInterrupted = IsChatBusy,
            CanonicalHistory = [.. _orchestrator?.ConversationHistory ?? []],
            Transcript = [.. Messages.Select(AiTranscriptMessage.FromViewModel)],
        };
        Directory.CreateDirectory(ConversationsDirectory);
        File.WriteAllText(Path.Combine(ConversationsDirectory, _conversationId + ".json"), JsonSerializer.Serialize(document));
        // The list is re-read after every save so that titles and order stay current.
        RefreshConversations();
    }

    private static string ConversationsDirectory => Path.Combine(
        StudioPaths.AppDataDirectory,
        "Conversations");

    private ChatOrchestrator CreateOrchestrator()
    {
        var registry = new ChatToolRegistry();
        // The tool provider gets the main window's view model; all tools are registered once,
        // before the orchestrator is made.
        new AiToolProvider(_main).RegisterTools(registry);
        return new ChatOrchestrator(registry);
    }

    /// <summary>
    /// Custom instructions follow the fixed prompt after a blank line; blank instructions leave the
    /// fixed prompt alone.
    /// </summary>
    private static string BuildSystemPrompt(AiSettings settings) =>
        string.IsNullOrWhiteSpace(settings.CustomInstructions)
            ? "You are the Telsaren Studio assistant. Help the developer with their Telsaren solution, using the tools to read and change it."
            : "You are the Telsaren Studio assistant. Help the developer with their Telsaren solution, using the tools to read and change it.\n\n" + settings.CustomInstructions;

    /// <summary>
    /// The run waits for each event to reach the reply, so the reply is whole when the run ends and
    /// is saved, and a later message's reply never takes an earlier one's events.
    /// </summary>
    private ValueTask OnRunEventAsync(ChatRunEvent runEvent) =>
        new(Dispatcher.UIThread.InvokeAsync(() => Apply(runEvent)).GetTask());

    private void Apply(ChatRunEvent runEvent)
    {
        // Read once, so a single event always goes to one entry.
        var reply = _reply;
        if (reply is null)
            return;

        switch (runEvent)
        {
            case ChatRunTextDeltaEvent text:
                reply.AppendText(text.Text);
                break;
            case ChatRunTextResetEvent:
                // A reset removes only the text blocks and clears Content; thinking and tool-call
                // items stay.
                foreach (var text in reply.PresentationItems.OfType<AssistantTextEntry>().ToList())
                    reply.PresentationItems.Remove(text);
                reply.Content = "";
                break;
            case ChatRunThinkingDeltaEvent thinking:
                reply.AppendThinking(thinking.Text, Settings?.ExpandThinkingByDefault == true);
                break;
            case ChatRunToolStartedEvent started:
                reply.AddToolCall(new ToolCallEntry
                {
                    Name = started.Name,
                    Arguments = started.ArgumentsJson,
                    Outcome = ToolCallOutcome.Running,
                    IsExpanded = Settings?.ExpandToolCallsByDefault == true,
                });
                break;
            case ChatRunToolCompletedEvent completed:
                // Matched to the latest still-running call with the same name; a completion with
                // no match is dropped.
                var entry = reply.PresentationItems.OfType<ToolCallEntry>()
                    .LastOrDefault(item => item.Name == completed.Name && item.Outcome == ToolCallOutcome.Running);
                if (entry is not null)
                {
                    entry.Result = completed.DisplayResult;
                    entry.StatusText = completed.Status.ToString();
                    entry.StatusCode = completed.Code;
                    // Any status other than Success shows as failed.
                    entry.Outcome = completed.Status == ChatToolResultStatus.Success ? ToolCallOutcome.Succeeded : ToolCallOutcome.Failed;
                }
                break;
            case ChatRunUsageUpdatedEvent usage:
                reply.InputTokens = usage.Usage.InputTokens;
                reply.OutputTokens = usage.Usage.OutputTokens;
                reply.ContextSize = usage.Usage.ContextSize;
                reply.TokensPerSecond = usage.Usage.TokensPerSecond;
                reply.CachedInputTokens = usage.Usage.CachedInputTokens;
                reply.CacheWriteInputTokens = usage.Usage.CacheWriteInputTokens;
                reply.ReasoningOutputTokens = usage.Usage.ReasoningOutputTokens;
                reply.CostUsd = usage.Usage.CostUsd;
                reply.ProviderCallCount = usage.Usage.ProviderCallCount;
                reply.PeakInputTokens = usage.Usage.PeakInputTokens;
                // Missing counts show as 0, grouped by the current culture: 12345 in and null out
                // gives "12,345 in · 0 out" in English.
                CumulativeTokensText = $"{usage.Usage.InputTokens ?? 0:N0} in · {usage.Usage.OutputTokens ?? 0:N0} out";
                break;
        }
    }
}
