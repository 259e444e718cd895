/*
 * Turns one snapshot of probed host tools, Apple inventories and device/signing results into a
 * readiness verdict of Ready, Unknown or Blocked. The verdict carries diagnostic codes, detected
 * values, required values and the phase that first went wrong. EvaluateNative owns all mutable
 * verdict state: the code list, both dictionaries, the failed and unknown flags and the first
 * phase. It passes two local functions, as Blocker and UnknownMarker delegates, to every helper,
 * so each check writes into the same result. Checks run in a fixed chain: host and Xcode
 * selection, then the four version gates and the manifest match, then simulator, device or export
 * signing, and each step is skipped once something has blocked.
 */
using System.Globalization;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// The decision over a detection snapshot: will this build+deploy+launch attempt have
/// every prerequisite it needs, and if not, exactly what is wrong and what would make it
/// right? No subprocess and no state of any kind, which is what makes every branch of the
/// matrix testable without Apple hardware.
///
/// Preview short-circuits (<see cref="EvaluatePreview"/>); native targets are checked
/// against the compatibility manifest captured in the operation context.
///
/// One deliberate asymmetry: a missing or malformed piece of evidence is never ready and
/// never "blocked" — it is `Unknown`. Only a positive, parsed observation (or an
/// actually-absent tool) may block.
/// </summary>
internal sealed record MobileReadinessEvaluation(
    MobileReadinessState State,
    IReadOnlyList<string> DiagnosticCodes,
    IReadOnlyDictionary<string, string> DetectedValues,
    IReadOnlyDictionary<string, string> RequiredValues,
    string? AffectedPhase)
{
    /// <summary>
    /// Preview rides the UI process's own .NET (no subprocess, no Apple inventory): it is
    /// always Ready.
    /// </summary>
    internal static MobileReadinessEvaluation EvaluatePreview(MobileOperationContext context) =>
        new(MobileReadinessState.Ready,
            [],
            new Dictionary<string, string>(StringComparer.Ordinal) { ["target"] = "Mobile Preview" },
            MobileReadinessReport.NoValues,
            AffectedPhase: null);

    /// <summary>
    /// deviceTargets may be omitted: both the device gate and export signing substitute
    /// MobileDeviceProbeResults.None() for a null value, so a simulator evaluation needs no device
    /// probe results.
    /// </summary>
    internal static MobileReadinessEvaluation EvaluateNative(
        MobileOperationContext context,
        MobileProbeSnapshot snapshot,
        MobileDeviceProbeResults? deviceTargets = null)
    {
        // Codes may repeat, for example when two DiagnoseUnmatched axes both add
        // mob.xcode.version.unsupported; they are de-duplicated only when the record is built, and
        // Distinct keeps first-seen order.
        var codes = new List<string>();
        // Both maps use ordinal keys, and a later write under the same key replaces the earlier
        // value.
        var detected = new Dictionary<string, string>(StringComparer.Ordinal);
        var required = new Dictionary<string, string>(StringComparer.Ordinal);
        // failed and unknown are tracked independently and both can end up true; the final ternary
        // then reports Blocked.
        var failed = false;
        var unknown = false;
        // Holds the first phase named by either Block or MarkUnknown. Because both use ??=, an
        // Unknown recorded before the first block keeps its phase even when the final state is
        // Blocked.
        string? phase = null;
        // Stores requiredValue under the phase name itself, and only the first value per phase
        // survives. For example, if DiagnoseUnmatched blocks arch and then OS, both under "host",
        // required["host"] keeps the arch list and drops the macOS list, while both codes are
        // still added.
        void Block(string code, string affectedPhase, string? requiredValue)
        {
            codes.Add(code);
            if (requiredValue is not null && !required.ContainsKey(affectedPhase))
            {
                required[affectedPhase] = requiredValue;
            }
            if (!failed)
            {
                failed = true;
                phase ??= affectedPhase;
            }
        }
        // MarkUnknown never writes to required and never sets failed, so later checks that test
        // failed still run after a gap.
        void MarkUnknown(string code, string affectedPhase)
        {
            codes.Add(code);
            unknown = true;
            phase ??= affectedPhase;
        }

        var tools = snapshot.Tools;
        // os and arch are recorded before any early exit, so even the host-unsupported verdict
        // reports them.
        detected["os"] = tools.OperatingSystem;
        detected["arch"] = tools.Architecture;
        if (tools.OperatingSystem == "osx")
        {
            detected["host.version"] = tools.HostVersion;
        }

        // Apple tool discovery is unavailable on this host: nothing else can be evaluated.
        if (tools.AppleDiscoveryUnsupportedCode is { } appleDiscoveryUnsupportedCode)
        {
            // This exit bypasses Block: required stays empty, phase is fixed to "host", and no
            // Xcode, .NET or device check runs.
            codes.Add(appleDiscoveryUnsupportedCode);
            return new MobileReadinessEvaluation(
                MobileReadinessState.Blocked,
                codes.Distinct().ToArray(),
                detected,
                required,
                AffectedPhase: "host");
        }

        // Active developer directory: name where the selection came from.
        if (tools.Xcode is { } xcodeSelection)
        {
            // Maps the selection source to user-facing wording. System splits into Command Line
            // Tools versus a full selection, and any other source value reads "none".
            detected["xcode.selection"] = xcodeSelection.SelectionSource switch
            {
                MobileXcodeSelectionSource.StudioChoice => "your Studio choice",
                MobileXcodeSelectionSource.Conflict =>
                    "the MD_APPLE_SDK_ROOT override (it conflicts with the system selection)",
                MobileXcodeSelectionSource.EnvironmentOverride => "the MD_APPLE_SDK_ROOT override",
                MobileXcodeSelectionSource.System when xcodeSelection.IsCommandLineToolsSelected
                    => "Command Line Tools",
                MobileXcodeSelectionSource.System => "the system selection",
                _ => "none",
            };
            // An effective developer path is recorded only when one resolved; a selection without
            // a path still gets its source label above.
            if (xcodeSelection.EffectiveDeveloperPath is { } activeDirectory)
            {
                detected["xcode.path"] = activeDirectory;
            }

            if (xcodeSelection.Installations.Count > 0)
            {
                // Every discovered Xcode installation path is listed, joined with "; ",
                // independent of which one is active.
                detected["xcode.installed"] = string.Join("; ", xcodeSelection.Installations.Select(installation => installation.ApplicationPath));
            }
        }

        if (tools.Dotnet.Candidates.Count > 0)
        {
            // The first candidate is reported as the .NET in use, while every candidate is listed
            // with its source label. With no candidates, no dotnet keys are written at all.
            detected["dotnet.path"] = tools.Dotnet.Candidates[0].ExecutablePath;
            // A null DotnetRoot is stored as an empty string, so the key is present whenever a
            // candidate exists.
            detected["dotnet.root"] = tools.Dotnet.DotnetRoot ?? "";
            detected["dotnet.source"] = DotnetSourceLabel(tools.Dotnet.Candidates[0].Source);
            detected["dotnet.candidates"] = string.Join(
                "; ",
                tools.Dotnet.Candidates.Select(candidate => $"{candidate.ExecutablePath} ({DotnetSourceLabel(candidate.Source)})"));
        }

        // Xcode-selection failure is reported with its specific code.
        if (tools.Xcode?.DiagnosticCode is { } xcodeCode)
        {
            // A null requiredValue leaves required untouched. This block sets failed, so the whole
            // compatibility, simulator, device and export chain below is skipped.
            Block(xcodeCode, "xcode-selection", null);
        }

        if (!failed)
        {
            // MatchCompatibility returns null both when it blocked and when a gate was only
            // Unknown. In the Unknown case failed stays false, so the simulator step below still
            // runs with a null combination.
            var matched = MatchCompatibility(context, snapshot, detected, required, Block, MarkUnknown);
            // failed is re-read after matching: a withdrawn row or upgrade requirement returns a
            // combination yet blocks, and that must stop the simulator checks.
            if (context.Target is MobileExecutionTarget.IosSimulator && !failed)
            {
                EvaluateSimulatorPrerequisites(context, snapshot, matched, detected, required, Block, MarkUnknown);
            }

            // An IosDevice target with an export method set is treated as an export: it is checked
            // for signing below, not against connected devices.
            if (context.Target is MobileExecutionTarget.IosDevice &&
                context.ExportMethod is null &&
                !failed)
            {
                EvaluateDevicePrerequisites(
                    context,
                    snapshot,
                    deviceTargets ?? MobileDeviceProbeResults.None(),
                    matched,
                    detected,
                    required,
                    Block,
                    MarkUnknown);
            }

            // Export checks signing for the chosen export method instead of a connected device.
            if (context.ExportMethod is { } exportMethod &&
                exportMethod != MobileExportMethod.SimulatorApp &&
                !failed)
            {
                var signing = (deviceTargets ?? MobileDeviceProbeResults.None()).Signing;
                if (!signing.IsEvidence)
                {
                    // Absent signing evidence for an export is Unknown under "signing", not a
                    // block, so the bundle identifier and selection checks do not run.
                    MarkGap(signing.Status, signing.DiagnosticCode, "signing", MarkUnknown);
                }
                else if (string.IsNullOrWhiteSpace(context.ExportBundleIdentifier))
                {
                    // A null, empty or whitespace bundle identifier blocks; this is checked only
                    // once signing evidence exists.
                    Block("mob.export.bundle.unset", "signing", "the app's bundle identifier");
                }
                else
                {
                    // Selection receives the current UTC time, so the same snapshot can yield a
                    // different outcome later, for example once a profile has expired.
                    var exportSigning = MobileExportSigning.Select(
                        signing.Value,
                        exportMethod,
                        context.ExportBundleIdentifier!,
                        DateTimeOffset.UtcNow,
                        context.ExportSigningIdentitySha1,
                        context.ExportProvisioningProfileUuid);
                    if (exportSigning.Diagnostic is { } exportFailure)
                    {
                        // The selection failure's message becomes the required value stored under
                        // "signing".
                        Block(exportFailure.Code, "signing", exportFailure.Message);
                    }
                    else
                    {
                        // Selection is dereferenced without a check; it is relied on to be set
                        // whenever Diagnostic is null.
                        detected["signing.identities"] = exportSigning.Selection!.Identity.Name;
                        detected["signing.profiles"] = exportSigning.Selection.Profile.Name;
                        detected["signing.team"] = exportSigning.Selection.TeamIdentifier;
                    }
                }
            }
        }

        // A positive blocker wins; a gate without evidence is Unknown; otherwise Ready.
        return new MobileReadinessEvaluation(
            failed ? MobileReadinessState.Blocked
                : unknown ? MobileReadinessState.Unknown
                : MobileReadinessState.Ready,
            codes.Distinct().ToArray(),
            detected,
            required,
            phase);
    }

    /// <summary>
    /// Four independent probe gates, run in order; each either yields its typed reading or
    /// records its own diagnostic, and any failure stops the match (a later reading is
    /// meaningless against an unparsed earlier one). A Not-Run slot is out of this plan's
    /// scope, not a gap.
    /// </summary>
    private static bool ProbeGates(
        MobileStableToolInventory stable,
        Blocker block,
        UnknownMarker markUnknown,
        out MobileXcodeVersionEvidence? xcode,
        out MobileSdkInventoryEvidence? sdks,
        out MobileDotnetEvidence? dotnet,
        out IReadOnlyList<MobileIosPackEvidence>? packs)
    {
        // All out values start null so every path assigns them, including the gates that fail.
        xcode = null;
        sdks = null;
        dotnet = null;
        packs = null;
        // Each GateOne call runs regardless of earlier results. A snapshot with two bad gates
        // therefore records two diagnostics, and clean reports only that at least one failed.
        var clean = true;
        bool GateOne<T>(MobileProbeOutcome<T> outcome, string phase, out T? evidence)
        {
            // evidence stays default for every branch except a successful reading, so a caller
            // sees null whenever the gate did not produce a value.
            evidence = default;
            switch (outcome.Status)
            {
                // A Succeeded outcome with a null Value does not match here. It falls to default
                // and becomes Unknown, with "mob.probe.evidence.missing" unless the outcome names
                // its own code.
                case MobileProbeStatus.Succeeded when outcome.Value is not null:
                    evidence = outcome.Value;
                    return true;

                // NotRun passes the gate with null evidence. MatchCompatibility then reads a null
                // .NET reading as an absent .NET install.
                case MobileProbeStatus.NotRun:
                    return true;

                // Only a Failed probe that names a code blocks. A Failed outcome without a code
                // falls to default and becomes Unknown.
                case MobileProbeStatus.Failed when outcome.DiagnosticCode is { } blockingCode:
                    block(blockingCode, phase, null);
                    return false;

                default:
                    MarkGap(outcome.Status, outcome.DiagnosticCode, phase, markUnknown);
                    return false;
            }
        }
        // The order is fixed as Xcode version, SDK inventory, .NET, then packs; the phase strings
        // passed here are what appear as AffectedPhase.
        if (!GateOne(stable.XcodeVersion, "xcode-version", out var evidenceXcode)) { clean = false; }
        else { xcode = evidenceXcode; }
        if (!GateOne(stable.Sdks, "ios-sdk", out var evidenceSdks)) { clean = false; }
        else { sdks = evidenceSdks; }
        if (!GateOne(stable.Dotnet, "dotnet", out var evidenceDotnet)) { clean = false; }
        else { dotnet = evidenceDotnet; }
        if (!GateOne(stable.Packs, "ios-pack", out var evidencePacks)) { clean = false; }
        else { packs = evidencePacks; }
        // false means the caller must not read the out values, since any of them may be null.
        return clean;
    }

    /// <summary>
    /// Turns a gap into an Unknown mark: the probe's own code wins, otherwise the status picks a
    /// generic one. For example, TimedOut without a code gives "mob.probe.timeout", and Failed
    /// without a code gives "mob.probe.evidence.missing".
    /// </summary>
    private static void MarkGap(
        MobileProbeStatus status,
        string? code,
        string phase,
        UnknownMarker markUnknown)
    {
        markUnknown(code ?? status switch
        {
            MobileProbeStatus.Malformed => "mob.probe.output.malformed",
            MobileProbeStatus.TimedOut => "mob.probe.timeout",
            _ => "mob.probe.evidence.missing",
        }, phase);
    }

    /// <summary>
    /// Matches the detected tools against the manifest's combinations: a full match is
    /// usable; a missing .NET, pack or device SDK is actionable absence carrying the known
    /// alternatives as the requirement; any other mismatch names every axis no
    /// combination has.
    /// </summary>
    private static MobileCompatibilityCombination? MatchCompatibility(
        MobileOperationContext context,
        MobileProbeSnapshot snapshot,
        Dictionary<string, string> detected,
        Dictionary<string, string> required,
        Blocker block,
        UnknownMarker markUnknown)
    {
        // The four version gates, in order. A version gap stops here: a later reading is
        // meaningless against an unparsed earlier one, and "Evidence unavailable" is one
        // named cause, not a cascade of invented ones.
        var stable = snapshot.Stable;
        // The captured metadata supplies the manifest rows, withdrawal notices and present asset
        // ids used for the upgrade check.
        var capture = context.CompatibilityMetadata;
        var manifest = capture.Manifest;
        var combinations = manifest.Combinations;
        // Candidates are the Supported or Withdrawn rows. Requirement lists below are mostly drawn
        // from them, while several pass/fail tests run over every combination regardless of
        // status.
        var candidates = combinations.Where(combination => combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Withdrawn)
            .ToArray();

        // Any gap or gate block returns null before any version detail is recorded in detected.
        if (!ProbeGates(stable, block, markUnknown, out var xcode, out var sdks, out var dotnet, out var packs))
        {
            return null;
        }

        detected["xcode.version"] = xcode!.Version;
        detected["xcode.build"] = xcode.Build;
        // A missing SDK is recorded as the literal "none" rather than omitted, so the report still
        // shows the axis.
        detected["sdk.device"] = sdks!.DeviceSdk ?? "none";
        detected["sdk.simulator"] = sdks.SimulatorSdk ?? "none";
        if (dotnet is null)
        {
            // No .NET at all: its own block, with the known alternatives as the requirement.
            block(
                "mob.dotnet.absent",
                "dotnet",
                QualifiedList(candidates.Select(combination => combination.DotnetSdk).Distinct()));
            // Nothing after this point runs for a missing .NET; packs and SDKs are not diagnosed
            // in the same pass.
            return null;
        }

        detected["dotnet.sdk"] = dotnet.SdkVersion;
        detected["dotnet.workload"] = dotnet.WorkloadVersion ?? "none";
        // Starts as the sorted, distinct list of every candidate SDK. It is narrowed at 333 and
        // overwritten again by the matched row at 399.
        required["dotnet.sdk"] = QualifiedList(candidates.Select(combination => combination.DotnetSdk).Distinct());

        // The test runs over every combination of any status, so an SDK present only in
        // non-candidate rows passes here, while the failure requirement lists candidates only.
        if (combinations.All(combination => combination.DotnetSdk != dotnet.SdkVersion))
        {
            block("mob.dotnet.sdk.unsupported", "dotnet", required["dotnet.sdk"]);
            return null;
        }

        // Once the .NET SDK matches a usable row, narrow the requirement to that SDK and the
        // workload sets of the matching rows.
        var dotnetMatched = candidates.Where(combination =>
            combination.DotnetSdk == dotnet.SdkVersion
            && combination.Xcode == xcode.Version
            && combination.XcodeBuild == xcode.Build
            && combination.IosSdk == sdks.DeviceSdk
            && combination.Arch == snapshot.Tools.Architecture
            && combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Withdrawn
            && MobileCompatibilityImplementation.UpgradeRequirement(combination, capture) is null)
            .ToArray();
        // Narrowing happens only when some usable, no-upgrade row agrees on every axis except
        // workload set and packs. For example, two such rows with workload sets 9.0.2 and 9.0.1
        // give required workload "9.0.1, 9.0.2".
        if (dotnetMatched.Length > 0)
        {
            required["dotnet.sdk"] = dotnet.SdkVersion;
            required["dotnet.workload"] = QualifiedList(dotnetMatched.Select(combination => combination.WorkloadSet).Distinct());
        }

        // An empty pack list is treated as an absent install, distinct from a wrong version, which
        // DiagnoseUnmatched reports.
        if (packs!.Count == 0)
        {
            block(
                "mob.dotnet.pack.missing",
                "ios-pack",
                QualifiedList(candidates.Select(combination => combination.IosPack).Distinct()));
            return null;
        }
        detected["ios.pack"] = string.Join(", ", packs.Select(pack => pack.Version));

        // A null device SDK means no iOS device SDK was found. Its requirement lists SDKs from
        // every combination, not just candidates.
        if (sdks.DeviceSdk is null)
        {
            block(
                "mob.xcode.components.missing",
                "ios-sdk",
                QualifiedList(combinations.Select(combination => combination.IosSdk).Distinct()));
            return null;
        }

        // Picks the first full match that is usable and needs no upgrade. Failing that, it keeps
        // the earliest full match of any status, so the withdrawal or upgrade blocks below can
        // name it.
        MobileCompatibilityCombination? matched = null;
        foreach (var combination in combinations)
        {
            if (!CombinationMatches(combination, xcode, sdks, dotnet, packs, snapshot.Tools.Architecture, snapshot.Tools.HostVersion))
            {
                continue;
            }
            // Prefer a usable row that needs no upgrade; otherwise keep the first match.
            if (combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Withdrawn &&
                MobileCompatibilityImplementation.UpgradeRequirement(combination, capture) is null)
            {
                matched = combination;
                break;
            }
            // ??= keeps the earliest fallback row; later non-preferred matches never replace it.
            matched ??= combination;
        }
        if (matched is null)
        {
            // DiagnoseUnmatched always blocks at least once, so failed is set whenever this path
            // returns null.
            DiagnoseUnmatched(combinations, xcode, sdks, dotnet, packs, snapshot.Tools.Architecture, snapshot.Tools.HostVersion, block);
            return null;
        }

        // A withdrawn combination blocks with its withdrawal notice; a current upgrade
        // requirement blocks naming what to update to.
        if (matched.Status == MobileManifestStatus.Withdrawn)
        {
            // Without a withdrawal entry for the identity, the requirement is the identity alone.
            var withdrawal = capture.FindWithdrawal(matched.Identity);
            block(
                "mob.manifest.withdrawn",
                "compatibility",
                withdrawal is null ? matched.Identity : $"{matched.Identity}: {withdrawal.Reason}");
        }
        else if (MobileCompatibilityImplementation.UpgradeRequirement(matched, capture) is { } upgrade)
        {
            // Records present asset ids against the row's assets, with the current contract's
            // asset id prepended and duplicates removed ordinally.
            detected["studio.assets"] = string.Join(", ", capture.PresentAssetIds);
            required["studio.assets"] = string.Join(", ", matched.StudioAssets.Prepend(MobileNativeAssetContract.Current.AssetId).Distinct(StringComparer.Ordinal));
            detected["studio.avalonia"] = MobileNativeAssetContract.Current.AvaloniaVersion;
            required["studio.avalonia"] = matched.Avalonia;
            // The upgrade text returned by UpgradeRequirement is what the user is told to update
            // to.
            block("mob.assets.version.mismatch", "compatibility", upgrade);
        }
        // These writes run even after a withdrawal or upgrade block, so required always describes
        // the chosen row. They also replace the narrowed .NET values, and the matched row is
        // returned although failed may now be set.
        required["compatibility.identity"] = matched.Identity;
        required["xcode"] = matched.Xcode;
        required["xcode.build"] = matched.XcodeBuild;
        required["dotnet.sdk"] = matched.DotnetSdk;
        required["dotnet.workload"] = matched.WorkloadSet;
        required["ios.pack"] = matched.IosPack;
        required["ios.sdk"] = matched.IosSdk;
        return matched;
    }

    /// <summary>
    /// A row matches only if every axis agrees: arch, minimum macOS, Xcode version and build,
    /// device SDK, .NET SDK, workload set and at least one pack, all compared ordinally.
    /// </summary>
    private static bool CombinationMatches(
        MobileCompatibilityCombination combination,
        MobileXcodeVersionEvidence xcode,
        MobileSdkInventoryEvidence sdks,
        MobileDotnetEvidence dotnet,
        IReadOnlyList<MobileIosPackEvidence> packs,
        string arch,
        string hostVersion)
    {
        if (!string.Equals(combination.Arch, arch, StringComparison.Ordinal))
        {
            return false;
        }
        // A host older than the combination's minimum macOS does not match.
        if (Version.TryParse(hostVersion, out var hostOsVersion) &&
            Version.TryParse(combination.HostMacOS, out var requiredOsVersion) &&
            hostOsVersion < requiredOsVersion)
        {
            // The host is compared only when both versions parse. Version.TryParse needs at least
            // major.minor, so a host version like "14" or an empty one never excludes a row.
            // Example: host 14.2 against a 14.5 minimum is excluded, and 15.0 passes.
            return false;
        }
        if (!string.Equals(combination.Xcode, xcode.Version, StringComparison.Ordinal) ||
            !string.Equals(combination.XcodeBuild, xcode.Build, StringComparison.Ordinal))
        {
            return false;
        }
        if (!string.Equals(combination.IosSdk, sdks.DeviceSdk, StringComparison.Ordinal))
        {
            return false;
        }
        if (!string.Equals(combination.DotnetSdk, dotnet.SdkVersion, StringComparison.Ordinal))
        {
            return false;
        }
        // A missing workload version is compared as an empty string, so it matches only a row
        // whose WorkloadSet is empty.
        if (!string.Equals(combination.WorkloadSet, dotnet.WorkloadVersion ?? "", StringComparison.Ordinal))
        {
            return false;
        }
        // Success requires an EXACT match between the supported pack and one found pack —
        // a different version is never a successful substitution.
        if (!packs.Any(pack => string.Equals(pack.Version, combination.IosPack, StringComparison.Ordinal)))
        {
            // Example: found packs 18.0.1 and 17.5.2 against a row needing 18.0.2 do not match,
            // even though the major version agrees.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Which axis the host does not have, with the known alternatives as the requirement:
    /// `mob.host.arch.unsupported`, `mob.host.os.unsupported`,
    /// `mob.xcode.version.unsupported`,
    /// `mob.dotnet.sdk.unsupported`, `mob.dotnet.workloadset.unsupported`,
    /// `mob.dotnet.pack.unsupported`.
    /// </summary>
    private static void DiagnoseUnmatched(
        IReadOnlyList<MobileCompatibilityCombination> combinations,
        MobileXcodeVersionEvidence xcode,
        MobileSdkInventoryEvidence sdks,
        MobileDotnetEvidence dotnet,
        IReadOnlyList<MobileIosPackEvidence> packs,
        string arch,
        string hostVersion,
        Blocker block)
    {
        // Each axis is tested alone against every combination, regardless of status, and blocks
        // only when no row at all has the host's value. Several axes can block in one call.
        var blocked = false;
        if (combinations.All(combination => !string.Equals(combination.Arch, arch, StringComparison.Ordinal)))
        {
            block(
                "mob.host.arch.unsupported",
                "host",
                QualifiedList(combinations.Select(combination => combination.Arch).Distinct()));
            blocked = true;
        }
        // The OS axis blocks only if every row parses and is newer than the host. An unparsable
        // host version, or any unparsable row minimum, leaves this axis unblocked.
        if (combinations.All(combination =>
                Version.TryParse(hostVersion, out var hostComponents) &&
                Version.TryParse(combination.HostMacOS, out var required) &&
                hostComponents < required))
        {
            block(
                "mob.host.os.unsupported",
                "host",
                QualifiedList(combinations.Select(combination => combination.HostMacOS).Distinct()));
            blocked = true;
        }
        // Version and build count as one axis: a row with the right version but another build does
        // not satisfy it.
        if (combinations.All(combination => combination.Xcode != xcode.Version || combination.XcodeBuild != xcode.Build))
        {
            block(
                "mob.xcode.version.unsupported",
                "xcode-version",
                QualifiedList(combinations.Select(combination => $"{combination.Xcode} ({combination.XcodeBuild})").Distinct()));
            blocked = true;
        }
        // The device-SDK axis reuses mob.xcode.version.unsupported under phase "ios-sdk". When
        // both this and the Xcode axis fail, the code appears once in the final list.
        if (combinations.All(combination => combination.IosSdk != sdks.DeviceSdk))
        {
            block(
                "mob.xcode.version.unsupported",
                "ios-sdk",
                QualifiedList(combinations.Select(combination => combination.IosSdk).Distinct()));
            blocked = true;
        }
        if (combinations.All(combination => combination.DotnetSdk != dotnet.SdkVersion))
        {
            block(
                "mob.dotnet.sdk.unsupported",
                "dotnet",
                QualifiedList(combinations.Select(combination => combination.DotnetSdk).Distinct()));
            blocked = true;
        }
        // A missing workload version is compared as an empty string, as in CombinationMatches.
        if (combinations.All(combination => combination.WorkloadSet != (dotnet.WorkloadVersion ?? "")))
        {
            block(
                "mob.dotnet.workloadset.unsupported",
                "workload",
                QualifiedList(combinations.Select(combination => combination.WorkloadSet).Distinct()));
            blocked = true;
        }
        // Blocks only if no row's pack equals any found pack.
        if (combinations.All(combination => packs.All(pack => pack.Version != combination.IosPack)))
        {
            block(
                "mob.dotnet.pack.unsupported",
                "ios-pack",
                QualifiedList(combinations.Select(combination => combination.IosPack).Distinct()));
            blocked = true;
        }

        // Example: row A has Xcode 16 with .NET 9 and row B has Xcode 15 with .NET 8. A host with
        // Xcode 16 and .NET 8 has each axis somewhere, so no single axis blocks and this fallback
        // lists every row identity.
        if (!blocked)
        {
            // No single axis is missing from every combination, but a Blocked verdict
            // still needs a named cause.
            block("mob.xcode.version.unsupported", "compatibility", QualifiedList(combinations.Select(combination => combination.Identity)));
        }
    }

    /// <summary>
    /// Sorts ordinally and joins with ", " without de-duplicating; callers apply Distinct first.
    /// Ordinal order puts "10.0.100" before "9.0.200".
    /// </summary>
    private static string QualifiedList(IEnumerable<string> values) =>
        string.Join(", ", values.Order(StringComparer.Ordinal));

    /// <summary>
    /// Unknown enum values read "unknown source", so a label is always produced.
    /// </summary>
    private static string DotnetSourceLabel(MobileDotnetCandidateSource source) => source switch
    {
        MobileDotnetCandidateSource.StudioChoice => "your Studio choice",
        MobileDotnetCandidateSource.ManagedInstallation => "Studio-managed iOS support",
        MobileDotnetCandidateSource.EnvironmentVariable => "from DOTNET_ROOT",
        MobileDotnetCandidateSource.WellKnown => "from a standard install location",
        MobileDotnetCandidateSource.Path => "from PATH",
        _ => "unknown source",
    };

    /// <summary>
    /// Simulator gate, after the combination itself is known good: the combination
    /// dictates the required runtimes, and one of them must be installed and available.
    /// </summary>
    private static void EvaluateSimulatorPrerequisites(
        MobileOperationContext context,
        MobileProbeSnapshot snapshot,
        MobileCompatibilityCombination? matched,
        Dictionary<string, string> detected,
        Dictionary<string, string> required,
        Blocker block,
        UnknownMarker markUnknown)
    {
        var stable = snapshot.Stable;
        // Missing runtime evidence is Unknown under "simulator-runtime", and no runtime or
        // instance checks follow.
        if (!stable.Runtimes.IsEvidence)
        {
            MarkGap(stable.Runtimes.Status, stable.Runtimes.DiagnosticCode, "simulator-runtime", markUnknown);
            return;
        }
        // Only runtimes whose name starts with "iOS", case-insensitively, are considered here;
        // other platforms' runtimes are ignored.
        var iosRuntimes = stable.Runtimes.Value.Where(runtime => runtime.Name.StartsWith("iOS", StringComparison.OrdinalIgnoreCase)).ToArray();
        detected["simulator.runtimes"] = iosRuntimes.Length == 0
            ? "none"
            : string.Join(", ", iosRuntimes.Select(runtime => runtime.Name));
        detected["simulator.runtimeIds"] = string.Join("; ", iosRuntimes.Select(runtime => $"{runtime.Name}={runtime.Identifier}"));

        // With no matched row (the Unknown path) or a row listing no runtimes, runtimes are only
        // recorded and nothing is required or checked.
        var requiredRuntimes = matched?.SimulatorRuntimes ?? Array.Empty<string>();
        if (requiredRuntimes.Count == 0)
        {
            return;
        }
        required["simulator.runtimes"] = string.Join(", ", requiredRuntimes);

        // Availability is taken across all iOS runtimes. No available iOS runtime means "missing",
        // while available runtimes that are not required mean "incompatible".
        var available = iosRuntimes.Where(runtime => runtime.Available).ToArray();
        if (available.Length == 0)
        {
            block("mob.sim.runtime.missing", "simulator-runtime", required["simulator.runtimes"]);
            return;
        }
        // Names must equal a required name ordinally. For example, "iOS 18.0" does not satisfy a
        // requirement spelled "iOS 18".
        if (!requiredRuntimes.Any(name => available.Any(runtime => string.Equals(runtime.Name, name, StringComparison.Ordinal))))
        {
            block("mob.sim.runtime.incompatible", "simulator-runtime", required["simulator.runtimes"]);
            return;
        }
        // Instances are checked only after an available required runtime was found.
        EvaluateSimulatorInstances(context, snapshot, requiredRuntimes, detected, block, markUnknown);
    }

    /// <summary>
    /// For run and debug only: a usable simulator instance of a required runtime must
    /// exist. The newest available required runtime and its device types are recorded as
    /// the identifiers for creating one.
    /// </summary>
    private static void EvaluateSimulatorInstances(
        MobileOperationContext context,
        MobileProbeSnapshot snapshot,
        IReadOnlyList<string> requiredRuntimes,
        Dictionary<string, string> detected,
        Blocker block,
        UnknownMarker markUnknown)
    {
        // Case-insensitive substring test on the operation name; any operation containing neither
        // word stops after the runtime check.
        if (!(context.Operation.Contains("run", StringComparison.OrdinalIgnoreCase) ||
              context.Operation.Contains("debug", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        var instances = snapshot.Volatile.SimulatorInstances;
        if (!instances.IsEvidence)
        {
            // Volatile instance evidence can be missing even when stable runtime evidence exists;
            // that yields Unknown under "simulator-instance".
            MarkGap(instances.Status, instances.DiagnosticCode, "simulator-instance", markUnknown);
            return;
        }
        var inventory = instances.Value;
        // Maps every runtime name, not only iOS ones, to its identifier; if two runtimes share a
        // name, the later one wins.
        var runtimeIdentifiersByName = new Dictionary<string, string>(StringComparer.Ordinal);
        if (snapshot.Stable.Runtimes.IsEvidence)
        {
            foreach (var runtime in snapshot.Stable.Runtimes.Value)
            {
                runtimeIdentifiersByName[runtime.Name] = runtime.Identifier;
            }
        }
        // Required names with no known identifier are dropped, which affects only the
        // missing-versus-unavailable choice at 664.
        var requiredIdentifiers = requiredRuntimes
            .Where(name => runtimeIdentifiersByName.ContainsKey(name))
            .Select(name => runtimeIdentifiersByName[name])
            .ToArray();
        // Picks the available required runtime with the highest parsed version, ranking unparsable
        // versions as 0.0. For example, "17.5" and "18.2" give the 18.2 runtime.
        var creationRuntime = snapshot.Stable.Runtimes.IsEvidence
            ? snapshot.Stable.Runtimes.Value
                .Where(runtime => runtime.Available && requiredRuntimes.Contains(runtime.Name, StringComparer.Ordinal))
                .OrderByDescending(runtime => Version.TryParse(runtime.Version, out var version) ? version : new Version())
                .FirstOrDefault()
            : null;
        if (creationRuntime is not null)
        {
            detected["simulator.creationRuntime"] = creationRuntime.Identifier;
            if (snapshot.Stable.DeviceTypes.IsEvidence)
            {
                // Lists only device types that support the creation runtime, as "Name=Identifier"
                // pairs.
                detected["simulator.deviceTypes"] = string.Join(
                    "; ",
                    snapshot.Stable.DeviceTypes.Value
                        .Where(type => type.Supports(creationRuntime))
                        .Select(type => $"{type.Name}={type.Identifier}"));
            }
        }

        // An instance counts only if usable and its runtime resolves to a required name, through
        // the stable map or the inventory's own names.
        var usable = inventory.Instances.Where(instance =>
                instance.IsUsable &&
                RuntimeNameOf(instance, inventory, runtimeIdentifiersByName) is { } runtimeName &&
                requiredRuntimes.Contains(runtimeName, StringComparer.Ordinal))
            .ToArray();
        // The count is written even when zero, so the report shows "0" alongside the block.
        detected["simulator.instances"] = usable.Length.ToString(CultureInfo.InvariantCulture);
        if (usable.Length > 0)
        {
            return;
        }

        // Distinguishes an instance of a required runtime that exists but is not usable
        // ("unavailable") from having none ("missing"). The test is by runtime identifier from the
        // stable map.
        var requiredInstanceExists = inventory.Instances.Any(instance =>
            requiredIdentifiers.Contains(instance.RuntimeIdentifier, StringComparer.Ordinal));
        block(
            requiredInstanceExists ? "mob.sim.instance.unavailable" : "mob.sim.instance.missing",
            "simulator-instance",
            string.Join(", ", requiredRuntimes));
    }

    /// <summary>
    /// Reverse lookup by linear scan of the name map. If nothing matches, it falls back to the
    /// inventory's own runtime names, treating an empty name as unresolved.
    /// </summary>
    private static string? RuntimeNameOf(
        MobileSimulatorInstanceEvidence instance,
        MobileSimulatorDeviceInventory inventory,
        Dictionary<string, string> identifiersByName)
    {
        foreach (var (name, identifier) in identifiersByName)
        {
            if (string.Equals(identifier, instance.RuntimeIdentifier, StringComparison.Ordinal))
            {
                return name;
            }
        }
        return inventory.RuntimeNamesByIdentifier.TryGetValue(instance.RuntimeIdentifier, out var listed)
            && listed.Length > 0 ? listed : null;
    }

    /// <summary>
    /// Physical-device gate: only connected, paired, unlocked physical devices with a
    /// qualified OS are eligible; simulators never satisfy it.
    /// </summary>
    private static void EvaluateDevicePrerequisites(
        MobileOperationContext context,
        MobileProbeSnapshot snapshot,
        MobileDeviceProbeResults deviceTargets,
        MobileCompatibilityCombination? matched,
        Dictionary<string, string> detected,
        Dictionary<string, string> required,
        Blocker block,
        UnknownMarker markUnknown)
    {
        var devices = snapshot.Volatile.Devices;
        // Missing device-list evidence is Unknown under "device"; no per-device or signing check
        // runs.
        if (!devices.IsEvidence)
        {
            MarkGap(devices.Status, devices.DiagnosticCode, "device", markUnknown);
            return;
        }
        var physical = devices.Value.PhysicalDevices;
        detected["devices"] = physical.Count.ToString(CultureInfo.InvariantCulture);
        // Only an empty physical list blocks here; simulators are never part of this list.
        if (physical.Count == 0)
        {
            block("mob.device.missing", "device", "one paired iPhone or iPad");
            return;
        }

        // Per-device detail: only the devices the targeted details answered for can be
        // eligible; each problem is recorded, never silently counted as ready.
        var eligible = new List<MobileDeviceDetailEvidence>();
        var evidenceGap = false;
        var diagnosedDevicesExist = false;
        var deviceProblems = new List<(string Code, string DeviceName)>();
        void RecordDeviceProblem(string code, string deviceName)
        {
            deviceProblems.Add((code, deviceName));
            diagnosedDevicesExist = true;
        }

        // Each device ends in exactly one of: skipped, evidence gap, recorded problem, or
        // eligible. The first failing check decides its problem code.
        foreach (var physicalDevice in physical)
        {
            // A device without a targeted detail result, or whose detail was not run, is skipped
            // silently: it is neither eligible, a problem nor a gap.
            if (!deviceTargets.Details.TryGetValue(physicalDevice.Udid, out var detailOutcome) ||
                detailOutcome.Status == MobileProbeStatus.NotRun)
            {
                continue;
            }
            if (!detailOutcome.IsEvidence)
            {
                if (detailOutcome.Status == MobileProbeStatus.Failed &&
                    detailOutcome.DiagnosticCode is "mob.device.missing" or "mob.device.locked")
                {
                    // The targeted query itself reports that the device is gone or locked:
                    // a device problem, not missing evidence.
                    RecordDeviceProblem(detailOutcome.DiagnosticCode, physicalDevice.Name);
                    continue;
                }
                // Any other non-evidence detail is an Unknown gap; evidenceGap later stops the
                // fallback Unknown from being added a second time.
                MarkGap(detailOutcome.Status, detailOutcome.DiagnosticCode, "device", markUnknown);
                evidenceGap = true;
                continue;
            }
            var detail = detailOutcome.Value!;
            // The display name is recorded under the device's UDID for every device that returned
            // detail, including those later rejected.
            var name = $"{detail.Name}, {DeviceFamilyLabel(detail)} {detail.OsVersion} ({detail.OsBuild})";
            detected[$"device.{physicalDevice.Udid}"] = name;
            // Connection and pairing states are compared case-insensitively against fixed words;
            // any other value is a problem.
            if (!string.Equals(detail.ConnectionState, "connected", StringComparison.OrdinalIgnoreCase))
            {
                RecordDeviceProblem("mob.device.missing", physicalDevice.Name);
                continue;
            }
            if (!string.Equals(detail.PairingState, "paired", StringComparison.OrdinalIgnoreCase))
            {
                RecordDeviceProblem("mob.device.unpaired", physicalDevice.Name);
                continue;
            }
            // The lock check blocks only on positive evidence of Locked. A missing or unparsed
            // lock result lets the device continue.
            if (deviceTargets.Locks.TryGetValue(physicalDevice.Udid, out var lockOutcome) &&
                lockOutcome.IsEvidence &&
                lockOutcome.Value!.LockState == MobileDeviceLockState.Locked)
            {
                RecordDeviceProblem("mob.device.locked", detail.Name);
                continue;
            }
            // Simulated hardware is not held to the developer-mode requirement.
            if (!detail.IsSimulated && detail.DeveloperMode == "disabled")
            {
                RecordDeviceProblem("mob.device.devmode.disabled", detail.Name);
                continue;
            }
            // An OS problem is checked last, after connection, pairing, lock and developer mode.
            if (DeviceOsProblem(detail, matched) is { } osProblem)
            {
                RecordDeviceProblem(osProblem, detail.Name);
                continue;
            }
            eligible.Add(detail);
        }

        // With at least one eligible device, other devices' problems are only listed in detected,
        // not blocked, and signing is evaluated for the eligible set.
        if (eligible.Count > 0)
        {
            if (deviceProblems.Count > 0)
            {
                detected["device.problems"] = string.Join("; ", deviceProblems.Select(problem => $"{problem.DeviceName}: {problem.Code}"));
            }
            detected["devices.usable"] = string.Join(", ", eligible.Select(device => device.Name));
            EvaluateSigningReadiness(deviceTargets, eligible, detected, required, block, markUnknown);
            return;
        }

        // No eligible device: name each distinct problem once, the combination-required OS
        // floor/SDK riding along as the requirement when that is what the devices fail.
        foreach (var group in deviceProblems.GroupBy(problem => problem.Code))
        {
            // Each distinct problem code blocks once, naming its devices. Block stores the first
            // group's device names under required["device"]; the OS cases below then overwrite
            // that with the row's floor or SDK.
            block(group.Key, "device", string.Join(", ", group.Select(problem => problem.DeviceName)));
            if (matched is not null && group.Key == "mob.device.os.unsupported")
            {
                required["device"] = matched.IosDeploymentMinimum;
            }
            else if (matched is not null && group.Key == "mob.device.os.unqualified")
            {
                required["device"] = matched.IosSdk;
            }
        }
        // A missing piece of evidence has already been marked Unknown.
        if (!diagnosedDevicesExist && evidenceGap)
        {
            // Only gaps and no diagnosed device: the gaps already set Unknown, so nothing more is
            // added.
            return;
        }
        // Reached when devices exist but none produced a problem or a gap. For example, two
        // devices whose detail probes were both NotRun yield a single Unknown here.
        if (!diagnosedDevicesExist)
        {
            // No device answered its targeted query: nothing is known about eligibility.
            markUnknown("mob.probe.evidence.missing", "device");
        }
    }

    /// <summary>
    /// Any family containing "pad", case-insensitively, reads iPad; everything else reads iPhone.
    /// </summary>
    private static string DeviceFamilyLabel(MobileDeviceDetailEvidence detail) =>
        detail.DeviceFamily.Contains("pad", StringComparison.OrdinalIgnoreCase) ? "iPad" : "iPhone";

    /// <summary>
    /// OS floor first, then "OS above the qualified major" (both produced by the
    /// compatibility combination).
    /// </summary>
    private static string? DeviceOsProblem(
        MobileDeviceDetailEvidence detail,
        MobileCompatibilityCombination? matched)
    {
        // An unparsable device OS yields no OS problem, so the device stays eligible on this
        // check.
        if (!Version.TryParse(detail.OsVersion, out var deviceOs))
        {
            return null;
        }
        // With no matched row the floor is null, TryParse fails and the floor check is skipped.
        // Example: device 16.4 with floor 17.0 is unsupported, while 17.0 exactly passes.
        if (Version.TryParse(matched?.IosDeploymentMinimum, out var floor) && deviceOs < floor)
        {
            return "mob.device.os.unsupported";
        }
        var sdkVersion = matched?.IosSdk ?? "";
        // Strips an "iphoneos" prefix, so "iphoneos18.0" becomes "18.0". A device on 19.1 is then
        // unqualified and 18.4 is not; a bare "18" fails to parse and skips this check.
        var sdkVersionText = sdkVersion.StartsWith("iphoneos", StringComparison.Ordinal)
            ? sdkVersion["iphoneos".Length..]
            : sdkVersion;
        if (Version.TryParse(sdkVersionText, out var qualified) && deviceOs.Major > qualified.Major)
        {
            return "mob.device.os.unqualified";
        }
        return null;
    }

    /// <summary>
    /// Signing truth for the eligible devices: a development certificate from this host's
    /// keychain, an unexpired development provisioning profile covering a device, and a
    /// usable certificate/profile pair. Each gap its own block reason.
    /// </summary>
    private static void EvaluateSigningReadiness(
        MobileDeviceProbeResults deviceTargets,
        IReadOnlyList<MobileDeviceDetailEvidence> eligibleDevices,
        Dictionary<string, string> detected,
        Dictionary<string, string> required,
        Blocker block,
        UnknownMarker markUnknown)
    {
        var signingOutcome = deviceTargets.Signing;
        // Missing signing evidence is Unknown under "signing", so the device verdict cannot be
        // Ready but is not blocked.
        if (!signingOutcome.IsEvidence)
        {
            MarkGap(signingOutcome.Status, signingOutcome.DiagnosticCode, "signing", markUnknown);
            return;
        }
        var signing = signingOutcome.Value!;
        var development = signing.DevelopmentIdentities;
        detected["signing.identities"] = development.Count == 0
            ? "none"
            : string.Join(", ", development.Select(identity => identity.Name));
        // Only development profiles count here; other profile kinds are neither listed nor
        // checked.
        var profiles = signing.Profiles.Where(profile => profile.IsDevelopmentProfile).ToArray();
        detected["signing.profiles"] = profiles.Length == 0
            ? "none"
            : string.Join(", ", profiles.Select(profile => $"{profile.Name} (expires {profile.ExpiresUtc:yyyy-MM-dd})"));

        // The checks run in a fixed order (certificate, profile, expiry, device coverage, pairing)
        // and stop at the first gap, so only one signing code is ever added.
        if (development.Count == 0)
        {
            block("mob.sign.identity.missing", "signing", "an Apple Development certificate");
            return;
        }
        if (profiles.Length == 0)
        {
            block("mob.sign.profile.missing", "signing", "a development provisioning profile");
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Expiry is judged against the current UTC time, so a later evaluation of the same
        // evidence can block.
        var unexpired = profiles.Where(profile => !profile.IsExpired(now)).ToArray();
        if (unexpired.Length == 0)
        {
            // The requirement lists every development profile's expiry date in invariant
            // yyyy-MM-dd form.
            block(
                "mob.sign.profile.expired",
                "signing",
                string.Join(", ", profiles.Select(profile => profile.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
            return;
        }
        // A selected device must be provisioned by a usable profile's own device list.
        var covering = unexpired.Where(profile => eligibleDevices.Any(device => profile.ProvisionedDevices.Contains(device.Udid, StringComparer.Ordinal))).ToArray();
        // A profile covers the set if it lists at least one eligible device's UDID ordinally; one
        // covered device is enough.
        if (covering.Length == 0)
        {
            block(
                "mob.sign.profile.device.uncovered",
                "signing",
                string.Join(", ", eligibleDevices.Select(device => device.Name)));
            return;
        }

        // Each covering profile must pair with a certificate installed on this host; a
        // certificate that merely shares a team does not count. The blocker names the
        // covering profiles' teams.
        var usablePairs = signing.UsablePairs.Where(pair => covering.Contains(pair.Profile)).ToArray();
        // Only pairs whose profile is one of the covering profiles count, so a pair for an
        // uncovered profile cannot satisfy this check.
        if (usablePairs.Length == 0)
        {
            // The requirement lists the covering profiles' teams, joining a multi-team profile's
            // identifiers with "/" and removing duplicates.
            block(
                "mob.sign.team.mismatch",
                "signing",
                string.Join(", ", covering.Select(profile => string.Join("/", profile.TeamIdentifiers)).Distinct()));
            return;
        }
        // Empty team names are dropped from the detected team list.
        detected["signing.team"] = string.Join(", ", usablePairs.Select(pair => pair.Profile.TeamName).Where(team => team.Length > 0).Distinct());
    }

    /// <summary>
    /// Matches the Block local function's signature, so passing Block converts it to a delegate
    /// that still writes the caller's shared state.
    /// </summary>
    private delegate void Blocker(string code, string phase, string? requiredValue);

    /// <summary>
    /// Matches MarkUnknown's signature for the same reason; helpers receive it and never set failed
    /// through it.
    /// </summary>
    private delegate void UnknownMarker(string code, string phase);
}
