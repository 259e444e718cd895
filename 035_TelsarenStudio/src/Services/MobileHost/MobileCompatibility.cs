/*
 * Keeps the one active mobile compatibility manifest. It starts from a signed baseline embedded in
 * the assembly and moves forward only to verified, applicable revisions with a higher revision
 * number. The constructor loads the baseline, then adopts a newer applicable disk snapshot.
 * Fetched bytes come through RefreshAsync into TryApplyFetchedRevision. Each candidate must pass
 * VerifySnapshot (signature length, schema parse, Ed25519 over canonical bytes) and
 * CheckApplicability (Studio version bounds, installed native assets) before it replaces the
 * in-memory manifest and the disk snapshot. UpgradeRequirement separately turns a combination and
 * a capture into an upgrade message or null.
 */
namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Owns the current signed compatibility metadata revision and its replay-safe
/// disk snapshot. Shipped metadata is an initial baseline only: a strictly
/// newer revision (after identity, schema and signature checks) replaces it.
/// </summary>
internal sealed class MobileCompatibilityCatalogue
{
    /// <summary>Signed shipped baseline identity (RFC section 5.4).</summary>
    internal const string BaselineResourceName =
        "Telsaren.Studio.Core.Services.MobileHost.MobileCompatibilityBaseline.json";
    internal const string BaselineSignatureResourceName =
        "Telsaren.Studio.Core.Services.MobileHost.MobileCompatibilityBaseline.json.sig";

    /// <summary>
    /// Key used for fetched revisions when the constructor gets no override; the embedded baseline
    /// is always checked against this constant.
    /// </summary>
    private const string VerificationKeyHex =
        "5527b8bd4cfe7f93a9a98872159f88668ad5cba2cc9b46333cbd9551fc0d0188";

    private readonly MobileCompatibilitySnapshotStore _store;
    private readonly string _studioVersion;
    private readonly byte[] _verificationKey;
    /// <summary>
    /// Called on every applicability check and capture rather than cached, so assets installed
    /// after construction are seen.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _presentAssetIds;
    private readonly object _gate = new();
    /// <summary>
    /// _current, _usingBaseline and _lastRefreshUtc change together, only in the constructor or
    /// while _gate is held, so readers never pair one revision with another's flag or time.
    /// </summary>
    private MobileCompatibilityManifest _current;
    private bool _usingBaseline;
    private DateTimeOffset? _lastRefreshUtc;

    internal MobileCompatibilityCatalogue(
        string? directory = null,
        string? studioVersion = null,
        string? verificationKeyHex = null,
        Func<IReadOnlyCollection<string>>? presentAssetIds = null)
    {
        _studioVersion = studioVersion ?? StudioBuildInfo.Version;
        _verificationKey = Ed25519.ParsePublicKeyHex(
            verificationKeyHex ?? VerificationKeyHex);
        _presentAssetIds = presentAssetIds ?? MobileNativeRuntimeAssets.InstalledIdentities;
        // The store gets the same verification that fetched revisions pass, keyed by
        // _verificationKey.
        _store = new MobileCompatibilitySnapshotStore(
            directory ?? StudioPaths.MobileHostDirectory,
            VerifyUpdateSnapshot);
        // With no valid baseline there is nothing to fall back to, so construction fails instead
        // of running without a manifest.
        _current = LoadBaseline() ?? throw new InvalidOperationException(
            "The bundled Mobile compatibility baseline is missing or invalid; repair the Studio installation.");
        _usingBaseline = true;
        // The signed previous-revision snapshot survives restarts; it never
        // bypasses strict monotonicity or applicability checks.
        LoadDiskSnapshot();
    }

    /// <summary>
    /// Each accessor takes _gate, so it reads a state fully left by the last completed apply.
    /// </summary>
    internal long CurrentRevision
    {
        get
        {
            lock (_gate)
            {
                return _current.Revision;
            }
        }
    }

    internal bool UsingBundledBaseline
    {
        get
        {
            lock (_gate)
            {
                return _usingBaseline;
            }
        }
    }

    internal DateTimeOffset? LastRefreshUtc
    {
        get
        {
            lock (_gate)
            {
                return _lastRefreshUtc;
            }
        }
    }

    /// <summary>Immutable capture of one complete signed revision plus its
    /// metadata/native-asset mode (RFC sections 5.3 and 6.2).</summary>
    internal MobileManifestRevisionCapture Capture()
    {
        lock (_gate)
        {
            // Asset identities are deduplicated ordinally and wrapped read-only; the capture
            // records its own time next to the last refresh time.
            return new MobileManifestRevisionCapture(
                _current,
                _usingBaseline,
                DateTimeOffset.UtcNow,
                _lastRefreshUtc,
                Array.AsReadOnly(_presentAssetIds().Distinct(StringComparer.Ordinal).ToArray()));
        }
    }

    /// <summary>
    /// Verifies signature then schema and applies strictly increasing
    /// revisions (section 5.4): equal/lower revisions are rejected, and a
    /// revision inapplicable to this Studio version or installed native asset
    /// set leaves the verified snapshot unchanged. Fail closed on any error.
    /// </summary>
    internal MobileManifestRefreshResult TryApplyFetchedRevision(
        byte[] document,
        byte[] signature,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(signature);
        ct.ThrowIfCancellationRequested();
        // Size checks run before parsing or cryptography, so wrong-length signatures and oversized
        // documents are refused cheaply.
        if (signature.Length != Ed25519.SignatureLength ||
            document.Length > MobileCompatibilityManifest.MaximumDocumentBytes)
        {
            return MobileManifestRefreshResult.Failure(
                "mob.manifest.invalid",
                "The compatibility document or signature has an invalid size.");
        }

        // The copy keeps a caller's later changes to its array out of what is verified and then
        // written.
        signature = signature.ToArray();
        // Verification runs outside the lock; only the revision comparison, disk write and state
        // update are serialized.
        var candidate = VerifyUpdateSnapshot(document, signature);
        if (candidate is null)
        {
            return MobileManifestRefreshResult.Failure(
                "mob.manifest.invalid",
                "The compatibility revision failed schema or signature verification; the verified snapshot is retained.");
        }

        lock (_gate)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // Under the store lease the disk snapshot is re-read, since it can be newer than
                // _current; if applicable it is adopted before comparing.
                using var utilityLease = _store.AcquireLease();
                var diskSnapshot = _store.Read();
                if (diskSnapshot is not null
                    && diskSnapshot.Manifest.Revision > _current.Revision
                    && CheckApplicability(diskSnapshot.Manifest.AppliesTo).Applies)
                {
                    Adopt(diskSnapshot);
                }

                // The disk revision counts even when it was not adopted. Example: current 7, disk
                // 9 but inapplicable, candidate 8 gives floor 9, so 8 is rejected as replayed;
                // candidate 10 goes on to the applicability check.
                var floor = Math.Max(_current.Revision, diskSnapshot?.Manifest.Revision ?? 0);
                if (candidate.Revision <= floor)
                {
                    return MobileManifestRefreshResult.Failure(
                        "mob.manifest.replayed",
                        $"Revision {candidate.Revision} is not newer than the verified revision {floor}; the verified snapshot is retained.");
                }

                var applicability = CheckApplicability(candidate.AppliesTo);
                if (!applicability.Applies)
                {
                    return MobileManifestRefreshResult.Failure(
                        "mob.manifest.inapplicable",
                        applicability.Reason);
                }

                // The disk write comes first; if it throws a caught exception, _current stays on
                // the previous revision.
                _store.Write(candidate.ToCanonicalBytes(), signature, ct);
                _current = candidate;
                _usingBaseline = false;
                _lastRefreshUtc = DateTimeOffset.UtcNow;
                return new MobileManifestRefreshResult(
                    true,
                    null,
                    $"Compatibility revision {candidate.Revision} was applied.",
                    candidate);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only storage and data errors become a result here; other exceptions propagate.
                return MobileManifestRefreshResult.Failure(
                    "mob.manifest.refresh.failed",
                    "Studio could not store the verified compatibility revision locally; the verified snapshot is retained.");
            }
        }
    }

    /// <summary>
    /// Fetches a signed revision through the refresh client (explicit only) and
    /// applies it. Network failure retains the last verified snapshot.
    /// </summary>
    internal async Task<MobileManifestRefreshResult> RefreshAsync(
        Func<CancellationToken, Task<(byte[] Document, byte[] Signature)?>> fetch,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        (byte[] Document, byte[] Signature)? fetched;
        try
        {
            fetched = await fetch(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation through ct is rethrown; a cancellation raised by the fetch while
            // ct is not cancelled falls to the next catch and becomes an ordinary failure.
            throw;
        }
        catch (Exception)
        {
            return MobileManifestRefreshResult.Failure(
                "mob.manifest.refresh.failed",
                "The compatibility metadata refresh failed; the verified snapshot is retained for offline use.");
        }

        // A null fetch result is treated like a failed fetch and leaves the current revision
        // alone.
        if (!fetched.HasValue)
        {
            return MobileManifestRefreshResult.Failure(
                "mob.manifest.refresh.failed",
                "No compatibility metadata was available; the verified snapshot is retained for offline use.");
        }
        var (document, signature) = fetched.Value;
        ct.ThrowIfCancellationRequested();
        return TryApplyFetchedRevision(document, signature, ct);
    }

    /// <summary>
    /// An empty StudioMin or StudioMax means no bound on that side, and an empty AssetIds list
    /// skips the asset test. Example: Studio 2.3.0 fails StudioMin 2.4.0 and passes StudioMax
    /// 2.3.0, since equal versions compare as 0.
    /// </summary>
    private (bool Applies, string Reason) CheckApplicability(
        MobileManifestApplicability appliesTo)
    {
        if (appliesTo.StudioMin.Length > 0
            && Version.Parse(_studioVersion).CompareTo(Version.Parse(appliesTo.StudioMin)) < 0)
        {
            return (false,
                $"This metadata revision requires Studio {appliesTo.StudioMin} or newer; update Studio to use it.");
        }
        if (appliesTo.StudioMax.Length > 0
            && Version.Parse(_studioVersion).CompareTo(Version.Parse(appliesTo.StudioMax)) > 0)
        {
            return (false,
                $"This metadata revision supports Studio up to {appliesTo.StudioMax}; update Studio to use it.");
        }

        if (appliesTo.AssetIds.Count > 0)
        {
            var present = _presentAssetIds();
            // Only the first required asset missing from the installed set (ordinal match) is
            // named.
            var missing = appliesTo.AssetIds.FirstOrDefault(
                asset => !present.Contains(asset, StringComparer.Ordinal));
            if (missing is not null)
            {
                return (false,
                    $"This metadata revision requires the native build asset '{missing}', which is not installed; the snapshot is unchanged.");
            }
        }

        return (true, "");
    }

    /// <summary>
    /// Returns null if either embedded resource is absent, which the constructor turns into an
    /// exception; the built-in key is used here, not the constructor's override.
    /// </summary>
    private MobileCompatibilityManifest? LoadBaseline()
    {
        var assembly = typeof(MobileCompatibilityCatalogue).Assembly;
        using var document = assembly.GetManifestResourceStream(BaselineResourceName);
        using var signature = assembly.GetManifestResourceStream(BaselineSignatureResourceName);
        if (document is null || signature is null)
        {
            return null;
        }
        using var documentReader = new BinaryReader(document);
        using var signatureReader = new BinaryReader(signature);
        return VerifySnapshot(
            documentReader.ReadBytes((int)document.Length),
            signatureReader.ReadBytes((int)signature.Length),
            Ed25519.ParsePublicKeyHex(VerificationKeyHex));
    }

    /// <summary>
    /// Adopts the disk snapshot only if its revision is above the baseline's and it applies to this
    /// Studio and asset set.
    /// </summary>
    private void LoadDiskSnapshot()
    {
        var snapshot = _store.Read();
        if (snapshot is not null
            && snapshot.Manifest.Revision > _current.Revision
            && CheckApplicability(snapshot.Manifest.AppliesTo).Applies)
        {
            Adopt(snapshot);
        }
    }

    /// <summary>
    /// The refresh time comes from when the snapshot was written, so after a restart LastRefreshUtc
    /// still reports that refresh.
    /// </summary>
    private void Adopt(MobileCompatibilitySnapshotStore.Snapshot snapshot)
    {
        _current = snapshot.Manifest;
        _usingBaseline = false;
        _lastRefreshUtc = snapshot.WrittenAtUtc;
    }

    private MobileCompatibilityManifest? VerifyUpdateSnapshot(byte[] document, byte[] signature) =>
        VerifySnapshot(document, signature, _verificationKey);

    /// <summary>
    /// Returns null for a wrong-length signature, an unparseable document or a failed signature.
    /// The signature is checked against the re-serialized canonical bytes, not the raw input, so
    /// member order or whitespace in the fetched document does not change the outcome.
    /// </summary>
    private static MobileCompatibilityManifest? VerifySnapshot(
        byte[] document,
        byte[] signature,
        byte[] key)
    {
        if (signature.Length != Ed25519.SignatureLength
            || !MobileCompatibilityManifest.TryParse(document, out var manifest, out _))
        {
            return null;
        }
        if (!Ed25519.Verify(key, manifest!.ToCanonicalBytes(), signature))
        {
            return null;
        }
        return manifest;
    }
}

internal static class MobileCompatibilityImplementation
{
    /// <summary>
    /// The Avalonia version must equal the current asset contract's. Then the contract's asset and
    /// every StudioAssets entry must appear among the capture's present identities. A version
    /// mismatch is reported before missing assets, and null means the combination can run.
    /// </summary>
    internal static string? UpgradeRequirement(
        MobileCompatibilityCombination combination,
        MobileManifestRevisionCapture capture) =>
        combination.Avalonia != MobileNativeAssetContract.Current.AvaloniaVersion
            ? "This combination requires a different Studio runtime. Update or repair Studio before using it."
            : !capture.PresentAssetIds.Contains(
                MobileNativeAssetContract.Current.AssetId,
                StringComparer.Ordinal)
            || combination.StudioAssets.Any(
                asset => !capture.PresentAssetIds.Contains(asset, StringComparer.Ordinal))
                ? "This combination requires native build assets that are not installed. Update or repair Studio, then recheck Mobile Setup."
                : null;
}
