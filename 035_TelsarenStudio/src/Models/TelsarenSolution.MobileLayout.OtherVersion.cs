/*
 * Builds the mobile compilation manifest for one project. Application-scope sources get keys, and
 * a generated module gets one factory function per layout document. That module is added to the
 * compilation sources passed in. The manifest then bundles the navigation tree, the page entries,
 * the image assets with their variants and the deployed resources.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

/// <summary>
/// Represents an Telsaren solution.
/// </summary>
public partial class TelsarenSolution
{
    /// <summary>
    /// Builds the mobile compilation manifest for this project.
    /// </summary>
    private MobileCompilationManifest BuildMobileManifest(
        TelsarenProject project,
        IReadOnlyDictionary<SourceFile, MobileLayoutDocument> documents,
        CompilationSources compilation)
    {
        // Only application-scope sources get keys, and each page entry below looks up its
        // document's source id here, so every document's source is expected to be in that scope.
        var sourceKeys = BuildSourceKeyMap(project.Sources
            .Where(source => source.BuildScope == SourceBuildScope.Application)
            .ToArray());
        // The combined text of every current compilation source is passed so that the generated
        // module name can avoid clashing with names already in use.
        var generatedRootsName = GenerateUniqueGeneratedMemberName(string.Join("\n", compilation.Sources.Select(source => source.Source)), "__TelsarenMobileRoots");
        var factories = new System.Text.StringBuilder($"Module {generatedRootsName}\n");
        var mobileRoot = project.Metadata.MobileNavigation?.Root;
        // With no configured navigation, a one-screen root is built from the native source. Single
        // throws unless exactly one native source exists, and Guid.Parse needs its id to be a GUID
        // string.
        if (mobileRoot == null)
        {
            var source = project.Sources.Single(entry => entry.SourceKind == SourceFileKind.Native);
            mobileRoot = new MobileNavigationNode
            {
                Id = Guid.Parse(source.Id),
                Kind = MobileNavigationNodeKind.Screen,
                SourceId = Guid.Parse(source.Id)
            };
        }
        var navigation = ProjectMobileNavigation(mobileRoot);
        // The lambda appends factory text as it runs, so ToArray must run before "End Module" is
        // written. For example, key Home emits a Home function returning New Home(), with the path
        // "<module>.Home".
        var pages = documents
            .Select(pair =>
            {
                var native = pair.Key;
                var document = pair.Value;
                var key = sourceKeys[native.Id];
                factories.AppendLine($"Function {key}() As MobilePage");
                factories.AppendLine($"Return New {key}()");
                factories.AppendLine("End Function");
                return new MobilePageCompilationEntry(native.Id, key, $"{generatedRootsName}.{key}", document);
            })
            .ToArray();
        factories.AppendLine("End Module");
        compilation.Sources.Add(("<generated: mobile navigation>", factories.ToString()));
        var images = SolutionAssetResolver.GetEffectiveImageAssets(this, project)
            .Select(asset =>
            {
                return new MobileImageReference(
                    asset.LogicalPath,
                    asset.Variants
                        .Select(variant => new MobileImageVariantReference(
                            $"Assets/Images/{variant.RelativePath}",
                            variant.Scale))
                        .ToArray());
            })
            .ToArray();
        var resources = ProjectAssetDeployment.CollectResources(this, project)
            .Select(resource => new MobileResource(resource.RelativePath, resource.Data.ToArray()))
            .ToArray();
        return new MobileCompilationManifest(
            5,
            generatedRootsName,
            navigation,
            pages,
            images,
            resources);
    }
}
