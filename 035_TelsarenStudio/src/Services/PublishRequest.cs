using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Printing;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <param name="Sources">Preprocessed source files for the dependency walker.</param>
/// <param name="BuildSettings">Studio build settings, including user defines.</param>
/// <param name="Metadata">Editable native identity metadata.</param>
/// <param name="OutputDirectory">Directory where built binaries/archives are placed.</param>
/// <param name="HostProjectPath">Path to the host .csproj in the cached project.</param>
/// <param name="Rid">Runtime identifier to publish (null = auto-detect).</param>
/// <param name="AppIconData">PNG bytes for the app icon, or null when unavailable.</param>
/// <param name="DeployResources">Compiled .objou - resource bytes for embedded
/// MAUI resources. The caller is responsible for compiling these before
/// publish so the host project's csproj globs (which pin the embedded
/// archive inputs) match a populated bin/resources directory.</param>
/// <param name="IsReleasePublish">
/// True for Studio's Release publish flow. Release is an actual application
/// output; Debug is reserved for the source-generated preview harness.
/// </param>
/// <param name="SolutionFilePath">
/// Path to the .ovbs solution file when the project uses multiple TelsaRen Apps.
/// Embedded into the published manifest so the bundled runtime knows which
/// main class to launch (via Host.Start(Classes)) instead of walking
/// for the first class behind Context.Current.
/// </param>
/// <param name="MacDmgBackgroundData">
/// Optional PNG bytes for the macOS DMG background image:
/// MacResources/DmgBackground.png. When present, it is packed into the
/// .objoapp payload only; MacAppIconService installs it into the DMG volume
/// after publish. Ignored on native Mac publish targets.
/// </param>
/// <param name="WindowsPublishFormat">
/// Friendly Windows artifact format selected by Studio; defaults to MSIX.
/// </param>
/// <param name="WebDeploymentInput">
/// Per-user web-deployment config for the WebCanvas.Server
/// target. Null for any non-WebCanvasServer <see cref="Target"/>; populated
/// by callers that want an explicit JWT secret / Let's Encrypt hostname / etc.
/// baked into the generated Program.cs. When null the pipeline asks the registered
/// deployment provider for a default-shaped input.
/// </param>
/// <param name="EventHandlerSources">
/// Source layout for parsed-but-not-yet-compiled .ovc compilation units,
/// captured from a prior preflight. When a caller arrives here fresh off a
/// successful preflight, the pipeline reuses the preflight's already-pinned
/// catalog + program instead of recompiling. Empty / null is equivalent to
/// "no preflight" — the pipeline runs its own compile with the supplied
/// BuiltInApiCatalog.
/// </param>
/// <param name="BuiltInApiCatalog">
/// Optional built-in API catalog used when this request owns its own
/// compile (i.e., EventHandlerSources is empty). Null means no built-in
/// API resolution.
/// </param>
/// <param name="PreflightErrors">
/// Diagnostic list captured during a preflight that the publish pipeline is
/// reusing. Surfaced when the request has no other diagnostic source.
/// </param>
/// <param name="Target">
/// Studio output kind: plain console, Mac desktop, iOS/Android mobile runtime,
/// or mobile UI developer preview. Console publishes must remain GUI-free
/// even when the project also builds mobile pages.
/// </param>
/// <param name="AppIcons">
/// Optional explicit platform app-icon set. When null, AppIconData is the
/// legacy square fallback for every published platform.
/// </param>
public sealed record PublishRequest(
    List<(string RelativePath, string Source)> Sources,
    BuildSettings BuildSettings,
    ProjectMetadata Metadata,
    string OutputDirectory,
    string HostProjectPath,
    string Rid,
    byte[]? AppIconData = null,
    IReadOnlyList<DeployResource>? DeployResources = null,
    bool IsReleasePublish = false,
    string? SolutionFilePath = null,
    byte[]? MacDmgBackgroundData = null,
    WindowsPublishFormat WindowsPublishFormat = WindowsPublishFormat.Msix,
    LinuxPublishFormat LinuxPublishFormat = LinuxPublishFormat.AppImage,
    IReadOnlyList<EventHandlerSourceInfo>? EventHandlerSources = null,
    IBuiltInApiCatalog? BuiltInApiCatalog = null,
    IReadOnlyList<CompilationError>? PreflightErrors = null,
    CompilationTargetKind Target = CompilationTargetKind.CommandLine,
    WebDeploymentInput? WebDeploymentInput = null,
    byte[]? WebCanvasClientImage = null,
    WebPublishSettings? WebPublishing = null,
    ApplicationIconSet? AppIcons = null)
{
    /// <summary>
    /// The explicit AppIcons set always wins, and AppIconData is then ignored entirely, even when
    /// it holds bytes. Only when AppIcons is null is AppIconData wrapped as the first constructor
    /// argument, with null as the second. This carries the legacy square icon to every platform, as
    /// the AppIcons parameter describes. The declared type is nullable, but the shown code never
    /// returns null: with neither value supplied, the result is a set built from two nulls, so
    /// callers must check the icon data inside it rather than the set itself. The fallback builds a
    /// new ApplicationIconSet on every read, so two reads are not the same instance. Because the
    /// property is computed rather than stored, a `with` copy that changes AppIcons or AppIconData
    /// also changes what it reports.
    /// </summary>
    public ApplicationIconSet? EffectiveAppIcons =>
        AppIcons ?? new ApplicationIconSet(AppIconData, null);

    /// <summary>
    /// Fast path: a previously-compiled program and its byte-identical
    /// .objoev, for callers that already compiled the same source.
    /// Null on the Studio UI publish path, which always recompiles.
    /// </summary>
    internal CompiledPublishArtifact? CompiledApplication { get; init; }
}
