// Maps a native readiness report to the setup areas plus the toolchain combination status.
namespace Telsaren.Studio.Services.MobileHost;

using Telsaren.Studio.Models.MobileDesigner;

/// <summary>One area's states.</summary>
internal enum MobileSetupItemState
{
    /// <summary>Not checked yet.</summary>
    NotChecked,

    /// <summary>A check for this area is running right now.</summary>
    Checking,

    /// <summary>Ready. For an area that does not apply to the current selection: Not needed here.</summary>
    Ready,

    /// <summary>The area needs the named change; the remedy text says exactly which one.</summary>
    ActionRequired,

    /// <summary>The check ran but could not reach a clear answer; nothing is guessed.</summary>
    Unknown,

    /// <summary>An action for this area is under way.</summary>
    InProgress,

    /// <summary>An action for this area finished and the area must be checked again.</summary>
    NeedsRecheck,

    /// <summary>An action for this area could not complete.</summary>
    Blocked
}

/// <summary>Transforms one report into UI-ready checklist rows, including the operator's remembered
/// journey: a remembered action may park an area that needs action at In progress, Needs Recheck or
/// Could not complete.</summary>
internal static class MobileSetupChecklist
{
    /// <summary>Owner-approved status wording; presentation binds to the state, never to this text.</summary>
    internal static string StatusTextOf(MobileSetupItemState state) => state switch
    {
        MobileSetupItemState.Ready => "Ready",
        MobileSetupItemState.Checking => "Checking…",
        MobileSetupItemState.ActionRequired => "Action needed",
        MobileSetupItemState.Unknown => "Could not check",
        MobileSetupItemState.NotChecked => "Not checked yet",
        MobileSetupItemState.InProgress => "In progress",
        MobileSetupItemState.NeedsRecheck => "Needs Recheck",
        MobileSetupItemState.Blocked => "Could not complete",
        _ => ""
    };

    /// <summary>Rows in launch order for the current selection. Before the first successful answer every
    /// applicable area reads Not checked; while a check is running each area shows Checking; once an answer
    /// exists, an area's failures outrank its own parsing so a failure never looks un-checked. Journey
    /// entries merge only over Action needed, never over Checking or Unknown.</summary>
    internal static IReadOnlyList<MobileSetupChecklistItem> FromReport(
        MobileReadinessReport report, Journey? journey = null)
    {
        // A null report is rejected up front; a null journey is treated as an empty memory, so
        // every area keeps its own computed state.
        ArgumentNullException.ThrowIfNull(report);
        // The snapshot is a copy taken under the journey's lock, so presentation can change the
        // journey while the rows are built without changing this projection.
        var remembered = journey?.Snapshot() ?? new Dictionary<MobileSetupArea, MobileSetupItemState>();
        var applicable = ApplicableAreas(report.Context);
        var items = new List<MobileSetupChecklistItem>(applicable.Count);
        foreach (var area in applicable)
        {
            // The list is copied so a recheck code can be prepended below without changing the
            // report's own code list.
            var codes = CodesForArea(report, area).ToList();
            var state = ItemStateFor(report, area, codes);
            // A remembered action overrides only Action needed. Checking, Unknown, Not checked and
            // Ready always come from the report, so an old action cannot hide a new answer or a
            // failure. A remembered Ready, Checking or other state is ignored.
            if (state == MobileSetupItemState.ActionRequired
                && remembered.TryGetValue(area, out var action)
                && action is MobileSetupItemState.InProgress or MobileSetupItemState.NeedsRecheck
                    or MobileSetupItemState.Blocked)
            {
                state = action;
                // Needs Recheck puts the pending-external code first, so FirstRemedy picks its
                // remedy before the area's own codes. For example, ["mob.sim.instance.missing"]
                // becomes ["mob.setup.external.pending", "mob.sim.instance.missing"].
                if (state == MobileSetupItemState.NeedsRecheck)
                {
                    codes.Insert(0, "mob.setup.external.pending");
                }
            }

            items.Add(BuildItem(report, area, state, codes));
        }

        // Rows follow ApplicableAreas order, and only those areas appear; a remembered state for
        // an area left out here is never shown.
        return items;
    }

    /// <summary>The note for a known environment change, or null; the text lives in the remedy catalog,
    /// not in UI literals.</summary>
    internal static string? EnvironmentChangedNote(MobileReadinessReport report)
        => report.DiagnosticCodes.Contains("mob.env.changed")
            ? MobileReadinessRemedies.Actions["mob.env.changed"]
            : null;

    /// <summary>Only what the current selection needs; Mac, Xcode, .NET, signing, compatibility.</summary>
    private static IReadOnlyList<MobileSetupArea> ApplicableAreas(MobileOperationContext context)
    {
        // Mac, Xcode and .NET always appear, and Compatibility is always added last, whatever the
        // target or export method.
        var areas = new List<MobileSetupArea>
        {
            MobileSetupArea.Mac,
            MobileSetupArea.Xcode,
            MobileSetupArea.Dotnet
        };
        // An export method takes precedence over the execution target: exports never show
        // Simulator or Device rows. Only a non-simulator export adds Signing.
        if (context.ExportMethod is { } exportMethod)
        {
            if (exportMethod != MobileExportMethod.SimulatorApp)
            {
                areas.Add(MobileSetupArea.Signing);
            }
        }
        else if (context.Target == MobileExecutionTarget.IosSimulator)
        {
            // A simulator target adds no Signing row; the signing detail text says simulators
            // never need signing.
            areas.Add(MobileSetupArea.Simulator);
        }
        else if (context.Target == MobileExecutionTarget.IosDevice)
        {
            // Device is added before Signing so the row order matches launch order. A target that
            // is neither simulator nor device adds nothing here.
            areas.Add(MobileSetupArea.Device);
            areas.Add(MobileSetupArea.Signing);
        }

        areas.Add(MobileSetupArea.Compatibility);
        return areas;
    }

    /// <summary>The report's codes that belong to one area; the environment-change code belongs to none.</summary>
    private static IReadOnlyList<string> CodesForArea(MobileReadinessReport report, MobileSetupArea area)
    {
        // The phase area is looked up once per call and used only for probe codes. An unmapped
        // phase yields null, which drops every probe code from every area.
        var phaseArea = AreaOfPhase(report.AffectedPhase);
        // The environment-change code is left out of every area and is shown separately through
        // EnvironmentChangedNote. Codes with no area appear in no row.
        return report.DiagnosticCodes
            .Where(code => code != "mob.env.changed" && AreaOfCode(code, phaseArea) == area)
            .ToArray();
    }

    /// <summary>The area one diagnostic phase belongs to, or null.</summary>
    private static MobileSetupArea? AreaOfPhase(string phase) => phase switch
    {
        "xcode-selection" or "xcode-version"
            or "ios-sdk" => MobileSetupArea.Xcode,
        "dotnet" or "workload"
            or "ios-pack" => MobileSetupArea.Dotnet,
        "simulator-runtime" or "simulator-instance"
            => MobileSetupArea.Simulator,
        "device" => MobileSetupArea.Device,
        "signing" => MobileSetupArea.Signing,
        "host" => MobileSetupArea.Mac,
        "compatibility" => MobileSetupArea.Compatibility,
        _ => null
    };

    /// <summary>Which area one stable code belongs to; a probe code belongs to the affected phase's area.</summary>
    private static MobileSetupArea? AreaOfCode(string code, MobileSetupArea? phaseArea) => code switch
    {
        _ when code.StartsWith("mob.xcode.", StringComparison.Ordinal) => MobileSetupArea.Xcode,
        _ when code.StartsWith("mob.dotnet.", StringComparison.Ordinal) => MobileSetupArea.Dotnet,
        _ when code.StartsWith("mob.sim.", StringComparison.Ordinal) => MobileSetupArea.Simulator,
        _ when code.StartsWith("mob.device.", StringComparison.Ordinal) => MobileSetupArea.Device,
        _ when code.StartsWith("mob.sign.", StringComparison.Ordinal) => MobileSetupArea.Signing,
        "mob.host.os.unsupported" or "mob.host.arch.unsupported"
            => MobileSetupArea.Mac,
        "mob.manifest.withdrawn" or "mob.assets.version.mismatch"
            => MobileSetupArea.Compatibility,
        _ when code.StartsWith("mob.probe.", StringComparison.Ordinal) => phaseArea,
        "mob.setup.external.pending" => MobileSetupArea.Compatibility,
        _ => null
    };

    /// <summary>Area priority: unsupported or unknown outranks action; action outranks ready.</summary>
    private static MobileSetupItemState ItemStateFor(
        MobileReadinessReport report, MobileSetupArea area, IReadOnlyList<string> codes)
    {
        // Report-wide states outrank per-area codes: before a first answer, and while a check
        // runs, every row shows the same state.
        if (report.State == MobileReadinessState.NotChecked)
        {
            return MobileSetupItemState.NotChecked;
        }

        if (report.State == MobileReadinessState.Checking)
        {
            return MobileSetupItemState.Checking;
        }

        // Any code for the area marks it as failing, so a failure never falls through to Not
        // checked. An Unknown report turns a failing area into Unknown instead of Action needed.
        if (codes.Count > 0)
        {
            return report.State == MobileReadinessState.Unknown
                ? MobileSetupItemState.Unknown
                : MobileSetupItemState.ActionRequired;
        }

        // With no codes, an area is Ready only if its evidence key was parsed; otherwise it stays
        // Not checked rather than looking healthy. Mac is always treated as parsed.
        return EvidenceParsed(report, area) ? MobileSetupItemState.Ready : MobileSetupItemState.NotChecked;
    }

    /// <summary>Whether the probe evidence an area is answered from parsed at all: the detected-values key for
    /// simulators, signing, devices and the compatibility plan, else the applicable host witness.</summary>
    private static bool EvidenceParsed(MobileReadinessReport report, MobileSetupArea area)
        => area switch
        {
            MobileSetupArea.Mac => true,
            MobileSetupArea.Xcode => report.DetectedValues.ContainsKey("xcode.version"),
            MobileSetupArea.Dotnet => report.DetectedValues.ContainsKey("dotnet.sdk"),
            MobileSetupArea.Simulator => report.DetectedValues.ContainsKey("simulator.runtimes"),
            MobileSetupArea.Device => report.DetectedValues.ContainsKey("devices"),
            MobileSetupArea.Signing => report.DetectedValues.ContainsKey("signing.identities"),
            MobileSetupArea.Compatibility => report.DetectedValues.ContainsKey("xcode.version"),
            _ => false
        };

    private static MobileSetupChecklistItem BuildItem(
        MobileReadinessReport report, MobileSetupArea area, MobileSetupItemState state,
        IReadOnlyList<string> codes)
    {
        var heading = area switch
        {
            MobileSetupArea.Mac => "This Mac",
            MobileSetupArea.Xcode => "Xcode",
            MobileSetupArea.Dotnet => ".NET SDK",
            MobileSetupArea.Simulator => "Simulator",
            MobileSetupArea.Device => "Device",
            MobileSetupArea.Signing => "Signing",
            _ => "Toolchain combination"
        };

        // This is checked across the whole report, not just this row's codes, so other rows can
        // explain that they wait on the Mac.
        var hostUnsupported = report.DiagnosticCodes.Contains("mob.host.os.unsupported")
            || report.DiagnosticCodes.Contains("mob.host.arch.unsupported");

        // Arm order matters: the first matching arm wins. For example, Signing returns null both
        // when Ready and for App Store exports, before the generic development text.
        var detail = area switch
        {
            MobileSetupArea.Mac when state != MobileSetupItemState.Ready
                => report.DetectedValues.TryGetValue("os", out var os) && report.DetectedValues.TryGetValue("arch", out var arch)
                    ? $"Studio found {DescribeOs(os)} with an {arch} processor. Native Mobile Run and Debug need a Mac with the qualified tools; editing, Check and Mobile Preview work everywhere."
                    : "Native Mobile Run and Debug need a Mac with the qualified tools; editing, Check and Mobile Preview work everywhere.",
            MobileSetupArea.Xcode when state != MobileSetupItemState.Ready && report.DetectedValues.ContainsKey("xcode.path")
                => "The selected Xcode installation needs attention.",
            MobileSetupArea.Xcode when state != MobileSetupItemState.Ready
                => "Studio could not find a full Xcode installation to use.",
            MobileSetupArea.Dotnet when state != MobileSetupItemState.Ready && report.DetectedValues.ContainsKey("dotnet.path")
                => "The selected .NET installation needs attention.",
            MobileSetupArea.Dotnet when state != MobileSetupItemState.Ready
                => "Studio could not find the external .NET SDK that native builds use.",
            MobileSetupArea.Simulator when state == MobileSetupItemState.ActionRequired
                && codes.Contains("mob.sim.instance.missing")
                => "The matching simulator software is installed, but no simulator device exists for it yet. Creating one never downloads simulator software.",
            MobileSetupArea.Simulator
                => "The simulator software that matches the qualified tools.",
            MobileSetupArea.Device when state != MobileSetupItemState.Ready
                => "A paired iPhone or iPad, unlocked and trusted.",
            MobileSetupArea.Signing when state == MobileSetupItemState.Ready => null,
            MobileSetupArea.Signing when report.Context.ExportMethod is MobileExportMethod.AppStoreIpa => null,
            MobileSetupArea.Signing
                => "An Apple Development certificate and a development profile that includes your device. Xcode creates both when you run an app from it once; simulators never need signing.",
            MobileSetupArea.Compatibility
                when codes.Contains("mob.manifest.withdrawn")
                => "These tool versions are no longer supported.",
            MobileSetupArea.Compatibility
                when codes.Contains("mob.assets.version.mismatch")
                => "The tools match a known combination, but this Studio installation needs an update or repair to use it.",
            MobileSetupArea.Compatibility => null,
            _ => null
        };

        // Mac always keeps its own detail. A not-checked row gets a waiting note in place of the
        // area detail; the note names the Mac when the host is unsupported.
        var evidenceDetail = area == MobileSetupArea.Mac ? detail
            : state == MobileSetupItemState.NotChecked && hostUnsupported
            ? "Checked on the Mac that runs the native Mobile tools."
            : state == MobileSetupItemState.NotChecked ? "Checked once the earlier steps are ready." : detail;

        // Ready, Checking, Not checked and In progress rows never carry a remedy text.
        var showsRemedy = state is MobileSetupItemState.ActionRequired
            or MobileSetupItemState.Unknown or MobileSetupItemState.NeedsRecheck or MobileSetupItemState.Blocked;

        return new MobileSetupChecklistItem(
            Area: area, State: state, Title: heading, StatusText: StatusTextOf(state),
            Detail: evidenceDetail, Detected: DetectedSummary(report, area), Required: RequiredSummary(report, area), DiagnosticCodes: codes,
            NextAction: showsRemedy ? FirstRemedy(report, codes) : null);
    }

    /// <summary>Host operating-system ids rendered for operators.</summary>
    private static string DescribeOs(string os) => os switch
    {
        "osx" => "macOS",
        "win" => "Windows",
        "linux" => "Linux",
        _ => os
    };

    /// <summary>The chosen remedy for the listed codes, through the shared catalog the mapped build path
    /// uses; never a new remedy, only the first of the row's own codes.</summary>
    private static string? FirstRemedy(MobileReadinessReport report, IReadOnlyList<string> codes)
    {
        // The catalog can return several remedies; only the first is used, and the order of the
        // row's codes decides which one.
        var remedies = MobileReadinessRemedies.ForCodes(
            codes, report.Context.CompatibilityMetadata, report.RequiredValues,
            report.DetectedValues, report.Context.ExportMethod);
        foreach (var remedy in remedies)
        {
            return remedy;
        }

        return null;
    }

    private static string? Value(
        IReadOnlyDictionary<string, string> values, string key, string label)
        => values.TryGetValue(key, out var value) && value.Length > 0 ? $"{label}: {value}" : null;

    private static string? Join(params string?[] parts)
    {
        // Empty strings are kept as parts; Value and RequiredValue already return null for empty
        // values, so only those are dropped.
        var present = parts.Where(part => part is not null).ToArray();
        return present.Length == 0 ? null : string.Join("; ", present);
    }

    /// <summary>Found facts for one area, or null when the report has nothing parsed for it. The signing
    /// labels follow the export method: an App Store export names distribution signing.</summary>
    private static string? DetectedSummary(MobileReadinessReport report, MobileSetupArea area)
    {
        var values = report.DetectedValues;
        // No found facts are shown before an answer exists, even if the dictionary still holds
        // earlier values.
        if (report.State is MobileReadinessState.NotChecked or MobileReadinessState.Checking)
        {
            return null;
        }

        return area switch
        {
            MobileSetupArea.Mac => Join(Value(values, "os", "System"), Value(values, "arch", "Processor"),
                Value(values, "host.version", "macOS")),
            MobileSetupArea.Xcode => Join(
                Value(values, "xcode.version", "Xcode"), Value(values, "xcode.build", "Build"),
                Value(values, "sdk.device", "iOS SDK"), Value(values, "xcode.path", "Location")),
            MobileSetupArea.Dotnet => Join(
                Value(values, "dotnet.sdk", ".NET SDK"), Value(values, "dotnet.workload", "Workload"),
                Value(values, "ios.pack", "iOS pack"), Value(values, "dotnet.path", "Location")),
            MobileSetupArea.Simulator => Join(
                Value(values, "simulator.runtimes", "Runtimes"), Value(values, "simulator.instances", "Usable simulators")),
            MobileSetupArea.Device => Join(
                Value(values, "devices", "Paired devices"), Value(values, "devices.usable", "Usable devices")),
            MobileSetupArea.Signing => Join(
                Value(
                    values, "signing.identities",
                    report.Context.ExportMethod is MobileExportMethod.AppStoreIpa
                        ? "Distribution certificate" : "Development certificates"),
                Value(
                    values, "signing.profiles",
                    report.Context.ExportMethod is MobileExportMethod.AppStoreIpa
                        ? "App Store profile" : "Development profiles"),
                Value(values, "signing.team", "Team")),
            MobileSetupArea.Compatibility => null,
            _ => null
        };
    }

    private static string? RequiredSummary(MobileReadinessReport report, MobileSetupArea area)
    {
        // Required values are shown only when something failed or could not be checked; a Ready
        // report shows none.
        if (report.State is MobileReadinessState.NotChecked or MobileReadinessState.Checking or MobileReadinessState.Ready)
        {
            return null;
        }

        var values = report.RequiredValues;
        return area switch
        {
            MobileSetupArea.Mac => Join(RequiredValue(values, "host", "This Mac")),
            MobileSetupArea.Xcode => Join(
                RequiredValue(values, "xcode", "Xcode"), RequiredValue(values, "xcode.build", "Build"),
                RequiredValue(values, "xcode-version", "Xcode"), RequiredValue(values, "xcode-selection", "Xcode"),
                RequiredValue(values, "ios-sdk", "iOS SDK"), RequiredValue(values, "ios.sdk", "iOS SDK")),
            MobileSetupArea.Dotnet => Join(
                RequiredValue(values, "dotnet.sdk", ".NET SDK"), RequiredValue(values, "dotnet", ".NET SDK"),
                RequiredValue(values, "dotnet.workload", "Workload"), RequiredValue(values, "workload", "Workload"),
                RequiredValue(values, "ios.pack", "iOS pack"), RequiredValue(values, "ios-pack", "iOS pack")),
            MobileSetupArea.Simulator => Join(
                RequiredValue(values, "simulator.runtimes", "Runtimes"),
                RequiredValue(values, "simulator-runtime", "Runtimes"),
                RequiredValue(values, "simulator-instance", "Simulator")),
            MobileSetupArea.Device => RequiredValue(values, "device", "Device"),
            MobileSetupArea.Signing => RequiredValue(values, "signing", "Signing"),
            MobileSetupArea.Compatibility => RequiredValue(values, "compatibility", "Details"),
            _ => null
        };
    }

    private static string? RequiredValue(
        IReadOnlyDictionary<string, string> values, string key, string label)
        => values.TryGetValue(key, out var value) && value.Length > 0 ? $"{label}: {value}" : null;

    /// <summary>Process-local user actions, keyed by stable area. Presentation writes these. No file, no
    /// registry, no telemetry: the states exist only inside the owning run's memory, and RemoveAll clears
    /// them.</summary>
    internal sealed class Journey
    {
        /// <summary>
        /// All access goes through this one lock, because presentation writes while projections
        /// read from other calls.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<MobileSetupArea, MobileSetupItemState> _states = new();

        /// <summary>Remembers one area's current action-state.</summary>
        internal void Set(MobileSetupArea area, MobileSetupItemState state)
        {
            lock (_gate)
            {
                _states[area] = state;
            }
        }

        /// <summary>Forgets one area.</summary>
        internal bool Remove(MobileSetupArea area)
        {
            lock (_gate)
            {
                return _states.Remove(area);
            }
        }

        /// <summary>Forgets every remembered action the predicate selects, or all of them without one.</summary>
        internal void RemoveAll(Func<MobileSetupArea, bool>? predicate = null)
        {
            lock (_gate)
            {
                // The matching keys are copied to an array first, because removing entries while
                // enumerating the dictionary's keys would throw.
                foreach (var area in _states.Keys.Where(area => predicate is null || predicate(area)).ToArray())
                {
                    _states.Remove(area);
                }
            }
        }

        /// <summary>A stable copy for one projection.</summary>
        internal IReadOnlyDictionary<MobileSetupArea, MobileSetupItemState> Snapshot()
        {
            lock (_gate)
            {
                // A copy, not the live dictionary, so readers never see a change made
                // mid-projection.
                return new Dictionary<MobileSetupArea, MobileSetupItemState>(_states);
            }
        }
    }
}
