/*
 * Turns readiness diagnostic codes into the ordered, deduplicated list of recovery messages shown
 * to the user. Each code passes through RecoveryAction, which first tries to build a tailored
 * message from the caller's detected and required values, the signing requirement or the
 * manifest's withdrawal record, and otherwise falls back to the fixed text in Actions. ForCodes
 * runs this for each code, drops codes with no message and moves the environment-changed notice to
 * the end. Apart from the read-only Actions table the class holds no state, so calls need no
 * particular order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services.MobileHost;

internal static class MobileReadinessRemedies
{
    /// <summary>
    /// Fallback text for each known code, looked up with an ordinal comparer, so a code must match
    /// exactly, case included. The .NET version, signing, Xcode version and withdrawal codes reach
    /// this text directly only when RecoveryAction cannot build a tailored message; the .NET
    /// version codes also append it to their tailored message.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Actions =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mob.host.os.unsupported"] =
                "Native Mobile operations require a Mac with the qualified tools; authoring, Check and Mobile Preview remain available everywhere.",
            ["mob.host.arch.unsupported"] =
                "This Mac's processor architecture is outside the qualified Mobile combinations.",
            ["mob.xcode.absent"] =
                "Open Mobile Setup and choose Get Xcode to download a compatible version. Complete its first launch, then use Choose Xcode to select it and recheck.",
            ["mob.xcode.clt.selected"] =
                "Command Line Tools are selected instead of the full Xcode app. Use Choose Xcode in Mobile Setup, then recheck. Studio's choice does not change what other apps use.",
            ["mob.xcode.first-launch.incomplete"] =
                "Launch Xcode and complete the first-launch steps (including licence acceptance), then press Recheck.",
            ["mob.xcode.components.missing"] =
                "Open Xcode > Settings > Components and install the iOS platform, then press Recheck.",
            ["mob.xcode.version.unsupported"] =
                "Install a qualified Xcode version; Mobile Setup lists the compatible choices for this Studio release.",
            ["mob.xcode.version.unknown"] =
                "Press Recheck to identify the installed Xcode version.",
            ["mob.xcode.selection.conflict"] =
                "The MD_APPLE_SDK_ROOT override disagrees with the system Xcode selection. Use Choose Xcode in Mobile Setup to select the app Studio should use, or clear the override, then recheck.",
            ["mob.dotnet.absent"] =
                "Open Mobile Setup and choose Set Up iOS Support. If support is already installed, choose Repair iOS Support.",
            ["mob.dotnet.managed.repair"] =
                "The installed iOS support files are incomplete or changed. Open Mobile Setup and choose Repair iOS Support. Your projects and device choices are kept.",
            ["mob.dotnet.sdk.unsupported"] =
                "Open Mobile Setup and choose Set Up iOS Support to install the supported tools. Your existing tools are kept.",
            ["mob.dotnet.workloadset.unsupported"] =
                "Run the workload update shown in Mobile Setup, then press Recheck.",
            ["mob.dotnet.pack.missing"] =
                "Install the iOS workload using Mobile Setup, then press Recheck. The .NET SDK installer does not include it.",
            ["mob.dotnet.pack.unsupported"] =
                "Install the iOS workload pack version listed in Mobile Setup, then press Recheck.",
            ["mob.dotnet.selection.unknown"] =
                "Press Recheck to identify the effective .NET SDK.",
            ["mob.sim.runtime.missing"] =
                "Choose Install Simulator Runtime in Mobile Setup. For manual installation, use Xcode > Settings > Components, then press Recheck.",
            ["mob.sim.runtime.incompatible"] =
                "Install the simulator runtime version that matches the qualified SDK, then press Recheck.",
            ["mob.sim.instance.missing"] =
                "Choose a device and Create Simulator in Mobile Setup. For manual setup, open Xcode > Open Developer Tool > Device Hub, then press Recheck.",
            ["mob.sim.instance.unavailable"] =
                "The selected simulator is unavailable; pick another instance or recreate it, then press Recheck.",
            ["mob.device.missing"] =
                "Connect and unlock the device, trust this Mac, then press Recheck.",
            ["mob.device.locked"] =
                "Unlock the device (enter its passcode on the device itself), then press Recheck.",
            ["mob.device.unpaired"] =
                "The device has not trusted this Mac yet. Connect it, unlock it, tap Trust on the \"Trust This Computer?\" alert, then press Recheck.",
            ["mob.device.devmode.disabled"] =
                "On the device open Settings, tap Privacy & Security, tap Developer Mode, turn on Developer Mode, tap Restart, then unlock the device after it restarts and press Recheck.",
            ["mob.device.os.unsupported"] =
                "The device's iOS version is below the minimum this project supports; update iOS on the device (Settings > General > Software Update), then press Recheck.",
            ["mob.device.os.unqualified"] =
                "This newer iOS major version needs a compatible Xcode and qualified iOS support. Open Mobile Setup, check for a Studio compatibility update and choose the matching Xcode. Your projects and device choice are kept.",
            ["mob.sign.identity.missing"] =
                "No Apple Development certificate was found for this Mac. Open Xcode, choose Xcode > Settings > Accounts, sign in with your Apple ID, select your team, click Manage Certificates, click + and choose Apple Development, then press Recheck.",
            ["mob.sign.key.unavailable"] =
                "The signing certificate is missing its private key on this Mac. Remove and re-create it through Xcode > Settings > Accounts > Manage Certificates, then press Recheck.",
            ["mob.sign.profile.missing"] =
                "No development provisioning profile was found. Open Xcode, choose Xcode > Settings > Accounts, select your team, click Download Manual Profiles (or run any app once from Xcode so it creates the profile), then press Recheck.",
            ["mob.sign.profile.expired"] =
                "The development provisioning profile has expired. Open Xcode, choose Xcode > Settings > Accounts, select your team, click Download Manual Profiles to fetch a fresh profile, then press Recheck.",
            ["mob.sign.profile.device.uncovered"] =
                "The development profile does not include this device yet. Connect the device, open Xcode and run any app on it once (this registers the device with your team), then press Recheck.",
            ["mob.sign.team.mismatch"] =
                "The available development profile does not include this Mac's certificate. Open Xcode, choose Xcode > Settings > Accounts, select your team, click Download Manual Profiles (or run any app once from Xcode), then press Recheck.",
            ["mob.sign.bundleid.mismatch"] =
                "The development profile does not cover this project's bundle identifier. Run the app once from Xcode with the same team so it creates a matching profile, then press Recheck.",
            ["mob.manifest.withdrawn"] =
                "The selected toolchain is no longer supported. Open Mobile Setup for the reason and choose a supported toolchain.",
            ["mob.assets.version.mismatch"] =
                "This combination needs a matching Studio installation. Update or repair Studio, then recheck Mobile Setup.",
            ["mob.probe.timeout"] =
                "A tool probe timed out; press Recheck, or check the affected developer tool directly.",
            ["mob.probe.output.malformed"] =
                "A developer tool reported success without usable evidence; press Recheck or verify the tool installation.",
            ["mob.probe.evidence.missing"] =
                "A tool probe could not run; verify the developer tools, then press Recheck.",
            ["mob.env.changed"] =
                "The developer tools changed after the last check; the readiness evidence was refreshed automatically.",
            ["mob.setup.external.pending"] =
                "Studio cannot tell when an external installer finishes. Press Recheck, or bring Studio back to the front, once the step completes.",
        };

    /// <summary>
    /// OrderBy gives mob.env.changed the key 1 and every other code 0; because OrderBy is stable,
    /// the other codes keep their input order while that one moves last. Each code is then mapped
    /// through RecoveryAction, null results are dropped, and Distinct removes repeated text,
    /// keeping the first. For example, [mob.env.changed, mob.device.locked, mob.device.locked]
    /// gives two messages: the unlock instruction, then the refresh notice. Every code receives the
    /// same optional arguments.
    /// </summary>
    internal static IReadOnlyList<string> ForCodes(
        IEnumerable<string> codes,
        MobileManifestRevisionCapture? metadata = null,
        IReadOnlyDictionary<string, string>? requiredValues = null,
        IReadOnlyDictionary<string, string>? detectedValues = null,
        MobileExportMethod? exportMethod = null) =>
        codes.OrderBy(code => code == "mob.env.changed" ? 1 : 0)
            .Select(code => RecoveryAction(code, metadata, requiredValues, detectedValues, exportMethod))
            .Where(action => action is not null)
            .Select(action => action!).Distinct().ToArray();

    /// <summary>
    /// Checks its sources in a fixed order: the .NET version contract, the signing requirement, the
    /// Xcode version detail, the manifest withdrawal, then the Actions table. The first source that
    /// yields text wins. A code with no table entry and no tailored match returns null.
    /// </summary>
    private static string? RecoveryAction(
        string code,
        MobileManifestRevisionCapture? metadata,
        IReadOnlyDictionary<string, string>? requiredValues,
        IReadOnlyDictionary<string, string>? detectedValues,
        MobileExportMethod? exportMethod)
    {
        // Tailored .NET messages need both dictionaries; if either is null, these codes fall
        // through to their table text.
        if (detectedValues is not null && requiredValues is not null)
        {
            // Maps each .NET version code to a display name, the key of its detected value, a
            // primary key for the required value and a dotted fallback key. Both pack codes share
            // one contract. Any other code yields the default tuple, whose Name is null, and the
            // next check uses that to skip the branch.
            var contract = code switch
            {
                "mob.dotnet.sdk.unsupported" =>
                    (Name: ".NET SDK", ValueKey: "dotnet.sdk", RequiredKey: "dotnet", LegacyKey: "dotnet.sdk"),
                "mob.dotnet.workloadset.unsupported" =>
                    (Name: "iOS workload set", ValueKey: "dotnet.workload", RequiredKey: "workload", LegacyKey: "dotnet.workload"),
                "mob.dotnet.pack.unsupported" or "mob.dotnet.pack.missing" =>
                    (Name: "iOS workload pack", ValueKey: "ios.pack", RequiredKey: "ios-pack", LegacyKey: "ios.pack"),
                _ => default
            };
            // The required value is read under RequiredKey, then under LegacyKey, and the branch
            // runs only when one is present. If neither is, the code passes the later branches,
            // none of which match it, and ends at its table text.
            if (contract.Name is not null &&
                (requiredValues.GetValueOrDefault(contract.RequiredKey) ??
                requiredValues.GetValueOrDefault(contract.LegacyKey)) is { } requiredValue)
            {
                var detectedValue = detectedValues.GetValueOrDefault(contract.ValueKey);
                // A blank or missing detected value prints as "none". Example:
                // mob.dotnet.sdk.unsupported with required {"dotnet": "R"} and no "dotnet.sdk"
                // entry gives "Detected .NET SDK: none. This Studio release needs R. " followed by
                // that code's table text. Each code in the switch has an entry in Actions.
                return $"Detected {contract.Name}: {(string.IsNullOrWhiteSpace(detectedValue) ? "none" : detectedValue)}. " +
                    $"This Studio release needs {requiredValue}. " + Actions[code];
            }
        }

        // Signing codes get the caller's "signing" requirement text only when an export method is
        // supplied and that entry is non-empty; otherwise they fall through. Because every
        // mob.sign.* code then returns the same string, Distinct in ForCodes collapses several
        // signing failures into one message.
        if (exportMethod is not null && code.StartsWith("mob.sign.", StringComparison.Ordinal))
        {
            var required = requiredValues?.GetValueOrDefault("signing");
            if (required is { Length: > 0 })
                return required + " Open Mobile Setup to recheck signing after installing the matching certificate or profile.";
        }

        // The two sentences below are added independently, so either can appear alone. When
        // neither is added, the code falls back to its table text.
        if (code == "mob.xcode.version.unsupported" && detectedValues is not null && requiredValues is not null)
        {
            var parts = new List<string>();
            // Needs both the detected and the supported version, and a missing build prints as
            // "unknown build". Example: detected V with no "xcode.build" and supported S gives
            // "Detected Xcode V (unknown build). This Studio release supports Xcode S."
            if (detectedValues.GetValueOrDefault("xcode.version") is { } detectedVersion &&
                requiredValues.GetValueOrDefault("xcode-version") is { } supportedVersion)
                parts.Add($"Detected Xcode {detectedVersion} ({detectedValues.GetValueOrDefault("xcode.build") ?? "unknown build"}). " +
                    $"This Studio release supports Xcode {supportedVersion}.");
            // The SDK comparison pairs the detected "sdk.device" key with the required "ios-sdk"
            // key.
            if (detectedValues.GetValueOrDefault("sdk.device") is { } detectedSdk &&
                requiredValues.GetValueOrDefault("ios-sdk") is { } supportedSdk)
                parts.Add($"Detected iOS SDK {detectedSdk}; supported: {supportedSdk}.");
            if (parts.Count > 0)
                return string.Join(" ", parts) +
                    " An Xcode update can replace the tools at the same location. Install a compatible Xcode alongside your current version, then choose it in Mobile Setup. Studio's Xcode choice applies only to Studio and does not change the system selection.";
        }

        // Four conditions must all hold: metadata is given, requiredValues names a
        // "compatibility.identity", the manifest lists a combination with exactly that identity
        // (the first one is used), and FindWithdrawal returns a record for it. The message names
        // that combination's SDK and pack and adds the withdrawal's own reason and remedy. If any
        // condition fails, the generic withdrawn text is used.
        if (code == "mob.manifest.withdrawn" && metadata is not null &&
            requiredValues?.GetValueOrDefault("compatibility.identity") is { } identity &&
            metadata.Manifest.Combinations.FirstOrDefault(item => item.Identity == identity) is { } combination &&
            metadata.FindWithdrawal(identity) is { } withdrawal)
            return $"The selected .NET SDK {combination.DotnetSdk} with iOS pack {combination.IosPack} is no longer supported. " +
                $"{withdrawal.Reason} {withdrawal.Remedy} " +
                $"Open Mobile Setup and choose Set Up iOS Support. If the supported tools are already installed externally, use Choose .NET Folder…, then press Recheck.";

        // Codes absent from the table return null here, and ForCodes filters them out.
        return Actions.GetValueOrDefault(code);
    }
}
