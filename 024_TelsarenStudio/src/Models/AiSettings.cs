using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// The assistant's settings: the saved connections, which one is active, and the options shared by
/// every connection. The provider members inherited from <see cref="AiConnectionConfiguration"/>
/// read and write the active connection, so a snapshot of these settings can be handed to the
/// provider factory as one configuration.
/// </summary>
public sealed class AiSettings : AiConnectionConfiguration
{
    public bool Enabled { get; set; } = true;

    public List<AiConnection> Connections { get; set; } = [];

    public string? ActiveConnectionId { get; set; }

    public bool ShowToolCalls { get; set; } = true;

    public bool ExpandToolCallsByDefault { get; set; }

    public bool ExpandThinkingByDefault { get; set; }

    public string CustomInstructions { get; set; } = "";

    public WebSearchSettings? WebSearch { get; set; }

    [JsonIgnore]
    public AiConnection? ActiveConnection =>
        ActiveConnectionId is null ? null : Connections.FirstOrDefault(c => c.Id == ActiveConnectionId);

    [JsonIgnore]
    public bool HasSelectedConnection => ActiveConnection is not null;

    /// <summary>
    /// A connection still waiting for its code-editing review never allows edits.
    /// </summary>
    [JsonIgnore]
    public bool AllowCodeEditing => ActiveConnection is { AllowCodeEditing: true, NeedsCodeEditingReview: false };

    [JsonIgnore]
    public override AiProvider Provider
    {
        get => ActiveConnection?.Provider ?? base.Provider;
        set { if (ActiveConnection is { } c) c.Provider = value; else base.Provider = value; }
    }

    [JsonIgnore]
    public override string BaseUrl
    {
        get => ActiveConnection?.BaseUrl ?? base.BaseUrl;
        set { if (ActiveConnection is { } c) c.BaseUrl = value; else base.BaseUrl = value; }
    }

    [JsonIgnore]
    public override string ApiKey
    {
        get => ActiveConnection?.ApiKey ?? base.ApiKey;
        set { if (ActiveConnection is { } c) c.ApiKey = value; else base.ApiKey = value; }
    }

    [JsonIgnore]
    public override string ModelName
    {
        get => ActiveConnection?.ModelName ?? base.ModelName;
        set { if (ActiveConnection is { } c) c.ModelName = value; else base.ModelName = value; }
    }

    [JsonIgnore]
    public override bool EnableThinking
    {
        get => ActiveConnection?.EnableThinking ?? base.EnableThinking;
        set { if (ActiveConnection is { } c) c.EnableThinking = value; else base.EnableThinking = value; }
    }

    [JsonIgnore]
    public override int MaximumOutputTokens
    {
        get => ActiveConnection?.MaximumOutputTokens ?? base.MaximumOutputTokens;
        set { if (ActiveConnection is { } c) c.MaximumOutputTokens = value; else base.MaximumOutputTokens = value; }
    }

    [JsonIgnore]
    public override int MaximumProviderCalls
    {
        get => ActiveConnection?.MaximumProviderCalls ?? base.MaximumProviderCalls;
        set { if (ActiveConnection is { } c) c.MaximumProviderCalls = value; else base.MaximumProviderCalls = value; }
    }

    [JsonIgnore]
    public override int? ProviderInactivityTimeoutMinutes
    {
        get => ActiveConnection is { } c ? c.ProviderInactivityTimeoutMinutes : base.ProviderInactivityTimeoutMinutes;
        set { if (ActiveConnection is { } c) c.ProviderInactivityTimeoutMinutes = value; else base.ProviderInactivityTimeoutMinutes = value; }
    }

    [JsonIgnore]
    public override int? ContextSize
    {
        get => ActiveConnection is { } c ? c.ContextSize : base.ContextSize;
        set { if (ActiveConnection is { } c) c.ContextSize = value; else base.ContextSize = value; }
    }

    [JsonIgnore]
    public override int? WorkingContextTokens
    {
        get => ActiveConnection is { } c ? c.WorkingContextTokens : base.WorkingContextTokens;
        set { if (ActiveConnection is { } c) c.WorkingContextTokens = value; else base.WorkingContextTokens = value; }
    }

    [JsonIgnore]
    public override AiCumulativeInputLimitMode CumulativeInputLimitMode
    {
        get => ActiveConnection?.CumulativeInputLimitMode ?? base.CumulativeInputLimitMode;
        set { if (ActiveConnection is { } c) c.CumulativeInputLimitMode = value; else base.CumulativeInputLimitMode = value; }
    }

    [JsonIgnore]
    public override int FixedCumulativeInputTokens
    {
        get => ActiveConnection?.FixedCumulativeInputTokens ?? base.FixedCumulativeInputTokens;
        set { if (ActiveConnection is { } c) c.FixedCumulativeInputTokens = value; else base.FixedCumulativeInputTokens = value; }
    }

    public AiConnection AddConnection(string name, AiProvider provider)
    {
        var connection = new AiConnection
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name.Trim(),
            Provider = provider,
            BaseUrl = GetDefaultUrl(provider),
        };
        Connections.Add(connection);
        return connection;
    }

    /// <summary>
    /// Returns null when the name can be used, else the reason it cannot. The connection named by
    /// exceptConnectionId may keep its own name.
    /// </summary>
    public string? ValidateConnectionName(string? name, string? exceptConnectionId)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
            return "Enter a connection name.";
        if (Connections.Any(c => c.Id != exceptConnectionId &&
                string.Equals(c.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
            return "Another connection already has this name.";
        return null;
    }

    public void ActivateConnection(string? connectionId)
    {
        if (connectionId is not null && Connections.Any(c => c.Id == connectionId))
            ActiveConnectionId = connectionId;
    }

    public void RemoveConnection(string? connectionId)
    {
        Connections.RemoveAll(c => c.Id == connectionId);
        if (ActiveConnectionId == connectionId)
            ActiveConnectionId = null;
    }

    /// <summary>
    /// Gives every connection a unique id and a name after loading, and forgets an active id that
    /// names no connection.
    /// </summary>
    public void NormaliseConnections()
    {
        Connections ??= [];
        Connections.RemoveAll(c => c is null);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var connection in Connections)
        {
            if (string.IsNullOrWhiteSpace(connection.Id) || !ids.Add(connection.Id))
            {
                connection.Id = Guid.NewGuid().ToString("N");
                ids.Add(connection.Id);
            }
            if (string.IsNullOrWhiteSpace(connection.Name))
                connection.Name = "Connection";
        }
        if (ActiveConnectionId is not null && !ids.Contains(ActiveConnectionId))
            ActiveConnectionId = null;
    }

    /// <summary>
    /// Ends the review of every connection waiting for one: those in approvedConnectionIds may
    /// edit code, the others stay read-only. Returns true when any connection changed.
    /// </summary>
    public bool CompleteCodeEditingReview(IEnumerable<string> approvedConnectionIds)
    {
        var approved = new HashSet<string>(approvedConnectionIds, StringComparer.Ordinal);
        bool changed = false;
        foreach (var connection in Connections.Where(c => c.NeedsCodeEditingReview))
        {
            connection.NeedsCodeEditingReview = false;
            connection.AllowCodeEditing = approved.Contains(connection.Id);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A copy whose active connection is the one named (or the active one when null), so the copy
    /// can be used while these settings go on changing.
    /// </summary>
    public AiSettings Snapshot(string? connectionId)
    {
        var source = (connectionId is null ? null : Connections.FirstOrDefault(c => c.Id == connectionId))
            ?? ActiveConnection;
        var copy = new AiSettings
        {
            Enabled = Enabled,
            ShowToolCalls = ShowToolCalls,
            ExpandToolCallsByDefault = ExpandToolCallsByDefault,
            ExpandThinkingByDefault = ExpandThinkingByDefault,
            CustomInstructions = CustomInstructions,
            WebSearch = WebSearch,
        };
        if (source is not null)
        {
            var connection = AiConnection.From(source, source.Name);
            connection.Id = source.Id;
            copy.Connections.Add(connection);
            copy.ActiveConnectionId = connection.Id;
        }
        return copy;
    }
}
