using System.Security.Cryptography;
using System.Text;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Runs the bounded read-only Apple and .NET probes and combines their evidence
/// into one typed snapshot.
///
/// This is the effectful boundary of the probe layer. Everything it measures is
/// described by a <see cref="MobileProbeProcessRequest"/> before it runs and is
/// parsed by a pure function afterwards, so the process is only ever the thing
/// being tested.
///
/// A probe that fails to start, times out or exits non-zero becomes a typed
/// outcome rather than an exception or a guessed result. Probes whose tools were
/// not resolved are not faked either: they stay <see cref="MobileProbeStatus.NotRun"/>,
/// because "we did not look" must never look like evidence.
///
/// Stable evidence (Xcode, runtime, SDK and pack identity) is cached for seven
/// days under a key that includes every input of the selected tool locations, so
/// switching the selected .NET, Xcode or VNC server invalidates it on the next
/// probe. <c>forceRecheck</c> bypasses the cache for the stable categories.
/// Apparent physical device connection state remains uncached and is read fresh
/// on every probe.
/// </summary>
internal sealed class MobileHostProber
{
    /// <summary>
    /// Stable evidence is trusted for this long even without an environment change.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);

    private static readonly IReadOnlyDictionary<string, string> EmptyEnvironment =
        new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly IMobileHostEnvironment _environment;
    private readonly IMobileProbeProcessRunner _runner;
    private readonly MobileProbeDeadlines _deadlines;
    private readonly TimeProvider _timeProvider;
    private readonly MobileHostToolResolver _resolver;
    private readonly object _gate = new();

    /// <summary>
    /// Concurrent probes for one environment key share a single in-flight task
    /// rather than racing or rerunning the same expensive evidence (Xcode,
    /// showsdks, simctl). The entry is removed once the shared task completes.
    /// </summary>
    private readonly Dictionary<string, Task<StableResult>> _inFlight =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Seven-day stable-evidence cache keyed by the local fingerprint seed. Each
    /// entry also carries the verification fingerprint that captured Apple and
    /// .NET identity, so a reuse can be justified against the current run.
    /// </summary>
    private readonly Dictionary<string, CachedInventory> _cache = new(StringComparer.Ordinal);

    internal MobileHostProber(
        IMobileHostEnvironment environment,
        IMobileProbeProcessRunner runner,
        MobileProbeDeadlines? deadlines = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(runner);

        _environment = environment;
        _runner = runner;
        _deadlines = deadlines ?? MobileProbeDeadlines.Default;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _resolver = new MobileHostToolResolver(environment);
    }

    /// <summary>
    /// Resolves the effective full Xcode developer path, or <c>null</c> when none
    /// is selected or only the Command Line Tools are.
    /// </summary>
    internal async Task<string?> ResolveEffectiveDeveloperPathAsync(CancellationToken ct = default)
    {
        var systemSelection = await this.ProbeSystemXcodeSelectionAsync(ct).ConfigureAwait(false);
        var effective = _resolver.Resolve(new MobileToolResolutionInput(
            systemSelection.Status == MobileProbeStatus.Succeeded ? systemSelection.Value : null,
            StudioXcodeDeveloperPath ?? ManagedXcodeDeveloperPath?.Invoke(),
            StudioDotnetRoot,
            ManagedDotnetRoot?.Invoke())).Xcode?.EffectiveDeveloperPath;
        // The Command Line Tools directory has no full Xcode. In this method it is treated the
        // same as no selection at all.
        if (effective is not null
            && !effective.StartsWith("/Library/Developer/CommandLineTools", StringComparison.Ordinal))
        {
            return effective;
        }
        return null;
    }

    /// <summary>
    /// Studio's own Xcode developer path selection, preferred over
    /// <see cref="ManagedXcodeDeveloperPath"/> when resolving the tools.
    /// </summary>
    internal string? StudioXcodeDeveloperPath { get; set; }

    /// <summary>
    /// An explicit local .NET root, or <c>null</c> to use the managed root. When
    /// set, it is authoritative and the managed health check is skipped.
    /// </summary>
    internal string? StudioDotnetRoot { get; set; }

    /// <summary>
    /// Supplies the selected managed .NET root when no explicit local root is set.
    /// This keeps cached probers current after a one-click managed install.
    /// </summary>
    internal Func<string?>? ManagedDotnetRoot { get; set; }

    /// <summary>Supplies the selected managed Xcode estimate once per evaluation.</summary>
    internal Func<string?>? ManagedXcodeDeveloperPath { get; set; }

    /// <summary>Re-validates complete private managed .NET components after probing.</summary>
    internal Func<bool>? ManagedInstallationHealthy { get; set; }

    /// <summary>
    /// Runs the complete bounded probe for the current environment.
    /// </summary>
    /// <param name="forceRecheck">
    /// When <c>true</c>, bypass the stable-evidence cache and re-probe Xcode,
    /// simulator, SDK and pack identity. Volatile device evidence is always
    /// re-read regardless.
    /// </param>
    /// <param name="ct">
    /// Cancels the evaluation; the whole evaluation is additionally capped to its
    /// own whole-evaluation budget.
    /// </param>
    internal async Task<MobileProbeSnapshot> ProbeAsync(bool forceRecheck, CancellationToken ct = default)
    {
        // The cap is linked to the caller's token, so either the caller or the whole-evaluation
        // deadline can stop every probe that follows.
        using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cap.CancelAfter(_deadlines.WholeEvaluation);
        var bounded = cap.Token;

        var systemSelection = await this.ProbeSystemXcodeSelectionAsync(bounded).ConfigureAwait(false);
        var tools = _resolver.Resolve(new MobileToolResolutionInput(
            systemSelection.Status == MobileProbeStatus.Succeeded ? systemSelection.Value : null,
            StudioXcodeDeveloperPath ?? ManagedXcodeDeveloperPath?.Invoke(),
            StudioDotnetRoot,
            ManagedDotnetRoot?.Invoke()));

        // Every later, deeper decision is gated on evidence an earlier gate has
        // already produced: the devices probe needs a resolved simctl, which
        // needs a resolved Xcode, which needs to know the selection is usable.

        if (tools.AppleDiscoveryUnsupportedCode is not null || !AppleToolsUsable(tools))
        {
            // Stable evidence is still gathered here, because .NET probes can run without a usable
            // Xcode. The device-level volatile probes are all left NotRun.
            var stable = await this
                .AcquireStableAsync(tools, forceRecheck, bounded)
                .ConfigureAwait(false);
            return CheckManagedHealth(new MobileProbeSnapshot(
                tools, systemSelection, stable.Inventory,
                MobileVolatileProbeResults.AllNotRun(), stable.FullFingerprint,
                FingerprintIdOf(stable.FullFingerprint), stable.ReusedCache, stable.EnvironmentChanged));
        }

        var (stableInventory, fullFingerprint, reusedCache, environmentChanged) = await this
            .AcquireStableAsync(tools, forceRecheck, bounded)
            .ConfigureAwait(false);

        // The volatile probes: what Simulator reports for its devices plus
        // devicectl's device inventory.
        var effectiveDeveloper = tools.Xcode!.EffectiveDeveloperPath;
        var simctlPath = Path.Combine(effectiveDeveloper, "usr", "bin", "simctl");
        var devices = await this.RunSimctlDevicesAsync(simctlPath, effectiveDeveloper, bounded).ConfigureAwait(false);
        var devicectlPath = Path.Combine(effectiveDeveloper, "usr", "bin", "devicectl");
        var deviceControl = await this.RunParsedAsync(
            devicectlPath,
            ["list", "devices"],
            AppleEnvironment(effectiveDeveloper),
            MobileProbeParsers.ParseDevicectlDevices,
            bounded,
            MobileProbeCategory.ToolInventory).ConfigureAwait(false);
        var volatileResults = new MobileVolatileProbeResults(devices, deviceControl);

        return CheckManagedHealth(new MobileProbeSnapshot(
            tools,
            systemSelection,
            stableInventory,
            volatileResults,
            fullFingerprint,
            FingerprintIdOf(fullFingerprint),
            reusedCache,
            environmentChanged));
    }

    /// <summary>
    /// Applies the app-level private .NET policy above the pure probe parsers.
    /// An explicit local root remains authoritative for tests and explicit hosts;
    /// otherwise the current managed installation must be complete and selected.
    /// </summary>
    private MobileProbeSnapshot CheckManagedHealth(MobileProbeSnapshot snapshot)
    {
        // The check applies only when no explicit root is set and the resolved .NET root is the
        // managed one. A missing health callback counts as healthy.
        if (StudioDotnetRoot is null
            && ManagedDotnetRoot?.Invoke() is { } managedRoot
            && snapshot.Tools.Dotnet.DotnetRoot == managedRoot
            && !(ManagedInstallationHealthy?.Invoke() ?? true))
        {
            // The suffix gives an unhealthy managed install its own fingerprint and id. A snapshot
            // taken before a repair and one taken after it never share an id.
            var failedFingerprint = snapshot.Fingerprint + "/managed-incomplete";
            return snapshot with
            {
                Stable = snapshot.Stable with
                {
                    Dotnet = MobileProbeOutcome<MobileDotnetEvidence>.Failed(
                        null, "mob.dotnet.managed.repair",
                        "The selected managed installation is incomplete or changed.")
                },
                Fingerprint = failedFingerprint,
                FingerprintId = FingerprintIdOf(failedFingerprint)
            };
        }
        return snapshot;
    }

    private static bool AppleToolsUsable(MobileResolvedTools tools)
    {
        var layout = tools.Xcode;
        if (layout is null)
        {
            return false;
        }
        var effective = layout.EffectiveDeveloperPath;
        return effective is not null
            && !effective.StartsWith("/Library/Developer/CommandLineTools", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the machine-wide xcode-select selection. It is skipped on hosts
    /// other than macOS on Arm64 or x64.
    /// </summary>
    private async Task<MobileProbeOutcome<string>> ProbeSystemXcodeSelectionAsync(CancellationToken ct)
    {
        // Both the operating system and the architecture must match. For example, osx on arm64 is
        // probed, while osx on an unlisted architecture is reported as NotRun.
        var unsupported = _environment.OperatingSystem != "osx"
            || _environment.Architecture is not ("arm64" or "x64");
        if (unsupported)
        {
            return MobileProbeOutcome<string>.NotRun(
                "xcode-select is not probed on this host.");
        }

        var result = await _runner.RunAsync(new MobileProbeProcessRequest(
            "/usr/bin/xcode-select",
            ["-p"],
            EmptyEnvironment,
            MobileProbeCategory.FastEnvironment), ct).ConfigureAwait(false);

        if (result.TimedOut)
        {
            return MobileProbeOutcome<string>.TimedOut();
        }
        // A start failure does not get its own branch here. It is reported through the exit code
        // and standard error that the runner returns.
        if (result.ExitCode != 0)
        {
            return MobileProbeOutcome<string>.Failed(result.ExitCode, null, result.StandardError.Trim());
        }
        return MobileProbeParsers.ParseXcodeSelectPath(result.StandardOutput);
    }

    private async Task<StableResult> AcquireStableAsync(
        MobileResolvedTools tools,
        bool forceRecheck,
        CancellationToken ct)
    {
        // The forced suffix keeps a forced recheck from joining a normal in-flight run that might
        // answer from the cache. A forced and an unforced probe for the same seed therefore run
        // separately.
        var key = tools.LocalFingerprintSeed + (forceRecheck ? "|forced" : "");
        Task<StableResult> task;
        lock (_gate)
        {
            if (_inFlight.TryGetValue(key, out var existing))
            {
                task = existing;
            }
            else
            {
                // The task is created while the lock is held, so it runs synchronously up to its
                // first await inside the lock. That stretch never touches _gate again, so no
                // nested lock is taken.
                task = this.BuildStableAsync(tools, forceRecheck, ct);
                _inFlight[key] = task;
            }
        }

        try
        {
            // Every caller that shares this task also shares the token of the caller that started
            // it, so one caller's cancellation or whole-evaluation cap can end the run for all
            // callers waiting on the same key.
            return await task.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // Only remove our own entry; a successor may have been registered.
                if (_inFlight.TryGetValue(key, out var current) && ReferenceEquals(current, task))
                {
                    _inFlight.Remove(key);
                }
            }
        }
    }

    private async Task<StableResult> BuildStableAsync(
        MobileResolvedTools tools,
        bool forceRecheck,
        CancellationToken ct)
    {
        // Apple probing needs a usable selection, exactly like the volatile
        // devices probe. Providers that do not answer Apple discovery are
        // judged by their own .NET evidence alone.
        var appleProbes = AppleToolsUsable(tools);
        // Pack and dotnet probes depend only on the provider answering Apple discovery, not on
        // Xcode. A Command Line Tools-only host still gets .NET evidence.
        var dotnetProbes = tools.AppleDiscoveryUnsupportedCode is null;

        var xcodeVersion = appleProbes
            ? await this.RunXcodebuildVersionAsync(tools.Xcode!.EffectiveDeveloperPath, ct).ConfigureAwait(false)
            : MobileStableToolInventory.AllNotRun().XcodeVersion;

        var dotnetInfo = dotnetProbes
            ? await RunDotnetInfoAsync(tools, ct).ConfigureAwait(false)
            : MobileStableToolInventory.AllNotRun().Dotnet;

        // Pack discovery reads the machine files directly and runs on every
        // probe; the verification fingerprint folds its changes in.
        var packs = dotnetProbes
            ? ReadIosPacks(tools)
            : MobileStableToolInventory.AllNotRun().Packs;

        // The verification fingerprint is built from the cheap probes only (xcodebuild -version,
        // dotnet --info, pack files). This lets a cached entry be judged against the current run
        // before the slower showsdks and simctl probes are spent.
        var verification = VerificationFingerprint(tools, xcodeVersion, dotnetInfo, packs);
        CachedInventory? cached = null;
        lock (_gate)
        {
            if (!forceRecheck)
            {
                // A forced recheck leaves cached null. The stable evidence is then re-probed, and
                // EnvironmentChanged is always false for that run because there is nothing to
                // compare against.
                _cache.TryGetValue(tools.LocalFingerprintSeed, out cached);
            }
        }

        // Reuse the seven-day cache when the local seed is unchanged AND the
        // Apple/.NET verification fingerprint still matches — changed SDK, runtime,
        // workload or pack evidence invalidates even before the seven-day expiry.
        if (cached is not null
            && string.Equals(cached.VerificationFingerprint, verification, StringComparison.Ordinal)
            && this._timeProvider.GetUtcNow() - cached.CapturedUtc < CacheLifetime)
        {
            // A reused entry reports EnvironmentChanged as false. Only a fresh capture that
            // replaces an existing entry with a different full fingerprint reports a change.
            return new StableResult(cached.Inventory, cached.FullFingerprint, true, false);
        }

        var showsdks = appleProbes
            ? await this.RunShowSdksAsync(tools.Xcode!.EffectiveDeveloperPath, ct).ConfigureAwait(false)
            : MobileStableToolInventory.AllNotRun().Sdks;
        var runtimes = appleProbes
            ? await this.RunSimctlListAsync(
                tools.Xcode!.EffectiveDeveloperPath,
                ["runtimes"],
                MobileProbeParsers.ParseSimctlRuntimes,
                ct).ConfigureAwait(false)
            : MobileStableToolInventory.AllNotRun().Runtimes;
        var devicesTypes = appleProbes
            ? await this.RunSimctlListAsync(
                tools.Xcode!.EffectiveDeveloperPath,
                ["devicetypes", "--json"],
                MobileProbeParsers.ParseSimctlDeviceTypes,
                ct).ConfigureAwait(false)
            : MobileStableToolInventory.AllNotRun().DeviceTypes;

        var inventory = new MobileStableToolInventory(
            xcodeVersion, showsdks, runtimes, devicesTypes, dotnetInfo, packs);
        var fullFingerprint = FullFingerprint(tools, inventory);
        var captured = new CachedInventory(inventory, verification, fullFingerprint, this._timeProvider.GetUtcNow());

        var slowProbesSettled =
            (showsdks.IsEvidence || showsdks.Status == MobileProbeStatus.NotRun)
            && (runtimes.IsEvidence || runtimes.Status == MobileProbeStatus.NotRun)
            && (devicesTypes.IsEvidence || devicesTypes.Status == MobileProbeStatus.NotRun);
        lock (_gate)
        {
            // A capture whose showsdks or simctl probes did not produce evidence is not stored,
            // because the verification fingerprint cannot see them; the next probe retries them.
            // Other captures overwrite the entry and sit in the cache for up to seven days,
            // until their verification fingerprint stops matching.
            if (slowProbesSettled)
            {
                _cache[tools.LocalFingerprintSeed] = captured;
            }
        }

        return new StableResult(
            inventory,
            fullFingerprint,
            false,
            cached is not null && !string.Equals(cached.FullFingerprint, fullFingerprint, StringComparison.Ordinal));
    }

    private async Task<MobileProbeOutcome<MobileXcodeVersionEvidence>> RunXcodebuildVersionAsync(
        string developerPath, CancellationToken ct)
    {
        var path = Path.Combine(developerPath, "usr", "bin", "xcodebuild");
        return await this.RunAppleAsync(path, ["-version"], developerPath,
            MobileProbeParsers.ParseXcodebuildVersion, ct).ConfigureAwait(false);
    }

    private async Task<MobileProbeOutcome<MobileSdkInventoryEvidence>> RunShowSdksAsync(
        string developerPath, CancellationToken ct)
    {
        var path = Path.Combine(developerPath, "usr", "bin", "xcodebuild");
        return await this.RunAppleAsync(path, ["-showsdks"], developerPath,
            MobileProbeParsers.ParseShowSdks, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs <c>simctl list devices --json</c> and parses it into the simulator
    /// device inventory.
    /// </summary>
    private async Task<MobileProbeOutcome<MobileSimulatorDeviceInventory>> RunSimctlDevicesAsync(
        string simctlPath, string developerPath, CancellationToken ct)
    {
        return await this.RunParsedAsync(
            simctlPath,
            ["list", "devices", "--json"],
            AppleEnvironment(developerPath),
            MobileProbeParsers.ParseSimctlDevicesJson,
            ct,
            MobileProbeCategory.ToolInventory).ConfigureAwait(false);
    }

    /// <summary>
    /// Probes the volatile per-device evidence for the physical devices in the
    /// snapshot's device inventory: the detailed device properties, the lock
    /// state of every connected, non-simulated one, and the signing inventory.
    /// Returns empty results with a NotRun signing inventory when there is no
    /// full Xcode selection or no usable device inventory, so callers can attach
    /// it wholesale without a separate null case.
    /// </summary>
    internal async Task<MobileDeviceProbeResults> ProbeDeviceTargetsAsync(
        MobileProbeSnapshot snapshot,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var details = new Dictionary<string, MobileProbeOutcome<MobileDeviceDetailEvidence>>(StringComparer.Ordinal);
        var lockStates = new Dictionary<string, MobileProbeOutcome<MobileDeviceLockEvidence>>(StringComparer.Ordinal);

        if (snapshot.Tools.AppleDiscoveryUnsupportedCode is not null
            || !AppleToolsUsable(snapshot.Tools)
            || !snapshot.Volatile.Devices.IsEvidence)
        {
            // Without a full selected Xcode or a usable device inventory there
            // is nothing to drive the detail reads with.
            return new MobileDeviceProbeResults(
                details,
                lockStates,
                MobileProbeOutcome<MobileSigningInventory>.NotRun(
                    "Device detail is not probed without a full Xcode selection and a device inventory."));
        }

        var developerPath = snapshot.Tools.Xcode!.EffectiveDeveloperPath;
        var devicectlPath = Path.Combine(developerPath, "usr", "bin", "devicectl");
        foreach (var device in snapshot.Volatile.Devices.Value.PhysicalDevices)
        {
            var detail = await this.RunDevicectlJsonAsync(
                devicectlPath,
                ["device", "info", "details", "--device", device.Udid, "--json-output", "-"],
                developerPath,
                MobileTargetParsers.ParseDevicectlDetails,
                ct).ConfigureAwait(false);
            details[device.Udid] = detail;

            // The lock state is read only for a connected, non-simulated device.
            if (detail is { IsEvidence: true, Value.ConnectionState: "connected", Value.IsSimulated: false })
            {
                lockStates[device.Udid] = await this.RunDevicectlJsonAsync(
                    devicectlPath,
                    ["device", "info", "lockState", "--device", device.Udid, "--json-output", "-"],
                    developerPath,
                    MobileTargetParsers.ParseDevicectlLockState,
                    ct).ConfigureAwait(false);
            }
        }

        var signing = await this.ProbeSigningInventoryAsync(ct).ConfigureAwait(false);
        return new MobileDeviceProbeResults(details, lockStates, signing);
    }

    /// <summary>
    /// Reads the signing identity set and this account's provisioning profiles,
    /// folding both into one bounded inventory. A profile that will not decode
    /// is simply absent from the inventory.
    /// </summary>
    internal async Task<MobileProbeOutcome<MobileSigningInventory>> ProbeSigningInventoryAsync(
        CancellationToken ct = default)
    {
        if (_environment.OperatingSystem != "osx")
        {
            return MobileProbeOutcome<MobileSigningInventory>.NotRun(
                "The signing inventory is only probed on macOS.");
        }

        var identities = await this.RunParsedAsync(
            "/usr/bin/security",
            ["find-identity", "-v", "-p", "codesigning"],
            EmptyEnvironment,
            MobileTargetParsers.ParseSecurityFindIdentity,
            ct,
            MobileProbeCategory.SigningInventory).ConfigureAwait(false);
        // Without an identity list the whole inventory fails, and profiles are not read. The
        // identity outcome is passed through unchanged.
        if (!identities.IsEvidence)
        {
            return identities;
        }

        var profiles = new List<MobileProvisioningProfileEvidence>();
        foreach (var directory in ProvisioningProfileDirectories())
        {
            foreach (var entry in _environment.ListDirectoryEntries(directory))
            {
                if (!entry.EndsWith(".mobileprovision", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var profilePath = Path.Combine(directory, entry);
                var parsed = await this.RunParsedAsync(
                    "/usr/bin/security",
                    ["cms", "-D", "-i", profilePath],
                    EmptyEnvironment,
                    text => MobileTargetParsers.ParseProvisioningProfile(text, entry),
                    ct,
                    MobileProbeCategory.SigningInventory).ConfigureAwait(false);
                // A profile that fails to decode or parse is dropped without a trace. Only usable
                // profiles reach the inventory.
                if (parsed.IsEvidence)
                {
                    profiles.Add(parsed.Value);
                }
            }
        }
        return MobileProbeOutcome<MobileSigningInventory>.Ok(new MobileSigningInventory(
            identities.Value.Identities,
            profiles));
    }

    /// <summary>
    /// The two provisioning profile directories under HOME. Empty when there is
    /// no HOME to resolve them under.
    /// </summary>
    private IEnumerable<string> ProvisioningProfileDirectories()
    {
        // Profiles are looked up only under HOME. With no HOME, the inventory holds identities and
        // an empty profile list.
        var home = _environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrEmpty(home))
        {
            yield break;
        }
        yield return Path.Combine(home, "Library", "Developer", "Xcode", "UserData", "Provisioning Profiles");
        yield return Path.Combine(home, "Library", "MobileDevice", "Provisioning Profiles");
    }

    private async Task<MobileProbeOutcome<T>> RunDevicectlJsonAsync<T>(
        string devicectl,
        IReadOnlyList<string> arguments,
        string developerPath,
        Func<string, MobileProbeOutcome<T>> parse,
        CancellationToken ct)
    {
        var result = await _runner.RunAsync(new MobileProbeProcessRequest(
            devicectl,
            arguments,
            AppleEnvironment(developerPath),
            MobileProbeCategory.DeviceDetail), ct).ConfigureAwait(false);

        if (result.TimedOut)
        {
            return MobileProbeOutcome<T>.TimedOut();
        }
        if (result.FailedToStart)
        {
            return MobileProbeOutcome<T>.Failed(null, "mob.probe.evidence.missing",
                "The tool could not be started: " + result.FailureMessage);
        }
        var outcome = parse(result.StandardOutput);
        // A Malformed result with a zero exit is returned as Malformed. Parsed output from a
        // non-zero exit is returned as the parser gave it.
        if (outcome.Status == MobileProbeStatus.Malformed && result.ExitCode != 0)
        {
            // devicectl fails through its exit status and human text rather than
            // through its JSON, so a non-zero exit with an unreadable document is
            // classified from that text instead.
            var text = (result.StandardError + "\n" + result.StandardOutput).Trim();
            return MobileProbeOutcome<T>.Failed(
                result.ExitCode, MobileProbeParsers.ClassifyAppleToolFailure(text), text);
        }
        return outcome;
    }

    private async Task<MobileProbeOutcome<TResult>> RunSimctlListAsync<TResult>(
        string developerPath,
        IReadOnlyList<string> listKind,
        Func<string, MobileProbeOutcome<TResult>> parse,
        CancellationToken ct)
    {
        var path = Path.Combine(developerPath, "usr", "bin", "simctl");
        string[] arguments = ["list", .. listKind];
        return await this.RunParsedAsync(path, arguments, AppleEnvironment(developerPath), parse, ct, MobileProbeCategory.ToolInventory)
            .ConfigureAwait(false);
    }

    private async Task<MobileProbeOutcome<MobileDotnetEvidence>> RunDotnetInfoAsync(
        MobileResolvedTools tools, CancellationToken ct)
    {
        var executable = tools.Dotnet.PreferredExecutablePath;
        if (executable is null)
        {
            return MobileProbeOutcome<MobileDotnetEvidence>.NotRun("No .NET executable was resolvable.");
        }

        // DOTNET_CLI_UI_LANGUAGE=en-US keeps the report English-keyed on a
        // non-English host.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DOTNET_CLI_UI_LANGUAGE"] = "en-US"
        };
        if (tools.Dotnet.DotnetRoot is { } root)
        {
            environment["DOTNET_ROOT"] = root;
        }

        return await this.RunParsedAsync(
            executable,
            ["--info"],
            environment,
            MobileProbeParsers.ParseDotnetInfo,
            ct,
            MobileProbeCategory.ToolInventory).ConfigureAwait(false);
    }

    private MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>> ReadIosPacks(MobileResolvedTools tools)
    {
        var root = tools.Dotnet.DotnetRoot;
        if (root is null)
        {
            return MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>>.NotRun(
                "No .NET root was resolvable for pack discovery.");
        }

        var packsRoot = Path.Combine(root, "packs");
        var byVersion = new List<MobileIosPackEvidence>();
        foreach (var packEntry in _environment.ListDirectoryEntries(packsRoot))
        {
            if (!packEntry.StartsWith("Microsoft.iOS.Sdk", StringComparison.Ordinal))
            {
                continue;
            }
            var packDirectory = Path.Combine(packsRoot, packEntry);
            foreach (var versionEntry in _environment.ListDirectoryEntries(packDirectory))
            {
                var props = Path.Combine(
                    packDirectory, versionEntry, "targets", "Microsoft.iOS.Sdk.Versions.props");
                // A missing props file is still passed to the parser, which decides the entry's
                // evidence from the empty read.
                byVersion.Add(MobileProbeParsers.ParsePackVersionsProps(
                    _environment.TryReadAllTextFile(props), packEntry, versionEntry));
            }
        }
        // The versions are sorted ordinally as strings, not numerically. For example, "10.0" sorts
        // before "9.0". The order only needs to be stable so the pack part of the fingerprint is
        // repeatable.
        byVersion.Sort(static (left, right) => string.Compare(left.Version, right.Version, StringComparison.Ordinal));
        return MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>>.Ok(byVersion);
    }

    private async Task<MobileProbeOutcome<T>> RunAppleAsync<T>(
        string fileName,
        IReadOnlyList<string> arguments,
        string developerPath,
        Func<string, MobileProbeOutcome<T>> parse,
        CancellationToken ct)
    {
        return await this.RunParsedAsync(fileName, arguments, AppleEnvironment(developerPath), parse, ct, MobileProbeCategory.ToolInventory).ConfigureAwait(false);
    }

    private async Task<MobileProbeOutcome<T>> RunParsedAsync<T>(
        string fileName,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        Func<string, MobileProbeOutcome<T>> parse,
        CancellationToken ct,
        MobileProbeCategory category = MobileProbeCategory.ToolInventory)
    {
        var result = await _runner.RunAsync(new MobileProbeProcessRequest(
            fileName, arguments, environment, category), ct).ConfigureAwait(false);

        if (result.TimedOut)
        {
            return MobileProbeOutcome<T>.TimedOut();
        }
        if (result.FailedToStart)
        {
            return MobileProbeOutcome<T>.Failed(null, "mob.probe.evidence.missing",
                "The tool could not be started: " + result.FailureMessage);
        }
        // Unlike the devicectl path, any non-zero exit here counts as a failure before the output
        // is parsed, even if standard output holds a readable document.
        if (result.ExitCode != 0)
        {
            var all = (result.StandardError + "\n" + result.StandardOutput).Trim();
            var code = MobileProbeParsers.ClassifyAppleToolFailure(all);
            return MobileProbeOutcome<T>.Failed(result.ExitCode, code, all);
        }
        return parse(result.StandardOutput);
    }

    private IReadOnlyDictionary<string, string> AppleEnvironment(string developerPath)
        => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DEVELOPER_DIR"] = developerPath
        };

    private string VerificationFingerprint(
        MobileResolvedTools tools,
        MobileProbeOutcome<MobileXcodeVersionEvidence> xcodeVersion,
        MobileProbeOutcome<MobileDotnetEvidence> dotnet,
        MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>> packs)
    {
        var builder = new StringBuilder(256);
        builder.Append(tools.LocalFingerprintSeed);
        AppendAppleIdentity(builder, xcodeVersion);
        AppendDotnetIdentity(builder, dotnet);
        AppendPackIdentity(builder, packs);
        return builder.ToString();
    }

    private string FullFingerprint(MobileResolvedTools tools, MobileStableToolInventory inventory)
    {
        var builder = new StringBuilder(256);
        builder.Append(tools.LocalFingerprintSeed);
        AppendAppleIdentity(builder, inventory.XcodeVersion);
        builder.Append("|sdk=");
        if (inventory.Sdks.IsEvidence)
        {
            builder.Append(inventory.Sdks.Value.DeviceSdk ?? "none")
                .Append('/')
                .Append(inventory.Sdks.Value.SimulatorSdk ?? "none");
        }
        else
        {
            builder.Append("unknown");
        }
        AppendDotnetIdentity(builder, inventory.Dotnet);
        AppendPackIdentity(builder, inventory.Packs);
        // The assets segment is always empty, but it is still part of the fingerprint and its id.
        builder.Append("|assets=");
        return builder.ToString();
    }

    private static void AppendAppleIdentity(
        StringBuilder builder, MobileProbeOutcome<MobileXcodeVersionEvidence> xcode)
    {
        builder.Append("|xcode=");
        if (xcode.IsEvidence)
        {
            builder.Append(xcode.Value.Version).Append('/').Append(xcode.Value.Build);
            return;
        }
        // When there is no evidence, the fingerprint records the status name, for example
        // "timedout". Changing the status therefore also changes the fingerprint.
        builder.Append(xcode.Status.ToString().ToLowerInvariant());
    }

    private static void AppendDotnetIdentity(
        StringBuilder builder, MobileProbeOutcome<MobileDotnetEvidence> dotnet)
    {
        builder.Append("|dotnet=");
        if (dotnet.IsEvidence)
        {
            builder.Append(dotnet.Value.SdkVersion)
                .Append('/')
                .Append(dotnet.Value.CommitHash)
                .Append('/')
                .Append(dotnet.Value.WorkloadVersion ?? "none");
            return;
        }
        builder.Append(dotnet.Status.ToString().ToLowerInvariant());
    }

    private static void AppendPackIdentity(
        StringBuilder builder, MobileProbeOutcome<IReadOnlyList<MobileIosPackEvidence>> packs)
    {
        builder.Append("|packs=");
        if (packs.IsEvidence)
        {
            var entries = packs.Value.Select(pack =>
                $"{pack.Family}:{pack.Version}:{pack.RecommendedXcodeVersion}:{(pack.IsPreviewRelease ? "preview" : "stable")}");
            builder.Append(string.Join(",", entries));
            return;
        }
        builder.Append(packs.Status.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// The id is the first 16 hex characters of SHA-256 over the UTF-8 fingerprint, in lowercase.
    /// That is 64 bits of the digest.
    /// </summary>
    internal static string FingerprintIdOf(string fingerprint)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).Substring(0, 16).ToLowerInvariant();

    /// <summary>
    /// One stable-evidence capture. It is reused only while its verification
    /// fingerprint still matches the current run and it is within the seven-day
    /// lifetime, so both environment drift and age invalidate.
    /// </summary>
    private sealed record CachedInventory(
        MobileStableToolInventory Inventory,
        string VerificationFingerprint,
        string FullFingerprint,
        DateTimeOffset CapturedUtc);

    /// <summary>
    /// The answer of one evaluation's stable-evidence acquisition, shared with
    /// every concurrent caller that deduplicated onto the same in-flight run.
    /// </summary>
    private sealed record StableResult(
        MobileStableToolInventory Inventory,
        string FullFingerprint,
        bool ReusedCache,
        bool EnvironmentChanged);
}
