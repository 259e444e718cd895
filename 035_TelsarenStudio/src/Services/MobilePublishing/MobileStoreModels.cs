/*
 * Defines the data shapes the mobile publishing code passes around: review submissions and their
 * items, App Review demo sign-in details, provisioning profiles, signing assets, store asset rules
 * and uploaded images. The types share no state and need no call order. The asset rule derives its
 * display text from its size limits. The credential and image types override ToString so that
 * printing them shows fixed text instead of their contents.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Telsaren.Studio.Services.MobilePublishing
{
    internal sealed record MobileStoreReviewItem(string Id, string VersionId, string State);
    internal sealed record MobileStoreReviewSubmission(string Id, string State, IReadOnlyList<MobileStoreReviewItem> Items);

    internal sealed class MobileStoreDemoCredentials
    {
        public MobileStoreDemoCredentials(string username, string password) { Username = username; Password = password; }
        internal string Username { get; }
        internal string Password { get; }
        /// <summary>
        /// Fixed text keeps the username and password out of any string interpolation or log line
        /// that formats this object.
        /// </summary>
        public override string ToString() => "App Review demo credentials (redacted)";
    }

    /// <summary>
    /// Record equality compares the Content array by reference, so two profiles with identical
    /// bytes in separate arrays are not equal.
    /// </summary>
    internal sealed record MobileAppleProfile(string Id, string Name, string Uuid, string Type, string State, DateTimeOffset ExpiresUtc, byte[] Content)
    {
        public override string ToString() => $"{Name} · expires {ExpiresUtc:yyyy-MM-dd}";
    }

    internal sealed record MobileAppleSigningAssets(string? BundleResourceId, IReadOnlyList<MobileAppleProfile> Profiles);

    internal sealed record MobileStoreAssetRule(
        string SpecId,
        string Group,
        string DisplayClass,
        string Platform,
        int MinWidth,
        int MaxWidth,
        int MinHeight,
        int MaxHeight,
        bool AlphaAllowed,
        long MaximumBytes,
        IReadOnlyList<string> Extensions,
        IReadOnlyList<string> MimeTypes,
        int MaximumCount)
    {
        /// <summary>
        /// A bound pair that matches prints once and a range prints as min-max, e.g. widths
        /// 1242-1242 with heights 2208-2688 give "1242 × 2208-2688".
        /// </summary>
        internal string Dimensions =>
            (MinWidth == MaxWidth ? $"{MinWidth}" : $"{MinWidth}-{MaxWidth}")
            + " × "
            + (MinHeight == MaxHeight ? $"{MinHeight}" : $"{MinHeight}-{MaxHeight}");

        /// <summary>
        /// Landscape requires the smallest width to exceed the largest height, e.g. width 2688
        /// against height 1242; overlapping ranges fall through to "Square / variable".
        /// </summary>
        internal string Orientation => MinWidth > MaxHeight ? "Landscape" : MinHeight > MaxWidth ? "Portrait" : "Square / variable";

        /// <summary>
        /// For example, "APP_IPHONE_65" becomes "App iPhone 65", followed by the dimensions and the
        /// orientation in parentheses.
        /// </summary>
        public override string ToString() =>
            CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(DisplayClass.Replace('_', ' ').ToLowerInvariant())
                .Replace("Iphone", "iPhone")
                .Replace("Ipad", "iPad")
            + $" ({Dimensions}, {Orientation})";
    }

    internal sealed class MobileStoreImage
    {
        public MobileStoreImage(string id, string name, long size, string reference, string state, string specId,
            IReadOnlyList<MobileAppleUploadPart> parts)
        {
            Id = id;
            Name = name;
            Size = size;
            Reference = reference;
            State = state;
            SpecId = specId;
            Parts = parts;
        }

        internal string Id { get; }
        internal string Name { get; }
        internal long Size { get; }
        internal string Reference { get; }
        internal string State { get; }
        internal string SpecId { get; }
        internal IReadOnlyList<MobileAppleUploadPart> Parts { get; }
        /// <summary>
        /// Fixed text keeps Reference and the upload parts out of logs.
        /// </summary>
        public override string ToString() => "App Store image (upload capabilities redacted)";
    }
}
