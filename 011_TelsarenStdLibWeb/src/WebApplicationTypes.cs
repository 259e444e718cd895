/*
 * Declares immutable records for the web layer: a flat set of theme color tokens built from
 * WebThemeTokens, a snapshot of one incoming request, and the settings of one cookie to send back.
 * As records, each gets value equality and with-expressions.
 */
using Markdig;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Telsaren.StdLib;

namespace Telsaren.StdLib.Web;

    public sealed record WebTokenSet(
        string PageBackground,
        string Foreground,
        string Surface,
        string Border,
        string FieldBackground,
        string Accent,
        string AccentForeground,
        string FocusRing,
        string Destructive,
        string DestructiveForeground,
        string LinkForeground,
        string AccentStrong,
        string AccentStrongForeground)
    {
        /// <summary>
        /// Copies all thirteen tokens one by one in constructor order, so a token added to the
        /// positional parameters must also be passed here or this call stops compiling.
        /// </summary>
        public static WebTokenSet From(WebThemeTokens tokens)
        {
            return new WebTokenSet(
                tokens.PageBackground,
                tokens.Foreground,
                tokens.Surface,
                tokens.Border,
                tokens.FieldBackground,
                tokens.Accent,
                tokens.AccentForeground,
                tokens.FocusRing,
                tokens.Destructive,
                tokens.DestructiveForeground,
                tokens.LinkForeground,
                tokens.AccentStrong,
                tokens.AccentStrongForeground);
        }
    }

    /// <summary>
    /// Query parameters, headers and cookies are lists of pairs rather than dictionaries, so
    /// repeated names survive in order. Content is an array, so record equality compares it by
    /// reference, not by bytes.
    /// </summary>
    public sealed record WebRequestData(
        string Method,
        string Path,
        string QueryString,
        IReadOnlyList<KeyValuePair<string, string>> QueryParameters,
        IReadOnlyList<KeyValuePair<string, string>> Headers,
        IReadOnlyList<KeyValuePair<string, string>> Cookies,
        byte[] Content,
        string ContentType,
        string RemoteAddress,
        bool IsSecure,
        CancellationToken CancellationToken);

    public sealed record WebResponseCookie(
        string Name,
        string Value,
        string Path,
        string? Domain,
        DateTimeOffset? Expires,
        long MaximumAgeSeconds,
        bool Secure,
        bool HttpOnly,
        string? SameSite);
