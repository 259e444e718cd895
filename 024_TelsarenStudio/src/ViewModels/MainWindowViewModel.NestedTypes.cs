using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// One index is built per call and the same instance is shared by every matching source. Each
    /// source's layout at the time of the call is stored in OriginalLayouts.
    /// </summary>
    private void AssignProjectControlTypeIndex(IEnumerable<SourceFile> owners, TelsarenProject project, ref LineageChange change)
    {
        var controlTypeIndex = CreateProjectControlTypeIndex(project);
        // Only window and container sources receive the index; sources of any other kind are left out of
        // the change.
        var sources = owners.Where(source => source.Kind is SourceKind.Window or SourceKind.Container);
        foreach (var source in sources)
        {
            // A source already in the change has its entries overwritten, not duplicated.
            change.Owners[source] = controlTypeIndex;
            change.OriginalLayouts[source] = source.Layout;
        }
    }

    /// <summary>
    /// Returns false once disposed, or when either current id is missing or not a GUID. For
    /// example, a matching solution id with a different project id gives false.
    /// </summary>
    private bool IsWorkbench(ref AwaitedToolWorkbench workbench)
    {
        if (_disposed || !Guid.TryParse(CurrentSolution?.Id, out var solutionId)
            || solutionId != workbench.previous.SolutionId
            || !Guid.TryParse(ApplicationProject?.Id, out var projectId))
            return false;
        return projectId == workbench.previous.ProjectId;
    }

    /// <summary>
    /// Awaits the rename and returns only its Success flag; an exception from the task propagates
    /// to the caller.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> AwaitResultAsync(System.Threading.Tasks.Task<SemanticRenameResult> operation) => (await operation).Success;

    private sealed class ApplicationThemeGesture : IDisposable
    {
        private Action? _finish;

        public ApplicationThemeGesture(Action finish)
        {
            _finish = finish;
        }

        /// <summary>
        /// Exchange clears the action before invoking it, so repeated or concurrent Dispose calls
        /// run finish at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _finish, null)?.Invoke();
    }

    private readonly record struct ClipboardSourceDefinition(
        SourceKind Kind,
        string Name,
        string Code,
        string Layout,
        SourceBuildScope? BuildScope = null,
        NavigatorSourceSnapshot? Authored = null);

    private readonly record struct InsertTarget(
        ObservableCollection<SourceFile> Collection,
        TelsarenProject? Project,
        string? FolderPath,
        string? ParentModule = null,
        string? ParentModuleId = null,
        string? Namespace = null,
        SourceBuildScope BuildScope = default);

    public record PragmaEntry(
        string PragmaType,
        string Message,
        string File,
        int SourceLine,
        int DisplayLine,
        string? MemberName = null,
        MemberKind? MemberKind = null,
        string? MemberAccessor = null)
    {
        public bool HasMemberContext => !string.IsNullOrWhiteSpace(MemberName);
        /// <summary>
        /// A whitespace-only member name counts as absent. With File "Main", a member name and
        /// accessor "get", the result is Main, the formatted name, then ".get", joined by dots.
        /// </summary>
        public string DisplaySource => HasMemberContext
            ? $"{File}.{TelsarenSolution.FormatEventHandlerName(MemberName!)}" +
              (string.IsNullOrWhiteSpace(MemberAccessor) ? string.Empty : $".{MemberAccessor}")
            : File;
        public string DisplayLocation => $"{DisplaySource} Line {DisplayLine}";
    }

    public sealed class PragmaTypeFilter : ObservableObject
    {
        private readonly Action<PragmaTypeFilter> _changed;
        private int _count;
        private bool _isEnabled;

        public PragmaTypeFilter(string pragmaType, int count, bool isEnabled, Action<PragmaTypeFilter> changed)
        {
            PragmaType = pragmaType;
            _count = count;
            _isEnabled = isEnabled;
            _changed = changed;
        }

        public string PragmaType { get; }
        public int Count
        {
            get => _count;
            set
            {
                // DisplayText is built from Count, so its change is raised only when Count really
                // changes.
                if (SetProperty(ref _count, value, nameof(Count)))
                    OnPropertyChanged(nameof(DisplayText));
            }
        }
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // The callback runs only on an actual change, after the IsEnabled notification.
                if (SetProperty(ref _isEnabled, value, nameof(IsEnabled)))
                    _changed(this);
            }
        }
        public string DisplayText => $"{PragmaType} ({Count})";
    }

    private readonly record struct ResolvedSearchResult(SearchResultEntry Entry, SourceFile Source);
    private readonly partial record struct SearchReplacementTarget(SourceFile Source, NoteInfo? Note);
}
