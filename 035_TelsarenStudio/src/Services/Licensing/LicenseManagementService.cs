/*
 * Wraps a remote HTTPS licence-management API in three steps. First, RequestChallengeAsync posts a
 * licence key to "challenges" and gets a challenge id. Next, VerifyCodeAsync posts that id with a
 * user-entered code to "sessions" and gets an access token. Last, GetActivationsAsync and
 * DeactivateAsync send that token as a bearer header to "activations". Every request method shares
 * the base URI worked out once in the constructor, and turns a missing configuration, an HTTP
 * error status, a transport failure, a timeout or malformed JSON into a failed result record with
 * a user-facing message. Cancellation requested through the caller's token is not caught and
 * propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.Licensing;

public sealed class LicenseManagementService : ILicenseManagementService, IDisposable
{
    /// <summary>
    /// Web defaults give case-insensitive property matching and camelCase naming, but the explicit
    /// JsonPropertyName attributes on the private records decide the snake_case wire names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null unless the configured URL is absolute and uses https. Every request method checks this
    /// before anything else, which is what lets Endpoint use the null-forgiving operator.
    /// </summary>
    private readonly Uri? _baseUri;
    /// <summary>
    /// True only for the client built by the parameterless constructor, so a client passed in from
    /// outside is never disposed here.
    /// </summary>
    private readonly bool _ownsClient;

    private const string UnavailableMessage =
        "Licence management is temporarily unavailable. Please try again later.";
    private const string UnexpectedResponseMessage =
        "Licence management returned an unexpected response. Please try again later.";

    /// <summary>
    /// Builds its own client with a 15-second timeout and takes ownership of it, so Dispose will
    /// release it.
    /// </summary>
    public LicenseManagementService()
        : this(CreateHttpClient(), LicenseConfiguration.Default, ownsClient: true)
    {
    }

    /// <summary>
    /// Lets a caller supply the client and configuration. Because ownsClient defaults to false,
    /// Dispose leaves a supplied client alone.
    /// </summary>
    internal LicenseManagementService(HttpClient httpClient, LicenseConfiguration configuration, bool ownsClient = false)
    {
        _httpClient = httpClient;
        _ownsClient = ownsClient;
        _baseUri = Uri.TryCreate(configuration.LicenseManagementUrl, UriKind.Absolute, out var uri) &&
                   uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;
    }

    public async Task<LicenseManagementChallengeResult> RequestChallengeAsync(string licenseKey, CancellationToken ct)
    {
        if (_baseUri is null)
        {
            return new LicenseManagementChallengeResult(
                false,
                null,
                null,
                null,
                "Licence management is not configured for this Studio build.");
        }

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new LicenseManagementChallengeResult(
                false,
                null,
                null,
                null,
                "Enter a licence key before managing activations.");
        }

        try
        {
            // The key is trimmed before sending, so " ABC " goes out as {"license_key":"ABC"}.
            using var response = await _httpClient.PostAsJsonAsync(
                Endpoint("challenges"),
                new ChallengeRequest(licenseKey.Trim()),
                JsonOptions,
                ct);

            if (!response.IsSuccessStatusCode)
            {
                // On an error status the server's own message field is shown if it has one.
                var message = await ReadErrorAsync(response, ct);
                return new LicenseManagementChallengeResult(false, null, null, null, message);
            }

            var body = await response.Content.ReadFromJsonAsync<ChallengeResponse>(JsonOptions, ct);
            // A success status whose body has no usable challenge id still counts as an unexpected
            // response.
            if (body is null || string.IsNullOrWhiteSpace(body.ChallengeId))
            {
                return new LicenseManagementChallengeResult(
                    false,
                    null,
                    null,
                    null,
                    UnexpectedResponseMessage);
            }

            return new LicenseManagementChallengeResult(
                true,
                body.ChallengeId,
                body.MaskedEmail,
                body.ExpiresAt,
                null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This filter catches only cancellations the caller did not ask for, which is how an
            // HttpClient timeout surfaces; such a timeout is reported as the service being
            // unavailable.
            return new LicenseManagementChallengeResult(false, null, null, null, UnavailableMessage);
        }
        catch (HttpRequestException)
        {
            return new LicenseManagementChallengeResult(false, null, null, null, UnavailableMessage);
        }
        catch (JsonException)
        {
            return new LicenseManagementChallengeResult(false, null, null, null, UnexpectedResponseMessage);
        }
    }

    /// <summary>
    /// Exchanges the challenge id from RequestChallengeAsync and the user's code for an access
    /// token and its optional expiry.
    /// </summary>
    public async Task<LicenseManagementSessionResult> VerifyCodeAsync(
        string challengeId,
        string code,
        CancellationToken ct)
    {
        if (_baseUri is null)
        {
            return new LicenseManagementSessionResult(
                false,
                null,
                null,
                "Licence management is not configured for this Studio build.");
        }

        try
        {
            // Only the code is trimmed; the challenge id is sent exactly as received.
            using var response = await _httpClient.PostAsJsonAsync(
                Endpoint("sessions"),
                new SessionRequest(challengeId, code.Trim()),
                JsonOptions,
                ct);

            if (!response.IsSuccessStatusCode)
            {
                var message = await ReadErrorAsync(response, ct);
                return new LicenseManagementSessionResult(false, null, null, message);
            }

            var body = await response.Content.ReadFromJsonAsync<SessionResponse>(JsonOptions, ct);
            // A success status without an access token is treated the same as malformed JSON.
            if (body is null || string.IsNullOrWhiteSpace(body.AccessToken))
            {
                return new LicenseManagementSessionResult(
                    false,
                    null,
                    null,
                    UnexpectedResponseMessage);
            }

            return new LicenseManagementSessionResult(true, body.AccessToken, body.ExpiresAt, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LicenseManagementSessionResult(false, null, null, UnavailableMessage);
        }
        catch (HttpRequestException)
        {
            return new LicenseManagementSessionResult(false, null, null, UnavailableMessage);
        }
        catch (JsonException)
        {
            return new LicenseManagementSessionResult(false, null, null, UnexpectedResponseMessage);
        }
    }

    /// <summary>
    /// Fetches the current activation list using the token from VerifyCodeAsync.
    /// </summary>
    public Task<LicenseActivationsResult> GetActivationsAsync(string accessToken, CancellationToken ct) =>
        SendActivationsRequestAsync(HttpMethod.Get, "activations", accessToken, ct);

    /// <summary>
    /// Uri.EscapeDataString keeps the id a single path segment; for example "a/b" becomes "a%2Fb".
    /// </summary>
    public Task<LicenseActivationsResult> DeactivateAsync(
        string accessToken,
        string instanceId,
        CancellationToken ct) =>
        SendActivationsRequestAsync(
            HttpMethod.Delete,
            "activations/" + Uri.EscapeDataString(instanceId),
            accessToken,
            ct);

    public void Dispose()
    {
        if (_ownsClient)
            _httpClient.Dispose();
    }

    /// <summary>
    /// Shared body of both activation calls. It checks configuration and the token, sends the
    /// request with a bearer header, and maps the response to a LicenseActivationsResult.
    /// </summary>
    private async Task<LicenseActivationsResult> SendActivationsRequestAsync(
        HttpMethod method,
        string path,
        string accessToken,
        CancellationToken ct)
    {
        if (_baseUri is null)
        {
            return LicenseActivationsResult.Failed(
                "Licence management is not configured for this Studio build.");
        }

        // A blank token is reported as an expired session without any network call.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return LicenseActivationsResult.Failed(
                "Your licence management session has expired. Request a new code.");
        }

        try
        {
            using var request = new HttpRequestMessage(method, Endpoint(path));
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _httpClient.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var message = await ReadErrorAsync(response, ct);
                return LicenseActivationsResult.Failed(message);
            }

            var body = await response.Content.ReadFromJsonAsync<ActivationsResponse>(JsonOptions, ct);
            // A missing activations array is unexpected, while an empty array succeeds with zero
            // entries.
            if (body?.Activations is null)
            {
                return LicenseActivationsResult.Failed(UnexpectedResponseMessage);
            }

            // Entries without an instance id are dropped and blank names get a placeholder. For
            // example, [{"instance_id":"x","name":" "},{"instance_id":null}] yields one entry,
            // "x", named "Unnamed activation".
            var activations = body.Activations
                .Where(item => !string.IsNullOrWhiteSpace(item.InstanceId))
                .Select(item => new LicenseActivationInstance(
                    item.InstanceId!,
                    string.IsNullOrWhiteSpace(item.Name) ? "Unnamed activation" : item.Name!,
                    item.CreatedAt,
                    item.UpdatedAt))
                .ToArray();

            // DeactivatedInstanceId is passed through exactly as the server sent it.
            return new LicenseActivationsResult(
                true,
                activations,
                body.DeactivatedInstanceId,
                null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return LicenseActivationsResult.Failed(UnavailableMessage);
        }
        catch (HttpRequestException)
        {
            return LicenseActivationsResult.Failed(UnavailableMessage);
        }
        catch (JsonException)
        {
            return LicenseActivationsResult.Failed(UnexpectedResponseMessage);
        }
    }

    private Uri Endpoint(string relativePath) => new($"{_baseUri!.AbsoluteUri.TrimEnd('/')}/{relativePath}");

    /// <summary>
    /// Falls back to the generic unavailable message when the error body is not valid JSON or its
    /// message is missing or blank.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, ct);
            // The null-forgiving-free access to error.Message is valid because the blank check
            // above has already ruled out a null error.
            return string.IsNullOrWhiteSpace(error?.Message) ? UnavailableMessage : error.Message;
        }
        catch (JsonException)
        {
            return UnavailableMessage;
        }
    }

    /// <summary>
    /// Used only by the parameterless constructor, which owns and disposes the resulting client.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        // ParseAdd validates the product token format and throws on a malformed value, so this
        // string must stay a valid User-Agent product.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Telsaren-Studio-License-Management/1.0");
        return client;
    }

    /// <summary>
    /// The private records below define the JSON shape on the wire. Their attribute names must
    /// match the server's snake_case fields, or the values deserialize as null.
    /// </summary>
    private sealed record ChallengeRequest(
        [property: JsonPropertyName("license_key")] string LicenseKey);

    private sealed record SessionRequest(
        [property: JsonPropertyName("challenge_id")] string ChallengeId,
        [property: JsonPropertyName("code")] string Code);

    private sealed record ChallengeResponse(
        [property: JsonPropertyName("challenge_id")] string ChallengeId,
        [property: JsonPropertyName("masked_email")] string? MaskedEmail,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

    private sealed record SessionResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

    private sealed record ActivationResponse(
        [property: JsonPropertyName("instance_id")] string? InstanceId,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
        [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt);

    /// <summary>
    /// Activations is nullable so that an absent array can be told apart from an empty one in
    /// SendActivationsRequestAsync.
    /// </summary>
    private sealed record ActivationsResponse(
        [property: JsonPropertyName("activations")] ActivationResponse[]? Activations,
        [property: JsonPropertyName("deactivated_instance_id")] string? DeactivatedInstanceId);

    private sealed record ErrorResponse(
        [property: JsonPropertyName("message")] string? Message);
}
