/*
 * Holds one source file's editable state as an observable model in which most authored setters
 * mark the file dirty, and adds the naming rules used to validate sources. Each code edit moves a
 * version counter that listeners can compare. Two snapshot records support bulk restores in three
 * steps: capture a record of the current state, stage a new record by writing backing fields with
 * no events, then publish against the captured record so notices go out only for properties that
 * differ. SourceFileCollection follows the same stage-then-publish order for the whole list, and
 * SourceFileNameRules scopes name uniqueness to a container key built from parent module or
 * namespace.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Models;

/// <summary>
/// Represents an Telsaren source file in the project.
/// </summary>
public partial class SourceFile : ObservableObject
{
    private string _id = Guid.NewGuid().ToString("D");
    private string _name = "";
    private string _namespace = "";

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Id
    {
        get => _id;
        // A blank or whitespace Id is replaced with a fresh GUID, so Id is never empty; changing
        // it does not mark the file dirty.
        set => SetProperty(
            ref _id,
            string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("D") : value);
    }

    public string Namespace
    {
        get => _namespace;
        set
        {
            // Null becomes empty and surrounding whitespace is trimmed before comparing, so
            // setting " App " over "App" changes nothing and leaves IsDirty untouched.
            if (SetProperty(ref _namespace, value?.Trim() ?? ""))
                IsDirty = true;
        }
    }

    private SourceKind _kind;
    public SourceKind Kind
    {
        get => _kind;
        set
        {
            // Test scope allows only Class, Module, Interface and Enum; BuildScope checks the same
            // rule from the other side, so these two setters cannot combine Test scope with
            // another kind. A Kind change alone does not mark the file dirty.
            if (_buildScope == SourceBuildScope.Test && !SupportsTestScope(value))
            {
                throw new InvalidOperationException(
                    $"{value} sources cannot use the Test build scope. " +
                    "Test scope supports Class, Module, Interface, and Enum sources.");
            }

            SetProperty(ref _kind, value);
        }
    }

    private SourceBuildScope _buildScope;
    public SourceBuildScope BuildScope
    {
        get => _buildScope;
        set
        {
            if (value == SourceBuildScope.Test && !SupportsTestScope(Kind))
            {
                throw new InvalidOperationException(
                    $"{Kind} sources cannot use the Test build scope. " +
                    "Test scope supports Class, Module, Interface, and Enum sources.");
            }

            if (SetProperty(ref _buildScope, value))
                IsDirty = true;
        }
    }

    public static bool SupportsTestScope(SourceKind kind) =>
        kind is SourceKind.Class or SourceKind.Module
            or SourceKind.Interface or SourceKind.Enum;

    private string _code = "";
    public string Code
    {
        get => _code;
        set
        {
            // Ordinal comparison makes a casing-only edit count as a change; an identical value
            // returns before the counter moves.
            if (string.Equals(_code, value, StringComparison.Ordinal)) return;
            _code = value;
            // The version moves before either notice is raised, so a Code listener already sees
            // the new DocumentVersion; two distinct edits from 0 leave it at 2.
            _documentVersion++;
            OnPropertyChanged(nameof(Code));
            OnPropertyChanged(nameof(DocumentVersion));
            IsDirty = true;
        }
    }

    private long _documentVersion;

    /// <summary>
    /// Monotonic counter incremented each time the Code
    /// changes.
    /// </summary>
    public long DocumentVersion => _documentVersion;

    /// <summary>
    /// Snapshots only the placement fields; pass the result to PublishPlacement after
    /// StagePlacement so it can tell which properties changed.
    /// </summary>
    internal SourcePlacementState CapturePlacement() => new(
        Folder,
        Namespace,
        ParentModule,
        ParentModuleId,
        BuildScope,
        IsDirty);

    /// <summary>
    /// Writes backing fields directly, so no PropertyChanged is raised and no setter marks the file
    /// dirty; IsDirty is taken from the snapshot as it is.
    /// </summary>
    internal void StagePlacement(SourcePlacementState state)
    {
        _folder = state.Folder;
        _namespace = state.Namespace;
        _parentModule = state.ParentModule;
        _parentModuleId = state.ParentModuleId;
        _buildScope = state.BuildScope;
        _isDirty = state.IsDirty;
    }

    internal void PublishPlacement(SourcePlacementState previous)
    {
        // Each notice runs in its own try so one failing handler does not stop the rest; all
        // failures are thrown together afterwards as one AggregateException.
        var failures = new List<Exception>();
        void Notify(string property)
        {
            try { OnPropertyChanged(property); }
            catch (Exception ex) { failures.Add(ex); }
        }

        // Compares against the state captured before staging; if only Folder and IsDirty differ,
        // exactly those two notices fire.
        if (previous.Folder != Folder) Notify(nameof(Folder));
        if (previous.Namespace != Namespace) Notify(nameof(Namespace));
        if (previous.ParentModule != ParentModule)
            Notify(nameof(ParentModule));
        if (previous.ParentModuleId != ParentModuleId)
            Notify(nameof(ParentModuleId));
        if (previous.BuildScope != BuildScope) Notify(nameof(BuildScope));
        if (previous.IsDirty != IsDirty) Notify(nameof(IsDirty));
        if (failures.Count > 0) throw new AggregateException(failures);
    }

    /// <summary>
    /// InspectorBehaviour is stored as JSON text, so the snapshot holds its content as a string
    /// that can be compared later.
    /// </summary>
    internal SourceAuthoredState CaptureAuthoredState() => new(
        Name,
        Code,
        Layout,
        IsDirty,
        ParentModule,
        ParentModuleId,
        System.Text.Json.JsonSerializer.Serialize(InspectorBehaviour));

    internal void StageAuthoredState(SourceAuthoredState state)
    {
        // The counter moves once when the staged code differs, as one Code setter call would, so
        // version checks still see the change although no event fires here.
        if (_code != state.Code)
            _documentVersion++;
        _name = state.Name;
        _code = state.Code;
        _layout = state.Layout;
        _parentModule = state.ParentModule;
        _parentModuleId = state.ParentModuleId;
        // The list is replaced only when its serialized form differs, so equal content keeps the
        // same instance; a JSON null yields an empty list.
        if (System.Text.Json.JsonSerializer.Serialize(InspectorBehaviour) !=
            state.InspectorBehaviourJson)
        {
            InspectorBehaviour = System.Text.Json.JsonSerializer.Deserialize<List<InspectorBehaviourProperty>>(
                state.InspectorBehaviourJson) ?? [];
        }
        _isDirty = state.IsDirty;
    }

    internal void PublishAuthoredState(SourceAuthoredState previous)
    {
        var failures = new List<Exception>();
        void Notify(string property)
        {
            try { OnPropertyChanged(property); }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (previous.Name != Name) Notify(nameof(Name));
        // Code and DocumentVersion are announced together, as the Code setter does.
        if (previous.Code != Code)
        {
            Notify(nameof(Code));
            Notify(nameof(DocumentVersion));
        }
        if (previous.Layout != Layout) Notify(nameof(Layout));
        if (previous.ParentModule != ParentModule)
            Notify(nameof(ParentModule));
        if (previous.ParentModuleId != ParentModuleId)
            Notify(nameof(ParentModuleId));
        // Behaviour changes are found by comparing JSON text, since the list itself raises no
        // notices.
        if (previous.InspectorBehaviourJson !=
            System.Text.Json.JsonSerializer.Serialize(InspectorBehaviour))
        {
            Notify(nameof(InspectorBehaviour));
        }
        if (previous.IsDirty != IsDirty) Notify(nameof(IsDirty));
        if (failures.Count > 0) throw new AggregateException(failures);
    }

    private string _layout = "";
    public string Layout
    {
        get => _layout;
        set
        {
            if (SetProperty(ref _layout, value))
                IsDirty = true;
        }
    }

    /// <summary>
    /// Notes and InspectorBehaviour are plain lists: changing them or their items raises no notice
    /// and does not set IsDirty.
    /// </summary>
    public List<NoteInfo> Notes { get; set; } = new();

    public List<InspectorBehaviourProperty> InspectorBehaviour { get; set; } = [];

    /// <summary>
    /// The generated IsDirty property raises change notices; the staging methods write _isDirty
    /// directly to skip them.
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    private string _folder = "";
    public string Folder
    {
        get => _folder;
        set
        {
            // Null is stored as empty, so Folder is never null.
            if (SetProperty(ref _folder, value ?? ""))
                IsDirty = true;
        }
    }

    // When non-empty, this source is a Module nested inside another Module container.
    // Value is the name of the containing Module (the "parent module").
    private string _parentModule = "";
    public string ParentModule
    {
        get => _parentModule;
        set
        {
            if (SetProperty(ref _parentModule, value ?? ""))
                IsDirty = true;
        }
    }

    // When non-empty, this source is a Module nested inside the Module whose Id
    // matches this value. Used for stable super module references.
    private string _parentModuleId = "";
    public string ParentModuleId
    {
        get => _parentModuleId;
        set
        {
            if (SetProperty(ref _parentModuleId, value ?? ""))
                IsDirty = true;
        }
    }

    private bool _availableInDesigner;
    public bool AvailableInDesigner
    {
        get => _availableInDesigner;
        set
        {
            if (SetProperty(ref _availableInDesigner, value))
                IsDirty = true;
        }
    }

    private double? _designerDefaultWidth;
    public double? DesignerDefaultWidth
    {
        get => _designerDefaultWidth;
        set
        {
            if (SetProperty(ref _designerDefaultWidth, value))
                IsDirty = true;
        }
    }

    private double? _designerDefaultHeight;
    public double? DesignerDefaultHeight
    {
        get => _designerDefaultHeight;
        set
        {
            if (SetProperty(ref _designerDefaultHeight, value))
                IsDirty = true;
        }
    }

    /// <summary>
    /// Sets the counter to zero without a DocumentVersion notice, so listeners are not told of the
    /// reset.
    /// </summary>
    internal void ResetDocumentVersion() => _documentVersion = 0;
}

/// <summary>
/// Observable collection of source files with staged change publication.
/// </summary>
internal sealed class SourceFileCollection : ObservableCollection<SourceFile>
{
    /// <summary>
    /// Fills the inner Items list, which bypasses the collection's change events; call Publish
    /// afterwards so bound views refresh.
    /// </summary>
    internal void Stage(IReadOnlyList<SourceFile> sources)
    {
        Items.Clear();
        foreach (var source in sources)
            Items.Add(source);
    }

    /// <summary>
    /// Raises Count, the indexer and a Reset notice, each in its own try, then throws any handler
    /// failures together.
    /// </summary>
    internal void Publish()
    {
        var failures = new List<Exception>();
        try { OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count))); }
        catch (Exception ex) { failures.Add(ex); }
        try { OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]")); }
        catch (Exception ex) { failures.Add(ex); }
        try { OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset)); }
        catch (Exception ex) { failures.Add(ex); }
        if (failures.Count > 0) throw new AggregateException(failures);
    }
}

/// <summary>
/// Name validation rules for source files.
/// </summary>
public static class SourceFileNameRules
{
    public static bool IsValidSourceItemName(string name)
        => TelsarenIdentifierNameRules.IsValid(name);

    /// <summary>
    /// Only top-level sources, with no namespace and no parent module, can clash with a standard
    /// library type name; any scoped source returns false.
    /// </summary>
    public static bool ConflictsWithBuiltInType(SourceFile source, string name)
    {
        if (!string.IsNullOrWhiteSpace(source.Namespace) ||
            !string.IsNullOrWhiteSpace(source.ParentModuleId) ||
            !string.IsNullOrWhiteSpace(source.ParentModule))
            return false;

        return Telsaren.StdLib.StdLibMetadata.ApplicationCatalog.ContainsType(name);
    }

    /// <summary>
    /// Two sources clash only when container keys and names both match ignoring case, and the
    /// excepted source is skipped, so keeping a file's own name is not a clash.
    /// </summary>
    public static bool ContainsName(
        IEnumerable<SourceFile> sources,
        string name,
        SourceFile? except = null)
    {
        var targetContainer = except is null ? "" : GetContainerKey(except);
        return sources.Any(source =>
            source != except &&
            GetContainerKey(source).Equals(targetContainer, StringComparison.OrdinalIgnoreCase) &&
            source.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryFindDuplicateName(
        IEnumerable<SourceFile> sources,
        out string duplicateName)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // The control character keeps container and name from running together: without it
            // "namespace:A"+"BC" would equal "namespace:AB"+"C". The first repeat is reported, so
            // "Foo" then "foo" in one namespace returns "foo".
            if (!names.Add(GetContainerKey(source) + "\u001F" + source.Name))
            {
                duplicateName = source.Name;
                return true;
            }
        }

        duplicateName = "";
        return false;
    }

    /// <summary>
    /// Rejects blank names and any forward or back slash, so the name cannot contain a path
    /// separator.
    /// </summary>
    public static bool IsValidArchiveSourceName(string name)
        => !string.IsNullOrWhiteSpace(name) &&
           !name.Contains('/') &&
           !name.Contains('\\');

    /// <summary>
    /// Parent module Id wins over parent module name, which wins over namespace; Id "m1" gives
    /// "module-id:m1", no parent with namespace "App" gives "namespace:App", and an empty namespace
    /// gives "namespace:".
    /// </summary>
    public static string GetContainerKey(SourceFile source)
    {
        if (!string.IsNullOrWhiteSpace(source.ParentModuleId))
            return "module-id:" + source.ParentModuleId;

        if (!string.IsNullOrWhiteSpace(source.ParentModule))
            return "module:" + source.ParentModule;

        return "namespace:" + source.Namespace;
    }
}
