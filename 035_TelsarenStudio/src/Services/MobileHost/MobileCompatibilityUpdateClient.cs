/*
 * Downloads a compatibility document and its detached 64-byte signature with plain GET requests
 * that send no cookies or credentials and follow no redirects. FetchAsync builds the signature
 * address from the document address and runs both downloads under one linked deadline. It hands
 * each download to Read, which streams the body into memory under a per-download byte limit and
 * rejects any response whose request address differs from the one requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Performs only the two public, credential-omitted downloads of the
/// compatibility document and its signature.
/// </summary>
internal sealed class MobileCompatibilityUpdateClient
{
    /// <summary>
    /// Redirects are refused here, and Read also compares the final request address, so a response
    /// can only come from the configured address. The timeout is infinite because FetchAsync
    /// enforces its own deadline through a cancellation token.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly MobileCompatibilityUpdateConfiguration _configuration;
    private readonly HttpClient _client;

    internal MobileCompatibilityUpdateClient(
        MobileCompatibilityUpdateConfiguration configuration,
        HttpClient? client = null)
    {
        // Validate runs before the configuration is stored; an injected client, when given,
        // replaces the shared one.
        configuration.Validate();
        _configuration = configuration;
        _client = client ?? SharedClient;
    }

    internal async Task<(byte[] Document, byte[] Signature)?> FetchAsync(
        CancellationToken ct)
    {
        var source = _configuration.DocumentUri;
        if (source is null)
            return null;
        // One deadline covers both downloads, so the configured timeout limits the pair together
        // rather than each request.
        using var deadline = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_configuration.Timeout);
        var document = await Read(
            source, 256 * 1024, deadline.Token).ConfigureAwait(false);
        // A document path ending in compat.json yields a signature path ending in compat.json.sig.
        var signatureUri = new Uri(source.AbsoluteUri + ".sig");
        var signature = await Read(
            signatureUri, 64, deadline.Token).ConfigureAwait(false);
        // Read only caps the size, so a signature shorter than 64 bytes is caught here.
        if (signature.Length != 64)
        {
            throw new InvalidDataException(
                "The compatibility signature is not 64 bytes.");
        }
        return (document, signature);
    }

    private async Task<byte[]> Read(
        Uri source,
        int maximum,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, source)
        {
            Version = HttpVersion.Version11,
        };
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false, so such a response passes this check and is
        // limited only by the streaming loop below.
        if (response.RequestMessage?.RequestUri != source
            || response.Content.Headers.ContentLength > maximum)
        {
            throw new InvalidDataException(
                "The compatibility response changed source or exceeded its size limit.");
        }
        await using var input = await response.Content
            .ReadAsStreamAsync(ct)
            .ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8 * 1024];
        for (;;)
        {
            var read = await input.ReadAsync(buffer, ct)
                .ConfigureAwait(false);
            if (read == 0)
                break;
            // A body of exactly the maximum is accepted; with a maximum of 64, holding 60 bytes
            // and reading 8 more gives 68, which throws before anything is written.
            if (output.Length + read > maximum)
            {
                throw new InvalidDataException(
                    "The compatibility response exceeded its size limit.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
