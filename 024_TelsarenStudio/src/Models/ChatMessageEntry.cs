/*
 * Models one chat message as observable objects whose properties the CommunityToolkit generator
 * creates from the annotated fields. An assistant reply streams in as presentation items:
 * AppendText and AppendThinking extend the last item when it has the same kind, and AddToolCall
 * always starts a new one, so the items keep the order in which text, thinking and tool calls
 * arrived. Usage figures are nullable, and HasMetrics and MetricsText are re-announced whenever
 * one of the four values they read changes.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Models;

/// <summary>
/// One piece of an assistant reply as the chat panel shows it: text, thinking or a tool call.
/// </summary>
public abstract class AssistantPresentationEntry : ObservableObject
{
}

public sealed partial class AssistantTextEntry : AssistantPresentationEntry
{
    [ObservableProperty]
    private string _content = "";
}

public sealed partial class ThinkingActivityEntry : AssistantPresentationEntry
{
    [ObservableProperty]
    private string _content = "";

    [ObservableProperty]
    private bool _isExpanded;
}

public sealed partial class ToolCallEntry : AssistantPresentationEntry
{
    /// <summary>
    /// Name also raises HeaderText, which embeds it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderText))]
    private string _name = "";

    [ObservableProperty]
    private string _arguments = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string _result = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusCode))]
    private string _statusCode = "";

    /// <summary>
    /// A change of outcome re-announces the three computed properties that read it, so bindings
    /// update when a running call ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSucceeded), nameof(HasFailed), nameof(HeaderText))]
    private ToolCallOutcome _outcome;

    [ObservableProperty]
    private bool _isExpanded;

    public bool HasSucceeded => Outcome == ToolCallOutcome.Succeeded;

    public bool HasFailed => Outcome == ToolCallOutcome.Failed;

    public bool HasResult => !string.IsNullOrEmpty(Result);

    public bool HasStatusCode => !string.IsNullOrEmpty(StatusCode);

    /// <summary>
    /// Any value other than Succeeded or Failed shows as running.
    /// </summary>
    public string HeaderText => Outcome switch
    {
        ToolCallOutcome.Succeeded => $"{Name} (succeeded)",
        ToolCallOutcome.Failed => $"{Name} (failed)",
        _ => $"{Name} (running)"
    };
}

/// <summary>
/// One chat message as the panel shows it. A user message is plain Content; an assistant reply is
/// built up from presentation items, and Content holds its text parts joined.
/// </summary>
public sealed partial class ChatMessageEntry : ObservableObject
{
    [ObservableProperty]
    private ChatRole _role;

    [ObservableProperty]
    private string _content = "";

    [ObservableProperty]
    private bool _isComplete;

    /// <summary>
    /// Only OutputTokens, InputTokens, TokensPerSecond and CostUsd feed MetricsText, so only these
    /// four re-announce HasMetrics and MetricsText; the other counts raise just their own change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMetrics), nameof(MetricsText))]
    private int? _outputTokens;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMetrics), nameof(MetricsText))]
    private int? _inputTokens;

    [ObservableProperty]
    private int? _contextSize;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMetrics), nameof(MetricsText))]
    private double? _tokensPerSecond;

    [ObservableProperty]
    private int? _cachedInputTokens;

    [ObservableProperty]
    private int? _cacheWriteInputTokens;

    [ObservableProperty]
    private int? _reasoningOutputTokens;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMetrics), nameof(MetricsText))]
    private decimal? _costUsd;

    [ObservableProperty]
    private int? _providerCallCount;

    [ObservableProperty]
    private int? _peakInputTokens;

    public ChatMessageEntry()
    {
        // A collection change raises HasPresentationItems, whose Count-based value would not
        // announce itself otherwise.
        PresentationItems.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPresentationItems));
    }

    public ObservableCollection<AssistantPresentationEntry> PresentationItems { get; } = [];

    public bool HasPresentationItems => PresentationItems.Count > 0;

    public bool HasMetrics => OutputTokens is not null || InputTokens is not null || TokensPerSecond is not null || CostUsd is not null;

    public string MetricsText
    {
        get
        {
            // With 12345 in, 678 out, 41.26 tokens/s and 0.01234 dollars this gives "12,345 in ·
            // 678 out · 41.3 tokens/s · $0.0123", with separators from the current culture; null
            // values are left out, and all four null give an empty string.
            var parts = new List<string>();
            if (InputTokens is { } input) parts.Add($"{input:N0} in");
            if (OutputTokens is { } output) parts.Add($"{output:N0} out");
            if (TokensPerSecond is { } speed) parts.Add($"{speed:0.#} tokens/s");
            if (CostUsd is { } cost) parts.Add($"${cost:0.####}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Adds text to the last text item, or starts a new one after a thinking or tool item.
    /// </summary>
    public void AppendText(string text)
    {
        // Only the last item is looked at, so text after a thinking or tool item opens a new text
        // item instead of joining an earlier one.
        if (PresentationItems.LastOrDefault() is AssistantTextEntry last)
            last.Content += text;
        else
            PresentationItems.Add(new AssistantTextEntry { Content = text });
        // Content gets every text chunk whichever item it went to, so it holds all text parts
        // joined with nothing between; thinking never reaches it.
        Content += text;
    }

    /// <summary>
    /// isExpanded is used only when a new thinking item is created; chunks merged into the last
    /// item leave its expansion as it is.
    /// </summary>
    public void AppendThinking(string text, bool isExpanded)
    {
        if (PresentationItems.LastOrDefault() is ThinkingActivityEntry last)
            last.Content += text;
        else
            PresentationItems.Add(new ThinkingActivityEntry { Content = text, IsExpanded = isExpanded });
    }

    public void AddToolCall(ToolCallEntry toolCall) => PresentationItems.Add(toolCall);
}
