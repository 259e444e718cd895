/*
 * Prepares the App Store listing and screenshots for one captured version and build, submits that
 * version for App Review, and releases an approved version held for manual release. PublishAsync
 * drives a resumable receipt: under the project's signing lock and the review store lease, it
 * loads the single pending operation and advances it through ordered phases from version creation
 * through listing upload, screenshots, draft creation, version association and submission. Before
 * each Apple mutation it saves a started marker or UnknownOutcome flag, and clears it on success
 * or on a definite refusal. A marker found on resume stops the run rather than resending a request
 * Apple may already have accepted. ReleaseNowAsync follows the same marker pattern with a release
 * receipt, and SaveDemoAsync and Demo keep the review demo login in the secrets store under a
 * reference held by the review store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;
using SkiaSharp;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>App Store review preparation and release for an exact, approved build.</summary>
internal sealed class MobileReviewService
{
    private IMobileAppleReviewApi _api; private IMobileAppleStoreAssetsApi _assets;
    private IMobilePublishingSecrets _secrets; private MobilePublishingConnectionStore _connections;
    private MobileReviewStore _store;
    /// <summary>
    /// Injectable platform check and wait function; the defaults are OperatingSystem.IsMacOS and
    /// Task.Delay, and the wait is used only between screenshot state polls.
    /// </summary>
    private readonly Func<bool> _isMacOS;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    public MobileReviewService(IMobileAppleReviewApi api, IMobileAppleStoreAssetsApi assets, IMobilePublishingSecrets secrets,
        MobilePublishingConnectionStore connections, MobileReviewStore store, Func<bool>? isMacOS = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api; _assets = assets; _secrets = secrets; _connections = connections; _store = store;
        _isMacOS = isMacOS ?? OperatingSystem.IsMacOS; _delay = delay ?? Task.Delay;
    }
    /// <summary>
    /// Runs before any Apple call: it requires macOS, requires that the connection saved for the
    /// project has the same fingerprint as the one the caller captured, and requires that the API
    /// key can be read. A connection re-saved for another app or team after Publish opened
    /// therefore fails here instead of reaching Apple.
    /// </summary>
    private async Task<MobileAppleCredentials> Credentials(MobilePublishingConnection connection, CancellationToken ct)
    {
        if (!_isMacOS()) throw new MobilePublishingException("App Store preparation and submission require a configured Mac.", false);
        var current = _connections.Load(connection.Project);
        if (current is null || MobilePublishingSetupStore.ConnectionFingerprint(current) != MobilePublishingSetupStore.ConnectionFingerprint(connection))
            throw new MobilePublishingException("The saved Apple connection changed. Reopen Publish for the intended app and team.", false);
        var key = await _secrets.ReadAsync(connection.CredentialReference); ct.ThrowIfCancellationRequested();
        if (key is null) throw new MobilePublishingException("The saved API key is unavailable. Reconnect in Mobile Setup.", false);
        return new(connection.IssuerId, connection.KeyId, key);
    }
    /// <summary>
    /// Read-only preflight for the Publish screen. It fetches inventory for the pending operation's
    /// version when one exists, not for the requested version, so the screen shows the destination
    /// a resume will actually use.
    /// </summary>
    internal async Task<MobileReviewPreflight> InspectAsync(MobilePublishingConnection connection, string version, CancellationToken ct)
    {
        var credentials = await Credentials(connection, ct);
        var operations = _store.Operations(connection);
        var pending = operations.Where(o => !o.IsTerminal).ToArray();
        // Two or more non-terminal receipts cannot be told apart for resume, so inspection refuses
        // instead of choosing one.
        if (pending.Length > 1) throw new MobilePublishingException("Multiple review receipts need inspection before another submission can start.", false);
        var inventoryVersion = pending.SingleOrDefault()?.Version ?? version;
        var inventory = await _api.StoreInventoryAsync(credentials, connection, inventoryVersion, ct);
        var rules = await _assets.StoreAssetRulesAsync(credentials, ct);
        // The last element is the most recent receipt for the requested version in the store's
        // order, and it may be terminal.
        return new(inventory, rules, pending.SingleOrDefault(), operations.LastOrDefault(o => o.Version == version));
    }
    /// <summary>
    /// Returns the listing saved with the operation, which PublishAsync also uses on resume in
    /// place of the caller's current listing.
    /// </summary>
    internal MobileAppStoreMetadata CapturedListing(MobilePublishingConnection connection, MobileReviewOperation operation)
        => _store.Snapshot(connection, operation);
    /// <summary>
    /// Collects every problem rather than stopping at the first, so the user sees them all at once;
    /// an empty list means the listing can proceed. Anything that EnsureValid rejects propagates
    /// before any check here runs.
    /// </summary>
    internal static IReadOnlyList<string> ListingProblems(MobileAppStoreMetadata listing, bool isUpdate)
    {
        listing.EnsureValid(); List<string> p = [];
        if (string.IsNullOrWhiteSpace(listing.Copyright)) p.Add("Enter the copyright owner and year.");
        if (string.IsNullOrWhiteSpace(listing.PrimaryCategory)) p.Add("Choose the primary App Store category.");
        if (listing.ContentRightsDeclaration.Length == 0) p.Add("Answer the content-rights declaration for this app.");
        if (!listing.PrivacyQuestionnaireReviewed) p.Add("Complete and review App Privacy in App Store Connect, then record your confirmation here. Apple exposes no questionnaire-status API.");
        if (listing.Localisations.Count == 0) p.Add("Add at least the app's primary localisation.");
        foreach (var l in listing.Localisations)
        {
            // The name must keep at least two characters after trimming, so a single letter padded
            // with spaces fails.
            if (l.Name.Trim().Length < 2 || string.IsNullOrWhiteSpace(l.Description) || string.IsNullOrWhiteSpace(l.Keywords) || string.IsNullOrWhiteSpace(l.SupportUrl) || string.IsNullOrWhiteSpace(l.PrivacyPolicyUrl)) p.Add($"Complete the name, description, keywords, support and privacy links for {l.Locale}.");
            // The limit is counted in UTF-8 bytes, not characters. For example, 40 characters that
            // each encode as three bytes total 120 bytes and fail.
            if (Encoding.UTF8.GetByteCount(l.Keywords) > 100) p.Add($"Keywords for {l.Locale} exceed Apple's 100-byte limit.");
            // What's New is required per locale only when Apple already has a live version,
            // meaning the inventory reports an update.
            if (isUpdate && string.IsNullOrWhiteSpace(l.WhatsNew)) p.Add($"Enter What's New for the {l.Locale} update.");
        }
        // The phone must be a + followed by 5 to 99 digits, spaces, parentheses or hyphens, so "+1
        // (555) 010" passes and a number without the leading + fails. The email needs one @ and a
        // dot after it, with no whitespace.
        if (string.IsNullOrWhiteSpace(listing.Review.FirstName) || string.IsNullOrWhiteSpace(listing.Review.LastName) || !Regex.IsMatch(listing.Review.Phone, @"^\+[0-9 ()-]{5,99}$") || !Regex.IsMatch(listing.Review.Email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) p.Add("Enter the review contact's name, international phone number beginning with +, and email.");
        if (Encoding.UTF8.GetByteCount(listing.Review.Notes) > 4000) p.Add("App Review notes exceed Apple's 4000-byte limit.");
        // This only requires a scheduled date to be present. PublishAsync checks that it lies in
        // the future when it creates a new operation.
        if (listing.ReleasePolicy == MobileStoreReleasePolicy.Scheduled && listing.EarliestReleaseDate is null) p.Add("Choose the earliest release date and time, including its time zone.");
        return p;
    }
    internal async Task<MobileReviewResult> PublishAsync(MobilePublishingConnection connection, string version, string buildId,
        MobileAppStoreMetadata listing, bool submit, Func<bool> isCurrent, IProgress<string> progress, CancellationToken ct, Guid? expectedPendingId = null)
    {
        // Both the signing lock and the lease are held for the whole run, taken in the same order
        // as SaveDemoAsync and ReleaseNowAsync.
        using var gate = _connections.LockForSigning(connection.Project); using var lease = _store.Acquire(connection);
        var operations = _store.Operations(connection).Where(o => !o.IsTerminal).ToArray();
        // The caller passes the pending id it saw when Publish opened, or null if none was
        // pending. For example, if the screen saw no pending receipt but another run has since
        // created one, the id is no longer null and the run refuses.
        if (operations.Length > 1 || operations.SingleOrDefault()?.Id != expectedPendingId) throw new MobilePublishingException("The captured review operation changed. Reopen Publish before continuing.", false);
        // The outer handlers read mutationAttempted. On a MobilePublishingException,
        // UnknownOutcome stays set only if no request was in flight or the error itself is
        // uncertain. A definite refusal during CreatingSubmission returns the phase to
        // ListingReady, and one during Submitting returns it to AddingVersion. On cancellation
        // only the message is saved, so markers stay for the next resume.
        MobileReviewOperation? operation = operations.SingleOrDefault(); bool mutationAttempted = false;
        // A caller that is no longer current is treated as a cancellation, so it takes the same
        // catch path as the token.
        void Check() { ct.ThrowIfCancellationRequested(); if (!isCurrent()) throw new OperationCanceledException(ct); }
        // Check runs before the flag is set, so a cancel there counts as "nothing sent". If the
        // action throws, the flag stays true, telling the handlers the request may have reached
        // Apple.
        async Task<T> MutateAsync<T>(Func<Task<T>> action)
        {
            Check(); mutationAttempted = true; var result = await action(); mutationAttempted = false; return result;
        }
        // Each change is persisted before the local copy is replaced, so the receipt on disk never
        // trails the state this run acts on.
        void SaveOperation(MobileReviewOperation next) { lease.Save(next); operation = next; }
        MobileReviewAsset SaveAsset(MobileReviewAsset next)
        {
            // Replaces the asset with the same key in place, keeping the order of the asset list.
            SaveOperation(operation! with { Assets = operation!.Assets.Select(a => a.Key == next.Key ? next : a).ToList() }); return next;
        }
        MobileReviewResult Stop(string message)
        {
            // Saves the explanation and returns without throwing, so the operation stays pending
            // for a later resume. Stopping results carry true in the last argument, as the early
            // return for a non-editable version also does.
            SaveOperation(operation! with { Message = message }); return new(operation, message, true);
        }
        try
        {
        Check();
        var credentials = await Credentials(connection, ct);
        // A deep copy, so edits the caller makes to its listing during the run do not leak into
        // the receipt.
        var captured = listing.DeepClone();
        // Rechecked before each screenshot create, commit, delete or reorder. The closure reads
        // the captured variable, so after the reassignment below it compares against the stored
        // snapshot. It throws rather than calling Stop, so the outer handler records the message.
        async Task VerifyVersionAsync()
        {
            Check();
            var latest = (await _api.StoreInventoryAsync(credentials, connection, operation!.Version, ct)).Version;
            Check();
            if (latest is null || latest.Id != operation.VersionId || latest.BuildId != operation.BuildId || !latest.Editable || !MatchesPolicy(latest, captured))
                throw new MobilePublishingException("The Apple version/build/policy changed during screenshot preparation. No further asset action was sent.", false);
        }
        // On resume the pending operation's version is used, not the caller's argument.
        var inventory = await _api.StoreInventoryAsync(credentials, connection, operation?.Version ?? version, ct);
        if (operation is null)
        {
            // The build is matched by id, by version and by the eligible flag, and only when a new
            // operation starts.
            var build = inventory.Builds.SingleOrDefault(b => b.Id == buildId && b.Eligible && b.Version == version)
                ?? throw new MobilePublishingException("Select a valid, unexpired, App Store-eligible processed build belonging to this exact app/version.", false);
            var problems = ListingProblems(captured, inventory.IsUpdate); if (problems.Count > 0) throw new MobilePublishingException(string.Join(" ", problems), false);
            // DateTimeOffset compares instants, so the time zone of the chosen date does not
            // change the result.
            if (captured.ReleasePolicy == MobileStoreReleasePolicy.Scheduled && captured.EarliestReleaseDate <= DateTimeOffset.UtcNow) throw new MobilePublishingException("Choose a future earliest release date before submitting.", false);
            var current = inventory.Version;
            // When Apple's version for this number can no longer be edited, the current status is
            // returned and no receipt is created, so the result carries a null operation.
            if (current?.Editable == false) return new(null, VersionStatus(inventory.Version), true);
            // The receipt exists from here on, and any later failure is recorded on it.
            Check(); operation = lease.Create(version, build, captured);
            if (inventory.Version is not null) SaveOperation(operation with { VersionId = inventory.Version.Id });
        }
        else if (operation.BuildId != buildId || operation.Version != version) throw new MobilePublishingException("Resume this captured app/version/build. A pending review cannot be retargeted.", false);
        // Eligibility is rechecked only before the draft-creation phase. From then on, the
        // submission steps recheck it against the inventory.
        if (operation.Phase < MobileReviewPhase.CreatingSubmission && !Eligible(inventory, operation))
            return Stop("The captured build is no longer valid, unexpired and App Store eligible. No further preparation or submission was sent.");
        // From here on, the listing saved with the receipt is the one applied, including on
        // resume, regardless of what the caller passed this time.
        captured = _store.Snapshot(connection, operation);
        // Phases compare by their declared order, so any phase after CreatingVersion means the
        // version identity is already settled.
        bool publishedListingState = operation.Phase > MobileReviewPhase.CreatingVersion;
        if (!publishedListingState)
        {
            if (inventory.Version is null)
            {
                // The creation marker is still set and Apple shows no version, so an earlier
                // create may have been accepted but not yet listed. Stopping avoids a second
                // version.
                if (operation.Phase == MobileReviewPhase.CreatingVersion && operation.UnknownOutcome) return Stop("The version-creation outcome remains unknown. Inspect this app's version in Apple before another creation; no duplicate was sent.");
                // The marker is saved before the create. A definite refusal clears UnknownOutcome
                // through the outer handler, while a cancel during the request leaves it set.
                SaveOperation(operation with { Phase = MobileReviewPhase.CreatingVersion, UnknownOutcome = true, Message = "Creating the exact App Store version…" });
                SaveOperation(operation with { VersionId = await MutateAsync(() => _api.CreateStoreVersionAsync(credentials, connection, operation.Version!, operation.BuildId, captured, ct)), UnknownOutcome = false });
            }
            else
            {
                // A saved version id that differs from Apple's means the receipt no longer points
                // at this version.
                if (operation.VersionId is not null && operation.VersionId != inventory.Version.Id) throw new MobilePublishingException("Apple returned a different version identity.", false);
                // An interrupted create left a version carrying a different build, which this
                // receipt will not adopt.
                if (operation.Phase == MobileReviewPhase.CreatingVersion && inventory.Version.BuildId != operation.BuildId) return Stop("Apple has a different build on the version created during the interrupted request. Inspect it before continuing.");
                SaveOperation(operation with { VersionId = inventory.Version.Id, UnknownOutcome = false });
            }
            SaveOperation(operation with { Phase = MobileReviewPhase.UploadingListing });
        }
        // No started marker is kept for the listing upload, so a resume in this phase sends the
        // captured listing again.
        if (operation.Phase == MobileReviewPhase.UploadingListing)
        {
            Check();
            progress.Report("Uploading the captured App Store listing and review details…");
            // The demo login is read from the secrets store only when the captured review details
            // require one.
            var demo = captured.Review.DemoAccountRequired ? await Demo(connection, ct) : null;
            var localisationIds = await _api.ApplyStoreListingAsync(credentials, connection, operation.VersionId!, operation.BuildId, captured, demo, isCurrent, ct);
            // Localisation ids are keyed ordinally by locale, and the screenshot phase looks them
            // up by the same strings.
            SaveOperation(operation with { LocalisationIds = new Dictionary<string, string>(localisationIds, StringComparer.Ordinal), Phase = MobileReviewPhase.UploadingScreenshots, UnknownOutcome = false });
        }
        if (operation.Phase == MobileReviewPhase.UploadingScreenshots)
        {
            var rules = await _assets.StoreAssetRulesAsync(credentials, ct);
            // This is the library id that every image read, create and commit below is checked
            // against.
            var expectedImageId = await _assets.StoreAssetLibraryAsync(credentials, connection, ct);
            // These are images from this connection's other receipts that were uploaded and
            // committed. They serve as candidates for reuse and as the set of placements this code
            // treats as its own to remove.
            var imageOwners = _store.Operations(connection).Where(o => o.Id != operation.Id).SelectMany(o => o.Assets).Where(a => a.ImageId is not null && a.Transferred && a.CommitStarted).ToArray();
            foreach (var locale in captured.Localisations)
            {
                if (!operation.LocalisationIds.TryGetValue(locale.Locale, out var localisationId)) throw new MobilePublishingException("The captured localisation identity is missing. Recheck the listing.", false);
                // Groups from earlier receipts are included too, so a group dropped from the
                // listing is still visited with nothing wanted, and its old managed placements are
                // deleted.
                var requested = locale.Screenshots.Select(i => i.PlacementGroup).Concat(imageOwners.Where(a => a.Locale == locale.Locale).Select(a => a.Group)).Distinct(StringComparer.Ordinal);
                foreach (var group in requested)
                {
                    List<MobileReviewAsset> wanted = [];
                    foreach (var screenshot in locale.Screenshots.Where(i => i.PlacementGroup == group))
                    {
                        ValidateScreenshot(screenshot, rules);
                        var hash = Convert.ToHexString(SHA256.HashData(screenshot.Content));
                        // The key binds locale, group, spec and content hash, so the same image in
                        // two locales or groups gets two receipts and two placements.
                        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{locale.Locale}\n{group}\n{screenshot.SpecId}\n{hash}")));
                        if (wanted.Any(a => a.Key == key)) throw new MobilePublishingException("Remove duplicate screenshots from this localisation/device group before preparing it.", false);
                        var asset = operation.Assets.SingleOrDefault(a => a.Key == key);
                        if (asset is null)
                        {
                            // A prior receipt's image is reused only when key, hash, size and spec
                            // match and it has a reference. Apple's copy must then show the same
                            // reference, size and spec in an accepted state, or a fresh upload is
                            // made.
                            var remote = imageOwners.LastOrDefault(a => a.Key == key && a.Sha256 == hash && a.Size == screenshot.Content.Length && a.SpecId == screenshot.SpecId && a.Reference.Length > 0);
                            if (remote is not null)
                            {
                                var remoteImage = await _assets.StoreImageAsync(credentials, expectedImageId, remote.ImageId!, ct);
                                if (remoteImage.Reference != remote.Reference || remoteImage.Size != remote.Size || remoteImage.SpecId != remote.SpecId || remoteImage.State is not ("PREPARE_FOR_SUBMISSION" or "COMPLETE" or "APPROVED" or "ACCEPTED")) remote = null;
                            }
                            var name = remote?.Name ?? screenshot.FileName;
                            // The bytes are written under the store root in a folder named after
                            // the operation id, so a resumed transfer reads the captured file
                            // rather than the caller's.
                            var path = Path.Combine(_store.RootFor(connection), operation.Id.ToString("N"), key + Path.GetExtension(name));
                            MobileReviewStore.WriteBytes(path, screenshot.Content);
                            // A reused image starts as transferred and committed, so no upload or
                            // commit is sent for it. A new one gets a reference built from the
                            // operation id and key.
                            asset = new(key, locale.Locale, localisationId, group, screenshot.SpecId, path, hash, name, screenshot.Content.Length)
                            {
                                Reference = remote?.Reference ?? $"Telsaren-{operation.Id:N}-{key}",
                                ImageId = remote?.ImageId,
                                Transferred = remote is not null,
                                CommitStarted = remote is not null
                            };
                            // The new asset is saved before any Apple call, so a crash after this
                            // point resumes with the same key and reference.
                            operation = operation with { Assets = [.. operation.Assets, asset] }; lease.Save(operation);
                        }
                        Check(); progress.Report($"Preparing screenshot {screenshot.FileName} for {locale.Locale}…");
                        if (asset.ImageId is null)
                        {
                            // A create was started but no id was saved. Apple may hold an image
                            // that is not recorded here, so a second create is not sent.
                            if (asset.CreationStarted) return Stop("A screenshot creation has an unknown outcome. Inspect the saved operation and Apple library before continuing; no duplicate image was created.");
                            await VerifyVersionAsync();
                            asset = SaveAsset(asset with { CreationStarted = true });
                            // A definite refusal clears the started flag so a resume may retry the
                            // create. An uncertain failure leaves the flag set, which the check
                            // above turns into a stop.
                            try { asset = SaveAsset(asset with { ImageId = (await _assets.CreateStoreImageAsync(credentials, expectedImageId, asset.Reference, asset.Name, asset.Size, ct)).Id }); }
                            catch (MobilePublishingException e) when (!e.UnknownOutcome) { asset = SaveAsset(asset with { CreationStarted = false }); throw; }
                        }
                        var image = await _assets.StoreImageAsync(credentials, expectedImageId, asset.ImageId!, ct);
                        // Apple's record must match the receipt's size, name and reference before
                        // any bytes are sent to it.
                        if (image.Size != asset.Size || image.Name != asset.Name || image.Reference != asset.Reference) throw new MobilePublishingException("Apple's image does not match this captured screenshot receipt.", false);
                        if (image.State is "AWAITING_UPLOAD")
                        {
                            // The transfer has no started marker. Transferred is saved only after
                            // it completes, so an interrupted transfer is repeated from the saved
                            // file.
                            if (!asset.Transferred) { Check(); await _assets.TransferStoreImageAsync(image, asset.Path, asset.Sha256, progress, ct); asset = SaveAsset(asset with { Transferred = true }); }
                            // The commit uses the same started-flag pattern as the create, guarded
                            // by a fresh version check.
                            if (!asset.CommitStarted) { await VerifyVersionAsync(); asset = SaveAsset(asset with { CommitStarted = true }); try { await _assets.CommitStoreImageAsync(credentials, asset.ImageId!, ct); } catch (MobilePublishingException e) when (!e.UnknownOutcome) { asset = SaveAsset(asset with { CommitStarted = false }); throw; } }
                        }
                        // At most 12 reads with a 2-second wait between them and none after the
                        // last, so roughly 22 seconds of waiting. A failed, rejected or archived
                        // state stops at once.
                        for (int attempt = 0; attempt < 12; attempt++) { image = await _assets.StoreImageAsync(credentials, expectedImageId, asset.ImageId!, ct); if (image.State is "PREPARE_FOR_SUBMISSION" or "COMPLETE" or "APPROVED" or "ACCEPTED") break; if (image.State is "FAILED" or "REJECTED" or "ARCHIVED") return Stop("Apple rejected or retired this screenshot. Inspect the asset's details; its captured file and receipt are preserved."); if (attempt < 11) await _delay(TimeSpan.FromSeconds(2), ct); }
                        // After polling, an image still not ready, or one whose spec no longer
                        // matches, stops rather than being placed.
                        if (image.SpecId != asset.SpecId || image.State is not ("PREPARE_FOR_SUBMISSION" or "COMPLETE" or "APPROVED" or "ACCEPTED")) return Stop("Screenshot processing is pending or its specification changed. Resume this exact operation after checking Apple's asset state.");
                        wanted.Add(asset);
                    }
                    // Managed images are every image id from any receipt for this locale and
                    // group. Placements of other images, such as ones added directly in Apple, are
                    // never deleted.
                    var managedImages = imageOwners.Concat(operation.Assets).Where(a => a.Locale == locale.Locale && a.Group == group && a.ImageId is not null).Select(a => a.ImageId!).ToHashSet(StringComparer.Ordinal);
                    var wantedImages = wanted.Select(a => a.ImageId!).ToHashSet(StringComparer.Ordinal);
                    var existing = await _assets.StorePlacementsAsync(credentials, localisationId, group, ct);
                    foreach (var obsolete in existing.Where(p => managedImages.Contains(p.ImageId) && !wantedImages.Contains(p.ImageId)))
                    {
                        await VerifyVersionAsync();
                        await _assets.DeleteStorePlacementAsync(credentials, obsolete.Id, ct);
                    }
                    existing = await _assets.StorePlacementsAsync(credentials, localisationId, group, ct);
                    // The reread must show no managed, unwanted placement left, or the run stops
                    // before adding anything.
                    if (existing.Any(p => managedImages.Contains(p.ImageId) && !wantedImages.Contains(p.ImageId))) return Stop("Apple has not yet confirmed removal of obsolete Studio-managed draft placements. Resume to recheck; library images were preserved.");
                    // Placements that are kept but not wanted come first in their current order,
                    // and wanted screenshots are appended after them in listing order.
                    var order = existing.Where(p => !wantedImages.Contains(p.ImageId)).Select(p => p.Id).ToList();
                    // The strictest limit among this group's rules applies, and a group with no
                    // rule gets 0, which rejects any wanted screenshot. For example, with a limit
                    // of 10, 3 kept placements plus 8 wanted gives 11, and the run stops.
                    var limit = rules.Where(r => r.Group == group).Select(r => r.MaximumCount).DefaultIfEmpty(0).Min();
                    if (wanted.Count > 0 && (limit == 0 || order.Count + wanted.Count > limit)) return Stop("This device group exceeds Apple's current screenshot limit. Existing Apple-managed screenshots were preserved; review this group's draft before continuing.");
                    foreach (var saved in wanted)
                    {
                        // The asset is read back by key from the saved operation so later saves
                        // start from its latest state.
                        var asset = operation.Assets.Single(a => a.Key == saved.Key);
                        var placements = await _assets.StorePlacementsAsync(credentials, localisationId, group, ct);
                        var owned = placements.Where(p => p.ImageId == asset.ImageId).ToArray();
                        if (owned.Length > 1) return Stop("Apple has multiple placements for this captured screenshot. Inspect the draft before continuing.");
                        // A single existing placement of this image is adopted, which covers a
                        // resume after a placement was created but before its id was saved.
                        if (asset.PlacementId is null && owned.Length == 1) asset = SaveAsset(asset with { PlacementId = owned[0].Id });
                        if (asset.PlacementId is null)
                        {
                            if (asset.PlacementStarted) return Stop("The screenshot placement outcome is unresolved. No duplicate placement was sent.");
                            await VerifyVersionAsync();
                            asset = SaveAsset(asset with { PlacementStarted = true });
                            // The same pattern as the image create: the flag is cleared on a
                            // definite refusal, and it remains and triggers a stop on an uncertain
                            // one.
                            try { var placementId = await _assets.CreateStorePlacementAsync(credentials, localisationId, group, asset.ImageId!, ct); asset = SaveAsset(asset with { PlacementId = placementId }); }
                            catch (MobilePublishingException e) when (!e.UnknownOutcome) { asset = SaveAsset(asset with { PlacementStarted = false }); throw; }
                        }
                        var confirmed = (await _assets.StorePlacementsAsync(credentials, localisationId, group, ct)).SingleOrDefault(p => p.Id == asset.PlacementId && p.ImageId == asset.ImageId);
                        // Only a placement that is present with exactly this id and image, and in
                        // Apple's ready state, is added to the final order.
                        if (confirmed?.State != "PARENT_PREPARE_FOR_SUBMISSION") return Stop("Apple has not confirmed this screenshot placement ready for submission. Resume to recheck.");
                        order.Add(asset.PlacementId!);
                    }
                    var current = await _assets.StorePlacementsAsync(credentials, localisationId, group, ct);
                    // Any placement not in the computed order appeared during this run, so
                    // reordering is skipped rather than applied to an unknown set.
                    if (current.Any(p => !order.Contains(p.Id))) return Stop("Screenshots changed in Apple while preparing this listing. Recheck the draft before changing its order.");
                    if (!current.Select(p => p.Id).SequenceEqual(order, StringComparer.Ordinal))
                    {
                        await VerifyVersionAsync(); await _assets.OrderStorePlacementsAsync(credentials, localisationId, group, order, ct);
                        current = await _assets.StorePlacementsAsync(credentials, localisationId, group, ct);
                        if (!current.Select(p => p.Id).SequenceEqual(order, StringComparer.Ordinal)) return Stop("Apple has not confirmed the captured screenshot order. Resume to recheck.");
                    }
                }
            }
            // The phase advances only after every locale and group finished without stopping, so a
            // resume redoes the screenshot phase from its saved asset flags.
            SaveOperation(operation with { Phase = MobileReviewPhase.ListingReady, Message = "The captured listing and screenshots are prepared. The app has not been submitted for review.", UnknownOutcome = false });
        }
        // Without submit the run ends here, including on a resume whose phase is already past
        // preparation.
        if (!submit) return new(operation, operation.Message, false);

        Check();
        inventory = await _api.StoreInventoryAsync(credentials, connection, operation.Version, ct);
        var matching = inventory.Version;
        // Version identity, build and release policy are rechecked against Apple before any review
        // draft is touched.
        if (matching is null || matching.Id != operation.VersionId || matching.BuildId != operation.BuildId || !MatchesPolicy(matching, captured))
            return Stop("The Apple version, build or release policy changed. No review submission was sent; inspect the captured destination.");

        IReadOnlyList<MobileStoreReviewSubmission> submissions = await _api.ReviewSubmissionsAsync(credentials, connection, ct);
        if (operation.SubmissionId is null)
        {
            if (!Eligible(inventory, operation)) return Stop("The captured build is no longer App Store eligible. No review draft was created.");
            // The draft-creation marker is still set with no saved id. A draft Apple may have
            // created cannot be told apart from others, so the run stops.
            if (operation.Phase == MobileReviewPhase.CreatingSubmission) return Stop("Review draft creation has an unknown outcome. Inspect App Store Connect; an arbitrary existing draft cannot be adopted safely and no duplicate was created.");
            // A draft counts as owned when any of its non-removed items points at this version.
            var owned = submissions.Where(s => s.Items.Any(i => i.VersionId == operation!.VersionId && i.State != "REMOVED")).ToArray();
            // A single owned draft with unresolved issues and exactly one rejected item is
            // adopted. The resolution step further down handles it.
            if (owned.Length == 1 && owned[0].State=="UNRESOLVED_ISSUES" && owned[0].Items.Count==1 && owned[0].Items[0].State=="REJECTED") { SaveOperation(operation with { SubmissionId = owned[0].Id, ItemId = owned[0].Items[0].Id, Phase = MobileReviewPhase.AddingVersion, UnknownOutcome = false }); }
            else if (owned.Length > 0) return Stop("This App Store version is already in an Apple review draft or submission. Open that submission and recheck its state; Studio has not submitted other items.");
            else
            {
                // The marker is saved before the create, as with version creation. The catches move
                // it back to ListingReady on a definite refusal or a cancel before the request.
                SaveOperation(operation with { Phase = MobileReviewPhase.CreatingSubmission, UnknownOutcome = true });
                // The marker saved just above remains if the request may have been sent. A cancel
                // from Check before sending restores ListingReady, and a definite refusal is moved
                // back by the outer handler.
                try { SaveOperation(operation with { SubmissionId = await MutateAsync(() => _api.CreateReviewSubmissionAsync(credentials, connection, ct)), Phase = MobileReviewPhase.AddingVersion, UnknownOutcome = false }); }
                catch (OperationCanceledException) when (!mutationAttempted) { SaveOperation(operation with { Phase = MobileReviewPhase.ListingReady, UnknownOutcome = false }); throw; }
                // Submissions are reloaded so the lookup below can find the draft just created.
                submissions = await _api.ReviewSubmissionsAsync(credentials, connection, ct);
            }
        }
        var submission = submissions.SingleOrDefault(s => s.Id == operation.SubmissionId);
        if (submission is null) return Stop("Apple has not returned the captured review submission yet. Resume this same operation; no second draft was created.");
        // The draft may hold only this version's item. Any other or removed item stops submission,
        // so nothing but the captured version is submitted.
        if (submission.Items.Any(i => i.VersionId != operation!.VersionId || i.State == "REMOVED") || submission.Items.Count > 1) return Stop("The captured review draft contains other or changed items. Studio will not submit them. Inspect the draft in App Store Connect.");
        // Apple already shows the draft as submitted, as happens after an accepted submit whose
        // confirmation was missed, so the receipt is completed without resending.
        if (submission.State is "WAITING_FOR_REVIEW" or "IN_REVIEW" or "COMPLETING" or "COMPLETE")
        {
            if (submission.Items.Count != 1) return Stop("Apple's submitted draft does not confirm the exact captured version item.");
            SaveOperation(operation with { ItemId = submission.Items[0].Id, Phase = MobileReviewPhase.Submitted, UnknownOutcome = false, Message = VersionStatus(matching, submission.State) });
            return new(operation, operation.Message, false);
        }
        if (submission.State == "UNRESOLVED_ISSUES" && submission.Items.Count == 1 && submission.Items[0].State == "REJECTED")
        {
            // The resolution marker is still uncertain and Apple still shows the rejected item, so
            // no second resolution is sent.
            if (operation.Phase == MobileReviewPhase.ResolvingItem && operation.UnknownOutcome) return Stop("The resolution request for this exact rejected item is pending or uncertain. Recheck Apple before another request; no duplicate resolution was sent.");
            SaveOperation(operation with { Phase = MobileReviewPhase.ResolvingItem, UnknownOutcome = true });
            await MutateAsync(async () => { await _api.ResolveReviewItemAsync(credentials, submission!.Items[0].Id, ct); return true; });
            var refreshed = await _api.ReviewSubmissionsAsync(credentials, connection, ct);
            submission = refreshed.SingleOrDefault(s => s.Id == operation.SubmissionId);
            // The resolution was sent but the draft is not yet ready, so the run stops. A resume
            // finds the draft state and continues from there.
            if (submission?.State != "READY_FOR_REVIEW") return Stop("Apple accepted the exact item's resolution request; recheck until the captured submission is ready to resubmit.");
            SaveOperation(operation with { Phase = MobileReviewPhase.AddingVersion, UnknownOutcome = false });
        }
        if (submission.State != "READY_FOR_REVIEW")
            return Stop($"Apple reports {submission.State.Replace('_',' ')}. Open the captured App Review submission for the required action.");
        if (submission.Items.Count == 0)
        {
            // An association may already have been accepted and not yet listed, so a second one is
            // not sent.
            if (operation.Phase == MobileReviewPhase.AddingVersion && operation.UnknownOutcome) return Stop("The captured version association has an uncertain outcome. Recheck later or inspect the draft; no duplicate association was sent.");
            // The phase shows a submit was already started, and an empty draft then means the item
            // was removed outside this run.
            if (operation.Phase == MobileReviewPhase.Submitting) return Stop("The captured version item disappeared. Inspect the draft; no duplicate association or submission was sent.");
            SaveOperation(operation with { Phase = MobileReviewPhase.AddingVersion, UnknownOutcome = true });
            var item = await MutateAsync(() => _api.AddReviewVersionAsync(credentials, operation.SubmissionId!, operation.VersionId!, ct));
            SaveOperation(operation with { ItemId = item, UnknownOutcome = false });
        }
        else SaveOperation(operation with { ItemId = submission.Items[0].Id });
        submission = (await _api.ReviewSubmissionsAsync(credentials, connection, ct)).SingleOrDefault(s => s.Id == operation.SubmissionId);
        // The draft must be ready and hold exactly the saved item for this version before the
        // submit request.
        if (submission is null || submission.State != "READY_FOR_REVIEW" || submission.Items.Count != 1 || submission.Items[0].Id != operation.ItemId || submission.Items[0].VersionId != operation.VersionId)
            return Stop("The review draft changed before submission. Recheck its exact version and membership.");
        // The submit marker is still uncertain while Apple still shows the draft ready, so the
        // request is not resent until Apple reports a result.
        if (operation.Phase == MobileReviewPhase.Submitting && operation.UnknownOutcome) return Stop("The submission request has an uncertain outcome and Apple still reports the draft state. Recheck later or inspect Apple before sending another request.");
        inventory = await _api.StoreInventoryAsync(credentials, connection, operation.Version, ct);
        var confirmedVersion = inventory.Version;
        // A final inventory check ensures the submit goes out only for the captured version, build
        // and policy with an eligible build.
        if (confirmedVersion is null || confirmedVersion.Id != operation.VersionId || confirmedVersion.BuildId != operation.BuildId || !MatchesPolicy(confirmedVersion, captured) || !Eligible(inventory, operation)) return Stop("The version/build/release policy changed before submission. No submission was sent.");
        // The Submitting marker is saved before the final Check. The catches restore AddingVersion
        // when a submit was definitely refused or cancelled before the request.
        SaveOperation(operation with { Phase = MobileReviewPhase.Submitting, UnknownOutcome = true });
        // Check is inside the try, so a cancel or a stale caller detected here restores
        // AddingVersion. Once the request starts, the marker is left for the outer handler.
        try { Check(); progress.Report("Submitting the exact processed build for App Review…"); await MutateAsync(async () => { await _api.SubmitReviewAsync(credentials, operation!.SubmissionId!, ct); return true; }); }
        catch (OperationCanceledException) when (!mutationAttempted) { SaveOperation(operation with { Phase = MobileReviewPhase.AddingVersion, UnknownOutcome = false }); throw; }
        submissions = await _api.ReviewSubmissionsAsync(credentials, connection, ct);
        submission = submissions.SingleOrDefault(s => s.Id == operation.SubmissionId);
        // The submit call returned, but Apple does not yet show a submitted state. The run stops
        // with the marker kept, so a resume reconciles without resubmitting.
        if (submission is null || submission.Items.Count != 1 || submission.Items[0].VersionId != operation.VersionId || submission.State is not ("WAITING_FOR_REVIEW" or "IN_REVIEW" or "COMPLETING" or "COMPLETE")) return Stop("Apple accepted the submission request; its review state is not yet confirmed. Resume this saved operation to check, without another submission.");
        SaveOperation(operation with { Phase = MobileReviewPhase.Submitted, UnknownOutcome = false, Message = VersionStatus(confirmedVersion, submission.State) });
        return new(operation, operation.Message, false);
        }
        catch (OperationCanceledException) { if (operation is not null) SaveOperation(operation with { Message = "Review preparation stopped. Accepted Apple actions remain; resume the same captured operation to reconcile its state." }); throw; }
        catch (MobilePublishingException e) { if (operation is not null) { var uncertain = operation.UnknownOutcome && (!mutationAttempted || e.UnknownOutcome); SaveOperation(operation with { Message = e.Message, UnknownOutcome = uncertain }); if (mutationAttempted && !e.UnknownOutcome && operation.Phase == MobileReviewPhase.CreatingSubmission) SaveOperation(operation with { Phase = MobileReviewPhase.ListingReady }); if (mutationAttempted && !e.UnknownOutcome && operation.Phase == MobileReviewPhase.Submitting) SaveOperation(operation with { Phase = MobileReviewPhase.AddingVersion }); } throw; }
    }
    /// <summary>
    /// The secret is a JSON object with non-blank username and password strings. A missing secret
    /// parses as empty text and fails, and a non-string value throws from GetString. Both cases end
    /// in the same error message.
    /// </summary>
    private async Task<MobileStoreDemoCredentials> Demo(MobilePublishingConnection connection, CancellationToken ct)
    {
        var reference = _store.DemoReference(connection) ?? throw new MobilePublishingException("Save this app's review demo login in this Mac's Keychain.", false);
        var value = await _secrets.ReadAsync(reference.Reference); ct.ThrowIfCancellationRequested();
        try
        {
            using var json = JsonDocument.Parse(value ?? "");
            if (!json.RootElement.TryGetProperty("username", out var usernameElement) || !json.RootElement.TryGetProperty("password", out var passwordElement)) throw new JsonException();
            var username = usernameElement.GetString(); var password = passwordElement.GetString();
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) throw new JsonException();
            return new(username, password);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { throw new MobilePublishingException("The saved review demo login is unavailable. Save the intended login again.", false); }
    }
    /// <summary>
    /// Stores the new login under a new random reference before pointing the receipt store at it,
    /// then removes the previous item. A failure or cancel before the pointer is saved deletes the
    /// new item, so the old login stays in effect.
    /// </summary>
    internal async Task<string> SaveDemoAsync(MobilePublishingConnection connection, string username, string password, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || username.Length > 1000 || password.Length > 1000)
            throw new MobilePublishingException("Enter the review demo username and password.", false);
        using var gate = _connections.LockForSigning(connection.Project); using var lease = _store.Acquire(connection);
        // The result is discarded. The call only enforces the macOS, connection and key checks
        // before anything is stored.
        await Credentials(connection, ct); var previous = _store.DemoReference(connection);
        var reference = Guid.NewGuid().ToString("N");
        await _secrets.StoreAsync(reference, JsonSerializer.Serialize(new Dictionary<string, string>{["username"]=username,["password"]=password}));
        try { ct.ThrowIfCancellationRequested(); lease.SaveDemoReference(reference); }
        catch { await _secrets.DeleteAsync(reference); throw; }
        // Failing to delete the old item still reports success, because the new reference is
        // already saved and in use.
        if (previous is not null) { try { await _secrets.DeleteAsync(previous.Reference); } catch (Exception error) when (error is MobilePublishingException or IOException or UnauthorizedAccessException) { return "The new demo login is saved for this app/team in Keychain. The obsolete Keychain item could not be removed; its cleanup does not require saving the new login again."; } }
        return "Demo login saved for this app/team in Keychain.";
    }
    /// <summary>
    /// Marks a pending receipt abandoned without sending anything to Apple. It is refused while a
    /// draft creation or submit has an uncertain outcome, because only a recheck can tell whether
    /// Apple accepted it.
    /// </summary>
    internal void Stop(MobilePublishingConnection connection, Guid id)
    {
        using var lease = _store.Acquire(connection);
        var operation = _store.Operations(connection).SingleOrDefault(o => o.Id == id && !o.IsTerminal) ?? throw new MobilePublishingException("The captured review is no longer pending.", false);
        if (operation.Phase is MobileReviewPhase.CreatingSubmission or MobileReviewPhase.Submitting && operation.UnknownOutcome)
            throw new MobilePublishingException("Reconcile the uncertain Apple submission first; stopping cannot undo an accepted request.", false);
        lease.Save(operation with { Abandoned = true, Message = "Stopped locally. Apple listing changes/assets remain; nothing was withdrawn or released." });
    }
    /// <summary>
    /// Releases only when Apple's current version matches the selected id and build and the build
    /// number is confirmed in the inventory. The release receipt prevents a second request while an
    /// earlier one may have been accepted.
    /// </summary>
    internal async Task<string> ReleaseNowAsync(MobilePublishingConnection connection, MobileStoreVersion selected, string buildNumber, Func<bool> isCurrent, CancellationToken ct)
    {
        using var gate = _connections.LockForSigning(connection.Project); using var lease = _store.Acquire(connection);
        var credentials = await Credentials(connection, ct);
        var inventory = await _api.StoreInventoryAsync(credentials, connection, selected.Version, ct);
        var current = inventory.Version;
        if (current is null || current.Id != selected.Id || current.BuildId != selected.BuildId || current.BuildId is null) throw new MobilePublishingException("The approved version/build changed. Recheck before releasing.", false);
        if (!inventory.Builds.Any(b => b.Id == current.BuildId && b.Version == current.Version && b.Number == buildNumber)) throw new MobilePublishingException("The approved build number could not be confirmed. Recheck before releasing.", false);
        var receipt = _store.Release(connection, current.Id);
        // Any state other than pending developer release, including one already released, returns
        // the status without a request.
        if (current.State != "PENDING_DEVELOPER_RELEASE") return VersionStatus(current);
        if (current.ReleaseType != "MANUAL") throw new MobilePublishingException("This version is not held for manual release. Its selected release policy was preserved.", false);
        // A started receipt blocks another request unless it recorded a definite refusal, which
        // the catch below writes as REFUSED.
        if (receipt?.RequestStarted == true && receipt.ObservedState != "REFUSED") return "The release request was already sent or has an uncertain outcome. Apple still holds this exact version; recheck later or inspect Apple before requesting again.";
        ct.ThrowIfCancellationRequested(); if (!isCurrent()) throw new OperationCanceledException(ct);
        receipt = new(1, MobilePublishingSetupStore.Scope(connection), current.Id, current.BuildId, current.Version, buildNumber, true, false, current.State);
        // The receipt is saved as started before the request, so an interrupted call is seen as
        // uncertain on the next attempt.
        lease.SaveRelease(receipt);
        try { await _api.RequestStoreReleaseAsync(credentials, current.Id, ct); }
        catch (MobilePublishingException e) when (!e.UnknownOutcome) { lease.SaveRelease(receipt with { ObservedState = "REFUSED" }); throw; }
        lease.SaveRelease(receipt with { Accepted = true });
        inventory = await _api.StoreInventoryAsync(credentials, connection, current.Version, ct);
        var verified = inventory.Version;
        // The request was accepted, but the version can no longer be matched. The receipt already
        // records acceptance, so a retry returns early through the started check.
        if (verified is null || verified.Id != current.Id || verified.BuildId != current.BuildId)
            throw new MobilePublishingException("Release was requested, but the exact version's current state could not be verified. Recheck it in Apple.", false);
        lease.SaveRelease(receipt with { Accepted = true, ObservedState = verified.State });
        return verified.State == "READY_FOR_DISTRIBUTION" ? VersionStatus(verified) : "Apple accepted the release request. " + VersionStatus(verified);
    }
    /// <summary>
    /// Maps the policy to Apple's release-type string, with any value other than Manual or
    /// AfterApproval mapped to SCHEDULED. The earliest date must match as an instant only for
    /// scheduled releases.
    /// </summary>
    internal static bool MatchesPolicy(MobileStoreVersion version, MobileAppStoreMetadata listing)
        => version.ReleaseType == listing.ReleasePolicy switch { MobileStoreReleasePolicy.Manual => "MANUAL", MobileStoreReleasePolicy.AfterApproval => "AFTER_APPROVAL", _ => "SCHEDULED" }
           && (listing.ReleasePolicy != MobileStoreReleasePolicy.Scheduled
               || version.EarliestReleaseDate == listing.EarliestReleaseDate);
    /// <summary>
    /// Unlike the build check when an operation starts, this also requires the saved build number,
    /// so a different build sharing the id and version does not count.
    /// </summary>
    static bool Eligible(MobileStoreInventory inventory, MobileReviewOperation operation)
        => inventory.Builds.Any(b => b.Id == operation.BuildId && b.Version == operation.Version && b.Number == operation.BuildNumber && b.Eligible);
    /// <summary>
    /// The version state takes precedence. The submission state is consulted only when the version
    /// state is none of the listed ones, and underscores become spaces, so METADATA_REJECTED reads
    /// "METADATA REJECTED".
    /// </summary>
    internal static string VersionStatus(MobileStoreVersion version, string? submissionState = null) => version.State switch
    {
        "PENDING_DEVELOPER_RELEASE" => "Approved, awaiting your manual release. The app has not been released by Studio.",
        "READY_FOR_DISTRIBUTION" => "Apple reports Ready for distribution. Availability in each selected storefront may still be updating.",
        "PROCESSING_FOR_DISTRIBUTION" or "PENDING_APPLE_RELEASE" => "Apple is preparing distribution under the saved release policy.",
        "REJECTED" or "METADATA_REJECTED" or "INVALID_BINARY" => $"Action required: Apple reports {version.State.Replace('_',' ')}. Open App Review for the specific rejection and requested changes.",
        "WAITING_FOR_EXPORT_COMPLIANCE" => "Action required: complete this build's encryption export compliance in App Store Connect, then recheck.",
        "IN_REVIEW" => "In App Review.",
        "WAITING_FOR_REVIEW" => "Submitted, waiting for App Review.",
        _ when submissionState is "WAITING_FOR_REVIEW" or "IN_REVIEW" or "COMPLETING" or "COMPLETE" => $"Apple review submission: {submissionState.Replace('_',' ')}. Release remains governed by the selected policy.",
        _ => $"Apple version state: {version.State.Replace('_',' ')}."
    };
    /// <summary>
    /// Checks one screenshot against the single rule for its spec and group before anything is
    /// uploaded. Cheap header checks run first and gather every problem into one message. Only if
    /// they all pass does a full pixel decode confirm that the file decodes completely.
    /// </summary>
    internal static void ValidateScreenshot(MobileStoreScreenshot screenshot, IReadOnlyList<MobileStoreAssetRule> rules)
    {
        var rule = rules.SingleOrDefault(r => r.SpecId == screenshot.SpecId && r.Group == screenshot.PlacementGroup) ?? throw new MobilePublishingException("Apple's screenshot specification changed. Recheck and select a current device group.", false);
        using var stream = new SKMemoryStream(screenshot.Content); using var codec = SKCodec.Create(stream);
        // Only the header is read here. A file that is neither PNG nor JPEG fails before any size
        // is examined.
        if (codec is null || codec.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg)) throw new MobilePublishingException(screenshot.FileName + ": choose a valid PNG or JPEG screenshot.", false);
        List<string> errors = [];
        var width = codec.Info.Width; var height = codec.Info.Height;
        // The product uses long arithmetic so large dimensions cannot overflow int. For example,
        // 6,000 × 7,000 is 42,000,000 pixels and fails.
        if ((long)width * height > 40_000_000L) errors.Add("The image exceeds Studio's 40 megapixel limit.");
        // Any EXIF-style rotation is rejected because the stored pixel grid, not the displayed
        // one, is what gets measured.
        if (codec.EncodedOrigin != SKEncodedOrigin.TopLeft) errors.Add("The image has rotation metadata; export it with the pixels already in the intended orientation.");
        if (width < rule.MinWidth || width > rule.MaxWidth || height < rule.MinHeight || height > rule.MaxHeight)
        {
            errors.Add($"The selected group requires {rule.Dimensions} pixels.");
            // The extra message tells a size that no current rule accepts apart from one that fits
            // a different group.
            if (!rules.Any(r => width >= r.MinWidth && width <= r.MaxWidth && height >= r.MinHeight && height <= r.MaxHeight))
                errors.Add($"Apple's current screenshot sizes do not include {width} × {height} pixels.");
            else
                errors.Add("Choose a device group that matches this image's dimensions.");
        }
        if (!rule.AlphaAllowed && codec.Info.AlphaType != SKAlphaType.Opaque) errors.Add("This group does not allow transparency; use an opaque image.");
        if (screenshot.Content.Length > rule.MaximumBytes) errors.Add($"This group allows at most {rule.MaximumBytes:N0} bytes per image.");
        // Extensions compare without the leading dot and case, so ".PNG" matches "png". The MIME
        // type comes from the decoded format, not from the file name.
        if (!rule.Extensions.Any(e => e.TrimStart('.').Equals(Path.GetExtension(screenshot.FileName).TrimStart('.'), StringComparison.OrdinalIgnoreCase)) ||
            !rule.MimeTypes.Contains(codec.EncodedFormat == SKEncodedImageFormat.Png ? "image/png" : "image/jpeg", StringComparer.OrdinalIgnoreCase))
            errors.Add("This image's format or filename extension is not accepted by the selected group.");
        if (errors.Count > 0) throw new MobilePublishingException($"{screenshot.FileName}: {width} × {height} pixels. " + string.Join(" ", errors), false);
        // The full decode happens only after every limit has passed, so no bitmap is allocated for
        // an oversized or mislabelled file. It catches data truncated after a valid header.
        using var bitmap = new SKBitmap(codec.Info);
        if (bitmap.GetPixels() == IntPtr.Zero || codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new MobilePublishingException("The screenshot could not be decoded completely. Export a valid native screenshot before uploading.", false);
    }
}
