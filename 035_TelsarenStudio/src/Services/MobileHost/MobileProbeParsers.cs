/*
 * Turns the captured standard output of Apple and .NET command-line tools into typed evidence
 * wrapped in MobileProbeOutcome. When the text does not have the expected shape, each parser
 * returns a Malformed outcome with a fixed message. Every parser is a static function of its input
 * string, so calls share no state and may run in any order. The line-oriented parsers share
 * SignificantLines, which normalises line endings, trims lines and drops blank ones. The JSON
 * parsers map parse exceptions to the same Malformed results, while ParsePackVersionsProps and
 * ClassifyAppleToolFailure never fail and fall back to empty, false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Pure bounded observation parsing and preparation policies. Keeping these
/// beside the asynchronous runner lets tests prove malformed and incomplete
/// platform tool behavior without starting Apple or Google processes.
/// </summary>
internal static partial class MobileProbeParsers
{
    internal static MobileProbeOutcome<string> ParseXcodeSelectPath(string stdout)
    {
        // Only output that reduces to exactly one non-blank line starting with '/' is accepted, so
        // blank output, two lines or a relative path all give Malformed.
        var line = SingleLine(stdout);
        if (line is null || line.Length == 0 || line[0] != '/')
            return MobileProbeOutcome<string>.Malformed("xcode-select -p printed no developer path.");
        return MobileProbeOutcome<string>.Ok(line);
    }

    internal static MobileProbeOutcome<MobileXcodeVersionEvidence> ParseXcodebuildVersion(string stdout)
    {
        // Exactly two significant lines are required, in order; for example, 'Xcode 16.2' followed
        // by 'Build version 1A2' yields version '16.2' and build '1A2'.
        var lines = SignificantLines(stdout);
        if (lines.Count < 2
            || !lines[0].StartsWith("Xcode ", StringComparison.Ordinal)
            || !lines[1].StartsWith("Build version ", StringComparison.Ordinal))
        {
            return MalformedVersion();
        }

        var version = lines[0]["Xcode ".Length..].Trim();
        var build = lines[1]["Build version ".Length..].Trim();
        // Extra lines are checked only after the prefixes have matched, so output of three or more
        // lines fails in the same way as a missing build value.
        if (version.Length == 0 || build.Length == 0 || lines.Count > 2)
            return MalformedVersion();
        return MobileProbeOutcome<MobileXcodeVersionEvidence>.Ok(
            new MobileXcodeVersionEvidence(version, build));
    }

    private static MobileProbeOutcome<MobileXcodeVersionEvidence> MalformedVersion() =>
        MobileProbeOutcome<MobileXcodeVersionEvidence>.Malformed(
            "xcodebuild -version did not print the expected 'Xcode {version}' and 'Build version {build}' pair.");

    /// <summary>
    /// Captures the non-whitespace token after each '-sdk' flag; a line ending '-sdk iphoneos18.2'
    /// yields 'iphoneos18.2'.
    /// </summary>
    [GeneratedRegex(@"-sdk\s+(\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex SdkTokenRegex();

    internal static MobileProbeOutcome<MobileSdkInventoryEvidence> ParseShowSdks(string stdout)
    {
        // Every line is scanned for -sdk tokens, and only tokens beginning with iphonesimulator or
        // iphoneos are kept, tagged Simulator or Device together with the whole line. Output that
        // has -sdk tokens but none of these two kinds returns Ok with an empty list.
        var sdks = new List<MobileIosSdkEvidence>();
        bool sawSdkEntry = false;
        foreach (var line in SignificantLines(stdout))
        {
            // A heading line carries "ios" or "tvos", never an iphonesimulator/
            // iphoneos token, so it is skipped by construction rather than by
            // list position.
            foreach (Match match in SdkTokenRegex().Matches(line).Cast<Match>())
            {
                // This is set for any matched token before filtering, so an SDK of any other kind
                // still proves that the command printed an inventory.
                sawSdkEntry = true;
                var token = match.Groups[1].Value;
                if (token.StartsWith("iphonesimulator", StringComparison.Ordinal))
                    sdks.Add(new MobileIosSdkEvidence(MobileIosSdkKind.Simulator, line, token));
                else if (token.StartsWith("iphoneos", StringComparison.Ordinal))
                    sdks.Add(new MobileIosSdkEvidence(MobileIosSdkKind.Device, line, token));
            }
        }

        if (!sawSdkEntry)
            return MobileProbeOutcome<MobileSdkInventoryEvidence>.Malformed(
                "xcodebuild -showsdks printed no -sdk entries at all.");
        return MobileProbeOutcome<MobileSdkInventoryEvidence>.Ok(new MobileSdkInventoryEvidence(sdks));
    }

    internal static MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>> ParseSimctlRuntimes(string stdout)
    {
        // The exact '== Runtimes ==' header may appear on any line. Every other non-blank line not
        // starting with '==' must parse as a runtime, and one bad line rejects the whole output. A
        // header with no runtime lines returns Ok with an empty list.
        if (!HasHeader(stdout, "== Runtimes =="))
            return RuntimesMalformed();

        var runtimes = new List<MobileSimulatorRuntimeEvidence>();
        foreach (var line in SignificantLines(stdout))
        {
            if (line.StartsWith("==", StringComparison.Ordinal))
                continue;
            // Runtime body is "NAME VERSION (BUILD)", followed by " - " and the
            // runtime identifier.
            var separator = line.LastIndexOf(" - ", StringComparison.Ordinal);
            // LastIndexOf keeps a ' - ' inside the build group from splitting off the identifier,
            // and a line without any ' - ' is Malformed.
            if (separator < 0)
                return RuntimesMalformed();
            var identifier = line[(separator + 3)..].Trim();
            var body = line[..separator].TrimEnd();
            var isAvailable = true;
            // A trailing '(unavailable…)' group marks the runtime unavailable and is cut off at
            // the last ' ('. For example, 'iOS 16.0 (16.0 - 20A360) (unavailable)' reduces to 'iOS
            // 16.0 (16.0 - 20A360)'.
            if (body.EndsWith(")", StringComparison.Ordinal)
                && body.Contains("(unavailable", StringComparison.OrdinalIgnoreCase))
            {
                isAvailable = false;
                var reasonStart = body.LastIndexOf(" (", StringComparison.Ordinal);
                if (reasonStart >= 0)
                    body = body[..reasonStart].TrimEnd();
            }
            // The version's own "(build)" is still required, and it is the last
            // parenthesised group now.
            var versionStart = body.IndexOf(" (", StringComparison.Ordinal);
            // The check versionEnd < versionStart rejects bodies whose only ')' comes before the
            // first ' ('.
            var versionEnd = body.LastIndexOf(')');
            if (versionStart < 0 || versionEnd < versionStart)
                return RuntimesMalformed();
            var displayName = body[..versionStart].Trim();
            // Tracing 'iOS 17.0 (17.0 - 21A328)': displayName is 'iOS 17.0' and build is '17.0 -
            // 21A328'. The text after its last ' - ' then becomes reason, here '21A328'; a group
            // without ' - ' leaves reason empty.
            var build = body[(versionStart + 2)..versionEnd];
            var reason = build.Contains(" - ", StringComparison.Ordinal)
                ? build[(build.LastIndexOf(" - ", StringComparison.Ordinal) + 3)..].Trim()
                : "";
            // The display name needs at least two space-separated words, and the last one becomes
            // the version, so 'iOS 17.0' gives '17.0'.
            var nameParts = displayName.Split(' ');
            if (nameParts.Length < 2 || identifier.Length == 0
                || !identifier.StartsWith("com.apple.CoreSimulator.SimRuntime.", StringComparison.Ordinal))
            {
                return RuntimesMalformed();
            }

            var version = nameParts[^1];
            runtimes.Add(new MobileSimulatorRuntimeEvidence(displayName, version, reason, identifier, isAvailable));
        }

        return MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>>.Ok(runtimes);
    }

    private static MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>> RuntimesMalformed() =>
        MobileProbeOutcome<IReadOnlyList<MobileSimulatorRuntimeEvidence>>.Malformed(
            "simctl list runtimes did not print its '== Runtimes ==' inventory.");

    internal static MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>> ParseSimctlDeviceTypes(string stdout)
    {
        try
        {
            // The whole document is rejected if any entry lacks a string name, identifier or
            // productFamily, or unsigned 32-bit min and max runtime versions. A blank name, a
            // minimum above the maximum, or an identifier without the SimDeviceType prefix is also
            // fatal. An empty array returns Ok with no types.
            using var document = JsonDocument.Parse(stdout);
            if (!document.RootElement.TryGetProperty("devicetypes", out var types) || types.ValueKind != JsonValueKind.Array)
                return DeviceTypesMalformed();

            var result = new List<MobileSimulatorDeviceTypeEvidence>();
            foreach (var type in types.EnumerateArray())
            {
                // The || chain short-circuits, so each out value is confirmed to be present and of
                // the right kind before GetString or the comparisons read it.
                if (!type.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String
                    || !type.TryGetProperty("identifier", out var identifierElement) || identifierElement.ValueKind != JsonValueKind.String
                    || !type.TryGetProperty("productFamily", out var familyElement) || familyElement.ValueKind != JsonValueKind.String
                    || !type.TryGetProperty("minRuntimeVersion", out var minElement) || !minElement.TryGetUInt32(out var minimum)
                    || !type.TryGetProperty("maxRuntimeVersion", out var maxElement) || !maxElement.TryGetUInt32(out var maximum)
                    || string.IsNullOrWhiteSpace(nameElement.GetString())
                    || minimum > maximum
                    || !identifierElement.GetString()!.StartsWith("com.apple.CoreSimulator.SimDeviceType.", StringComparison.Ordinal))
                {
                    return DeviceTypesMalformed();
                }
                result.Add(new MobileSimulatorDeviceTypeEvidence(
                    nameElement.GetString()!, identifierElement.GetString()!, familyElement.GetString()!, minimum, maximum));
            }
            return MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>>.Ok(result);
        }
        catch (JsonException)
        {
            // Empty or syntactically invalid JSON reaches this path through JsonException.
            return DeviceTypesMalformed();
        }
        catch (InvalidOperationException)
        {
            // This is reached when the root or an array entry is not an object, or a runtime
            // version is not a number. In those cases TryGetProperty or TryGetUInt32 throws
            // InvalidOperationException.
            return DeviceTypesMalformed();
        }
    }

    private static MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>> DeviceTypesMalformed() =>
        MobileProbeOutcome<IReadOnlyList<MobileSimulatorDeviceTypeEvidence>>.Malformed(
            "simctl list devicetypes --json did not return model identities and runtime ranges.");

    /// <summary>
    /// Parses the environment-scoped `simctl list devices --json` document.
    /// The JSON object keys are the exact runtime identities that own each
    /// device, so a runtime whose inventory array is malformed is rejected
    /// outright and devices with no runtime arrays stay absent.
    /// </summary>
    internal static MobileProbeOutcome<MobileSimulatorDeviceInventory> ParseSimctlDevicesJson(string stdout)
    {
        JsonElement root;
        // Only the opening parse sits inside the try. Cloning the root keeps it usable after the
        // using block has disposed the JsonDocument.
        try
        {
            using var document = JsonDocument.Parse(stdout);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("devices", out var devicesElement)
                || devicesElement.ValueKind != JsonValueKind.Object)
            {
                return DevicesJsonMalformed();
            }
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return DevicesJsonMalformed();
        }

        var instances = new List<MobileSimulatorInstanceEvidence>();
        // Every runtime key gets an entry here, including keys whose device array is empty.
        var identityToRuntimeName = new Dictionary<string, string>(StringComparer.Ordinal);
        var runtimes = root.GetProperty("devices");
        foreach (var runtime in runtimes.EnumerateObject())
        {
            // A single runtime value that is not an array fails the whole inventory instead of
            // being skipped.
            if (runtime.Value.ValueKind != JsonValueKind.Array)
                return DevicesJsonMalformed();
            identityToRuntimeName[runtime.Name] = DerivedRuntimeName(runtime.Name);
            foreach (var device in runtime.Value.EnumerateArray())
            {
                // udid, name and state are required strings, and any device missing one rejects
                // the entire document.
                if (device.ValueKind != JsonValueKind.Object
                    || !device.TryGetProperty("udid", out var udid)
                    || !device.TryGetProperty("name", out var name)
                    || !device.TryGetProperty("state", out var state)
                    || udid.ValueKind != JsonValueKind.String
                    || name.ValueKind != JsonValueKind.String
                    || state.ValueKind != JsonValueKind.String)
                {
                    return DevicesJsonMalformed();
                }
                // deviceTypeIdentifier is optional and becomes an empty string when it is absent
                // or not a string.
                var deviceTypeIdentifier = "";
                if (device.TryGetProperty("deviceTypeIdentifier", out var deviceType) && deviceType.ValueKind == JsonValueKind.String)
                    deviceTypeIdentifier = deviceType.GetString() ?? "";
                // Availability comes from the boolean `isAvailable`; a missing
                // or non-boolean value stays optimistically available.
                var isAvailable = true;
                if (device.TryGetProperty("isAvailable", out var availableElement)
                    && availableElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    isAvailable = availableElement.GetBoolean();
                }
                // Each instance stores the raw runtime key rather than the derived name, and that
                // key also indexes identityToRuntimeName.
                instances.Add(new MobileSimulatorInstanceEvidence(
                    name.GetString()!, udid.GetString()!, state.GetString()!, runtime.Name, deviceTypeIdentifier, isAvailable));
            }
        }

        return MobileProbeOutcome<MobileSimulatorDeviceInventory>.Ok(
            new MobileSimulatorDeviceInventory(instances, identityToRuntimeName));
    }

    /// <summary>
    /// Human-readable name derived from a runtime identity: the dotted tail of
    /// the identity, with the version dashes restored to dots
    /// ("com…iOS-26-6" -> "iOS 26.6").
    /// </summary>
    private static string DerivedRuntimeName(string identifier)
    {
        // The text after the last '.' is split at its first '-'. Tracing
        // 'com.apple.CoreSimulator.SimRuntime.iOS-17-0' gives the tail 'iOS-17-0', platform 'iOS'
        // and version '17.0'. An identifier with no dot, or one ending in a dot, comes back
        // unchanged, and a tail without a dash is returned as it is.
        var separator = identifier.LastIndexOf('.');
        if (separator < 0 || separator + 1 >= identifier.Length)
            return identifier;
        var tail = identifier[(separator + 1)..];
        var dash = tail.IndexOf('-');
        if (dash < 0)
            return tail;
        var platform = tail[..dash];
        var version = tail[(dash + 1)..].Replace('-', '.');
        return $"{platform} {version}";
    }

    private static MobileProbeOutcome<MobileSimulatorDeviceInventory> DevicesJsonMalformed() =>
        MobileProbeOutcome<MobileSimulatorDeviceInventory>.Malformed(
            "simctl list devices --json did not print its devices object.");

    /// <summary>
    /// Parses the aligned device table, locating the identifier column by its
    /// " (UDID)" suffix.
    /// </summary>
    internal static MobileProbeOutcome<MobileDevicectlInventory> ParseDevicectlDevices(string stdout)
    {
        // Lines are only right-trimmed here. The header is the first line containing 'Identifier',
        // and it must also mention State, Model and Reality.
        var lines = stdout.ReplaceLineEndings("\n").Split('\n').Select(line => line.TrimEnd()).ToList();
        var header = lines.FirstOrDefault(line => line.Contains("Identifier", StringComparison.Ordinal));
        if (header is null || !header.Contains("State", StringComparison.Ordinal)
            || !header.Contains("Model", StringComparison.Ordinal) || !header.Contains("Reality", StringComparison.Ordinal))
        {
            return DevicectlMalformed();
        }

        var devices = new List<MobilePhysicalDeviceEvidence>();
        foreach (var line in lines)
        {
            // ReferenceEquals skips only the header instance itself, so a later line with
            // identical text is still treated as a row.
            if (ReferenceEquals(line, header) || line.Trim().Length == 0)
                continue;
            var columns = Columns(line);
            // A row whose first column is all dashes is a rule line and is skipped.
            if (columns.Count == 0 || columns[0].All(ch => ch == '-'))
                continue;
            // Cells are located relative to the '(UDID)' cell: the name is column 0, state and
            // model directly follow the identifier, and Reality is the last column. The identifier
            // cannot be first, and at least three columns must follow it. For example, 'Phone  X
            // (UDID)  connected  M  physical' yields name 'Phone', udid 'X', state 'connected',
            // model 'M' and physical true.
            var udidIndex = columns.FindIndex(column => column.EndsWith(" (UDID)", StringComparison.Ordinal));
            if (udidIndex < 1 || columns.Count < udidIndex + 4)
                return DevicectlMalformed();
            var udid = columns[udidIndex][..^" (UDID)".Length].Trim();
            var state = columns[udidIndex + 1];
            var model = columns[udidIndex + 2];
            var reality = columns[^1];
            // Reality must be exactly 'physical' or 'simulated', and the evidence flag is true
            // only for 'physical'.
            if (udid.Length == 0 || (reality != "physical" && reality != "simulated"))
                return DevicectlMalformed();
            devices.Add(new MobilePhysicalDeviceEvidence(columns[0], udid, state, model, reality == "physical"));
        }

        return MobileProbeOutcome<MobileDevicectlInventory>.Ok(new MobileDevicectlInventory(devices));
    }

    private static MobileProbeOutcome<MobileDevicectlInventory> DevicectlMalformed() =>
        MobileProbeOutcome<MobileDevicectlInventory>.Malformed(
            "devicectl list devices did not print its Name/Identifier/State/Model/Reality table.");

    private static List<string> Columns(string line)
    {
        var columns = new List<string>();
        // The split is on two spaces, so single spaces inside a cell such as a device name stay
        // together. Wider gaps leave empty or space-only pieces that RemoveEmptyEntries and
        // TrimEntries discard.
        foreach (var column in line.Split("  ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (column.Length != 0)
                columns.Add(column);
        }
        return columns;
    }

    /// <summary>
    /// First-occurrence parser for just the .NET SDK section and its resolved
    /// workload manifest rows. Stops at the runtime section and ignores extra
    /// found-component sections without accepting alternate spellings.
    /// </summary>
    internal static MobileProbeOutcome<MobileDotnetEvidence> ParseDotnetInfo(string stdout)
    {
        // Every line is walked once. Inside the '.NET SDK:' section the first Version, Commit and
        // Workload version values are captured. Anywhere in the output, a '[id]' line sets the
        // current manifest id for later 'Manifest Version:' lines. Only version and commit are
        // required; workloadVersion may stay null and manifests empty.
        string? version = null;
        string? commit = null;
        string? workloadVersion = null;
        var manifests = new Dictionary<string, string>(StringComparer.Ordinal);
        var inSdkSection = false;
        var manifestId = "";
        foreach (var raw in stdout.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.TrimEnd().Trim();
            if (line == ".NET SDK:")
            {
                inSdkSection = true;
                continue;
            }
            // The section ends at a 'Runtime Environment' line. A later '.NET SDK:' line reopens
            // it, but the null checks below keep the values captured first.
            if (inSdkSection && line.StartsWith("Runtime Environment", StringComparison.Ordinal))
                inSdkSection = false;
            if (inSdkSection)
            {
                // TryKeyValue returns false for an empty value, so a key with nothing after it is
                // not captured and a later non-empty occurrence can still fill it.
                if (TryKeyValue(line, "Version:", out var value) && version is null)
                    version = value;
                else if (TryKeyValue(line, "Commit:", out value) && commit is null)
                    commit = value;
                else if (TryKeyValue(line, "Workload version:", out value) && workloadVersion is null)
                    workloadVersion = value;
            }
            // Manifest rows are tracked outside the SDK section too, and a repeated id overwrites
            // its earlier version. For example, '[microsoft.net.sdk.ios]' followed by 'Manifest
            // Version: 18.0.1' maps that id to '18.0.1'.
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]"))
                manifestId = line[1..^1].Trim();
            else if (manifestId.Length != 0 && TryKeyValue(line, "Manifest Version:", out var manifestVersion))
                manifests[manifestId] = manifestVersion;
        }

        if (version is null || commit is null)
            return MobileProbeOutcome<MobileDotnetEvidence>.Malformed("dotnet --info did not report an SDK version and commit hash.");
        return MobileProbeOutcome<MobileDotnetEvidence>.Ok(new MobileDotnetEvidence(version, commit, workloadVersion, manifests));
    }

    private static bool TryKeyValue(string line, string key, out string value)
    {
        // The key is matched as an ordinal prefix and the remainder is returned trimmed: 'Commit:
        // abc' gives 'abc', while a bare 'Commit:' gives false.
        if (line.StartsWith(key, StringComparison.Ordinal))
        {
            value = line[key.Length..].Trim();
            return value.Length != 0;
        }
        value = "";
        return false;
    }

    /// <summary>
    /// Typed recommended-Xcode assertions from the accepted pack XML. Missing
    /// either assertion remains unavailable instead of borrowing a neighbouring
    /// Xcode line.
    /// </summary>
    internal static MobileIosPackEvidence ParsePackVersionsProps(string? propsContent, string family, string version)
    {
        // The first match of each element is taken, with surrounding whitespace excluded by the
        // lazy group. Null content, a missing element or a value bool.TryParse rejects all leave
        // the defaults of an empty string and false.
        var recommended = "";
        var preview = false;
        if (propsContent is not null)
        {
            var recommendedMatch = Regex.Match(
                propsContent,
                @"<RecommendedXcodeVersion>\s*([^<]+?)\s*</RecommendedXcodeVersion>",
                RegexOptions.CultureInvariant);
            if (recommendedMatch.Success)
                recommended = recommendedMatch.Groups[1].Value;
            var previewMatch = Regex.Match(
                propsContent,
                @"<_XamarinIsPreviewRelease>\s*([^<]+?)\s*</_XamarinIsPreviewRelease>",
                RegexOptions.CultureInvariant);
            if (previewMatch.Success && bool.TryParse(previewMatch.Groups[1].Value, out var parsedPreview))
                preview = parsedPreview;
        }
        return new MobileIosPackEvidence(family, version, recommended, preview);
    }

    /// <summary>
    /// Dotnet may hide the underlying Apple diagnostic in its own log files. When
    /// its bounded error text is reduced to a launch/license prompt, expose the
    /// first-launch issue code in capability output.
    /// </summary>
    internal static string? ClassifyAppleToolFailure(string output)
    {
        // Any of the four case-insensitive fragments matches, and 'licen' covers both 'license'
        // and 'licence'. Output with none of them returns null.
        if (output.Contains("licen", StringComparison.OrdinalIgnoreCase)
            || output.Contains("agree to the", StringComparison.OrdinalIgnoreCase)
            || output.Contains("first launch", StringComparison.OrdinalIgnoreCase)
            || output.Contains("not agreed", StringComparison.OrdinalIgnoreCase))
        {
            return "mob.xcode.first-launch.incomplete";
        }
        return null;
    }

    private static string? SingleLine(string stdout)
    {
        var lines = SignificantLines(stdout);
        // Returns null both for blank output and for output with more than one non-blank line.
        return lines.Count == 1 ? lines[0] : null;
    }

    private static bool HasHeader(string stdout, string header) =>
        stdout.ReplaceLineEndings("\n").Split('\n').Any(line => line.Trim() == header);

    private static List<string> SignificantLines(string stdout)
    {
        var result = new List<string>();
        // Every newline sequence is normalised to '\n', lines that are blank after trimming are
        // dropped, and the rest are returned trimmed on both sides.
        foreach (var raw in stdout.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Trim().Length != 0)
                result.Add(line.Trim());
        }
        return result;
    }
}
