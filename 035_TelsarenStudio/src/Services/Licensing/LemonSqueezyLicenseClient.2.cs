/*
 * Sends license activate, validate and deactivate requests to the Lemon Squeezy license API as
 * form-encoded POSTs and turns each endpoint's JSON reply into one shared LicenseApiResponse
 * shape. Each public method builds its form fields and a mapping lambda and hands both to
 * SendAsync. SendAsync posts the form, turns timeouts, 429 and 5xx statuses into retryable
 * failures without reading the body, deserializes anything else, and adds an HTTP-status error
 * when a failed reply carried none. LicenseErrorClassifier then sorts the API's free-text error
 * into a LemonSqueezyErrorKind by substring matching and maps each kind to a message for the user.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.Licensing;

internal sealed class LemonSqueezyLicenseClient : ILemonSqueezyLicenseClient
{
    private static readonly Uri BaseUri = new("https://api.lemonsqueezy.com");

    /// <summary>
    /// Web defaults give case-insensitive property matching; one shared instance lets the
    /// serializer reuse its cached type metadata across calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    /// <summary>
    /// The default client resolves the relative endpoint paths against the API root and gives up
    /// after 10 seconds, which SendAsync reports as a retryable timeout.
    /// </summary>
    public LemonSqueezyLicenseClient() : this(new HttpClient
    {
        BaseAddress = BaseUri,
        Timeout = TimeSpan.FromSeconds(10)
    }) { }

    /// <summary>
    /// Whoever injects a client must set BaseAddress, because SendAsync posts relative paths; the
    /// Accept header is reset so every request asks for JSON only.
    /// </summary>
    internal LemonSqueezyLicenseClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task<LicenseApiResponse> ActivateAsync(
        string licenseKey,
        string instanceName,
        CancellationToken ct)
    {
        Dictionary<string, string> form = new()
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName
        };

        return await SendAsync<ActivateLicenseResponse>(
            "/v1/licenses/activate",
            form,
            response => new LicenseApiResponse(
                response.Activated,
                response.Error,
                response.LicenseKey,
                response.Instance,
                response.Meta),
            ct);
    }

    /// <summary>
    /// A blank or null instance id is left out of the form entirely, so the request then validates
    /// the key on its own.
    /// </summary>
    public async Task<LicenseApiResponse> ValidateAsync(
        string licenseKey,
        string? instanceId,
        CancellationToken ct)
    {
        Dictionary<string, string> form = new()
        {
            ["license_key"] = licenseKey
        };
        if (!string.IsNullOrWhiteSpace(instanceId))
        {
            form["instance_id"] = instanceId;
        }

        return await SendAsync<ValidateLicenseResponse>(
            "/v1/licenses/validate",
            form,
            response => new LicenseApiResponse(
                response.Valid,
                response.Error,
                response.LicenseKey,
                response.Instance,
                response.Meta),
            ct);
    }

    public async Task<LicenseApiResponse> DeactivateAsync(
        string licenseKey,
        string instanceId,
        CancellationToken ct)
    {
        Dictionary<string, string> form = new()
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId
        };

        return await SendAsync<DeactivateLicenseResponse>(
            "/v1/licenses/deactivate",
            form,
            response => new LicenseApiResponse(
                response.Deactivated,
                response.Error,
                response.LicenseKey,
                null,
                response.Meta),
            ct);
    }

    /// <summary>
    /// Only cancellation requested through ct escapes as an exception; every other failure comes
    /// back as a LicenseApiResponse with Error set and, for transport problems, RetryableFailure
    /// true.
    /// </summary>
    private async Task<LicenseApiResponse> SendAsync<TResponse>(
        string path,
        Dictionary<string, string> form,
        Func<TResponse, LicenseApiResponse> map,
        CancellationToken ct)
    {
        try
        {
            using FormUrlEncodedContent content = new(form);
            using HttpResponseMessage response = await _httpClient.PostAsync(path, content, ct);

            // The is-pattern binds before ||, so this reads as (408 or 429) or any 5xx; for
            // example a 503 returns "HTTP 503" marked retryable and the body is never parsed.
            if (response.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                or System.Net.HttpStatusCode.TooManyRequests
                || (int)response.StatusCode is >= 500 and <= 599)
            {
                return new LicenseApiResponse(
                    false,
                    $"The licensing service is temporarily unavailable (HTTP {(int)response.StatusCode}). Please try again later.",
                    RetryableFailure: true);
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            // Non-success bodies such as 4xx replies are still parsed so the API's own error text
            // reaches the caller; a JSON literal null yields null here, while malformed JSON
            // throws and lands in the general catch.
            TResponse? parsed = await JsonSerializer.DeserializeAsync<TResponse>(stream, JsonOptions, ct);
            if (parsed is null)
            {
                return new LicenseApiResponse(
                    false,
                    "The licensing service returned an empty response.");
            }

            LicenseApiResponse mapped = map(parsed);
            // For example a 404 whose body has no error text gets "The licensing service returned
            // HTTP 404."; an error already supplied by the API is kept unchanged.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(mapped.Error))
            {
                return mapped with
                {
                    Error = $"The licensing service returned HTTP {(int)response.StatusCode}."
                };
            }

            return mapped;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LicenseApiResponse(
                false,
                "The licensing service timed out. Please try again later.",
                RetryableFailure: true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Network failures and JSON parse errors alike end here and are all flagged retryable,
            // with the raw exception message as the error.
            return new LicenseApiResponse(
                false,
                exception.Message,
                RetryableFailure: true);
        }
    }
}

internal static class LicenseErrorClassifier
{
    public static LemonSqueezyErrorKind Classify(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return LemonSqueezyErrorKind.None;
        }

        // Checks run in order and the first match wins, so a message containing both "activation
        // limit" and "disabled" becomes ActivationLimitReached; matching ignores case.
        string message = error.Trim();
        if (Contains(message, "instance_id not found"))
        {
            return LemonSqueezyErrorKind.InstanceNotFound;
        }

        if (Contains(message, "license_key not found"))
        {
            return LemonSqueezyErrorKind.InvalidKey;
        }

        if (Contains(message, "activation limit"))
        {
            return LemonSqueezyErrorKind.ActivationLimitReached;
        }

        if (Contains(message, "already been activated"))
        {
            return LemonSqueezyErrorKind.AlreadyActivated;
        }

        if (Contains(message, "disabled"))
        {
            return LemonSqueezyErrorKind.Disabled;
        }

        if (Contains(message, "expired"))
        {
            return LemonSqueezyErrorKind.Expired;
        }

        // Any non-blank error that matches none of the fragments is Unknown, which ToUserMessage
        // turns into the generic text just like None.
        return LemonSqueezyErrorKind.Unknown;
    }

    public static string ToUserMessage(LemonSqueezyErrorKind kind)
    {
        return kind switch
        {
            LemonSqueezyErrorKind.InvalidKey => "Invalid license key.",
            LemonSqueezyErrorKind.InstanceNotFound =>
                "The saved activation is no longer recognised by the licence service. Use Repair Activation to create a fresh activation, or Forget Local Activation to remove the local record.",
            LemonSqueezyErrorKind.ActivationLimitReached =>
                "This license has reached its activation limit. Remove an activation from the Lemon Squeezy dashboard, or use a different license.",
            LemonSqueezyErrorKind.AlreadyActivated =>
                "This license is already activated on this computer.",
            LemonSqueezyErrorKind.Disabled => "This license has been disabled.",
            LemonSqueezyErrorKind.Expired => "This license has expired.",
            _ => "The license could not be used for this operation."
        };
    }

    private static bool Contains(string message, string fragment)
    {
        return message.Contains(fragment, StringComparison.OrdinalIgnoreCase);
    }
}
