using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// The parsing and classification of the two physical-device CLIs Telsaren trusts:
/// <c>xcrun devicectl</c> (the device's identity, developer mode and lock state) and
/// <c>security</c> (the code-signing identities and provisioning profiles this Mac can
/// sign with).
///
/// Both CLIs speak JSON when asked, and only <em>this</em> boundary names their
/// fields and error codes; the model it returns and the report built from it never
/// do, so a renamed field is one change and a code the probe cannot classify degrades
/// to an unclassified <see cref="MobileProbeOutcome{T}.Failed"/> rather than an invented success.
/// Pure, behind the process boundary.
/// </summary>
internal static partial class MobileTargetParsers
{
    // ---------------------------------------------------------------- devicectl

    // The declared attribute arguments of these source-generated members are the
    // Regex contract, not documentation that can drift apart from it.
#pragma warning disable CA1861

    /// <summary>
    /// The <c>hardware</c>, <c>software</c>, <c>connection</c> and <c>state</c>
    /// sections of <c>devicectl device info details</c>, read from the device.
    /// </summary>
    internal static MobileProbeOutcome<MobileDeviceDetailEvidence> ParseDevicectlDetails(string stdout)
    {
        // Output that is not a JSON object, or not JSON at all, is Malformed rather than an empty
        // success; the error check must come first because an error document carries no result.
        if (!TryParseJson(stdout, out var root))
            return MobileProbeOutcome<MobileDeviceDetailEvidence>.Malformed(
                "devicectl details printed no JSON document.");
        if (root.TryGetProperty("error", out var error))
            return FailedFromDevicectlError<MobileDeviceDetailEvidence>(error);

        // The properties are read only when info.outcome is the exact string "success"; any other
        // outcome, or a missing result or properties, falls through to Malformed below.
        if (root.TryGetProperty("info", out var info)
            && info.TryGetProperty("outcome", out var outcome)
            && outcome.ValueKind == JsonValueKind.String
            && outcome.GetString() == "success"
            && root.TryGetProperty("result", out var result)
            && result.TryGetProperty("properties", out var properties))
        {
            // A missing or non-object section is null, and every lookup below treats null as
            // absent, so one missing section empties its fields instead of throwing.
            var hardware = Section(properties, "hardware");
            var software = Section(properties, "software");
            var connection = Section(properties, "connection");
            var state = Section(properties, "state");

            var identifier = StringOrNull(hardware, "udid");
            var name = StringOrNull(state, "name");
            // Identifier and name are the only required fields; an empty string counts as missing
            // because StringOrNull maps "" to null.
            if (identifier is null || name is null)
                return MobileProbeOutcome<MobileDeviceDetailEvidence>.Malformed(
                    "devicectl details did not report the device's identifier and name.");

            // Every optional field is normalised to "" (or "not supported" for developer mode), so
            // consumers never see null in these strings.
            return MobileProbeOutcome<MobileDeviceDetailEvidence>.Ok(new MobileDeviceDetailEvidence(
                Udid: identifier,
                Name: name,
                MarketingName: StringOrNull(hardware, "marketingName") ?? "",
                ProductType: StringOrNull(hardware, "productType") ?? "",
                DeviceFamily: StringOrNull(hardware, "deviceType") ?? "",
                Platform: StringOrNull(hardware, "platform") ?? "",
                Reality: StringOrNull(hardware, "reality") ?? "",
                OsVersion: OsVersionOf(software),
                OsBuild: OsBuildOf(software),
                ConnectionState: StringOrNull(connection, "state") ?? "",
                PairingState: StringOrNull(connection, "pairingState") ?? "",
                DeveloperMode: DeveloperModeOf(state),
                TransportType: StringOrNull(connection, "transportType") ?? "",
                BootState: StringOrNull(state, "bootState") ?? ""));
        }
        return MobileProbeOutcome<MobileDeviceDetailEvidence>.Malformed(
            "devicectl details did not report its properties document.");
    }

    /// <summary>
    /// The process id <c>devicectl device process launch</c> reports for the launch
    /// it started, or <c>null</c> when the document names none.
    /// </summary>
    internal static int? ParseDevicectlLaunchProcessId(string stdout)
    {
        if (!TryParseJson(stdout, out var root)) return null;
        // An error document yields null just like a missing pid; callers cannot tell the two apart
        // here.
        if (root.TryGetProperty("error", out _)) return null;
        // Only a positive pid that fits in an int is accepted; 0, negatives, fractions and
        // out-of-range numbers all give null.
        if (root.TryGetProperty("result", out var result)
            && result.TryGetProperty("process", out var process)
            && process.TryGetProperty("processIdentifier", out var pid)
            && pid.ValueKind == JsonValueKind.Number
            && pid.TryGetInt32(out var value)
            && value > 0)
            return value;
        return null;
    }

    // ------------------------------------------------------- lock state

    /// <summary>The section object <paramref name="name"/> names, or <c>null</c>.</summary>
    private static JsonElement? Section(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Object
            ? element
            : null;

    /// <summary>
    /// The screen lock <c>devicectl</c> reports, taken from the command's own `--json-output`
    /// document, out of either shape: a `{"locked":bool}` flag or a
    /// `{"lockState":"locked"|"unlocked"}` name. An error document is classified by
    /// <see cref="FailedFromDevicectlError{T}"/>, never read as a guessed
    /// <see cref="MobileDeviceLockState.Unlocked"/>.
    /// </summary>
    internal static MobileProbeOutcome<MobileDeviceLockEvidence> ParseDevicectlLockState(string stdout)
    {
        if (!TryParseJson(stdout, out var root))
            return MobileProbeOutcome<MobileDeviceLockEvidence>.Malformed(
                "devicectl lockState printed no JSON document.");
        if (root.TryGetProperty("error", out var error))
            return FailedFromDevicectlError<MobileDeviceLockEvidence>(error);

        // A result that is missing or not an object is Malformed, never a guessed lock state.
        if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
            return MobileProbeOutcome<MobileDeviceLockEvidence>.Malformed(
                "devicectl lockState did not report its result document.");

        // A document carrying both shapes is read by its bool, the preferred reading.
        if (result.TryGetProperty("locked", out var flag)
            && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return LockOf(flag.GetBoolean());

        // Any lockState name other than "locked" (compared ignoring case) reads as unlocked, e.g.
        // "Unlocked" or "unknown" both give Unlocked.
        var named = StringOrNull(result, "lockState");
        if (named is null)
            return MobileProbeOutcome<MobileDeviceLockEvidence>.Malformed(
                "devicectl lockState reported neither a locked flag nor a lock state.");
        return LockOf(string.Equals(named, "locked", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The identifier is left empty here because the lock document does not carry one.
    /// </summary>
    private static MobileProbeOutcome<MobileDeviceLockEvidence> LockOf(bool locked) =>
        MobileProbeOutcome<MobileDeviceLockEvidence>.Ok(new MobileDeviceLockEvidence(
            "", locked ? MobileDeviceLockState.Locked : MobileDeviceLockState.Unlocked));

    /// <summary>
    /// A <c>devicectl</c> error document as its own outcome: error 1001 is the protocol's
    /// no-such-service, rendered <see cref="MobileProbeOutcome{T}.NotRun"/> so the report
    /// names what the device cannot be asked; error 1000 is the device that is no
    /// longer there; a description naming a locked device is the locked device; every
    /// other document fails unclassified.
    /// </summary>
    private static MobileProbeOutcome<T> FailedFromDevicectlError<T>(JsonElement error)
        where T : class
    {
        // A code that is absent or not a number is null and matches neither 1000 nor 1001.
        // GetInt32 throws on a number outside int range or with a fraction.
        int? code = error.TryGetProperty("code", out var codeElement)
            && codeElement.ValueKind == JsonValueKind.Number
            ? codeElement.GetInt32()
            : null;
        // The description stays "" unless the nested userInfo.NSLocalizedDescription.string is a
        // JSON string.
        var description = "";
        if (error.TryGetProperty("userInfo", out var userInfo)
            && userInfo.TryGetProperty("NSLocalizedDescription", out var described)
            && described.TryGetProperty("string", out var text)
            && text.ValueKind == JsonValueKind.String)
            description = text.GetString() ?? "";

        // Code checks run before the description match, so a 1000 or 1001 error whose text
        // mentions a lock is still classified by its code.
        if (code == 1001)
            return MobileProbeOutcome<T>.NotRun(
                description.Length > 0 ? description : "The capability is not supported by this device.");
        if (code == 1000)
            return MobileProbeOutcome<T>.Failed(null, "mob.device.missing",
                description.Length > 0 ? description : "The specified device was not found.");
        // The first phrase is matched case-sensitively and the second ignoring case. Because the
        // description must contain one of them, its Length > 0 check always holds here.
        if (description.Contains("not, or could not be, unlocked", StringComparison.Ordinal)
            || description.Contains("device was locked", StringComparison.OrdinalIgnoreCase))
            return MobileProbeOutcome<T>.Failed(null, "mob.device.locked",
                description.Length > 0 ? description : "The device is locked.");
        // Unclassified failure: no code is attached, and the message may be "".
        return MobileProbeOutcome<T>.Failed(null, null, description);
    }

    private static string OsVersionOf(JsonElement? software) =>
        software is { } s && s.TryGetProperty("osVersionNumber", out var v)
            && v.TryGetProperty("stringValue", out var text)
            && text.ValueKind == JsonValueKind.String
                ? text.GetString() ?? ""
                : "";

    private static string OsBuildOf(JsonElement? software) =>
        software is { } s && s.TryGetProperty("osBuildVersions", out var versions)
            && versions.TryGetProperty("buildVersion", out var version)
            && version.TryGetProperty("name", out var name)
            && name.ValueKind == JsonValueKind.String
                ? name.GetString() ?? ""
                : "";

    /// <summary>
    /// Developer mode from devicectl's enumeration: 1 enabled, any other number
    /// disabled, and no reported mode not supported.
    /// </summary>
    private static string DeveloperModeOf(JsonElement? state) =>
        state is { } s && s.TryGetProperty("developerModeStatus", out var status)
            && status.TryGetProperty("enabled", out var enabled)
            && enabled.TryGetProperty("mode", out var mode)
            && mode.ValueKind == JsonValueKind.Number
                ? mode.GetInt32() == 1 ? "enabled" : "disabled"
                : "not supported";

    /// <summary>
    /// Empty strings count as absent, so callers only ever get null or a non-empty value.
    /// </summary>
    private static string? StringOrNull(JsonElement? parent, string name) =>
        parent is { } p && p.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
                ? element.GetString() is { Length: > 0 } text ? text : null
                : null;

    /// <summary>
    /// Only an object root succeeds; arrays, scalars and invalid JSON all return false with a
    /// default element.
    /// </summary>
    private static bool TryParseJson(string stdout, out JsonElement root)
    {
        try
        {
            using var document = JsonDocument.Parse(stdout);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                root = default;
                return false;
            }
            // Clone is needed because the document is disposed on leaving the block, and the root
            // element would otherwise refer to freed memory.
            root = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            root = default;
            return false;
        }
    }

    // ------------------------------------------------------------ codesigning

    [GeneratedRegex(@"^\s*(\d+)\)\s+([0-9A-Fa-f]{40})\s+""([^""]+)""\s*$")]
    private static partial Regex IdentityLineRegex();

    // The summary line's claim is checked case-sensitively, exactly as the other group
    // patterns here are: Security prints precisely "N valid identities found".
    [GeneratedRegex(@"^\s*(\d+)\s+valid identities?\s+found\.?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentitySummaryRegex();

    /// <summary>
    /// <c>security find-identity -v</c>'s ranked inventory.
    ///
    /// Only <c>-v</c>'s listing is consumed: a certificate whose trust setting had been
    /// removed would otherwise be counted as a signing identity, and a named policy's
    /// subset is not the hardware test's question.
    /// </summary>
    internal static MobileProbeOutcome<MobileSigningInventory> ParseSecurityFindIdentity(string stdout)
    {
        var identities = new List<MobileSigningIdentityEvidence>();
        var summarised = false;
        // Line endings are unified first so CRLF output splits like LF output.
        foreach (var raw in stdout.ReplaceLineEndings("\n").Split('\n'))
        {
            // Trailing whitespace is dropped before classification, so no legitimate row
            // can fail a pattern over a stray CR or two.
            var line = raw.TrimEnd();
            // Lines of whitespace only are skipped, so blank lines between rows never count as
            // malformed.
            if (line.Trim().Length == 0) continue;
            // The summary is tested before the row pattern; a summary line would fail the row
            // pattern and be reported as malformed.
            if (IdentitySummaryRegex().Match(line).Success)
            {
                summarised = true;
                continue;
            }
            // Any non-blank line that is neither the summary nor an identity row makes the whole
            // listing Malformed, with no partial inventory.
            var match = IdentityLineRegex().Match(line);
            if (!match.Success)
                return MobileProbeOutcome<MobileSigningInventory>.Malformed(
                    "security find-identity printed a row without its hash and name.");
            // The hash is upper-cased so it compares with the profile fingerprints, which
            // Convert.ToHexString also emits in upper case.
            identities.Add(new MobileSigningIdentityEvidence(
                match.Groups[2].Value.ToUpperInvariant(),
                match.Groups[3].Value));
        }
        // A listing that cannot prove its own tally is not an empty inventory, it is an
        // unreadable one.
        if (!summarised)
            return MobileProbeOutcome<MobileSigningInventory>.Malformed(
                "security find-identity did not print its 'valid identities found' summary.");
        // The summary's count is not compared with the number of rows read; only its presence is
        // required.
        return MobileProbeOutcome<MobileSigningInventory>.Ok(new MobileSigningInventory(identities, []));
    }

    /// <summary>One provisioning profile, read from its decoded plist.</summary>
    internal static MobileProbeOutcome<MobileProvisioningProfileEvidence> ParseProvisioningProfile(
        string plistXml, string fileName)
    {
        object? root;
        try
        {
            // Leading whitespace is trimmed because the XML declaration must come first. DTD
            // processing is ignored, so the plist DOCTYPE is neither fetched nor rejected.
            using var reader = XmlReader.Create(
                new StringReader(plistXml.Trim()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            // A missing root dict reads as null and is caught by the dictionary test below.
            root = ReadPlistValue(XDocument.Load(reader).Root?.Element("dict"));
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or NotSupportedException or FormatException)
        {
            // Decode failures from ReadPlistValue, including a base64 FormatException, make the
            // profile Malformed.
            return MobileProbeOutcome<MobileProvisioningProfileEvidence>.Malformed(
                $"The provisioning profile {fileName} is not a readable plist.");
        }

        if (root is not Dictionary<string, object?> values)
            return MobileProbeOutcome<MobileProvisioningProfileEvidence>.Malformed(
                $"The provisioning profile {fileName} has no top-level dictionary.");

        // UUID, name and expiry must be non-empty strings; a date element also qualifies, because
        // ReadPlistValue returns dates as their text.
        if (!TryGet(values, "UUID", out var uuid) || !TryGet(values, "Name", out var name)
            || !TryGet(values, "ExpirationDate", out var expirationText))
            return MobileProbeOutcome<MobileProvisioningProfileEvidence>.Malformed(
                $"The provisioning profile {fileName} lacks its UUID, name or expiry.");
        // An expiry without an offset is taken as UTC, and the result is normalised to UTC.
        if (!DateTimeOffset.TryParse(
                expirationText, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires))
            return MobileProbeOutcome<MobileProvisioningProfileEvidence>.Malformed(
                $"The provisioning profile {fileName} has an unparseable expiry.");

        var fingerprints = new List<string>();
        var teams = new List<string>();
        // Non-data entries in the certificate array are skipped; each certificate's fingerprint is
        // the upper-case hex SHA-1 of its DER bytes.
        if (values.TryGetValue("DeveloperCertificates", out var certs) && certs is List<object?> certList)
            foreach (var certificate in certList.OfType<byte[]>())
            {
                fingerprints.Add(Convert.ToHexString(SHA1.HashData(certificate)));
                // Teams are de-duplicated in first-seen order, and a certificate with no readable
                // team adds only its fingerprint.
                if (MobileCertificateReader.ReadTeam(certificate) is { Length: > 0 } team
                    && !teams.Contains(team, StringComparer.Ordinal))
                    teams.Add(team);
            }

        return MobileProbeOutcome<MobileProvisioningProfileEvidence>.Ok(new MobileProvisioningProfileEvidence(
            Uuid: uuid,
            Name: name,
            TeamIdentifiers: StringList(values, "TeamIdentifier"),
            TeamName: FirstString(values, "TeamName"),
            ApplicationIdentifierPrefixes: StringList(values, "ApplicationIdentifierPrefix"),
            EntitlementApplicationIdentifier: EntitlementApplicationIdentifier(values),
            ProvisionedDevices: StringList(values, "ProvisionedDevices"),
            DeveloperCertificateTeams: teams,
            DeveloperCertificateSha1s: fingerprints,
            ExpiresUtc: expires,
            IsXcodeManaged: values.TryGetValue("IsXcodeManaged", out var xcode) && xcode is true,
            Platforms: StringList(values, "Platform"),
            GetTaskAllow: values.TryGetValue("Entitlements", out var entitlements)
                && entitlements is Dictionary<string, object?> entitlementDict
                && entitlementDict.TryGetValue("get-task-allow", out var debug) && debug is bool flag
                    ? flag
                    : null,
            ProvisionsAllDevices: values.TryGetValue("ProvisionsAllDevices", out var all) && all is true));
    }

    /// <summary>The application identifier the profile's entitlements name, or empty.</summary>
    private static string EntitlementApplicationIdentifier(Dictionary<string, object?> values) =>
        values.TryGetValue("Entitlements", out var entitlements)
        && entitlements is Dictionary<string, object?> dict
        && dict.TryGetValue("application-identifier", out var value) && value is string text
            ? text
            : "";

    /// <summary>
    /// Non-string items are dropped, and a key that is missing or not an array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> StringList(Dictionary<string, object?> values, string key) =>
        values.TryGetValue(key, out var value) && value is List<object?> list
            ? list.OfType<string>().ToArray()
            : [];

    private static string FirstString(Dictionary<string, object?> values, string key) =>
        values.TryGetValue(key, out var value) && value is string text ? text : "";

    /// <summary>
    /// An empty string fails the same way a missing key does.
    /// </summary>
    private static bool TryGet(Dictionary<string, object?> values, string key, out string value)
    {
        if (values.TryGetValue(key, out var element) && element is string text && text.Length > 0)
        {
            value = text;
            return true;
        }
        value = "";
        return false;
    }

    /// <summary>
    /// Apple's XML property-list encoding, strictly: an element that cannot be decoded
    /// throws rather than becoming <c>null</c>, so an entry the report depends on can
    /// never silently turn into an absence. <c>null</c> is returned only for a missing
    /// element.
    /// </summary>
    private static object? ReadPlistValue(XElement? element)
    {
        if (element is null) return null;
        switch (element.Name.LocalName)
        {
            case "dict":
                var table = new Dictionary<string, object?>(StringComparer.Ordinal);
                string? key = null;
                foreach (var child in element.Elements())
                {
                    // A second key before a value replaces the first, so the earlier key is
                    // silently dropped.
                    if (child.Name.LocalName == "key") key = child.Value;
                    else
                    {
                        if (key is null)
                            // An orphan key would name the value that follows it; a value
                            // with no key has no name, and storing it under "" or dropping
                            // it would both invent an absence.
                            throw new InvalidOperationException("A plist dict value has no preceding key.");
                        // A duplicate key overwrites the earlier value.
                        table[key] = ReadPlistValue(child);
                        key = null;
                    }
                }
                if (key is not null)
                    throw new InvalidOperationException("A plist dict key has no value.");
                return table;
            case "array":
                // Null results are filtered out, but ReadPlistValue only returns null for a null
                // element, so in practice nothing is removed.
                return element.Elements().Select(ReadPlistValue).Where(value => value is not null).ToList();
            case "string":
                return element.Value;
            case "integer":
                if (!long.TryParse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                    throw new InvalidOperationException("A plist integer is unparseable.");
                return integer;
            case "real":
                if (!double.TryParse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                    throw new InvalidOperationException("A plist real is unparseable.");
                return real;
            case "true": return true;
            case "false": return false;
            case "date":
                // Dates stay text; the one date this file relies on is parsed by the caller.
                return element.Value;
            case "data":
                // Whitespace is removed first because plist data wraps base64 across lines;
                // invalid base64 throws FormatException.
                return Convert.FromBase64String(new string(element.Value.Where(ch => !char.IsWhiteSpace(ch)).ToArray()));
            default:
                throw new InvalidOperationException(
                    $"An unsupported plist element '{element.Name.LocalName}' was found.");
        }
    }

#pragma warning restore CA1861
}
