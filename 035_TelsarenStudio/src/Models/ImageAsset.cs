/*
 * An image asset sets its logical path through NormalizeLogicalPath; Folder and Name split that
 * path at its last slash, so "icons/app" gives "icons" and "app".
 */
using System.Collections.ObjectModel;

namespace Telsaren.Studio.Models;

public class ImageAsset
{
    private string _logicalPath = "";
    public string LogicalPath { get => _logicalPath; set => _logicalPath = ImageAssetPathHelper.NormalizeLogicalPath(value); }
    public string Folder => Models.FolderHelper.GetParent(LogicalPath);
    public string Name => Models.FolderHelper.GetLeafName(LogicalPath);
    public ObservableCollection<ImageAssetVariant> Variants { get; } = new();
}
