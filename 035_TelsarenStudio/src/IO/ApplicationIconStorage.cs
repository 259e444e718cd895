using System.Globalization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.IO;

/// <summary>
/// Where a project stores its application icon representations: Assets/AppIcons/{size}.png, one
/// file per supported size, as SolutionWriter writes them.
/// </summary>
internal static class ApplicationIconStorage
{
    private const string Folder = "Assets/AppIcons/";

    /// <summary>True when the project-relative path is one icon representation; size is its pixel size.</summary>
    public static bool TryGetSize(string relativePath, out int size)
    {
        size = 0;
        var path = relativePath.Replace('\\', '/');
        if (!path.StartsWith(Folder, StringComparison.Ordinal) || !path.EndsWith(".png", StringComparison.Ordinal))
            return false;
        var name = path[Folder.Length..^".png".Length];
        return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out size)
            && name == size.ToString(CultureInfo.InvariantCulture)
            && ApplicationIconSet.SupportedSizes.Contains(size);
    }
}
