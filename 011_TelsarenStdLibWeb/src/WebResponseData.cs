/*
 * Immutable web response: status code, content type, an ordered header list that may repeat a
 * name, cookies, and a raw byte body.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Record equality compares the lists and the byte array by reference, not by contents.
/// </summary>
public sealed record WebResponseData(
    int StatusCode,
    string ContentType,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    IReadOnlyList<WebResponseCookie> Cookies,
    byte[] Content);
