/*
 * Builds the list of runtime identifiers to publish for, and falls back to the current platform
 * when the project sets none. It labels identifiers by their output folder names. It also builds a
 * separate project copy limited to the given identifiers for readiness checks. That copy
 * deep-clones the metadata and the DMG background bytes, and assigns the other listed settings
 * directly.
 */
namespace Telsaren.Studio.Models;

internal sealed record PublishTargetSelection(IReadOnlyList<string> ConfiguredRids)
{
  public static PublishTargetSelection FromProject(TelsarenProject project)
  {
    var configuredRids = project.BuildSettings.TargetRids.Count > 0
      ? project.BuildSettings.TargetRids.ToList()
      : [BuildTargetInfo.GetCurrentPlatformRid()];
    return new PublishTargetSelection(configuredRids);
  }

  public static string FormatTargetList(IEnumerable<string> rids)
  {
    var labels = rids.Select(BuildTargetInfo.GetOutputFolderName).ToList();
    // An empty list yields "None"; two identifiers yield their two folder names joined by ", ".
    return labels.Count == 0 ? "None" : string.Join(", ", labels);
  }

  public static TelsarenProject CreateReadinessProjectViewForRids(
    TelsarenProject project,
    IReadOnlyList<string> rids)
  {
    // Only the properties set here carry over; any other property keeps the TelsarenProject
    // default.
    var readinessProject = new TelsarenProject
    {
      Name = project.Name,
      Type = project.Type,
      Metadata = project.Metadata.DeepClone(),
      AppIcons = project.AppIcons,
      MacDmgBackgroundData = project.MacDmgBackgroundData is null
        ? null
        : (byte[])project.MacDmgBackgroundData.Clone()
    };
    readinessProject.BuildSettings = new BuildSettings
    {
      AppName = project.BuildSettings.AppName,
      MajorVersion = project.BuildSettings.MajorVersion,
      MinorVersion = project.BuildSettings.MinorVersion,
      PatchVersion = project.BuildSettings.PatchVersion,
      CommandLineArgs = project.BuildSettings.CommandLineArgs,
      TargetRids = rids.Count > 0
        ? rids.ToList()
        : ["__telsaren-no-publish-target__"],
      IncludeODBCSupport = project.BuildSettings.IncludeODBCSupport,
      IncludeVideoSupport = project.BuildSettings.IncludeVideoSupport,
      DefaultWindow = project.BuildSettings.DefaultWindow,
      WorkerProjectIds = [.. project.BuildSettings.WorkerProjectIds]
    };
    return readinessProject;
  }
}
