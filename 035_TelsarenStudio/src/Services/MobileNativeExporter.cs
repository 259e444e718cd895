/*
 * Checks and finalises a native iOS app bundle before export. It re-signs the bundle with
 * codesign, then audits the bundle's Info.plist, privacy manifest, provisioning profile and signed
 * entitlements against the request's export settings. Every external tool call goes through Tool,
 * which turns a non-zero exit, a timeout or a failed start into a MobileDeploymentPhaseException.
 * Bundles are copied with their symbolic links kept, and a finished candidate directory is swapped
 * into place by Promote. If that move fails, Promote restores the previous output.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.VM;
using Telsaren.Mobile.Layout;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Telsaren.Studio.Services;

/// <summary>
/// Works on one function and manifest. The tool fingerprint is captured at construction, so
/// CheckTools can detect a toolchain change between construction and a later check.
/// </summary>
internal sealed class MobileNativeExporter
{
    private readonly TelsarenFunction app; private readonly MobileCompilationManifest manifest;
    /// <summary>
    /// fingerprint is the value captured at construction. currentFingerprint recomputes it on
    /// demand and is compared against it.
    /// </summary>
    private readonly string runtimeAssets, fingerprint; private readonly Func<CancellationToken, Task<string>> currentFingerprint;
    private readonly Func<CancellationToken, Task<MobileProbeOutcome<MobileSigningInventory>>> signingInventory;
    /// <summary>
    /// When no runner is supplied, the constructor creates a default MobileDeploymentProcessRunner,
    /// so _runner is never null.
    /// </summary>
    private readonly BuildSettings? settings; private readonly ProjectMetadata? metadata; private readonly IMobileDeploymentProcessRunner _runner;
    public MobileNativeExporter(TelsarenFunction function, MobileCompilationManifest manifest, string runtimeAssets, string fingerprint, Func<CancellationToken, Task<string>> currentFingerprint, Func<CancellationToken, Task<MobileProbeOutcome<MobileSigningInventory>>> signingInventory, BuildSettings? settings = null, ProjectMetadata? metadata = null, IMobileDeploymentProcessRunner? runner = null)
    {
        app = function
        ; this.manifest = manifest; this.runtimeAssets = runtimeAssets
        ; this.fingerprint = fingerprint; this.currentFingerprint = currentFingerprint
        ; this.signingInventory = signingInventory; this.settings = settings
        ; this.metadata = metadata; _runner = runner ?? new MobileDeploymentProcessRunner();
    }
    private async Task CheckTools(CancellationToken ct)
    {
        // Any difference between the current and captured fingerprints aborts the Build phase with
        // code mob.env.changed.
        if (await currentFingerprint(ct).ConfigureAwait(false) != fingerprint) throw new MobileDeploymentPhaseException(MobileDeploymentPhase.Build, "mob.env.changed", "The developer tools changed during export. Recheck Mobile Setup.");
    }
    private async Task Resign(MobileDeploymentRequest request, string app, MobileExportSigningSelection? signing, string work, IProgress<string> progress, CancellationToken ct)
    {
        // "-" asks codesign for an ad hoc signature when no signing selection is given, and
        // --force replaces any signature already on the bundle.
        List<string> arguments = ["--force", "--sign", signing?.Identity.Sha1 ?? "-"];
        if (signing != null)
        {
            // The entitlements already embedded in the bundle are read back, so a real identity
            // re-signs with the same entitlements. Malformed output makes XDocument.Load throw
            // before anything is written to the work directory.
            string entitlements = (await Tool(request, "/usr/bin/codesign", ["--display", "--entitlements", "-", "--xml", app], progress, ct, "mob.export.sign.failed").ConfigureAwait(false)).StandardOutput;
            using (XmlReader reader = XmlReader.Create(new StringReader(entitlements), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                // Validate the raw entitlements while their markup and XML 1.0 character references are intact.
                XDocument.Load(reader);
                string entitlementsPath = Path.Combine(work, "SigningEntitlements.plist");
                // The file is written as UTF-8 without a byte order mark.
                await File.WriteAllTextAsync(entitlementsPath, entitlements, new UTF8Encoding(false), ct).ConfigureAwait(false);
                arguments.AddRange(["--entitlements", entitlementsPath]);
            }
        }
        // codesign takes the bundle path as its last argument, so it is appended after every
        // option.
        arguments.Add(app);
        await Tool(request, "/usr/bin/codesign", arguments, progress, ct, "mob.export.sign.failed").ConfigureAwait(false);
        // The signature is checked with --deep --strict straight after signing. A failure surfaces
        // with the same mob.export.sign.failed code.
        await VerifySignature(request, app, progress, ct).ConfigureAwait(false);
    }
    private Task<MobileProbeProcessResult> VerifySignature(MobileDeploymentRequest request, string app, IProgress<string> progress, CancellationToken ct) => Tool(request, "/usr/bin/codesign", ["--verify", "--deep", "--strict", app], progress, ct, "mob.export.sign.failed");
    private async Task AuditPackage(MobileDeploymentRequest request, string app, MobileExportSigningSelection? signing, IProgress<string> progress, CancellationToken ct)
    {
        // plutil with "-o -" prints Info.plist as XML 1 on standard output, whatever its stored
        // format, so it can be parsed with XDocument.
        MobileProbeProcessResult plist = await Tool(request, "/usr/bin/plutil", ["-convert", "xml1", "-o", "-", Path.Combine(app, "Info.plist")], progress, ct, "mob.export.inspection.failed").ConfigureAwait(false);
        XDocument document = ReadXml(plist.StandardOutput);
        // The root is the plist element, and its dict child holds the settings. Without that child
        // the audit stops with InvalidDataException.
        XElement? dict = document.Root?.Element("dict") ?? throw new InvalidDataException("The app manifest has no dictionary.");
        // In a plist dict each key element is followed by its value element, so this returns the
        // sibling after the matching key, or null when the key is absent. A key that appears twice
        // makes SingleOrDefault throw InvalidOperationException.
        XElement? CoreFoundation(string key) => dict.Elements("key").SingleOrDefault(x => x.Value == key)?.ElementsAfterSelf().FirstOrDefault();
        // UIDeviceFamily values are sorted before comparison, so an array holding 2 then 1 passes,
        // but one holding only 1 fails. UIRequiresFullScreen fails only when it is present as a
        // true element; absent or false passes.
        if (CoreFoundation("CFBundleIdentifier")?.Value != request.BundleIdentifier || CoreFoundation("CFBundleName")?.Value != request.ApplicationTitle || CoreFoundation("CFBundleDisplayName")?.Value != request.ApplicationTitle || CoreFoundation("CFBundleShortVersionString")?.Value != request.ApplicationDisplayVersion || CoreFoundation("CFBundleVersion")?.Value != request.ApplicationVersion || CoreFoundation("MinimumOSVersion")?.Value != request.Export.MinimumOSVersion || (CoreFoundation("UIDeviceFamily")?.Elements().Select(element => element.Value).Order().SequenceEqual(["1", "2"]) != true) || CoreFoundation("UIRequiresFullScreen")?.Name.LocalName == "true") throw new InvalidDataException("The effective app identity, version, device families or resizability does not match the project's export settings.");
        // Plist booleans are the element names true and false, so the local name is compared. A
        // missing key yields null and fails either way.
        if (CoreFoundation("ITSAppUsesNonExemptEncryption")?.Name.LocalName != (request.Export.UsesNonExemptEncryption ? "true" : "false")) throw new InvalidDataException("The effective app encryption declaration does not match the project's export settings.");
        // The expected orientation arrays come from recomposing the authored plist from the export
        // settings. Single throws if the composed plist lacks either orientation key.
        XElement authoredMetadata = ReadXml(MobileExportPlist.ComposeInfoMobilePlist(request.Export)).Root!.Element("dict")!;
        // SequenceEqual is order-sensitive, so the bundled orientations must appear in the same
        // order as in the composed plist, not just as the same set.
        foreach (string orientation in new[] { "UISupportedInterfaceOrientations", "UISupportedInterfaceOrientations~ipad" }) { XElement expectedOrientationArray = authoredMetadata.Elements("key").Single(element => element.Value == orientation).ElementsAfterSelf().First(); if (CoreFoundation(orientation)?.Name.LocalName != "array" || !expectedOrientationArray.Elements().Select(element => element.Value).SequenceEqual(CoreFoundation(orientation)!.Elements().Select(element => element.Value))) throw new InvalidDataException("The effective app orientation metadata does not match the export settings."); }
        // The scene manifest must be a dict whose UIApplicationSupportsMultipleScenes value is
        // false; a missing manifest or key fails.
        XElement? scenes = CoreFoundation("UIApplicationSceneManifest"); if (scenes?.Name.LocalName != "dict" || scenes.Elements("key").SingleOrDefault(element => element.Value == "UIApplicationSupportsMultipleScenes")?.ElementsAfterSelf().FirstOrDefault()?.Name.LocalName != "false") throw new InvalidDataException("The app's required scene metadata is missing or incompatible.");
        string sdk = MobileSimulatorDeploymentPhases.Combination(request).IosSdk;
        // For simulator runtime identifiers the SDK name keeps its version suffix but swaps the
        // "iphoneos" prefix for "iphonesimulator". The prefix itself is not checked; only its
        // length is skipped, and a shorter sdk string makes AsSpan throw.
        string expectedBundledSdk = request.RuntimeIdentifier.StartsWith("iossimulator-", StringComparison.Ordinal) ? string.Concat("iphonesimulator", sdk.AsSpan("iphoneos".Length)) : sdk;
        if (CoreFoundation("DTSDKName")?.Value != expectedBundledSdk) throw new InvalidDataException("The effective app SDK metadata does not match the qualified toolchain.");
        if (request.Export.AppIconData != null) { if (!File.Exists(Path.Combine(app, "Assets.car")) || new FileInfo(Path.Combine(app, "Assets.car")).Length == 0) throw new InvalidDataException("The exported app is missing its compiled icon catalogue."); foreach (string platformIconContainer in new[] { "CFBundleIcons", "CFBundleIcons~ipad" }) { XElement? icons = CoreFoundation(platformIconContainer); XElement? v = icons?.Elements("key").SingleOrDefault(e => e.Value == "CFBundlePrimaryIcon")?.ElementsAfterSelf().FirstOrDefault(); XElement? name = v?.Elements("key").SingleOrDefault(e => e.Value == "CFBundleIconName")?.ElementsAfterSelf().FirstOrDefault(); XElement? files = v?.Elements("key").SingleOrDefault(e => e.Value == "CFBundleIconFiles")?.ElementsAfterSelf().FirstOrDefault(); if (icons?.Name.LocalName != "dict" || v?.Name.LocalName != "dict" || name?.Value != "AppIcon" || files?.Name.LocalName != "array" || !files.Elements().Any() || files.Elements().Any(file => file.Name.LocalName != "string" || Path.GetFileName(file.Value) != file.Value || !Directory.EnumerateFiles(app, "*.png").Any(path => (Path.GetFileNameWithoutExtension(path) == file.Value || Path.GetFileNameWithoutExtension(path).StartsWith(file.Value + "@", StringComparison.Ordinal) || Path.GetFileNameWithoutExtension(path).StartsWith(file.Value + "~", StringComparison.Ordinal)) && new FileInfo(path).Length > 0))) throw new InvalidDataException("The effective phone/tablet icon metadata does not match the bundled app icon files."); } }
        // The bundled top-level privacy manifest is the expected side. A missing file makes the
        // read throw.
        string expectedPrivacyXml = await File.ReadAllTextAsync(Path.Combine(app, "PrivacyInfo.xcprivacy"), ct).ConfigureAwait(false);
        XDocument expectedPrivacy = ReadXml(expectedPrivacyXml);
        XDocument actualPrivacy = ReadXml(await ComposedPrivacy(request, app, progress, ct).ConfigureAwait(false));
        // The comparison is structural. ReadXml drops whitespace, so formatting differences alone
        // do not fail it.
        if (!XNode.DeepEquals(expectedPrivacy.Root, actualPrivacy.Root)) throw new InvalidDataException("The effective privacy manifest does not match the audited author/runtime declarations.");
        if (signing != null)
        {
            // security cms -D decodes the signed provisioning profile into its plist text for
            // parsing.
            MobileProbeProcessResult profile = await Tool(request, "/usr/bin/security", ["cms", "-D", "-i", Path.Combine(app, "embedded.mobileprovision")], progress, ct, "mob.export.inspection.failed").ConfigureAwait(false);
            MobileProbeOutcome<MobileProvisioningProfileEvidence> evidence = MobileTargetParsers.ParseProvisioningProfile(profile.StandardOutput, "embedded.mobileprovision");
            // The profile must parse, carry the selected profile's UUID and be unexpired at the
            // current UTC time. Distribution requires an App Store profile; any other purpose
            // requires a development profile.
            if (!evidence.IsEvidence || evidence.Value!.Uuid != signing.Profile.Uuid || evidence.Value.IsExpired(DateTimeOffset.UtcNow) || (request.Purpose == "distribution" ? !evidence.Value.IsAppStoreProfile : !evidence.Value.IsDevelopmentProfile)) throw new InvalidDataException("The effective app's provisioning profile does not match the selected signing method.");
            MobileProbeProcessResult inspect = await Tool(request, "/usr/bin/codesign", ["--display", "--entitlements", "-", "--xml", app], progress, ct, "mob.export.inspection.failed").ConfigureAwait(false);
            XElement? entitlements = ReadXml(inspect.StandardOutput).Root?.Element("dict") ?? throw new InvalidDataException("The signed entitlements are missing.");
            XElement? taskAllow = entitlements.Elements("key").SingleOrDefault(element => element.Value == "get-task-allow")?.ElementsAfterSelf().FirstOrDefault();
            string? applicationIdentifier = entitlements.Elements("key").SingleOrDefault(element => element.Value == "application-identifier")?.ElementsAfterSelf().FirstOrDefault()?.Value;
            // The signed application-identifier must be one of the profile's prefixes, a dot, then
            // the bundle identifier, for example ABCDE12345.com.example.app. For distribution,
            // get-task-allow must be present and false.
            if (applicationIdentifier == null || !evidence.Value.CoversApplicationIdentifier(applicationIdentifier) || !evidence.Value.ApplicationIdentifierPrefixes.Any(prefix => applicationIdentifier == prefix + "." + request.BundleIdentifier) || (request.Purpose == "distribution" && taskAllow?.Name.LocalName != "false")) throw new InvalidDataException("The effective signed entitlements do not match this app and distribution purpose.");
        }
    }
    private static XDocument ReadXml(string xml)
    {
        // Ignoring the DTD lets plists with a DOCTYPE load without fetching it, and dropping
        // whitespace keeps indentation out of Elements and DeepEquals comparisons.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true };
        using XmlReader reader = XmlReader.Create(new StringReader(xml), settings);
        return XDocument.Load(reader);
    }
    private async Task<string> ComposedPrivacy(MobileDeploymentRequest request, string app, IProgress<string> progress, CancellationToken ct)
    {
        List<XDocument> documents = [];
        string appManifest = Path.Combine(app, "PrivacyInfo.xcprivacy");
        // Nested privacy manifests, such as those inside bundled frameworks, are collected
        // recursively, and the top-level manifest is skipped. The composed result can then be
        // compared against that top-level manifest.
        foreach (string file in Directory.EnumerateFiles(app, "PrivacyInfo.xcprivacy", SearchOption.AllDirectories))
        {
            if (file == appManifest) continue;
            MobileProbeProcessResult converted = await Tool(request, "/usr/bin/plutil", ["-convert", "xml1", "-o", "-", file], progress, ct, "mob.export.privacy.invalid").ConfigureAwait(false);
            documents.Add(ReadXml(converted.StandardOutput));
        }
        IReadOnlyList<(MobilePrivacyApiCategory Category, string Reason)> contributions = MobileDependencyPrivacy.Contributions(documents, request.Export.Privacy);
        string composed = MobilePrivacyManifestCatalogue.ComposeAppManifest(request.Export.Privacy, contributions, out IReadOnlyList<string> problems);
        // Any composition problem aborts the audit, with all problems joined into one message.
        if (problems.Count != 0) throw new InvalidDataException(string.Join(" ", problems));
        return composed;
    }
    private async Task<MobileProbeProcessResult> Tool(MobileDeploymentRequest request, string executable, IReadOnlyList<string> arguments, IProgress<string> progress, CancellationToken ct, string code)
    {
        ProcessStartInfo start = MobileSimulatorDeploymentPhases.CreateStartInfo(request, executable, arguments, StudioPaths.MobileHostDirectory);
        // The working directory is created first, because a process cannot start in a directory
        // that does not exist.
        Directory.CreateDirectory(start.WorkingDirectory);
        // plutil, security and codesign --display runs produce plist, profile or entitlement text
        // that is parsed here. Their reports go to a no-op sink instead of the caller's progress,
        // and the runner receives true as its final flag.
        bool evidenceTool = executable is "/usr/bin/security" or "/usr/bin/plutil" || arguments.Contains("--display");
        // Checking cancellation after the run makes a cancelled token throw even when the runner
        // returned a result.
        MobileProbeProcessResult result = await _runner.RunAsync(start, evidenceTool ? EvidenceProgress.Instance : progress, ct, evidenceTool).ConfigureAwait(false); ct.ThrowIfCancellationRequested();
        // The message prefers the runner's failure text, then a timeout note, then standard error
        // followed by standard output.
        if (result.ExitCode != 0 || result.TimedOut || result.FailedToStart) throw new MobileDeploymentPhaseException(MobileDeploymentPhase.Build, code, "The native export tool failed (exit " + result.ExitCode + "). " + (result.FailureMessage ?? (result.TimedOut ? "The tool timed out." : result.StandardError + result.StandardOutput)));
        return result;
    }
    /// <summary>
    /// A progress sink that discards every report; a single shared instance is enough.
    /// </summary>
    private sealed class EvidenceProgress : IProgress<string>
    {
        internal static readonly EvidenceProgress Instance = new();
        public void Report(string value) { }
    }
    private static void Inspect(string app, string identifier)
    {
        MobileDistributionPackageInspector.InspectionResult inspection = MobileDistributionPackageInspector.Inspect(app, identifier);
        // All problems found by the inspector are joined into one Build-phase failure.
        if (!inspection.Passed) throw new MobileDeploymentPhaseException(MobileDeploymentPhase.Build, "mob.export.inspection.failed", string.Join(" ", inspection.Problems));
    }
    /// <summary>
    /// The copy recurses through directories. Symbolic links are recreated with the same target
    /// text instead of being followed, so links inside bundles survive. File.Copy does not
    /// overwrite, and cancellation between entries leaves a partial copy behind.
    /// </summary>
    private static void CopyTree(string source, string destination, CancellationToken ct) { Directory.CreateDirectory(destination); foreach (FileSystemInfo entry in new DirectoryInfo(source).EnumerateFileSystemInfos()) { ct.ThrowIfCancellationRequested(); string target = Path.Combine(destination, entry.Name); string? link = entry.LinkTarget; if (link != null) { if (entry is DirectoryInfo) Directory.CreateSymbolicLink(target, link); else File.CreateSymbolicLink(target, link); } else if (entry is DirectoryInfo) CopyTree(entry.FullName, target, ct); else File.Copy(entry.FullName, target); } }
    /// <summary>
    /// An existing destination is first moved aside under a unique .previous- name. If moving the
    /// candidate in fails, the old output is moved back and the error rethrown. Failing to delete
    /// the set-aside copy afterwards is reported as progress, not as an export failure.
    /// </summary>
    private static void Promote(string candidate, string destination, IProgress<string> progress) { string old = destination + ".previous-" + Guid.NewGuid().ToString("N"); bool existing = Directory.Exists(destination); if (existing) Directory.Move(destination, old); try { Directory.Move(candidate, destination); } catch { if (existing) Directory.Move(old, destination); throw; } if (existing) { try { Directory.Delete(old, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { progress.Report("The export succeeded; its previous output could not be removed."); } } }
}
