namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Lists the models a local LM Studio server offers, through its OpenAI-compatible /v1/models.
/// </summary>
public class LmStudioModelListProvider : OpenAiModelListProvider
{
    public LmStudioModelListProvider(string baseUrl)
        : base(baseUrl.TrimEnd('/').EndsWith("/v1", StringComparison.Ordinal) ? baseUrl : baseUrl.TrimEnd('/') + "/v1", null)
    {
    }
}
