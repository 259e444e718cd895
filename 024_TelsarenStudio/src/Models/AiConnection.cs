using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Models;

/// <summary>
/// An option in the connection selection menu (used by dropdown UI components).
/// </summary>
public sealed partial class AiConnectionOption : ObservableObject
{
    /// <summary>
    /// Creates a new connection menu option.
    /// </summary>
    public AiConnectionOption(string id, string name, string description, bool manage = false)
    {
        // Id and Manage are fixed at construction. Only Name and Description raise change
        // notifications for bound menus.
        Id = id;
        Name = name;
        Description = description;
        Manage = manage;
    }

    /// <summary>Gets the unique identifier of the connection.</summary>
    public string Id { get; }

    /// <summary>Gets or sets the display name of the connection.</summary>
    [ObservableProperty]
    private string _name;

    /// <summary>Gets or sets the short description (model · provider).</summary>
    [ObservableProperty]
    private string _description;

    /// <summary>Gets a value indicating whether this is the &quot;Manage connections…&quot; entry.</summary>
    public bool Manage { get; }
}

/// <summary>
/// Settings for connecting to an AI provider.
/// </summary>
public sealed class AiConnection : AiConnectionConfiguration
{
    /// <summary>
    /// Unique connection identifier.
    /// </summary>
    public string Id { get; set; } = "";
    
    /// <summary>
    /// Display name for the connection.
    /// </summary>
    public string Name { get; set; } = "Connection";

    /// <summary>
    /// Gets or sets whether AI file-content changes are allowed from conversations
    /// using this connection. Defaults to read-only assistance.
    /// </summary>
    public bool AllowCodeEditing { get; set; }

    /// <summary>
    /// True when an older templated connection record must pass the second approval gate
    /// before this connection can permit AI file-content changes.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    internal bool NeedsCodeEditingReview { get; set; }

    /// <summary>
    /// Gets a description of the connection.
    /// </summary>
    [JsonIgnore]
    public string Description => $"{ModelName} · {GetProviderName(Provider)}";

    /// <summary>
    /// Creates a connection from provider configuration.
    /// </summary>
    /// <param name="source">Configuration to copy.</param>
    /// <param name="name">Display name.</param>
    /// <returns>New connection.</returns>
    public static AiConnection From(
        AiConnectionConfiguration source,
        string name) => new()
        {
            Name = name,
            Provider = source.Provider,
            BaseUrl = source.BaseUrl,
            ApiKey = source.ApiKey,
            ModelName = source.ModelName,
            EnableThinking = source.EnableThinking,
            AllowCodeEditing = source is AiConnection
            {
                // Editing permission carries over only from another AiConnection that already
                // allows it. A plain configuration source yields false, which is read-only.
                AllowCodeEditing: true
            },
            NeedsCodeEditingReview = source is AiConnection
            {
                // The pending review flag travels with the copy so copying cannot bypass the
                // approval gate. Id is not copied, so the new connection starts with an empty Id.
                // The limit values below pass through the clamping setters again.
                NeedsCodeEditingReview: true
            },
            MaximumOutputTokens = source.MaximumOutputTokens,
            MaximumProviderCalls = source.MaximumProviderCalls,
            ProviderInactivityTimeoutMinutes = source.ProviderInactivityTimeoutMinutes,
            ContextSize = source.ContextSize,
            WorkingContextTokens = source.WorkingContextTokens,
            CumulativeInputLimitMode = source.CumulativeInputLimitMode,
            FixedCumulativeInputTokens = source.FixedCumulativeInputTokens
        };
}
