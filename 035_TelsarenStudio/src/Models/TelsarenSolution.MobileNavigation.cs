using System.Linq;
using System.Text;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

public partial class TelsarenSolution
{
    /// <summary>
    /// Builds the projection for the project's mobile navigation tree. Each page node gets a
    /// factory function named after its Id, and each icon that is not a symbol is resolved to an
    /// image asset path. The factories are appended to <paramref name="factories"/>; the tree is
    /// <paramref name="root"/>, else the project's navigation document.
    /// </summary>
    public MobileNavigationProjection BuildMobileNavigationProjection(
        TelsarenProject project,
        IReadOnlyDictionary<SourceFile, MobileLayoutDocument> documents,
        MobileNavigationNode? root = null,
        StringBuilder? factories = null)
    {
        // Keys are compared by reference, so two source objects that are equal in value still get
        // their own entries.
        Dictionary<SourceFile, string> sourceKeys = new(ReferenceEqualityComparer.Instance);
        var compilationKeys = BuildSourceKeyMap(project.Sources.ToList());
        foreach ((SourceFile source, MobileLayoutDocument _) in documents)
        {
            sourceKeys.Add(source, compilationKeys.TryGetValue(source, out var key) ? key : source.Name);
        }
        factories ??= new();
        MobileNavigationProjection Project(MobileNavigationNode node)
        {
            string? factoryName = null;
            if (node.Kind == MobileNavigationNodeKind.Page)
            {
                // Single throws if no document, or more than one, has this node's SourceId.
                // Guid.Parse throws on a malformed Id.
                SourceFile source = documents.Keys.Single(source =>
                    Guid.Parse(source.Id) == node.SourceId);
                // The "N" format writes the Guid as 32 hex digits with no hyphens, so the factory
                // name has no separators.
                factoryName = $"Create_{node.Id:N}";
                string typeName = sourceKeys[source];
                factories.AppendLine(
                    $"Function {factoryName}() As MobilePage");
                factories.AppendLine(
                    $"Return New {typeName}()");
                factories.AppendLine("End Function");
            }
            // Empty icons and symbol names pass through unchanged. Any other icon becomes the
            // logical path of the effective image asset.
            string? physicalIcon = string.IsNullOrEmpty(node.Icon)
                || MobileNavigationIcons.IsSymbol(node.Icon)
                    ? node.Icon
                    : SolutionAssetResolver
                        .FindEffectiveImageAsset(this, project, node.Icon!)
                        .LogicalPath;
            return new MobileNavigationProjection(
                node.Id,
                node.Kind,
                node.Header,
                physicalIcon,
                node.SourceId,
                factoryName,
                node.InitialTabId,
                node.Children.Select(Project).ToArray());
        }
        // Throws when no root is given and the project has no MobileNavigation document.
        return Project(root ?? project.Metadata.MobileNavigation!.Root);
    }
}
