/*
 * Turns a compiled function into a native iOS app package and deploys it to a simulator or a
 * connected device, one phase at a time. CompileAsync snapshots the bytecode, manifest, runtime
 * assemblies and embedded head sources into memory and derives a cache identity from their hashes.
 * StageAsync writes that state out as a project directory and moves it into the cache,
 * BuildCandidateAsync runs dotnet on it, and InstallAsync and LaunchAsync drive simctl or
 * devicectl. Each tool call goes through Command, which runs it in a cleared environment and turns
 * a failure into a phase exception with a diagnostic code. Dispose removes the owned staging
 * directory.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>Studio's concrete simulator and device deployment phases.</summary>
internal sealed partial class MobileSimulatorDeploymentPhases(
    TelsarenFunction function, MobileCompilationManifest manifest, string nativeRuntimeAssets,
    string simulatorId, string fingerprint, Func<CancellationToken, Task<string>> currentFingerprint,
    BuildSettings? settings = null, ProjectMetadata? metadata = null,
    IMobileDeploymentProcessRunner? runner = null, bool requiresTarget = true) : IMobileDeploymentPhases, IDisposable
{
    /// <summary>
    /// Must match the "TelsarenPayload/" prefix that CreateProject gives to bundled payload
    /// resources as their logical names.
    /// </summary>
    internal const string PayloadDirectory = "TelsarenPayload";
    /// <summary>
    /// Runtime assembly bytes from the native asset reader, keyed by file name with ordinal
    /// comparison. CompileAsync fills it, StageAsync writes it to runtime/, and it feeds the cache
    /// identity.
    /// </summary>
    private readonly Dictionary<string,byte[]> _runtime = new(StringComparer.Ordinal);
    /// <summary>
    /// Bytes of the embedded head sources, keyed by the names in HeadFiles. CompileAsync reads them
    /// from manifest resources and StageAsync copies them into the staging root.
    /// </summary>
    private readonly Dictionary<string,byte[]> _head = new(StringComparer.Ordinal);
    /// <summary>
    /// Each name is read as the resource "Telsaren.Studio.MobileHead." plus the name. The .cs
    /// entries become Compile items, the .plist files become bundle inputs, and MobileiOS.targets
    /// is imported by the generated project.
    /// </summary>
    private static readonly string[] HeadFiles = [
        "Program.cs","IosMobileGeometryAdapter.cs","IosNativeNavigationChrome.cs","IosViewDisposal.cs",
        "BootHostServices.cs","MobileCheckpointStore.cs","MobileSceneDiscard.cs","MobileRenderDisposalQueue.cs",
        "Info.plist","Info.mobile.plist","MobileiOS.targets"
    ];
    /// <summary>
    /// The manifest as passed in. CompileAsync serializes it and works from the deserialized copy,
    /// so the checked resources and the staged JSON come from the same bytes.
    /// </summary>
    private readonly MobileCompilationManifest _inputManifest = manifest;
    /// <summary>
    /// Resolved to an absolute path once, so later reads do not depend on the current directory.
    /// </summary>
    private readonly string _assets = Path.GetFullPath(nativeRuntimeAssets);
    private readonly BuildSettings? _settings = settings;
    private readonly ProjectMetadata? _metadata = metadata;
    private readonly string _simulatorId = simulatorId;
    private readonly string _fingerprint = fingerprint;
    private readonly Func<CancellationToken, Task<string>> _currentFingerprint = currentFingerprint;
    /// <summary>
    /// A substituted runner also lets Guard skip its macOS host check, because that check applies
    /// only to the default runner type.
    /// </summary>
    private readonly IMobileDeploymentProcessRunner _runner = runner ?? new MobileDeploymentProcessRunner();
    /// <summary>
    /// When false, Guard accepts a missing or malformed target id and the incremental native build
    /// cache is never used.
    /// </summary>
    private readonly bool _requiresTarget = requiresTarget;
    /// <summary>
    /// Set by CompileAsync. StageAsync refuses to run unless both are set and the image still
    /// hashes to the value CompileAsync returned.
    /// </summary>
    private byte[]? _image, _manifestBytes;
    private MobileCompilationManifest? _manifest;
    private MobileExportSettings? _export;
    /// <summary>
    /// _work is the per-run staging directory under the cache root. _source is the cached project
    /// directory that _work is moved into, named by CacheIdentity.
    /// </summary>
    private string? _work, _source;
    private MobileDeploymentCache? _cache;
    private MobileDeploymentMarker? _marker;
    /// <summary>
    /// Set once a device install succeeds, so InstalledMarkerAsync can return the in-memory marker
    /// without copying it back from the device.
    /// </summary>
    private bool _installedOnDevice;
    internal static IReadOnlyList<string> RuntimeAssemblies => MobileNativeAssetContract.Current.Assemblies;
    /// <summary>
    /// Lowercase hex SHA-256 over a '|'-joined description of every staged input. It names the
    /// cached source directory, so identical inputs reuse one directory.
    /// </summary>
    public string? CacheIdentity { get; private set; }
    /// <summary>
    /// Throws until StageAsync has set the path, which guards against any build or launch step
    /// running before staging.
    /// </summary>
    internal string WorkDirectory => _work ?? throw new InvalidOperationException("The deployment has not staged.");
    internal string SourceDirectory => _source ?? throw new InvalidOperationException("The deployment has not staged.");

    /// <summary>
    /// Builds the whole in-memory snapshot on a worker thread and returns the image hash, which
    /// StageAsync must receive back unchanged. Asset and data faults are mapped to Stage-phase
    /// codes; phase exceptions pass through untouched.
    /// </summary>
    public async Task<string> CompileAsync(MobileDeploymentRequest request, MobileDeploymentCache cache,
        IProgress<string> progress, CancellationToken ct)
    {
        // Guard runs first, so an unsupported host, an unselected target or a bad purpose fails
        // before any snapshot work.
        Guard(request);
        // The export settings are frozen once and stored, so the later phases, and the plist and
        // privacy hashes below, all see the same values.
        _export = request.Export.Freeze();
        request = request with { Export = _export };
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                _image = MobileBytecodeImage.Snapshot(function, _settings, _metadata, request.BundleIdentifier); // owned snapshot; no file path
                _manifestBytes = MobileManifestJson.Serialize(_inputManifest);
                _manifest = MobileManifestJson.Deserialize(_manifestBytes);
                // Only the first path segment is compared against reserved names. "Frameworks/x"
                // is rejected, "art/Info.plist" is accepted, and any control character in the path
                // is rejected.
                foreach (var resource in _manifest.Resources)
                    if (Reserved(resource.RelativePath) || resource.RelativePath.Any(char.IsControl))
                        throw new InvalidDataException("A resource conflicts with a native package input.");
                // Asset selection depends on configuration, purpose, debug capability, target
                // framework and the Avalonia version of the matching toolchain combination.
                // Combination throws if no combination matches.
                var runtimeSnapshot = MobileNativeAssetReader.Read(
                    _assets, request.Context.Configuration, request.Purpose,
                    request.DebugCapability, request.TargetFramework, Combination(request).Avalonia, ct);
                if (!runtimeSnapshot.IsValid)
                    throw Failure(MobileDeploymentPhase.Stage, runtimeSnapshot.DiagnosticCode,
                        runtimeSnapshot.Message);
                foreach (var file in runtimeSnapshot.Files)
                    _runtime[file.Key] = file.Value;
                foreach (var name in HeadFiles)
                {
                    // A missing resource stream is reported as corrupt data, and the catch below
                    // maps that to mob.assets.corrupt.
                    using var stream = typeof(MobileSimulatorDeploymentPhases).Assembly.GetManifestResourceStream(
                        "Telsaren.Studio.MobileHead." + name)
                        ?? throw new InvalidDataException("The native head source is missing: " + name);
                    using var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    _head[name] = memory.ToArray();
                }
                // The image hash is both the return value and the second field of the identity
                // text, after the runtime ABI.
                var compilationHash = Hash(_image);
                // Fields are joined by '|' in a fixed order. Changing any build-relevant request
                // value or the tool fingerprint gives a new CacheIdentity and so a new source
                // directory.
                var text = new StringBuilder(MobileNativeAssetContract.Current.RuntimeAbi).Append('|').Append(compilationHash)
                    .Append('|').Append(Hash(_manifestBytes)).Append('|').Append(_fingerprint)
                    .Append('|').Append(request.BundleIdentifier).Append('|').Append(request.ApplicationTitle)
                    .Append('|').Append(request.ApplicationDisplayVersion).Append('|').Append(request.ApplicationVersion)
                    .Append('|').Append(request.Context.Configuration).Append('|').Append(request.RuntimeIdentifier)
                    .Append('|').Append(request.TargetFramework).Append('|').Append(request.DebugCapability)
                    .Append('|').Append(request.Purpose);
                // The composed plist and privacy manifest are hashed instead of the raw export
                // settings, so only changes that alter the staged files change the identity.
                text.Append('|').Append(Hash(Encoding.UTF8.GetBytes(
                    MobileExportPlist.ComposeInfoMobilePlist(request.Export))));
                text.Append('|').Append(Hash(Encoding.UTF8.GetBytes(
                    MobilePrivacyManifestCatalogue.ComposeAppManifest(
                        request.Export.Privacy, usedCodes: null, out _))));
                // The icon hash is appended only when an icon exists, so an icon-free export does
                // not get an extra field.
                if (request.Export.AppIconData is not null) text.Append('|').Append(Hash(request.Export.AppIconData));
                // Runtime and head files are merged and sorted by name with ordinal comparison, so
                // dictionary order cannot change the identity. Each one adds "|name=hash".
                foreach (var entry in _runtime.Concat(_head).OrderBy(e => e.Key, StringComparer.Ordinal))
                    text.Append('|').Append(entry.Key).Append('=').Append(Hash(entry.Value));
                CacheIdentity = Hash(Encoding.UTF8.GetBytes(text.ToString()));
                return compilationHash;
            }, ct).ConfigureAwait(false);
        }
        catch (MobileDeploymentPhaseException) { throw; }
        catch (InvalidDataException ex) { throw Failure(MobileDeploymentPhase.Stage, "mob.assets.corrupt", ex.Message); }
        catch (ArgumentException ex) { throw Failure(MobileDeploymentPhase.Stage, "mob.assets.corrupt", ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw Failure(MobileDeploymentPhase.Stage, "mob.assets.missing", ex.Message); }
    }

    /// <summary>
    /// Writes the frozen snapshot as a buildable project in a fresh staging directory, then moves
    /// it to the cache path named by CacheIdentity. It needs CompileAsync to have run on this
    /// instance and imageSha256 to be the hash it returned.
    /// </summary>
    public async Task StageAsync(MobileDeploymentRequest request, MobileDeploymentCache cache,
        string imageSha256, IProgress<string> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Guard(request);
        // The request is rebuilt with the frozen export, whatever export the caller passes now.
        request = request with { Export = _export ?? throw new InvalidOperationException("The export inputs have not been frozen.") };
        // A mismatched hash means the caller is staging a compilation other than the one this
        // instance snapshotted, so staging stops before writing anything.
        if (_image is null || _manifestBytes is null || _manifest is null || Hash(_image) != imageSha256)
            throw Failure(MobileDeploymentPhase.Stage, "mob.assets.corrupt", "The staged image does not match the frozen compilation.");
        // The marker records the request and image hash together with CacheIdentity. It is later
        // written as telsaren-package-info.txt and compared with what is installed.
        _marker = MobileDeploymentMarker.For(request, imageSha256) with { CacheIdentity = CacheIdentity };
        _cache = cache;
        // A random name per run keeps concurrent or abandoned stagings from sharing a directory.
        _work = Path.Combine(cache.Root, "staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_work);
        // Presumably canonicalizes the directory just created. Every later path is built from this
        // result.
        _work = MobileNativePaths.ExistingDirectory(_work);
        foreach (var file in _head)
            await File.WriteAllBytesAsync(Path.Combine(_work, file.Key), file.Value, ct).ConfigureAwait(false);
        // Written after the head files, so the composed export plist replaces the embedded
        // Info.mobile.plist copied just before.
        await File.WriteAllTextAsync(
            Path.Combine(_work, "Info.mobile.plist"),
            MobileExportPlist.ComposeInfoMobilePlist(request.Export), ct)
            .ConfigureAwait(false);
        var privacyManifest = MobilePrivacyManifestCatalogue.ComposeAppManifest(
            request.Export.Privacy, usedCodes: null, out var privacyConflicts);
        // Unlike CompileAsync, which discards the conflict list, staging fails with every reported
        // conflict joined by spaces.
        if (privacyConflicts.Count > 0)
            throw Failure(MobileDeploymentPhase.Stage, "mob.export.privacy.conflict",
                string.Join(" ", privacyConflicts));
        var payload = Path.Combine(_work, "payload");
        Directory.CreateDirectory(payload);
        // The payload folder holds the image, manifest, marker, privacy manifest and resources.
        // CreateProject turns each file there into a bundle resource.
        await File.WriteAllBytesAsync(Path.Combine(payload, "app.objoc"), _image, ct).ConfigureAwait(false);
        await File.WriteAllBytesAsync(Path.Combine(payload, "mobile-manifest.json"), _manifestBytes, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(payload, "telsaren-package-info.txt"), _marker.Format(), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(
            Path.Combine(payload, "PrivacyInfo.xcprivacy"), privacyManifest, ct)
            .ConfigureAwait(false);
        foreach (var resource in _manifest.Resources)
        {
            // Manifest paths use '/', which is converted to the host separator. Nested folders are
            // created for each resource.
            var local = Path.Combine(payload, resource.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            await File.WriteAllBytesAsync(local, resource.Data, ct).ConfigureAwait(false);
        }
        var runtime = Path.Combine(_work, "runtime");
        Directory.CreateDirectory(runtime);
        foreach (var file in _runtime) await File.WriteAllBytesAsync(Path.Combine(runtime, file.Key), file.Value, ct).ConfigureAwait(false);
        // Pins the SDK and workload set of the matching combination and disables roll-forward and
        // prereleases, so the build cannot pick another installed SDK.
        await File.WriteAllTextAsync(Path.Combine(_work, "global.json"), "{\"sdk\":{\"version\":\"" + Combination(request).DotnetSdk + "\",\"rollForward\":\"disable\",\"allowPrerelease\":false},\"workload\":{\"version\":\"" + Combination(request).WorkloadSet + "\"}}", ct).ConfigureAwait(false);
        // Clears inherited package sources and lists a single feed, so machine-level NuGet
        // settings do not reach the build.
        await File.WriteAllTextAsync(Path.Combine(_work, "NuGet.Config"), "<configuration><packageSources><clear/><add key=\"nuget.org\" value=\"https://api.nuget.org/v3/index.json\"/></packageSources></configuration>", ct).ConfigureAwait(false);
        // Empty props and targets files keep MSBuild from importing Directory.Build files from
        // folders above the staging directory.
        foreach (var name in new[] { "Directory.Build.props", "Directory.Build.targets" })
            await File.WriteAllTextAsync(Path.Combine(_work, name), "<Project />", ct).ConfigureAwait(false);
        if (request.Export.AppIconData is { } appIconPng)
            StageIcon(appIconPng, _work, ct);
        // The project is generated after every payload file is written, because CreateProject
        // enumerates the payload folder from disk.
        CreateProject(request, payload).Save(Path.Combine(_work, "TelsarenApp.iOS.csproj"));
        // CacheIdentity is set by CompileAsync, which must have completed first.
        _source = Path.Combine(cache.HeadDirectory, "inputs", CacheIdentity!);
        Directory.CreateDirectory(Path.GetDirectoryName(_source)!);
        // Only the parent is resolved through ExistingDirectory, because the identity folder
        // itself may not exist yet.
        _source = Path.Combine(
            MobileNativePaths.ExistingDirectory(Path.GetDirectoryName(_source)!),
            CacheIdentity!);
        // An existing directory for this identity is moved aside, the new staging is moved in, and
        // the old copy is moved back if that fails. It is deleted only after the swap succeeds.
        if (Directory.Exists(_source))
        {
            var old = _source + ".previous-" + Guid.NewGuid().ToString("N");
            Directory.Move(_source, old);
            try { Directory.Move(_work, _source); }
            catch { Directory.Move(old, _source); throw; }
            Directory.Delete(old, recursive: true);
        }
        else
            Directory.Move(_work, _source);
        // The staging path now lives at _source, so an empty _work is recreated for build output,
        // obj files, archives and debug secrets. Dispose later removes it.
        Directory.CreateDirectory(_work);
    }

    /// <summary>
    /// Builds the SDK-style csproj. Default items are off, so everything compiled or bundled must
    /// be listed explicitly: head .cs files, runtime references with hint paths into runtime/,
    /// plists, the optional icon catalogue and every payload file.
    /// </summary>
    private static XDocument CreateProject(MobileDeploymentRequest request, string payload)
    {
        XElement Property(string name, string value) => new(name, value);
        var property = new XElement("PropertyGroup",
            Property("OutputType","Exe"), Property("TargetFramework", request.TargetFramework),
            Property("EnableDefaultItems","false"),Property("ImplicitUsings","enable"),Property("Nullable","enable"),
            Property("SupportedOSPlatformVersion",request.Export.MinimumOSVersion),
            Property("ApplicationId",request.BundleIdentifier),
            Property("ApplicationTitle",request.ApplicationTitle),
            Property("ApplicationDisplayVersion",request.ApplicationDisplayVersion),
            Property("ApplicationVersion",request.ApplicationVersion));
        // Debug capability adds a compile constant after any existing DefineConstants, keeping the
        // project's own symbols.
        if (request.DebugCapability) property.Add(Property("DefineConstants","$(DefineConstants);TELSAREN_MOBILE_DEBUG"));
        // Distribution builds turn off debug symbols. Guard has already required Release with no
        // debugging for this purpose.
        if (request.Purpose == "distribution")
        {
            property.Add(Property("DebugSymbols", "false"));
            property.Add(Property("DebugType", "none"));
        }
        var items = new XElement("ItemGroup");
        // Only the .cs head files are compiled. The plists and targets file are added separately
        // below.
        foreach (var file in HeadFiles.Where(name => name.EndsWith(".cs", StringComparison.Ordinal)))
            items.Add(new XElement("Compile", new XAttribute("Include", file)));
        // Purpose and debug capability are embedded as assembly metadata, so the built app carries
        // them as "on" or "off" values.
        items.Add(new XElement("AssemblyMetadata", new XAttribute("Include","TelsarenPackagePurpose"),
            new XAttribute("Value",request.Purpose)));
        items.Add(new XElement("AssemblyMetadata", new XAttribute("Include","TelsarenDebugCapability"),
            new XAttribute("Value",request.DebugCapability ? "on" : "off")));
        foreach (var package in new[]{"Avalonia.iOS","Avalonia.Themes.Fluent","Avalonia.Controls.ColorPicker"})
            items.Add(new XElement("PackageReference", new XAttribute("Include",package), new XAttribute("Version","12.1.2")));
        items.Add(new XElement("PackageReference", new XAttribute("Include","Svg.Skia"), new XAttribute("Version","5.1.1")));
        items.Add(new XElement("PackageReference", new XAttribute("Include","Microsoft.Data.Sqlite"), new XAttribute("Version","10.0.12")));
        items.Add(new XElement("PackageReference",
            new XAttribute("Include","SQLitePCLRaw.bundle_e_sqlite3"),
            new XAttribute("Version","3.0.5")));
        // Each runtime assembly name is resolved to "runtime/<name>.dll", where StageAsync wrote
        // the runtime files.
        foreach (var assembly in RuntimeAssemblies)
            items.Add(new XElement("Reference",new XAttribute("Include",assembly),
                new XElement("HintPath", Path.Combine("runtime", $"{assembly}.dll"))));
        items.Add(new XElement("None", new XAttribute("Include","Info.plist")));
        // Info.mobile.plist is merged as a partial manifest into Info.plist, which is listed only
        // as a None item.
        items.Add(new XElement("PartialAppManifest", new XAttribute("Include","Info.mobile.plist")));
        var hasAppIcon = request.Export.AppIconData is not null;
        // The AppIcon property and image assets are added only when StageIcon has produced
        // Assets.xcassets.
        if (hasAppIcon)
        {
            property.Add(Property("AppIcon", "AppIcon"));
            items.Add(new XElement("ImageAsset",
                new XAttribute("Include", "Assets.xcassets/**/*")));
        }
        // Runs after staging has written the payload, so resources, the marker and the privacy
        // manifest are all found here.
        foreach (var file in Directory.EnumerateFiles(payload,"*",SearchOption.AllDirectories))
        {
            var logical = Path.GetRelativePath(payload,file).Replace(Path.DirectorySeparatorChar,'/');
            // The package marker and privacy manifest go at the bundle root, where
            // InstalledMarkerAsync reads the marker from the app container. Everything else goes
            // under TelsarenPayload/, which matches PayloadDirectory.
            var name = logical is "telsaren-package-info.txt" or "PrivacyInfo.xcprivacy"
                ? logical : "TelsarenPayload/" + logical;
            // Include points at the file's path relative to the project, LogicalName sets where it
            // lands in the bundle, and Link keeps the payload-relative display path.
            items.Add(new XElement("BundleResource", new XAttribute("Include", Path.Combine("payload", Path.GetRelativePath(payload,file))),
                new XAttribute("LogicalName",name),new XAttribute("Link",logical)));
        }
        return new XDocument(new XElement("Project",new XAttribute("Sdk","Microsoft.NET.Sdk"),
            property,items,new XElement("Import",new XAttribute("Project","MobileiOS.targets"))));
    }

    /// <summary>
    /// Needs a decodable 1024 by 1024 image. It renders each icon slot at its pixel size onto an
    /// opaque white background and writes the files plus the Contents.json catalogue Xcode expects.
    /// </summary>
    private static void StageIcon(byte[] png, string root, CancellationToken ct)
    {
        using var source = SkiaSharp.SKBitmap.Decode(png);
        if (source is null || source.Width != 1024 || source.Height != 1024)
            throw Failure(MobileDeploymentPhase.Stage, "mob.export.icon.invalid",
                "The app icon must be a readable 1024 × 1024 PNG.");
        var xcassets = Path.Combine(root, "Assets.xcassets");
        var set = Path.Combine(xcassets, "AppIcon.appiconset");
        Directory.CreateDirectory(set);
        var images = new List<object>();
        // Each entry is idiom, point sizes and scales, and every combination produces one image.
        // That is eight iPhone, eight iPad, one 83.5-point iPad and one marketing icon, eighteen
        // files in all.
        var slots = new[] {
            ("iphone", new[]{ 20.0, 29, 40, 60 }, new[]{ 2, 3 }),
            ("ipad", new[]{ 20.0, 29, 40, 76 }, new[]{ 1, 2 }),
            ("ipad", new[]{ 83.5 }, new[]{ 2 }),
            ("ios-marketing", new[]{ 1024.0 }, new[]{ 1 })
        };
        foreach (var (idiom, sizes, scales) in slots)
            foreach (var size in sizes)
                foreach (var scale in scales)
                {
                    ct.ThrowIfCancellationRequested();
                    // Pixels are points times scale, cast down. iPhone 60 at 3 gives 180 pixels
                    // and the file "iphone-180-3.png". iPad 83.5 at 2 gives 167.
                    var pixels = (int)(size * scale);
                    var file = $"{idiom}-{pixels.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)}-{scale}.png";
                    // The surface is opaque and cleared to white first, so transparent parts of
                    // the source appear white in every icon.
                    using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(
                        pixels, pixels, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque));
                    surface.Canvas.Clear(SkiaSharp.SKColors.White);
                    using (var image = SkiaSharp.SKImage.FromBitmap(source))
                        surface.Canvas.DrawImage(
                            image, SkiaSharp.SKRect.Create(pixels, pixels),
                            new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
                    using var snapshot = surface.Snapshot();
                    using var data = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    File.WriteAllBytes(Path.Combine(set, file), data.ToArray());
                    // The catalogue entry uses points, not pixels. For iPhone 60 at 3 that is size
                    // "60x60" and scale "3x", with invariant culture so 83.5 never prints with a
                    // comma.
                    var pointSize = size.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    images.Add(new {
                        idiom,
                        size = $"{pointSize}x{pointSize}",
                        scale = $"{scale}x",
                        filename = file
                    });
                }
        File.WriteAllText(Path.Combine(set, "Contents.json"), System.Text.Json.JsonSerializer.Serialize(
            new { images, info = new { version = 1, author = "xcode" } }));
        // The catalogue root also needs its own Contents.json with only the info block.
        File.WriteAllText(Path.Combine(xcassets, "Contents.json"),
            "{\"info\":{\"version\":1,\"author\":\"xcode\"}}");
    }

    /// <summary>
    /// Runs a plain unsigned build and swaps the produced bundle into the cache's app bundle path.
    /// The previous bundle is moved aside first and restored if the move fails.
    /// </summary>
    public async Task<string> BuildAsync(MobileDeploymentRequest request, MobileDeploymentCache cache,
        IProgress<string> progress, CancellationToken ct)
    {
        var candidate = await BuildCandidateAsync(request, signing: null, archive: false, retainSymbols: false,
            progress, ct).ConfigureAwait(false);
        var bundle = candidate.AppBundlePath;
        ct.ThrowIfCancellationRequested();
        // A unique suffix means an earlier leftover aside-copy cannot collide with this one.
        var old = cache.AppBundlePath + ".previous-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(cache.AppBundlePath)!);
        var hadOld = Directory.Exists(cache.AppBundlePath);
        if (hadOld) Directory.Move(cache.AppBundlePath, old);
        try { Directory.Move(bundle, cache.AppBundlePath); }
        catch
        { if (hadOld) Directory.Move(old, cache.AppBundlePath); throw; }
        // The new bundle is already in place, so failing to delete the old copy is only reported
        // through progress and does not fail the build.
        if (hadOld)
        {
            try { Directory.Delete(old, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                progress.Report("The previous owned cache bundle could not be removed; the new bundle is ready.");
            }
        }
        return cache.AppBundlePath;
    }

    /// <summary>
    /// Runs dotnet build or publish on the staged source and returns the bundle, archive and symbol
    /// paths. Both BuildAsync and export callers use it; signing, archive and retainSymbols select
    /// the export variants.
    /// </summary>
    internal async Task<MobileNativeBuildCandidate> BuildCandidateAsync(
        MobileDeploymentRequest request, MobileExportSigningSelection? signing, bool archive,
        bool retainSymbols, IProgress<string> progress, CancellationToken ct)
    {
        Guard(request);
        MobileNativeRunBuildCache? nativeCache = null;
        // The incremental native cache is used only for an unsigned, non-archive development Debug
        // run with a required target. Every other build is a clean build in the work directory.
        if (!archive && !retainSymbols && signing is null && _requiresTarget
            && request.Context.Operation == "Run/Debug" && request.Context.Configuration == "Debug"
            && request.Purpose == "development")
        {
            var repository = Path.Combine(
                (_cache ?? throw new InvalidOperationException("The deployment has not staged.")).HeadDirectory,
                "native");
            var sources = SourceDirectory;
            // The cache key joins ABI, fingerprint, configuration, RID, framework, compatibility
            // identity and export signing values with '|'. A change in any of them selects a
            // different cached build.
            nativeCache = await MobileNativeRunBuildCache.AcquireAsync(repository, sources, string.Join('|',
                MobileNativeAssetContract.Current.RuntimeAbi,
                _fingerprint, request.Context.Configuration, request.RuntimeIdentifier,
                request.TargetFramework, request.CompatibilityIdentity,
                request.Context.ExportSigningIdentitySha1, request.Context.ExportProvisioningProfileUuid), ct).ConfigureAwait(false);
        }
        string output, archivePath, bundle, symbols;
        try
        {
            // With a cache, source, output and obj come from the cache. Otherwise the staged
            // source is built into output and obj under the work directory.
            var source = nativeCache?.Source ?? SourceDirectory;
            output = nativeCache?.Output ?? Path.Combine(WorkDirectory, "output");
            var objects = nativeCache?.Objects ?? Path.Combine(WorkDirectory, "obj");
            // Both intermediate paths point at the chosen obj folder with a trailing separator, so
            // restore and build outputs do not land inside the source directory.
            var arguments = new List<string> { archive ? "publish" : "build", Path.Combine(source, "TelsarenApp.iOS.csproj"),
                "-c", request.Context.Configuration, "-f", request.TargetFramework,
                "-r", request.RuntimeIdentifier,
                "-p:BaseIntermediateOutputPath=" + objects + Path.DirectorySeparatorChar,
                "-p:MSBuildProjectExtensionsPath=" + objects + Path.DirectorySeparatorChar };
            // Publish takes "-o". A build sets OutputPath relative to the project folder, as
            // MSBuild expects there.
            if (archive) arguments.AddRange(["-o", output]);
            else arguments.Add("-p:OutputPath=" + Path.GetRelativePath(source, output) + Path.DirectorySeparatorChar);
            // A cached run turns on the incremental flag the head targets can read, while uncached
            // builds force a full rebuild with --no-incremental.
            if (nativeCache is not null)
                arguments.Add("-p:TelsarenMobileIncrementalNativeRun=true");
            else if (!archive) arguments.Add("--no-incremental");
            // Left null unless archiving. The bundle and dSYM paths below choose between the
            // output folder and the archive layout by testing it.
            archivePath = null!;
            if (retainSymbols) arguments.Add("-p:NoDSymUtil=false");
            // Signing passes the identity SHA-1 and provisioning profile UUID as codesign
            // properties. Without signing none are passed.
            if (signing is not null)
            {
                arguments.Add("-p:CodesignKey=" + signing.Identity.Sha1);
                arguments.Add("-p:CodesignProvision=" + signing.Profile.Uuid);
            }
            // The archive goes into the work directory, and the IPA step is turned off, so only
            // the .xcarchive is produced.
            if (archive)
            {
                archivePath = Path.Combine(WorkDirectory, "TelsarenApp.xcarchive");
                arguments.Add("-p:ArchiveOnBuild=true");
                arguments.Add("-p:ArchiveDir=" + archivePath);
                arguments.Add("-p:BuildIpa=false");
            }
            await Command(request, MobileDeploymentPhase.Build, request.Context.Tools.Dotnet.PreferredExecutablePath,
                arguments, progress, ct, directory: source).ConfigureAwait(false);
            bundle = archivePath is null
                ? Path.Combine(output, "TelsarenApp.iOS.app")
                : Path.Combine(archivePath, "Products", "Applications", "TelsarenApp.iOS.app");
            // A build that exits cleanly but leaves no valid bundle still fails the Build phase.
            if (!await VerifyBundleAsync(bundle, ct).ConfigureAwait(false))
                throw Failure(MobileDeploymentPhase.Build, "mob.build.compile.failed", "The native build did not produce the requested app package.");
            // With an icon requested, a missing or empty Assets.car means the asset catalogue was
            // not compiled into the bundle, so the result is rejected.
            if (request.Export.AppIconData is not null) {
                var artworkPath = Path.Combine(bundle, "Assets.car");
                if (!File.Exists(artworkPath) || new FileInfo(artworkPath).Length == 0)
                    throw Failure(MobileDeploymentPhase.Build, "mob.export.icon.invalid",
                        "The native build did not include the compiled app icon. The export was not replaced.");
            }
            symbols = archivePath is null ? Path.Combine(output, "TelsarenApp.iOS.app.dSYM")
                : Path.Combine(archivePath, "dSYMs", "TelsarenApp.iOS.app.dSYM");
            // Bundles reused from the incremental cache are checked with a deep strict codesign
            // verify and a strict verify of every binary, then moved out of the cache output into
            // the work directory before the cache entry is completed.
            if (nativeCache is not null)
            {
                var binaries = MobileNativeArchitectureClosure.Binaries(bundle, ct).ToArray();
                await Command(request, MobileDeploymentPhase.Build, "/usr/bin/codesign",
                    ["--verify", "--deep", "--strict", bundle], progress, ct).ConfigureAwait(false);
                foreach (var binary in binaries)
                    await Command(request, MobileDeploymentPhase.Build, "/usr/bin/codesign",
                        ["--verify", "--strict", binary], progress, ct).ConfigureAwait(false);
                var candidate = Path.Combine(WorkDirectory, "candidate", "TelsarenApp.iOS.app");
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                // Moving the bundle leaves the cached output without it, and the caller owns a
                // copy under the work directory that Dispose cleans up.
                Directory.Move(bundle, candidate);
                bundle = candidate;
                nativeCache.Complete();
            }
            // Symbols are required only when retainSymbols was requested. For other builds a
            // missing dSYM is ignored and the symbols result is null.
            if (retainSymbols && !Directory.Exists(symbols))
                throw Failure(MobileDeploymentPhase.Build, "mob.export.symbols.missing",
                    "The native build produced no matching app dSYM. The export was not replaced.");
            // The fourth value is the output folder for a clean build, or the candidate folder
            // when the bundle came from the cache.
            return new(bundle, archivePath, retainSymbols ? symbols : null,
                nativeCache is null ? output : Path.GetDirectoryName(bundle)!);
        }
        finally { nativeCache?.Dispose(); }
    }

    /// <summary>
    /// Reverifies the bundle, then installs it with devicectl on a device, or boots the simulator
    /// if needed and installs with simctl.
    /// </summary>
    public async Task InstallAsync(MobileDeploymentRequest request, string appBundlePath,
        IProgress<string> progress, CancellationToken ct)
    {
        if (!await VerifyBundleAsync(appBundlePath, ct).ConfigureAwait(false))
            throw Failure(MobileDeploymentPhase.Install, "mob.assets.corrupt", "The cached app package has changed. Run again to rebuild it.");
        // The device must be connected and paired before install. DevicePresentAsync throws with a
        // specific code otherwise.
        if (IsDeviceRun(request))
        {
            await DevicePresentAsync(request, MobileDeploymentPhase.Install, ct).ConfigureAwait(false);
            await Devicectl(request, MobileDeploymentPhase.Install,
                ["device", "install", "app", "--device", _simulatorId, appBundlePath],
                progress, ct).ConfigureAwait(false);
            _installedOnDevice = true;
            return;
        }
        // Also confirms that the simulator still exists and uses a qualified runtime before it is
        // booted.
        var instance = await SelectedInstance(request, ct).ConfigureAwait(false);
        if (instance.State != "Booted")
            await Simctl(request, MobileDeploymentPhase.Install, ["boot", _simulatorId],
                progress, ct, "mob.sim.boot.failed").ConfigureAwait(false);
        // "bootstatus -b" waits for boot to finish, and runs even when the instance already
        // reported Booted.
        await Simctl(request, MobileDeploymentPhase.Install, ["bootstatus", _simulatorId, "-b"],
            progress, ct, "mob.sim.boot.failed").ConfigureAwait(false);
        // Command marks a failure of this call as uncertain, because its first argument is
        // "install" in the Install phase.
        await Simctl(request, MobileDeploymentPhase.Install, ["install", _simulatorId, appBundlePath],
            progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the launched app's process id. On a simulator it parses simctl's single "bundle:
    /// pid" line; on a device it delegates to the devicectl path.
    /// </summary>
    public async Task<int> LaunchAsync(MobileDeploymentRequest request, string appBundlePath,
        IProgress<string> progress, CancellationToken ct)
    {
        if (IsDeviceRun(request))
            return await LaunchOnDeviceAsync(request, progress, ct).ConfigureAwait(false);
        var arguments = new List<string> { "launch", "--terminate-running-process", _simulatorId, request.BundleIdentifier };
        // For a debug launch the secret is written into the app's data container before launch,
        // and the debug arguments are added to the launch arguments.
        if (request.Debug is { } debug)
        {
            var containerResult = await Simctl(request, MobileDeploymentPhase.Launch,
                ["get_app_container", _simulatorId, request.BundleIdentifier, "data"],
                NoProgress.Instance, ct, captureFullStandardOutput: true).ConfigureAwait(false);
            var container = containerResult.StandardOutput.Trim();
            // The output must be one absolute path to an existing folder. Anything else means
            // simctl gave no usable container.
            if (!Path.IsPathFullyQualified(container) || container.Contains('\n') || !Directory.Exists(container))
                throw Failure(MobileDeploymentPhase.Launch, "mob.build.launch.failed", "The simulator returned no data container for the app.");
            var secret = debug.SecretPath(container);
            Directory.CreateDirectory(Path.GetDirectoryName(secret)!);
            await File.WriteAllTextAsync(secret, debug.SecretHex, ct).ConfigureAwait(false);
            arguments.AddRange(debug.ToLaunchArguments());
        }
        var result = await LaunchWithSettleRetryAsync(request, arguments, progress, ct).ConfigureAwait(false);
        // Exactly one non-empty line is accepted. For bundle "a.b.c" the line "a.b.c: 4321" passes
        // the prefix test, the rest after two more characters trims to "4321", and that parses as
        // 4321.
        var lines = result.StandardOutput.ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length != 1 || !lines[0].StartsWith(request.BundleIdentifier + ": ", StringComparison.Ordinal) ||
            !int.TryParse(lines[0][(request.BundleIdentifier.Length + 2)..].Trim(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var processIdentifier) || processIdentifier <= 0)
            throw Failure(MobileDeploymentPhase.Launch, "mob.build.launch.failed", "The simulator launch returned no valid app process identifier.");
        return processIdentifier;
    }

    /// <summary>The simulator can finish its boot handshake while its process service is
    /// still settling, answering the first launch with "did not return a process handle".
    /// One bounded retry follows a short settle, and cancellation propagates.</summary>
    private async Task<MobileProbeProcessResult> LaunchWithSettleRetryAsync(
        MobileDeploymentRequest request, List<string> arguments, IProgress<string> progress,
        CancellationToken ct)
    {
        // Only a phase exception whose message contains that phrase, with no cancellation
        // requested, retries, and only once after two seconds. Every other failure passes straight
        // through.
        try
        {
            return await Simctl(request, MobileDeploymentPhase.Launch, arguments, progress, ct,
                captureFullStandardOutput: true).ConfigureAwait(false);
        }
        catch (MobileDeploymentPhaseException ex) when (!ct.IsCancellationRequested
            && ex.Message.Contains("did not return a process handle", StringComparison.Ordinal))
        {
            progress.Report("The simulator was still settling after boot; retrying the launch...");
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            return await Simctl(request, MobileDeploymentPhase.Launch, arguments, progress, ct,
                captureFullStandardOutput: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The debug secret is written to a work-directory file and copied into the app's Documents
    /// folder, because a device container cannot be written directly from the host.
    /// </summary>
    private async Task<int> LaunchOnDeviceAsync(MobileDeploymentRequest request, IProgress<string> progress,
        CancellationToken ct)
    {
        var arguments = new List<string>
        {
            "device", "process", "launch", "--terminate-existing", "--json-output", "-",
            "--device", _simulatorId, request.BundleIdentifier
        };
        if (request.Debug is { } debug)
        {
            var secret = Path.Combine(WorkDirectory, "telsaren-debug-launch-secret");
            await File.WriteAllTextAsync(secret, debug.SecretHex, ct).ConfigureAwait(false);
            await Devicectl(request, MobileDeploymentPhase.Launch,
                ["device", "copy", "to", "--device", _simulatorId,
                 "--domain-type", "appDataContainer", "--domain-identifier", request.BundleIdentifier,
                 "--source", secret, "--destination", "Documents/telsaren-debug-launch-secret"],
                NoProgress.Instance, ct).ConfigureAwait(false);
            // "--" separates devicectl options from the arguments passed to the launched app.
            arguments.Add("--");
            arguments.AddRange(debug.ToLaunchArguments());
        }
        var result = await LaunchWithDeviceSettleRetryAsync(
            request, arguments, progress, ct).ConfigureAwait(false);
        // A parsed id must be positive. Zero, a negative value or a failed parse all end in
        // mob.build.launch.failed.
        return MobileTargetParsers.ParseDevicectlLaunchProcessId(result.StandardOutput) is > 0 and var processIdentifier
            ? processIdentifier
            : throw Failure(MobileDeploymentPhase.Launch, "mob.build.launch.failed", "The device launch returned no valid app process identifier.");
    }

    /// <summary><c>devicectl</c> needs a short settle window after a physical device's
    /// post-install reconnect; the first launch can answer that the app is not installed
    /// or failed to launch even though the same launch succeeds a moment later. Only these
    /// transient launch diagnostics retry, exactly once, and cancellation propagates.</summary>
    private async Task<MobileProbeProcessResult> LaunchWithDeviceSettleRetryAsync(
        MobileDeploymentRequest request, List<string> arguments, IProgress<string> progress,
        CancellationToken ct)
    {
        // Retries once after two seconds, only when no cancellation was requested and the message
        // contains one of the three transient phrases.
        try
        {
            return await Devicectl(request, MobileDeploymentPhase.Launch, arguments, progress, ct,
                captureFullStandardOutput: true).ConfigureAwait(false);
        }
        catch (MobileDeploymentPhaseException ex) when (!ct.IsCancellationRequested
            && (ex.Message.Contains("did not return a process handle", StringComparison.Ordinal)
                || ex.Message.Contains("Failed to launch", StringComparison.Ordinal)
                || ex.Message.Contains("not installed", StringComparison.Ordinal)))
        {
            progress.Report("The device was still settling after the install; retrying the launch...");
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            return await Devicectl(request, MobileDeploymentPhase.Launch, arguments, progress, ct,
                captureFullStandardOutput: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads device details as JSON and throws if the output does not parse, if the device is not
    /// "connected", or if it is not "paired". Both state checks ignore case.
    /// </summary>
    private async Task DevicePresentAsync(MobileDeploymentRequest request, MobileDeploymentPhase phase,
        CancellationToken ct)
    {
        var result = await Devicectl(request, phase,
            ["device", "info", "details", "--device", _simulatorId, "--json-output", "-"],
            NoProgress.Instance, ct, "mob.device.missing",
            captureFullStandardOutput: true).ConfigureAwait(false);
        var evidence = MobileTargetParsers.ParseDevicectlDetails(result.StandardOutput);
        if (!evidence.IsEvidence)
            throw Failure(phase, "mob.probe.output.malformed", evidence.Reason);
        var details = evidence.Value;
        if (!details.ConnectionState.Equals("connected", StringComparison.OrdinalIgnoreCase))
            throw Failure(phase, "mob.device.missing",
                $"'{details.Name}' is {(details.ConnectionState.Length == 0 ? "not connected" : details.ConnectionState)}. Reconnect and unlock the device, then run again.");
        if (!details.PairingState.Equals("paired", StringComparison.OrdinalIgnoreCase))
            throw Failure(phase, "mob.device.unpaired",
                $"'{details.Name}' is not paired. Trust this computer on the device, then run again.");
    }

    /// <summary>
    /// Runs devicectl from the selected Xcode developer path, so the tool always matches the
    /// checked Xcode install.
    /// </summary>
    Task<MobileProbeProcessResult> Devicectl(MobileDeploymentRequest request, MobileDeploymentPhase phase,
        IReadOnlyList<string> arguments, IProgress<string> progress, CancellationToken ct,
        string? code = null, bool captureFullStandardOutput = false) =>
        Command(request, phase, Path.Combine(request.Context.Tools.Xcode.EffectiveDeveloperPath,
            "usr", "bin", "devicectl"), arguments, progress, ct, code,
            captureFullStandardOutput: captureFullStandardOutput);

    private static bool IsDeviceRun(MobileDeploymentRequest request) =>
        request.Context.Target == MobileExecutionTarget.IosDevice;

    /// <summary>
    /// Reports the first problem found as a (code, message) pair instead of throwing, and returns
    /// null when the tool fingerprint is unchanged and the target is still present.
    /// </summary>
    public async Task<(string Code, string Message)?> ValidateTargetAsync(
        MobileDeploymentRequest request, MobileDeploymentPhase forPhase, CancellationToken ct)
    {
        try
        {
            var current = await _currentFingerprint(ct).ConfigureAwait(false);
            // Compares against the fingerprint given at construction, so any tool change since
            // then stops the deployment.
            if (current != _fingerprint)
                return ("mob.env.changed", "The developer tools changed during deployment. Recheck Mobile Setup before running again.");
            if (IsDeviceRun(request))
                await DevicePresentAsync(request, forPhase, ct).ConfigureAwait(false);
            else await SelectedInstance(request, ct).ConfigureAwait(false);
            return null;
        }
        catch (MobileDeploymentPhaseException ex) { return (ex.Code, ex.Message); }
    }

    /// <summary>
    /// Finds the selected simulator in "simctl list devices --json" by case-insensitive UDID. It
    /// requires the simulator to be usable and its runtime name to be one of the combination's
    /// qualified simulator runtimes.
    /// </summary>
    private async Task<MobileSimulatorInstanceEvidence> SelectedInstance(
        MobileDeploymentRequest request, CancellationToken ct)
    {
        Guard(request);
        var result = await Simctl(request, MobileDeploymentPhase.Install, ["list", "devices", "--json"],
            NoProgress.Instance, ct, captureFullStandardOutput: true).ConfigureAwait(false);
        var inventory = MobileProbeParsers.ParseSimctlDevicesJson(result.StandardOutput);
        if (!inventory.IsEvidence)
            throw Failure(MobileDeploymentPhase.Install, "mob.probe.output.malformed", inventory.Reason);
        var instance = inventory.Value.Instances.FirstOrDefault(item =>
            item.Udid.Equals(_simulatorId, StringComparison.OrdinalIgnoreCase));
        if (instance is null)
            throw Failure(MobileDeploymentPhase.Install, "mob.sim.instance.missing",
                "The selected simulator no longer exists. Select a simulator and recheck.");
        // A runtime identifier missing from the inventory's name map is treated as unavailable,
        // the same as an unqualified runtime.
        if (!instance.IsUsable || !inventory.Value.RuntimeNamesByIdentifier.TryGetValue(
                instance.RuntimeIdentifier, out var runtimeName) || !Combination(request).SimulatorRuntimes
                .Contains(runtimeName, StringComparer.Ordinal))
            throw Failure(MobileDeploymentPhase.Install, "mob.sim.instance.unavailable",
                "The selected simulator is unavailable or outside the qualified runtime. Select a compatible simulator and recheck.");
        return instance;
    }

    public Task<string> CurrentFingerprintAsync(CancellationToken ct) => _currentFingerprint(ct);

    /// <summary>
    /// A cached bundle can be reused only if it still passes the same check InstallAsync applies.
    /// </summary>
    public Task<bool> CanReuseCachedBundleAsync(MobileDeploymentCache cache, CancellationToken ct) =>
        VerifyBundleAsync(cache.AppBundlePath, ct);

    /// <summary>
    /// Returns the marker installed on the target, or null when it cannot be read. Any tool or file
    /// error counts as "no marker" rather than a failure.
    /// </summary>
    public async Task<MobileDeploymentMarker?> InstalledMarkerAsync(
        MobileDeploymentRequest request, CancellationToken ct)
    {
        if (IsDeviceRun(request))
        {
            // After this instance installed to the device, the marker it staged is returned
            // without reading it back.
            if (_installedOnDevice) return _marker;
            // A unique temp file receives the copied marker and is deleted in the finally block,
            // whether or not the copy succeeded.
            var local = Path.Combine(Path.GetTempPath(), "telsaren-device-marker-" + Guid.NewGuid().ToString("N"));
            try
            {
                await Devicectl(request, MobileDeploymentPhase.Install,
                    ["device", "copy", "from", "--device", _simulatorId,
                     "--domain-type", "appDataContainer", "--domain-identifier", request.BundleIdentifier,
                     "--source", "telsaren-package-info.txt", "--destination", local],
                    NoProgress.Instance, ct).ConfigureAwait(false);
                return MobileDeploymentMarker.Parse(await File.ReadAllTextAsync(local, ct).ConfigureAwait(false));
            }
            catch (MobileDeploymentPhaseException) { return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            finally { try { File.Delete(local); } catch (IOException) { } }
        }
        MobileProbeProcessResult containerResult;
        try
        {
            // Asks for the "app" container, the bundle itself, because CreateProject puts the
            // marker at the bundle root.
            containerResult = await Simctl(request, MobileDeploymentPhase.Launch,
                ["get_app_container", _simulatorId, request.BundleIdentifier, "app"],
                NoProgress.Instance, ct, captureFullStandardOutput: true).ConfigureAwait(false);
        }
        catch (MobileDeploymentPhaseException) { return null; }
        var container = containerResult.StandardOutput.Trim();
        // Same acceptance rule as the debug data container: one existing absolute path, otherwise
        // null.
        if (!Path.IsPathFullyQualified(container) || container.Contains('\n') || !Directory.Exists(container)) return null;
        var file = Path.Combine(container, "telsaren-package-info.txt");
        try
        {
            return File.Exists(file) ? MobileDeploymentMarker.Parse(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Runs simctl from the selected Xcode developer path through Command.
    /// </summary>
    internal Task<MobileProbeProcessResult> Simctl(MobileDeploymentRequest request,
        MobileDeploymentPhase phase, IReadOnlyList<string> arguments,
        IProgress<string> progress, CancellationToken ct, string? code = null,
        bool captureFullStandardOutput = false) =>
        Command(request, phase, Path.Combine(request.Context.Tools.Xcode.EffectiveDeveloperPath,
            "usr", "bin", "simctl"), arguments, progress, ct, code,
            captureFullStandardOutput: captureFullStandardOutput);

    /// <summary>
    /// Runs one tool under CreateStartInfo's controlled environment and returns its result. A
    /// non-zero exit, timeout or start failure throws a phase exception whose code defaults to the
    /// phase's build, install or launch failure code.
    /// </summary>
    private async Task<MobileProbeProcessResult> Command(MobileDeploymentRequest request,
        MobileDeploymentPhase phase, string executable, IReadOnlyList<string> arguments,
        IProgress<string> progress, CancellationToken ct, string? code = null,
        string? directory = null, bool captureFullStandardOutput = false)
    {
        Guard(request);
        // The working directory falls back from the given directory to the cached source, then to
        // the staging directory, then to the host directory before staging.
        var start = CreateStartInfo(request, executable, arguments, directory ?? _source ?? _work ?? StudioPaths.MobileHostDirectory);
        var result = await _runner.RunAsync(start, progress, ct,
            captureFullStandardOutput).ConfigureAwait(false);
        // Cancellation is checked after the run, so a cancelled run surfaces as cancellation
        // rather than as a tool failure.
        ct.ThrowIfCancellationRequested();
        // stderr comes before stdout in the message, and it is used only when the runner gives no
        // failure message and there was no timeout.
        var text = (result.StandardError + result.StandardOutput).Trim();
        if (result.ExitCode != 0 || result.TimedOut || result.FailedToStart)
            throw Failure(phase, code ?? (phase == MobileDeploymentPhase.Build
                ? "mob.build.compile.failed" : phase == MobileDeploymentPhase.Install
                    ? "mob.build.install.failed" : "mob.build.launch.failed"),
                $"{phase} failed (exit {result.ExitCode}). {result.FailureMessage ?? (result.TimedOut ? "The developer tool timed out." : text)}",
                uncertain: phase == MobileDeploymentPhase.Install && arguments[0] == "install");
        return result;
    }

    /// <summary>
    /// Builds a start record with redirected output and arguments added one by one, so no shell
    /// quoting applies. The inherited environment is cleared and rebuilt from the selected tools.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(MobileDeploymentRequest request, string executable,
        IReadOnlyList<string> arguments, string directory)
    {
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = directory, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Only the variables set below reach the tool. HOME and TMPDIR are the only values taken
        // from the Studio process.
        start.Environment.Clear();
        start.Environment["DOTNET_ROOT"] = request.Context.Tools.Dotnet.DotnetRoot;
        if (request.Context.Tools.Dotnet.DotnetRoot is { } root)
        {
            // When the managed toolchain has its own package cache, both the package folder and
            // the HTTP cache point there.
            var cache = MobileManagedToolchains.PackageCacheForRoot(root);
            if (cache is not null)
            {
                start.Environment["NUGET_PACKAGES"] = cache;
                start.Environment["NUGET_HTTP_CACHE_PATH"] = Path.Combine(cache, "http");
            }
        }
        start.Environment["DEVELOPER_DIR"] = request.Context.Tools.Xcode.EffectiveDeveloperPath;
        start.Environment["MD_APPLE_SDK_ROOT"] = request.Context.Tools.Xcode.EffectiveDeveloperPath;
        start.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
        start.Environment["DOTNET_GENERATE_ASPNET_CERTIFICATE"] = "false";
        start.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "true";
        start.Environment["DOTNET_CLI_WORKLOAD_UPDATE_NOTIFY_DISABLE"] = "true";
        // PATH is limited to system folders, so tools resolve only from there or by the absolute
        // paths passed in.
        start.Environment["PATH"] = "/usr/bin:/bin:/usr/sbin:/sbin";
        foreach (var name in new[] { "HOME", "TMPDIR" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value is not null) start.Environment[name] = value;
        }
        return start;
    }

    /// <summary>
    /// Compares only the first '/'-separated segment, ignoring case, so "frameworks/a" is also
    /// rejected.
    /// </summary>
    private static bool Reserved(string path) => new[] {
        "app.objoc", "mobile-manifest.json", "telsaren-package-info.txt", "PrivacyInfo.xcprivacy",
        "Info.plist", "TelsarenApp.iOS", "PkgInfo",
        "Frameworks", "PlugIns", "_CodeSignature", "embedded.mobileprovision"
    }.Any(name => path.Split('/')[0].Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks the host, target and tool paths, the toolchain combination and the purpose before any
    /// phase runs. Every failure is reported in the Compile phase whichever phase called it.
    /// </summary>
    private void Guard(MobileDeploymentRequest request)
    {
        var device = IsDeviceRun(request);
        // The check combines the reported OS, a simulator or device target, and, for the default
        // runner only, the real macOS host.
        if (request.Context.Tools.OperatingSystem != "osx"
            || request.Context.Target is not (MobileExecutionTarget.IosSimulator or MobileExecutionTarget.IosDevice)
            || _runner is MobileDeploymentProcessRunner && !OperatingSystem.IsMacOS())
            throw Failure(MobileDeploymentPhase.Compile, "mob.host.os.unsupported",
                "This deployment requires an iOS simulator or device on a Mac.");
        // A simulator id must parse as a GUID. A device id must be 9 to 64 characters of hex
        // digits and dashes.
        var targetSelected = !device
            ? Guid.TryParse(_simulatorId, out _)
            : _simulatorId.Length is > 8 and <= 64 && _simulatorId.All(
                character => char.IsAsciiHexDigit(character) || character == '-');
        if ((_requiresTarget && !targetSelected)
            || !Path.IsPathFullyQualified(request.Context.Tools.Dotnet.PreferredExecutablePath ?? "")
            || !Path.IsPathFullyQualified(request.Context.Tools.Dotnet.DotnetRoot ?? "")
            || !Path.IsPathFullyQualified(request.Context.Tools.Xcode?.EffectiveDeveloperPath ?? ""))
            throw Failure(MobileDeploymentPhase.Compile, "mob.setup.incomplete",
                device
                    ? "Select an exact device and recheck its developer tools before running."
                    : "Select an exact simulator and recheck its developer tools before running.");
        // Called only for its throw when no qualified toolchain combination matches this request.
        _ = Combination(request);
        // Only "development" and "distribution" are accepted. Distribution also needs Release with
        // no debug capability and no debug session.
        if (request.Purpose is not ("development" or "distribution")
            || (request.Purpose == "distribution" && (request.Context.Configuration != "Release"
                || request.DebugCapability || request.Debug is not null)))
            throw Failure(MobileDeploymentPhase.Compile, "mob.export.purpose.invalid",
                "Distribution requires Release with debugging excluded.");
    }

    /// <summary>
    /// Picks the first combination whose status is Supported or Recommended and whose architecture,
    /// RID list and derived framework match. A null CompatibilityIdentity matches any identity.
    /// </summary>
    internal static MobileCompatibilityCombination Combination(MobileDeploymentRequest request) =>
        request.Context.CompatibilityMetadata.Manifest.Combinations.FirstOrDefault(combination =>
            (request.CompatibilityIdentity is null || combination.Identity == request.CompatibilityIdentity)
            && combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Recommended
            && combination.Arch == request.Context.Tools.Architecture && combination.Rids.Contains(request.RuntimeIdentifier, StringComparer.Ordinal)
            && request.TargetFramework == FrameworkOf(combination))
        ?? throw Failure(MobileDeploymentPhase.Compile, "mob.setup.incomplete",
            "This run has no matching qualified Mobile toolchain combination. Recheck Mobile Setup.");

    /// <summary>
    /// Takes major.minor from the SDK version and the text after "iphoneos" in the iOS SDK name.
    /// SDK 1.2.300 with IosSdk "iphoneos4.5" gives "net1.2-ios4.5".
    /// </summary>
    internal static string FrameworkOf(MobileCompatibilityCombination combination)
    {
        var version = Version.Parse(combination.DotnetSdk);
        return $"net{version.Major}.{version.Minor}-ios" +
            combination.IosSdk["iphoneos".Length..];
    }

    /// <summary>
    /// Lowercase hex SHA-256. It is used for the image hash, the identity parts and CacheIdentity.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static MobileDeploymentPhaseException Failure(MobileDeploymentPhase phase, string code,
        string message, bool uncertain = false) => new(phase, code, message, uncertain);
    /// <summary>
    /// Discards progress for probe calls whose output is parsed rather than shown.
    /// </summary>
    private sealed class NoProgress : IProgress<string> { internal static readonly NoProgress Instance = new();
        public void Report(string value) { } }

    /// <summary>
    /// Removes only the work directory. The cached source directory and the cache bundle stay for
    /// reuse, and delete errors are ignored.
    /// </summary>
    public void Dispose()
    {
        if (_work is not null && Directory.Exists(_work))
            try { Directory.Delete(_work, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void CleanupOwnedStaging() => Dispose();
}
