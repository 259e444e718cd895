/*
 * Resolves a Markdown image reference to a MIME type and bytes, either by reading a catalogued
 * local variant file or by downloading an absolute http or https URL. TryResolveAsync chooses the
 * path, and TryFetchRemoteAsync and TryResolveLocal each return null on any rejection instead of
 * throwing for bad input. Remote downloads share one HttpClient whose connect callback only dials
 * public addresses. They are capped per image, format-checked, and then offered to a bounded
 * in-memory cache shared by all calls. Local files must match a catalogue variant path, resolve
 * under the resource root, and match the recorded byte length and format.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;

namespace Telsaren.Host.Web;

/// <summary>
/// Fetches missing and generated Markdown images off the VM thread. Remote
/// bytes are validated and cached immutably; local generated files are
/// canonicalised beneath a caller-owned resource root.
/// </summary>
internal sealed class WebMarkdownImageFetcher : IDisposable
{
	/// <summary>
	/// Store stops adding entries once either cap would be exceeded; nothing is ever evicted, so
	/// the cache only fills until a limit is reached.
	/// </summary>
	private const int MaximumCachedImages = 64;
	private const int MaximumCacheBytes = 32 * 1024 * 1024;

	private readonly HttpClient _client;
	private readonly ConcurrentDictionary<string, CachedImage> _cache = new(StringComparer.Ordinal);
	private readonly object _cacheLock = new();
	/// <summary>
	/// Running total of cached byte lengths, read and updated only under _cacheLock.
	/// </summary>
	private int _cachedBytes;

	public WebMarkdownImageFetcher()
	{
		SocketsHttpHandler handler = new()
		{
			AllowAutoRedirect = true,
			MaxAutomaticRedirections = 4,
			AutomaticDecompression = DecompressionMethods.None,
			ConnectTimeout = TimeSpan.FromSeconds(10),
			ConnectCallback = async (context, cancellationToken) =>
			{
				// A connection-time lookup closes the ordinary DNS check/connect
				// rebinding gap and therefore also covers redirect targets.
				Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
				try
				{
					// Addresses are tried in resolver order, non-public ones are skipped, and only
					// the first public one is dialled; a failed connect throws rather than moving
					// on to the next address.
					foreach (IPAddress address in await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken))
					{
						if (!IsPublicAddress(address))
							continue;
						await socket.ConnectAsync(address, context.DnsEndPoint.Port, cancellationToken);
						return new NetworkStream(socket, ownsSocket: true);
					}
					throw new InvalidOperationException("The image host does not resolve to a public address.");
				}
				catch
				{
					// Covers both a failed connect and the no-public-address case; on success the
					// NetworkStream owns the socket instead.
					socket.Dispose();
					throw;
				}
			},
		};

		_client = new HttpClient(handler, disposeHandler: true)
		{
			Timeout = TimeSpan.FromSeconds(20),
			MaxResponseContentBufferSize = 64L * 1024 * 1024,
		};
	}

	/// <summary>
	/// Resolves a local generated image only through the deployment catalogue and
	/// canonical resource root, or a bounded validated remote image.
	/// </summary>
	public async Task<(string MimeType, byte[] Bytes)?> TryResolveAsync(
		WebMarkdownImageContext context,
		string url,
		string? resourceRoot,
		IReadOnlyList<WebImageAssetDeployment> imageCatalogue,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(url))
			return null;

		// Any string that parses as an absolute URI never reaches the local lookup, and of those
		// only http or https without user info is fetched.
		if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
		{
			// Rejecting non-HTTP(S) absolute URLs keeps the image egress
			// surface narrow.
			if (uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo))
				return null;
			return await TryFetchRemoteAsync(context, uri, cancellationToken);
		}

		return TryResolveLocal(context, url, resourceRoot, imageCatalogue);
	}

	private static (string MimeType, byte[] Bytes)? TryResolveLocal(
		WebMarkdownImageContext context,
		string url,
		string? resourceRoot,
		IReadOnlyList<WebImageAssetDeployment> imageCatalogue)
	{
		string decoded;
		try
		{
			// Backslashes become forward slashes before unescaping, so both separators split the
			// path below.
			decoded = Uri.UnescapeDataString(url.Replace('\\', '/'));
		}
		catch (UriFormatException)
		{
			return null;
		}

		// With BasePath "docs/" and url "/img/a.png" the key becomes "docs/img/a.png"; empty
		// segments are dropped and each segment is trimmed.
		string[] parts = (string.IsNullOrWhiteSpace(context.BasePath)
			? decoded
			: $"{context.BasePath.TrimEnd('/')}/{decoded.TrimStart('/')}")
			.TrimStart('/')
			.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length == 0 || parts.Any(segment => segment == "." || segment == ".."))
			return null;

		string catalogueKey = string.Join("/", parts);
		foreach (WebImageAssetDeployment image in imageCatalogue)
		{
			foreach (WebImageVariantDeployment variant in image.Variants)
			{
				// Matching ignores case, but the file path is built from the catalogue's own
				// variant.Path, not from the request text.
				if (!variant.Path.Equals(catalogueKey, StringComparison.OrdinalIgnoreCase))
					continue;
				// The first matching variant decides the result; a missing, unreadable or
				// mismatched file returns null without trying later variants.
				string? path = WebPathCanonicaliser.TryResolveResourcePath(resourceRoot!, variant.Path);
				if (path is null || !File.Exists(path))
					return null;
				try
				{
					byte[] bytes = File.ReadAllBytes(path);
					// The file must be exactly the catalogued size and pass the format check for
					// its catalogued MIME type.
					if (bytes.Length != variant.ByteLength || !WebImageResourceValidator.HasExpectedFormat(bytes, variant.MimeType))
						return null;
					return (variant.MimeType, bytes);
				}
				catch (IOException)
				{
					return null;
				}
			}
		}
		return null;
	}

	private async Task<(string MimeType, byte[] Bytes)?> TryFetchRemoteAsync(
		WebMarkdownImageContext context,
		Uri uri,
		CancellationToken cancellationToken)
	{
		// A zero or negative limit disables remote images entirely.
		if (context.MaximumImageDownloadSize <= 0)
			return null;
		int perImageLimit = context.MaximumImageDownloadSize;

		string cacheKey = $"{perImageLimit.ToString(CultureInfo.InvariantCulture)}|{uri.AbsoluteUri}";
		if (_cache.TryGetValue(cacheKey, out CachedImage? cached))
			return (cached.MimeType, cached.Bytes);

		using HttpRequestMessage request = new(HttpMethod.Get, uri);
		request.Headers.Accept.ParseAdd("image/png, image/jpeg, image/gif, image/webp, image/svg+xml");

		using HttpResponseMessage response = await _client.SendAsync(
			request,
			HttpCompletionOption.ResponseHeadersRead,
			cancellationToken);
		if (!response.IsSuccessStatusCode)
			return null;

		long? declaredLength = response.Content.Headers.ContentLength;
		// A declared length is rejected early; a missing length passes here and is enforced while
		// streaming.
		if (declaredLength is > int.MaxValue || declaredLength > context.MaximumImageDownloadSize)
			return null;

		string? mimeType = response.Content.Headers.ContentType?.MediaType;
		if (mimeType is null || !WebImageResourceContract.IsSafeMimeType(mimeType))
			return null;

		await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
		using MemoryStream stream = new(declaredLength is { } length && length > 0 && length <= int.MaxValue
			? (int)length : 8192);
		// The MemoryStream above is presized to a positive declared length, otherwise to 8192
		// bytes.
		byte[] buffer = new byte[8192];
		while (true)
		{
			int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
			if (read == 0)
				break;
			// Checked before each write: with a limit of 10000, two full 8192-byte reads give
			// 16384 and return null before the second chunk is buffered.
			if (stream.Length + read > perImageLimit)
				return null;
			await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
		}

		byte[] bytes = stream.ToArray();
		// An empty body is rejected even when the limit and the MIME type are acceptable.
		if (bytes.Length == 0 || !WebImageResourceValidator.HasExpectedFormat(bytes, mimeType))
			return null;

		Store(cacheKey, mimeType, bytes);
		return (mimeType, bytes);
	}

	private void Store(string key, string mimeType, byte[] bytes)
	{
		lock (_cacheLock)
		{
			// A concurrent fetch may already have stored this key; the first copy wins and its
			// bytes are not counted twice.
			if (_cache.ContainsKey(key))
				return;
			if (_cache.Count >= MaximumCachedImages || _cachedBytes + bytes.Length > MaximumCacheBytes)
				return;
			_cache[key] = new CachedImage(mimeType, bytes);
			_cachedBytes += bytes.Length;
		}
	}

	private static bool IsPublicAddress(IPAddress address)
	{
		// Mapped addresses are judged by the IPv4 rules below.
		if (address.IsIPv4MappedToIPv6)
			address = address.MapToIPv4();

		if (address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.IPv6Loopback))
			return false;
		if (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal)
			return false;

		// Deny common reserved/private IPv4 ranges.
		byte[] bytes = address.GetAddressBytes();
		if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
		{
			if (bytes[0] == 127 || bytes[0] == 10 || bytes[0] == 0)
				return false;
			if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
				return false;
			if (bytes[0] == 192 && bytes[1] == 168)
				return false;
			if (bytes[0] == 169 && bytes[1] == 254)
				return false;
			if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
				return false;
			return true;
		}

		// Global unicast IPv6 begins 2000::/3.
		return bytes[0] >= 0x20 && bytes[0] <= 0x3F;
	}

	/// <summary>
	/// The handler was passed with disposeHandler true, so it is released together with the client.
	/// </summary>
	public void Dispose() => _client.Dispose();

	private sealed record CachedImage(string MimeType, byte[] Bytes);
}
