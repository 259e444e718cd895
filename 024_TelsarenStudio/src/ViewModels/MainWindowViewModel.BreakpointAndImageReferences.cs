using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The breakpoints of one IDE Script tab as the debug session takes them: keyed by the script's
    /// source name (the file key it runs under) and the 1-based lines, as the tab stores them.
    /// </summary>
    private static Dictionary<(string File, int Line), BreakpointInfo> CreateIdeScriptBreakpointSnapshot(IdeScriptTabViewModel script)
    {
        var snapshot = new Dictionary<(string File, int Line), BreakpointInfo>();
        foreach (var (line, condition) in script.DebuggerState.Breakpoints)
            snapshot[(script.SourceName, line)] = new BreakpointInfo { Condition = condition };
        return snapshot;
    }

    /// <summary>
    /// The image asset paths one designer layout names, as written: the icons of its segmented
    /// buttons' segments and the image-reference attributes of every element. A layout or a
    /// segment list that does not parse names none.
    /// </summary>
    private static IEnumerable<string> ReferencedImageAssetPaths(string layout)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(layout))
            return paths;
        try
        {
            foreach (var element in XElement.Parse(layout).DescendantsAndSelf())
            {
                var segmentsText = element.Attribute("segments")?.Value
                    ?? (element.Name.LocalName == "Segments" ? element.Value : null);
                if (segmentsText is not null)
                {
                    try
                    {
                        paths.AddRange(SegmentedButtonLayout.Parse(segmentsText)
                            .Select(item => item.IconAsset)
                            .OfType<string>());
                    }
                    catch (FormatException)
                    {
                    }
                }
                paths.AddRange(ImageAssetReferenceAttributeNames
                    .Select(name => element.Attribute(name)?.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value!));
            }
        }
        catch (XmlException)
        {
        }
        return paths;
    }
}
