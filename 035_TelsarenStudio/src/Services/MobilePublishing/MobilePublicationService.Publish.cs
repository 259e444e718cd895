/*
 * Drives one build from a captured source to App Store Connect and, when a group is chosen, into a
 * TestFlight group. Each step is recorded on a persistent receipt, so a later call can resume
 * where the last one stopped. A new receipt is created after the inventory is checked and a build
 * number is chosen; a pending receipt is resumed only if its snapshot digest and review flag match
 * the capture. A step is skipped when the receipt already holds its result: export after Prepared,
 * upload creation once UploadId is set, file upload once FileId is set, polling once BuildId is
 * set.
 */
using System.IO;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// The build publication pipeline: one receipt per captured build, export from the captured
/// source, then the App Store Connect upload, processing and TestFlight group steps through the
/// Apple API it was given.
/// </summary>
internal sealed partial class MobilePublicationService
{
    internal async Task<MobilePublicationResult> PublishAsync(
        MobilePublishingConnection connection,
        string? groupId,
        MobilePublicationCapture capture,
        LicensedFeatureAuthorisation authorisation,
        Func<MobileExportWorkflowRequest, LicensedFeatureAuthorisation, CancellationToken, IProgress<string>, Task<MobileExportWorkflowResult>> export,
        Func<bool> isCurrent,
        IProgress<string> progress,
        CancellationToken ct,
        Guid? pendingOperationId = null,
        int? proposedBuildNumber = null,
        bool forAppReview = false)
    {
        // Checked before any network or file work, so a missing licence leaves no receipt behind.
        if (authorisation == null)
            throw new MobilePublishingException("Publishing needs a licence that includes licensed features.", false);
        // Credentials and signing readiness are settled before the locks are taken; an exception
        // here propagates directly because the try block has not started.
        MobileAppleCredentials credentials = await Credentials(connection, ct);
        MobilePublishingSetupReport setup = await _signing(connection, ct);
        if (!setup.Ready) throw new MobilePublishingException(setup.Message, false);

        using IDisposable gate = _connections.LockForSigning(connection.Project);
        using MobilePublicationStore.Lease lease = _store.Acquire(connection);
        // The project's signing lock and the store lease are held until the method returns,
        // including through the Save and Finish calls that write receipts through the lease.
        MobilePublicationOperation operation;
        if (pendingOperationId is { } pendingId)
        {
            // A pending receipt is resumed exactly; its captured source must be the one given.
            operation = _store.Operations(connection).SingleOrDefault(item => item.Id == pendingId)
                ?? throw new MobilePublishingException("The selected publication receipt is missing.", false);
            // A changed snapshot digest or a different review flag means the receipt describes
            // other work, so it is refused rather than resumed.
            if (operation.SnapshotSha256 != capture.SnapshotSha256 || operation.ForAppReview != forAppReview)
                throw new MobilePublishingException("The captured source no longer matches this publication receipt.", false);
            // A terminal receipt is reported again without being saved; the action-required flag
            // follows its recorded phase.
            if (operation.IsTerminal)
                return new MobilePublicationResult(operation, operation.Phase == MobilePublicationPhase.ActionRequired, false,
                    operation.Message ?? "This publication receipt has already finished.");
        }
        else
        {
            progress.Report("Checking the app's builds at App Store Connect…");
            // App Review builds are counted from the upload inventory and TestFlight builds from
            // the publication inventory; either result feeds the group lookup and the build-number
            // choice.
            MobileApplePublicationInventory inventory = await (forAppReview
                ? _reads.UploadInventoryAsync(credentials, connection, capture.MarketingVersion, ct)
                : _reads.PublicationInventoryAsync(credentials, connection, capture.MarketingVersion, ct));
            MobileAppleBetaGroup? group = null;
            // The group is looked up only when an id is given; null means no group, which later
            // ends the receipt at Processed.
            if (groupId != null)
                group = inventory.Groups.SingleOrDefault(item => item.Id == groupId)
                    ?? throw new MobilePublishingException("The captured TestFlight group no longer exists. Reopen Publish and choose a group.", false);
            // A proposed number is used unchanged; otherwise the number is derived from the
            // authored number, the marketing version, Apple's inventory and this connection's
            // local receipts.
            int number = proposedBuildNumber ?? MobilePublicationStore.NextBuildNumber(
                capture.AuthoredBuildNumber, capture.MarketingVersion, inventory, _store.Operations(connection));
            operation = new MobilePublicationOperation(1, capture.Id, MobilePublishingSetupStore.Scope(connection),
                capture.MarketingVersion, number, group, capture.SnapshotPath, capture.SnapshotSha256,
                MobilePublicationPhase.Prepared) { ForAppReview = forAppReview };
            // The receipt is written through the lease before the try block, so any later failure
            // finds it on disk; a failure before this point leaves no receipt.
            lease.Create(operation);
        }

        // Only MobilePublishingException is caught below; any other exception propagates and
        // leaves the receipt at the last phase saved.
        try
        {
            if (operation.Phase == MobilePublicationPhase.Prepared)
            {
                progress.Report("Exporting the captured build…");
                MobileExportWorkflowResult exported = await export(
                    MobilePublicationCapture.ExportRequest(operation, connection), authorisation, ct, progress);
                // A missing IPA path counts as failure even when export reports success. Cancelled
                // and failed exports end the receipt before anything is sent.
                if (!exported.Succeeded || exported.Native.IpaPath == null)
                    return Finish(operation with
                    {
                        Phase = exported.Cancelled ? MobilePublicationPhase.Cancelled : MobilePublicationPhase.Failed,
                        Message = exported.Cancelled ? "The export was cancelled; nothing was sent to Apple."
                            : $"The export failed: {exported.Native.FailureMessage}"
                    }, false);
                // The IPA hash recorded here is later handed to the transfer step, tying the
                // uploaded bytes to what export produced.
                operation = Save(operation with
                {
                    Phase = MobilePublicationPhase.Exported,
                    IpaPath = exported.Native.IpaPath,
                    IpaSha256 = await FileHash(exported.Native.IpaPath, ct),
                    ArchivePath = exported.Native.ArchivePath,
                    SymbolsPath = exported.Native.SymbolsPath,
                });
            }
            // Runs on every call, including resumes that skip export, before anything is uploaded.
            await VerifyIpa(operation, ct);
            // Stopping here skips Finish, so the receipt keeps its current phase and can be
            // resumed; only this stop sets the result's third flag.
            if (!isCurrent())
                return new MobilePublicationResult(operation, false, true,
                    "Publication stopped because the selected application changed. Its receipt is kept to resume.");

            if (operation.UploadId == null)
            {
                progress.Report("Creating the build upload…");
                MobileAppleBuildUpload created = await _uploads.CreateBuildUploadAsync(
                    credentials, connection, operation.MarketingVersion, operation.BuildNumber, ct);
                // The upload id is saved at once, so a resume after a later failure reuses this
                // upload instead of creating a second one.
                operation = Save(operation with { Phase = MobilePublicationPhase.UploadCreated, UploadId = created.Id });
            }
            if (operation.FileId == null)
            {
                progress.Report("Uploading the build…");
                var ipa = new FileInfo(operation.IpaPath);
                MobileAppleUploadFile file = await _uploads.ReserveBuildFileAsync(credentials, operation.UploadId, ipa.Name, ipa.Length, ct);
                // FileId is saved before the transfer starts, so a resume never reserves a second
                // file for the same upload; such a resume skips the transfer and commit and goes
                // straight to polling.
                operation = Save(operation with { Phase = MobilePublicationPhase.FileReserved, FileId = file.Id });
                await _uploads.TransferBuildFileAsync(file, operation.IpaPath, operation.IpaSha256, progress, ct);
                await _uploads.CommitBuildFileAsync(credentials, file.Id, ct);
                operation = Save(operation with { Phase = MobilePublicationPhase.Processing });
            }

            progress.Report("Waiting for Apple to process the build…");
            // Each pass asks for the upload's build id and waits 20 seconds after a miss. With
            // _processingPolls at 3, polls 0 and 1 miss and wait; poll 2 misses, poll + 1 equals
            // 3, and the receipt is finished with its phase unchanged so it can be resumed. A
            // receipt that already has a BuildId skips the loop.
            for (int poll = 0; operation.BuildId == null; poll++)
            {
                MobileAppleBuildUpload upload = await _uploads.BuildUploadAsync(credentials, operation.UploadId, ct);
                if (upload.BuildId != null)
                    operation = Save(operation with { BuildId = upload.BuildId });
                else if (poll + 1 >= _processingPolls)
                    return Finish(operation with { Message = "Apple is still processing the build. Reopen Publish later to resume this receipt." }, false);
                else
                    await _delay(TimeSpan.FromSeconds(20), ct);
            }
            MobileAppleBuild? build = await _reads.PublicationBuildAsync(credentials, connection, operation.BuildId, operation.MarketingVersion, ct);
            // Only the processing state VALID goes on; a missing build or any other state finishes
            // with the phase unchanged.
            if (build == null || build.ProcessingState != "VALID")
                return Finish(operation with { Message = "Apple has not finished processing the build. Reopen Publish later to resume this receipt." }, false);
            // App Review builds and builds without a group stop at Processed; only TestFlight
            // builds with a group are added to it.
            if (forAppReview || operation.Group == null)
                return Finish(operation with { Phase = MobilePublicationPhase.Processed, Message = "The build is processed." }, false);

            progress.Report("Adding the build to the TestFlight group…");
            await _uploads.AddBuildToGroupAsync(credentials, operation.Group.Id, operation.BuildId, ct);
            return Finish(operation with
            {
                Phase = MobilePublicationPhase.Published,
                Message = $"Build {operation.MarketingVersion} ({operation.BuildNumber}) was added to {operation.Group.Name}."
            }, false);
        }
        catch (MobilePublishingException exception)
        {
            // Apple's refusal ends the receipt; the build number it holds stays consumed.
            return Finish(operation with
            {
                Phase = exception.UnknownOutcome ? MobilePublicationPhase.RecoveryRequired : MobilePublicationPhase.ActionRequired,
                Message = exception.Message,
                MutationRefused = true
            }, true);
        }

        // Persists the changed receipt through the lease and returns it, so each step can reassign
        // operation in one expression.
        MobilePublicationOperation Save(MobilePublicationOperation changed)
        {
            lease.Save(changed);
            return changed;
        }

        // Persists the receipt and wraps it in a result. The result asks for action when the
        // caller says so or when the phase is ActionRequired; a null message becomes empty.
        MobilePublicationResult Finish(MobilePublicationOperation changed, bool actionRequired)
        {
            Save(changed);
            return new MobilePublicationResult(changed, actionRequired || changed.Phase == MobilePublicationPhase.ActionRequired,
                false, changed.Message ?? string.Empty);
        }
    }
}
