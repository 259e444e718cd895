/*
 * Calls the licence service's activate, validate and deactivate endpoints as form-encoded POSTs
 * and maps each JSON reply into a LicenseApiResponse. Each public method builds its form and a
 * mapping function. SendAsync does the HTTP work and turns status codes, timeouts and exceptions
 * into responses instead of throwing, except when the caller's own token is cancelled. The final
 * response flag is true only for outcomes where the service gave no usable answer.
 */
namespace Telsaren.Studio.Services.Licensing;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

internal sealed class LemonSqueezyLicenseClient : ILemonSqueezyLicenseClient
{
    private static readonly Uri BaseUri = new("https://api.lemonsqueezy.com");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    /// <summary>
    /// The default client targets LicensingOrigin when it is configured and the public API host
    /// otherwise, and gives up after 10 seconds; because request paths start with '/', only the
    /// origin's scheme, host and port are used.
    /// </summary>
    public LemonSqueezyLicenseClient() : this(new HttpClient
    {
        BaseAddress = LicenseConfiguration.Default.LicensingOrigin ?? BaseUri,
        Timeout = TimeSpan.FromSeconds(10)
    })
    {
    }

    internal LemonSqueezyLicenseClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // Clearing first leaves a single Accept value of application/json, whatever the passed
        // client already had.
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task<LicenseApiResponse> ActivateAsync(string licenseKey, string instanceName, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName
        };
        return await SendAsync<ActivateLicenseResponse>("/v1/licenses/activate", form,
            response => new LicenseApiResponse(
                response.Activated,
                response.Error,
                response.LicenseKey,
                response.Instance,
                response.Meta,
                false), ct);
    }

    public async Task<LicenseApiResponse> ValidateAsync(string licenseKey, string? instanceId, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey
        };
        // The instance id is sent only when it is not blank, so without one the key alone is
        // validated.
        if (!string.IsNullOrWhiteSpace(instanceId))
            form["instance_id"] = instanceId;

        return await SendAsync<ValidateLicenseResponse>("/v1/licenses/validate", form,
            response => new LicenseApiResponse(
                response.Valid,
                response.Error,
                response.LicenseKey,
                response.Instance,
                response.Meta,
                false), ct);
    }

    public async Task<LicenseApiResponse> DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId
        };
        // Deactivation replies carry no instance, so the mapped response leaves it null.
        return await SendAsync<DeactivateLicenseResponse>("/v1/licenses/deactivate", form,
            response => new LicenseApiResponse(
                response.Deactivated,
                response.Error,
                response.LicenseKey,
                null,
                response.Meta,
                false), ct);
    }

    private async Task<LicenseApiResponse> SendAsync<TResponse>(
        string path,
        Dictionary<string, string> form,
        Func<TResponse, LicenseApiResponse> map,
        CancellationToken ct)
    {
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var response = await _httpClient.PostAsync(path, content, ct);

            // 408, 429 and any 5xx are treated as temporary without reading the body; for example
            // a 503 yields a message ending in '(HTTP 503). Please try again later.' with the
            // final flag true.
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                    || (int)response.StatusCode is >= 500 and <= 599)
            {
                return new LicenseApiResponse(
                    false,
                    $"The licensing service is temporarily unavailable (HTTP {(int)response.StatusCode}). Please try again later.",
                    null,
                    null,
                    null,
                    true);
            }

            // Other statuses, 4xx included, still have their JSON body parsed, so the error text
            // in a rejection is kept.
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var parsed = await JsonSerializer.DeserializeAsync<TResponse>(stream, JsonOptions, ct);
            if (parsed is null)
                return new LicenseApiResponse(false, "The licensing service returned an empty response.", null, null, null, false);

            var mapped = map(parsed);
            // A failure status whose body gave no error text still gets one; for example a 404
            // yields 'The licensing service returned HTTP 404.'.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(mapped.Error))
                mapped = mapped with { Error = $"The licensing service returned HTTP {(int)response.StatusCode}." };
            return mapped;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation while the caller's token is still live comes from the HttpClient
            // timeout, so it is reported as a temporary timeout.
            return new LicenseApiResponse(
                false,
                "The licensing service timed out. Please try again later.",
                null,
                null,
                null,
                true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller propagates unchanged.
            throw;
        }
        catch (Exception ex)
        {
            // Network and JSON errors become a failed response carrying the exception message,
            // flagged like the other temporary failures.
            return new LicenseApiResponse(false, ex.Message, null, null, null, true);
        }
    }
}
