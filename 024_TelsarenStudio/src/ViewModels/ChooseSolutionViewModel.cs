/*
 * A view model for a start-up chooser. The user picks a category: a new project kind, a recent
 * solution or an example. The class exposes per-category flags, the primary button text and
 * enabled state, and detail strings for the selected recent project or example, and it raises an
 * event when the user confirms or cancels. Setting one of the three observable fields notifies its
 * dependent computed properties through NotifyPropertyChangedFor. ExecutePrimary either builds a
 * solution through SolutionFactory or hands out a path or an example, depending on
 * SelectedCategory. The static helpers format path details and return strings instead of throwing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class ChooseSolutionViewModel : ObservableObject
{
    /// <summary>
    /// Every Is*Selected flag, PrimaryButtonText and CanExecutePrimary are computed from this
    /// field. They get change notifications only because they are listed here. A derived property
    /// added later must be listed too, or bound views will show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsCommandLineSelected),
        nameof(IsDesktopSelected),
        nameof(IsWebSelected),
        nameof(IsMobileSelected),
        nameof(IsRecentSelected),
        nameof(IsExamplesSelected),
        nameof(IsNewProjectSelected),
        nameof(PrimaryButtonText),
        nameof(CanExecutePrimary))]
    private ChooserCategory _selectedCategory;

    /// <summary>
    /// The detail properties are recomputed on every read, and several of them query the file
    /// system. Raising their notifications therefore makes bound views hit the disk again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanExecutePrimary),
        nameof(SelectedRecentName),
        nameof(SelectedRecentPath),
        nameof(SelectedRecentFormat),
        nameof(SelectedRecentSize),
        nameof(SelectedRecentDateCreated),
        nameof(SelectedRecentDateModified),
        nameof(SelectedRecentFileExists))]
    private RecentProject? _selectedRecentProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanExecutePrimary),
        nameof(SelectedExampleName),
        nameof(SelectedExampleKind),
        nameof(SelectedExampleCategory),
        nameof(SelectedExampleLevel),
        nameof(SelectedExampleSummary),
        nameof(SelectedExampleTags),
        nameof(SelectedExampleFilePath))]
    private StudioExample? _selectedExample;

    /// <summary>
    /// An empty or whitespace name is still accepted here. ResolveApplicationName replaces it with
    /// the category's suggestion only when a solution is created.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExecutePrimary))]
    private string _applicationName = "MyApp";

    /// <summary>
    /// The backing fields are assigned directly, so OnSelectedCategoryChanged does not run during
    /// construction and no change notifications are raised. For example, an initial category of Web
    /// starts the name as "WebApp".
    /// </summary>
    public ChooseSolutionViewModel(ChooserCategory initialCategory = ChooserCategory.RecentSolutions)
    {
        _selectedCategory = initialCategory;
        _applicationName = GetSuggestedApplicationName(initialCategory);
    }

    /// <summary>
    /// The name is replaced only if it still equals the old category's suggestion, so a name the
    /// user typed is kept. For example, going from Desktop to Web with "MyApp" gives "WebApp",
    /// while "Foo" stays "Foo". The comparison is ordinal, so "myapp" counts as edited. Categories
    /// that share the "MyApp" suggestion leave the name as it is.
    /// </summary>
    partial void OnSelectedCategoryChanged(ChooserCategory oldValue, ChooserCategory newValue)
    {
        if (string.Equals(ApplicationName, GetSuggestedApplicationName(oldValue), StringComparison.Ordinal))
        {
            ApplicationName = GetSuggestedApplicationName(newValue);
        }
    }

    public static string GetSuggestedApplicationName(ChooserCategory category)
    {
        return category switch
        {
            ChooserCategory.Web => "WebApp",
            ChooserCategory.Mobile => "MobileApp",
            _ => "MyApp"
        };
    }

    /// <summary>
    /// An empty recent list would open on a page with nothing to pick, so the request falls back to
    /// Desktop. For example, (RecentSolutions, 0) gives Desktop, while (RecentSolutions, 3) stays
    /// RecentSolutions. Other categories pass through whatever the count.
    /// </summary>
    public static ChooserCategory ResolveInitialCategory(
        ChooserCategory requestedCategory,
        int recentProjectCount)
    {
        return requestedCategory == ChooserCategory.RecentSolutions && recentProjectCount == 0
            ? ChooserCategory.Desktop
            : requestedCategory;
    }

    public bool IsCommandLineSelected => SelectedCategory == ChooserCategory.CommandLine;

    public bool IsDesktopSelected => SelectedCategory == ChooserCategory.Desktop;

    public bool IsWebSelected => SelectedCategory == ChooserCategory.Web;

    public bool IsMobileSelected => SelectedCategory == ChooserCategory.Mobile;

    public bool IsRecentSelected => SelectedCategory == ChooserCategory.RecentSolutions;

    public bool IsExamplesSelected => SelectedCategory == ChooserCategory.Examples;

    public bool IsNewProjectSelected =>
        IsCommandLineSelected || IsDesktopSelected || IsWebSelected || IsMobileSelected;

    public string PrimaryButtonText => IsNewProjectSelected
        ? "Create"
        : IsExamplesSelected
        ? "Open Example"
        : "Open";

    /// <summary>
    /// New-project categories are always enabled without checking ApplicationName, because
    /// ResolveApplicationName supplies a default for a blank name.
    /// </summary>
    public bool CanExecutePrimary =>
        IsNewProjectSelected
        || (SelectedCategory == ChooserCategory.RecentSolutions && SelectedRecentProject != null)
        || (SelectedCategory == ChooserCategory.Examples && SelectedExample != null);

    /// <summary>
    /// This checks the disk on each read, so the result reflects the file's state at binding time,
    /// not when the project was selected.
    /// </summary>
    public bool SelectedRecentFileExists =>
        SelectedRecentProject != null && SolutionPathHelper.Exists(SelectedRecentProject.FilePath);

    public string SelectedRecentName => SelectedRecentProject?.Name ?? "";
    public string SelectedRecentPath => SelectedRecentProject?.FilePath ?? "";
    public string SelectedRecentFormat => SelectedRecentProject != null
        ? GetStorageFormatDisplayName(SelectedRecentProject.FilePath)
        : "";
    /// <summary>
    /// A directory path shows "Folder" before GetFileSize is called. A missing file falls through
    /// to GetFileSize, which reports "File not found".
    /// </summary>
    public string SelectedRecentSize => SelectedRecentProject == null
        ? ""
        : System.IO.Directory.Exists(SelectedRecentProject.FilePath)
        ? "Folder"
        : GetFileSize(SelectedRecentProject.FilePath);
    public string SelectedRecentDateCreated => SelectedRecentProject == null
        ? ""
        : GetDateCreated(SelectedRecentProject.FilePath);
    public string SelectedRecentDateModified => SelectedRecentProject == null
        ? ""
        : GetDateModified(SelectedRecentProject.FilePath);
    public string SelectedExampleName => SelectedExample?.Title ?? "";
    public string SelectedExampleKind => SelectedExample?.KindDisplayName ?? "";
    public string SelectedExampleCategory => SelectedExample?.Category ?? "";
    public string SelectedExampleLevel => SelectedExample?.Level ?? "";
    public string SelectedExampleSummary => SelectedExample?.Summary ?? "";
    public string SelectedExampleTags => SelectedExample?.TagsDisplay ?? "";
    public string SelectedExampleFilePath => SelectedExample?.FilePath ?? "";

    public event Action<TelsarenSolution>? SolutionCreated;
    public event Action<string>? SolutionFileChosen;
    public event Action<StudioExample>? ExampleChosen;
    public event Action? Cancelled;

    /// <summary>
    /// A null, empty or whitespace name becomes the current category's suggestion. Otherwise the
    /// name is trimmed, so "  Foo " becomes "Foo".
    /// </summary>
    private string ResolveApplicationName()
    {
        return string.IsNullOrWhiteSpace(ApplicationName)
            ? GetSuggestedApplicationName(SelectedCategory)
            : ApplicationName.Trim();
    }

    /// <summary>
    /// Each new-project category creates a solution and raises SolutionCreated. Recent and Examples
    /// raise their event only when something is selected, which matches CanExecutePrimary being
    /// false otherwise. A category not listed in the switch does nothing. Handlers must be attached
    /// beforehand, since an event without subscribers raises nothing.
    /// </summary>
    public void ExecutePrimary()
    {
        switch (SelectedCategory)
        {
            case ChooserCategory.CommandLine:
                var cliSolution = SolutionFactory.CreateNew(ResolveApplicationName(), ProjectType.CommandLine);
                SolutionCreated?.Invoke(cliSolution);
                break;

            case ChooserCategory.Desktop:
                var desktopSolution = SolutionFactory.CreateNew(ResolveApplicationName(), ProjectType.Desktop);
                SolutionCreated?.Invoke(desktopSolution);
                break;

            case ChooserCategory.Web:
                var webSolution = SolutionFactory.CreateNew(ResolveApplicationName(), ProjectType.Web);
                SolutionCreated?.Invoke(webSolution);
                break;

            case ChooserCategory.Mobile:
                var mobileSolution = SolutionFactory.CreateNew(ResolveApplicationName(), ProjectType.Mobile);
                SolutionCreated?.Invoke(mobileSolution);
                break;

            case ChooserCategory.RecentSolutions:
                if (SelectedRecentProject != null)
                {
                    SolutionFileChosen?.Invoke(SelectedRecentProject.FilePath);
                }
                break;

            case ChooserCategory.Examples:
                if (SelectedExample != null)
                {
                    ExampleChosen?.Invoke(SelectedExample);
                }
                break;
        }
    }

    public void Cancel()
    {
        Cancelled?.Invoke();
    }

    /// <summary>
    /// This ignores SelectedCategory and the current selection and raises SolutionFileChosen
    /// straight from the given project's path. The project argument is dereferenced without a null
    /// check.
    /// </summary>
    public void OpenRecentProject(RecentProject project)
    {
        SolutionFileChosen?.Invoke(project.FilePath);
    }

    /// <summary>
    /// The thresholds are binary. For example, 1023 gives "1023 B" and 1536 gives 1536/1024 = "1.5
    /// KB". Anything at or above 1024 × 1024 bytes is shown in MB, so 5 GiB becomes "5120.0 MB". F1
    /// uses the current culture's decimal separator.
    /// </summary>
    public static string GetFileSize(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
                return "Folder";

            var fileInfo = new System.IO.FileInfo(path);
            if (!fileInfo.Exists)
                return "File not found";

            long bytes = fileInfo.Length;
            string sizeStr;
            if (bytes < 1024)
                sizeStr = $"{bytes} B";
            else if (bytes < 1024 * 1024)
                sizeStr = $"{bytes / 1024.0:F1} KB";
            else
                sizeStr = $"{bytes / (1024.0 * 1024.0):F1} MB";

            return sizeStr;
        }
        catch
        {
            // Any exception yields an empty string. This differs from a missing file, which
            // returns "File not found".
            return "";
        }
    }

    public static string GetStorageFormatDisplayName(string path)
    {
        // Any path not detected as a package (.objosln) is shown as the ZIP format.
        return SolutionPathHelper.DetectStorageFormat(path) == SolutionStorageFormat.Package
            ? "VCS solution (.objosln)"
            : "ZIP archive (.telsaren)";
    }

    /// <summary>
    /// This is the short badge form of the detection above. Anything not detected as a package
    /// shows "FILE".
    /// </summary>
    public static string GetStorageFormatBadgeText(string path)
    {
        return SolutionPathHelper.DetectStorageFormat(path) == SolutionStorageFormat.Package
            ? "VCS"
            : "FILE";
    }

    public static string GetDateCreated(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
            {
                var dirInfo = new System.IO.DirectoryInfo(path);
                // The pattern gives the day, the full month name, the year and a 12-hour time with
                // an AM/PM designator, formatted with the current culture.
                return dirInfo.CreationTime.ToString("d MMMM yyyy, h:mm tt");
            }

            var fileInfo = new System.IO.FileInfo(path);
            // A missing file gives an empty string here, not "File not found" as GetFileSize
            // returns.
            if (!fileInfo.Exists) return "";

            return fileInfo.CreationTime.ToString("d MMMM yyyy, h:mm tt");
        }
        catch
        {
            return "";
        }
    }

    public static string GetDateModified(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
            {
                var dirInfo = new System.IO.DirectoryInfo(path);
                // For a package folder, the manifest's write time is used when one exists.
                // Otherwise the folder's own LastWriteTime is used.
                var modified = SolutionPathHelper.TryGetExistingPackageManifestPath(path, out var manifestPath)
                    ? System.IO.File.GetLastWriteTime(manifestPath)
                    : dirInfo.LastWriteTime;
                return modified.ToString("d MMMM yyyy, h:mm tt");
            }

            var fileInfo = new System.IO.FileInfo(path);
            if (!fileInfo.Exists) return "";

            return fileInfo.LastWriteTime.ToString("d MMMM yyyy, h:mm tt");
        }
        catch
        {
            // Any failure, such as a denied access, collapses to an empty string so the details
            // view shows a blank field.
            return "";
        }
    }
}
