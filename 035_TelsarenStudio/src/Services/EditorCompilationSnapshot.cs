/*
 * Builds a detached solution copy in which every project is recreated with its identity, cloned
 * metadata and rebuilt build settings. Shared code is always copied. Sources and themes are filled
 * in only for the selected project, or for every project when requested. The selected project is
 * found by reference, and a project outside the solution throws once the copy is built.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Immutable editor source view with whole-solution compiler identity.</summary>
/// <remarks>
/// Every shared file and project identity remains present in each projection;
/// project sources and themes are copied only for the selected project unless
/// all project sources are requested.
/// </remarks>
/// <param name="Solution">Whole-solution identity, metadata, and selected sources.</param>
/// <param name="Project">Copy of the selected project within <paramref name="Solution"/>.</param>
internal sealed record EditorCompilationSnapshot(
    TelsarenSolution Solution,
    TelsarenProject Project)
{
    /// <summary>Copies solution identity and the selected project's sources, or every project's sources when requested.</summary>
    public static EditorCompilationSnapshot Capture(
        TelsarenSolution solution,
        TelsarenProject project,
        bool includeAllProjectSources = false)
    {
        // Plugin state is assigned as is, not rebuilt.
        var copiedSolution = new TelsarenSolution
        {
            Id = solution.Id,
            Name = solution.Name,
            ActiveProjectName = solution.ActiveProjectName,
            ApplicationProjectId = solution.ApplicationProjectId,
            PluginState = solution.PluginState
        };
        // Shared files are copied whatever the includeAllProjectSources flag says.
        foreach (var source in solution.SharedCode)
            copiedSolution.SharedCode.Add(CopySource(source));

        TelsarenProject? copiedProject = null;
        foreach (var sourceProject in solution.Projects)
        {
            var settings = sourceProject.BuildSettings;
            // The two settings lists are rebuilt with ToList, so adding to or removing from them
            // in the snapshot leaves the original lists unchanged.
            var copiedProjectModel = new TelsarenProject
            {
                Id = sourceProject.Id,
                Name = sourceProject.Name,
                Type = sourceProject.Type,
                Metadata = sourceProject.Metadata.DeepClone(),
                BuildSettings = new BuildSettings
                {
                    AppName = settings.AppName,
                    MajorVersion = settings.MajorVersion,
                    MinorVersion = settings.MinorVersion,
                    PatchVersion = settings.PatchVersion,
                    CommandLineArgs = settings.CommandLineArgs,
                    TargetRids = settings.TargetRids.ToList(),
                    IncludeODBCSupport = settings.IncludeODBCSupport,
                    IncludeVideoSupport = settings.IncludeVideoSupport,
                    WorkerProjectIds = settings.WorkerProjectIds.ToList(),
                    DefaultWindow = settings.DefaultWindow,
                    DefaultWebPage = settings.DefaultWebPage,
                    WebRequestHandler = settings.WebRequestHandler
                }
            };
            // Matching is by reference, so a different instance with the same Id is not selected
            // and leads to the exception.
            if (ReferenceEquals(sourceProject, project)) copiedProject = copiedProjectModel;
            if (includeAllProjectSources || ReferenceEquals(sourceProject, project))
            {
                // Theme objects are added as they are, while each source gets a new SourceFile.
                foreach (var theme in sourceProject.Themes) copiedProjectModel.Themes.Add(theme);
                foreach (var source in sourceProject.Sources) copiedProjectModel.Sources.Add(CopySource(source));
            }
            copiedSolution.Projects.Add(copiedProjectModel);
        }

        // The throw happens only after every project has been copied, when no reference matched.
        return new EditorCompilationSnapshot(copiedSolution,
            copiedProject ?? throw new ArgumentException("The project must belong to the solution.",
                nameof(project)));
    }

    /// <summary>
    /// Inspector behaviour entries are recreated field by field, so the list and its entries are
    /// new objects, and the dirty flag is carried over.
    /// </summary>
    private static SourceFile CopySource(SourceFile source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Namespace = source.Namespace,
        Kind = source.Kind,
        BuildScope = source.BuildScope,
        Code = source.Code,
        Layout = source.Layout,
        Folder = source.Folder,
        ParentModule = source.ParentModule,
        ParentModuleId = source.ParentModuleId,
        AvailableInDesigner = source.AvailableInDesigner,
        DesignerDefaultWidth = source.DesignerDefaultWidth,
        DesignerDefaultHeight = source.DesignerDefaultHeight,
        InspectorBehaviour = source.InspectorBehaviour.Select(property => new InspectorBehaviourProperty
        {
            Name = property.Name,
            Label = property.Label,
            Category = property.Category,
            DefaultValue = property.DefaultValue,
            IsVisible = property.IsVisible
        }).ToList(),
        IsDirty = source.IsDirty
    };
}
