using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// Gathers what one project compiles: the shared code and the project's sources (test sources
    /// only for the Test target), each under its compilation key, with the designer, toolbar, web
    /// page and mobile page code generated into it, the map back to each source, and the project
    /// type's built-in catalog.
    /// </summary>
    public CompilationSources GetCompilationSourcesWithMap(
        TelsarenProject project, CompilationTarget target = CompilationTarget.Application)
    {
        ArgumentNullException.ThrowIfNull(project);
        var files = SharedCode.Select(source => (Source: source, Shared: true))
            .Concat(project.Sources.Select(source => (Source: source, Shared: false)))
            .Where(entry => target == CompilationTarget.Test || entry.Source.BuildScope != SourceBuildScope.Test)
            .ToList();
        var keys = BuildSourceKeyMap(files.Select(entry => entry.Source).ToList());
        var sources = new List<(string FileName, string Source)>();
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nested = new Dictionary<string, List<NestedSourceSegment>>(StringComparer.OrdinalIgnoreCase);
        var map = new Dictionary<string, CompilationSourceInfo>(StringComparer.OrdinalIgnoreCase);
        var webDiagnostics = new List<CompilationError>();
        var webManifest = new List<WebPageLayoutManifestEntry>();

        var inheritance = BuildProjectInheritanceMap(project, SharedCode);
        var controls = new ProjectControlIndex(project, SharedCode, inheritance);

        // Web layouts are read once; one that cannot be read is a diagnostic on its page and the
        // page compiles without generated layout code.
        var webLayouts = new Dictionary<SourceFile, WebPageLayoutDocument>();
        var mobileLayouts = new Dictionary<SourceFile, MobileLayoutDocument>();
        foreach (var (source, _) in files)
        {
            if (string.IsNullOrWhiteSpace(source.Layout)) continue;
            if (source.Kind is SourceKind.WebPage or SourceKind.NavigationBar or SourceKind.WebContainer)
            {
                if (WebLayoutSerializer.TryDeserialize(source.Layout, out var document, out var error, source.Name))
                {
                    webLayouts[source] = document;
                    // Each Web page's layout is deployed with the app (WebDeploymentInputFactory).
                    if (source.Kind == SourceKind.WebPage) webManifest.Add(WebPageLayoutManifestEntry.FromValidated(document, source));
                }
                else
                    webDiagnostics.Add(new CompilationError("Layout Error", error ?? "The web layout cannot be read.", keys[source], 1, 1));
            }
            else if (source.Kind == SourceKind.MobilePage)
            {
                mobileLayouts[source] = MobileLayoutSerializer.Deserialize(source.Layout,
                    Guid.TryParse(source.Id, out var pageId) ? pageId : null);
            }
        }

        foreach (var (source, shared) in files)
        {
            var key = keys[source];
            List<NestedSourceSegment> segments = [];
            string code = source.Kind switch
            {
                SourceKind.Window or SourceKind.Container =>
                    InjectLayoutCode(source, project, SharedCode, key, inheritance, controls, out segments),
                SourceKind.WebPage or SourceKind.NavigationBar or SourceKind.WebContainer =>
                    InjectWebPageLayoutCode(source, key, webLayouts, out segments),
                SourceKind.MobilePage => InjectMobilePageLayoutCode(source, key, mobileLayouts, out segments),
                SourceKind.Toolbar => GenerateToolbarModule(source, project) is { Length: > 0 } toolbar
                    ? toolbar
                    : source.Code,
                SourceKind.MenuBar => GenerateMenuBarModule(source, project) is { Length: > 0 } menuBar
                    ? menuBar
                    : source.Code,
                _ => source.Code
            };
            if (ShouldWrapInNamespace(source, code))
            {
                code = WrapInNamespace(source, code);
                AddNamespaceWrapperSegments(key, code, nested);
            }

            foreach (var segment in segments) AddGeneratedSegment(key, segment, nested);
            sources.Add((key, code));
            raw[key] = source.Code;
            map[key] = new CompilationSourceInfo(
                source.Id,
                key,
                source.BuildScope,
                shared ? "" : project.Id,
                shared ? "" : project.Name,
                (shared ? "Shared" : project.Name) + "/" + (source.Folder.Length > 0 ? source.Folder + "/" : "") + source.Name,
                StorageFormat == SolutionStorageFormat.Package ? SourcePackagePath(source, shared, project) : null,
                shared);
        }

        var compilation = new CompilationSources(
            sources,
            raw,
            nested,
            map,
            [],
            WithPluginApis(project, WorkerProjectCatalog.Create(this, project)),
            webManifest,
            webDiagnostics);
        return project.Type == ProjectType.Mobile && target == CompilationTarget.Application
            ? compilation with { MobileManifest = BuildMobileManifest(project, mobileLayouts, compilation) }
            : compilation;
    }

    /// <summary>
    /// The catalog with the APIs of the plug-ins the project references composed into it (as the
    /// test compilation composes them); the catalog itself when it references none.
    /// </summary>
    private IBuiltInApiCatalog WithPluginApis(TelsarenProject project, IBuiltInApiCatalog host)
    {
        var apis = PluginState.GetProjectArchives(this, project).Select(archive => archive.Api).ToArray();
        if (apis.Length == 0)
            return host;
        var binding = PluginApiCatalog.Compose(host, SolutionPluginState.HostFor(project.Type), apis);
        return binding.Success ? binding.Catalog : throw new InvalidOperationException(string.Join("; ", binding.Diagnostics));
    }

    /// <summary>The sources of a project as they are compiled, without the map.</summary>
    public List<(string FileName, string Source)> GetCompilationSources(TelsarenProject project) =>
        GetCompilationSourcesWithMap(project).Sources;

    /// <summary>The key a source compiles under in <paramref name="project"/>, or null when it is not part of it.</summary>
    public string? GetCompilationKeyForSourceFile(SourceFile file, TelsarenProject? project)
    {
        var files = project is null ? SharedCode.ToList() : SharedCode.Concat(project.Sources).ToList();
        return TryGetCompilationKeyForSourceFile(files, file, out var key) ? key : null;
    }

    private static string SourcePackagePath(SourceFile source, bool shared, TelsarenProject project) =>
        (shared ? "Shared" : project.Name) + "/Sources/" + (source.Folder.Length > 0 ? source.Folder + "/" : "") + source.Name;
}
