using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private sealed partial class ApplicationThemeGesture : IDisposable
    {
        /// <summary>
        /// Interlocked.Exchange swaps the stored action for null atomically, so the finish action
        /// runs at most once even if Dispose is called repeatedly or from several threads; later
        /// calls see null and do nothing.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _finish, null)?.Invoke();
    }

    private readonly record struct ClipboardSourceDefinition(
        SourceKind Kind,
        string Name,
        string Code,
        string Layout,
        SourceBuildScope? BuildScope = null,
        NavigatorSourceSnapshot? Authored = null);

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

        public string DisplaySource
        {
            get
            {
                // A null, empty or whitespace member name means the source is shown as the bare
                // file name.
                if (!HasMemberContext)
                {
                    return File;
                }

                var displayMemberName = TelsarenSolution.FormatEventHandlerName(MemberName);
                // The accessor suffix is optional, so File "Main" with accessor "get" gives
                // "Main.<formatted name>.get", and without an accessor just "Main.<formatted
                // name>".
                var accessor = !string.IsNullOrWhiteSpace(MemberAccessor)
                    ? $".{MemberAccessor}"
                    : string.Empty;
                return $"{File}.{displayMemberName}{accessor}";
            }
        }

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
                // SetProperty returns true only when the value actually changes, so DisplayText is
                // re-announced only then.
                if (SetProperty(ref _count, value))
                {
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // The callback fires only on a real change; the constructor writes the field
                // directly, so building a filter never triggers it.
                if (SetProperty(ref _isEnabled, value))
                {
                    _changed(this);
                }
            }
        }

        public string DisplayText => $"{PragmaType} ({Count})";
    }

    private readonly record struct InsertTarget(
        ObservableCollection<SourceFile> Collection,
        TelsarenProject Project,
        string FolderPath,
        string ParentModule,
        string ParentModuleId,
        string Namespace,
        SourceBuildScope BuildScope = SourceBuildScope.Normal);

    private readonly record struct ResolvedSearchResult(SearchResultEntry Entry, SourceFile Source);
    private readonly record struct SearchReplacementTarget(SourceFile Source, NoteInfo Note);
    private readonly partial record struct SearchReplacement(
        SourceFile Source,
        NoteInfo Note,
        int AbsoluteOffset,
        int Length,
        string ReplacementText);
}
