/*
 * Wraps editable script text in an observable document that is either a standalone file on disk or
 * tied to a script entry inside a solution. Edits flow from the AvaloniaEdit TextDocument through
 * OnTextDocumentChanged, which bumps Version and then either pushes the text into the solution
 * script or marks the document dirty. Changes made to the solution script flow back the other way
 * through OnSolutionScriptChanged. AttachToSolution and RestorePersonalState switch between the
 * two modes, and CapturePersonalState supplies the snapshot that RestorePersonalState reads. Files
 * are read and written as UTF-8 without a byte order mark, and paths are normalized to the script
 * extension.
 */
using System.ComponentModel;
using System.Text;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Models;

public sealed class IdeScriptDocument : ObservableObject, IDisposable
{
    public const string FileExtension = ".objoscript";
    public const string UntitledDisplayName = "Untitled IDE Script";
    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes, so a file with malformed UTF-8 fails
    /// to load instead of loading with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private string? _filePath;
    private bool _isDirty;
    /// <summary>
    /// Counts text changes; SaveAsAsync compares it before and after the write to detect edits made
    /// while saving.
    /// </summary>
    private long _version;
    private bool _disposed;

    public IdeScriptDocument(string text = "", string? filePath = null)
    {
        _filePath = NormalizeExistingPath(filePath);
        TextDocument = new TextDocument(text ?? "");
        TextDocument.Changed += OnTextDocumentChanged;
    }

    /// <summary>
    /// Starts from the script's stored code with no file path, then subscribes so later changes to
    /// the script's code, dirty flag or name reach this document.
    /// </summary>
    internal IdeScriptDocument(TelsarenSolution solution, SolutionIdeScript script)
        : this(script.Code, filePath: null)
    {
        OwnerSolution = solution;
        SolutionScript = script;
        script.PropertyChanged += OnSolutionScriptChanged;
    }

    public TelsarenSolution? OwnerSolution { get; private set; }
    public SolutionIdeScript? SolutionScript { get; private set; }
    public bool IsSolutionOwned => SolutionScript is not null;
    public string SourceName =>
        IsSolutionOwned ? "Scripts/" + SolutionScript!.FileName : FilePath ?? DisplayName;
    /// <summary>
    /// Identifies the document to the debugger by solution and script ids when owned, otherwise by
    /// its full file path.
    /// </summary>
    internal string DebuggerIdentity => IsSolutionOwned
        ? "solution:" + OwnerSolution!.Id + "/script:" + SolutionScript!.Id
        : FilePath!;

    internal PersonalState CapturePersonalState()
        => new(FilePath, IsDirty, Text);

    internal void AttachToSolution(TelsarenSolution owner, SolutionIdeScript script)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsSolutionOwned)
            throw new InvalidOperationException("The script already belongs to a solution.");
        // Copies the current text into the script and marks it dirty, because the solution has not
        // stored it yet; clearing the path makes SaveAsync refuse a standalone save.
        script.Code = Text;
        script.IsDirty = true;
        OwnerSolution = owner;
        SolutionScript = script;
        _filePath = null;
        script.PropertyChanged += OnSolutionScriptChanged;
        NotifyOwnershipChanged();
    }

    internal void RestorePersonalState(PersonalState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (SolutionScript is not null)
            SolutionScript.PropertyChanged -= OnSolutionScriptChanged;
        OwnerSolution = null;
        SolutionScript = null;
        _filePath = state.FilePath;
        // Stays dirty if it was dirty when captured or if the text has changed since; for example,
        // captured text "a" with IsDirty false and current text "ab" gives dirty.
        _isDirty = state.IsDirty || !Text.Equals(state.Text, StringComparison.Ordinal);
        NotifyOwnershipChanged();
    }

    /// <summary>
    /// Ownership fields are assigned directly, bypassing the FilePath setter, so every property
    /// derived from them is announced here.
    /// </summary>
    private void NotifyOwnershipChanged()
    {
        OnPropertyChanged(nameof(OwnerSolution));
        OnPropertyChanged(nameof(SolutionScript));
        OnPropertyChanged(nameof(IsSolutionOwned));
        OnPropertyChanged(nameof(FilePath));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DisplayPath));
        OnPropertyChanged(nameof(SourceName));
        OnPropertyChanged(nameof(DebuggerIdentity));
        OnPropertyChanged(nameof(IsDirty));
    }

    private void OnSolutionScriptChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The inequality check breaks a loop: an editor edit sets the script's Code, which raises
        // this handler, and reassigning the same text would fire Changed again.
        if (args.PropertyName == nameof(SolutionIdeScript.Code)
            && TextDocument.Text != SolutionScript!.Code)
            TextDocument.Text = SolutionScript.Code;
        if (args.PropertyName == nameof(SolutionIdeScript.IsDirty))
            OnPropertyChanged(nameof(IsDirty));
        if (args.PropertyName == nameof(SolutionIdeScript.Name))
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(DisplayPath));
        }
    }

    public TextDocument TextDocument { get; }

    public string Text => TextDocument.Text;

    public string? FilePath
    {
        get => _filePath;
        private set
        {
            if (SetProperty(ref _filePath, value))
            {
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(DisplayPath));
            }
        }
    }

    public string DisplayName => SolutionScript?.FileName
        ?? (string.IsNullOrWhiteSpace(FilePath)
            ? UntitledDisplayName
            : Path.GetFileName(FilePath));

    public string DisplayPath => IsSolutionOwned
        ? OwnerSolution!.Name + "/Scripts/" + SolutionScript!.FileName
        : FilePath ?? UntitledDisplayName;

    public bool IsDirty
    {
        // An owned document reports the solution script's dirty flag; the private field only
        // applies while standalone.
        get => SolutionScript?.IsDirty ?? _isDirty;
        private set => SetProperty(ref _isDirty, value);
    }

    public long Version
    {
        get => _version;
        private set => SetProperty(ref _version, value);
    }

    public static async Task<IdeScriptDocument> LoadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var normalizedPath = NormalizeScriptPath(filePath, requireExistingFile: true);
        var text = await File.ReadAllTextAsync(
            normalizedPath,
            Utf8WithoutBom,
            cancellationToken);

        return new IdeScriptDocument(text, normalizedPath);
    }

    public Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (IsSolutionOwned)
            throw new InvalidOperationException("Save a solution-owned IDE Script through its solution.");
        if (string.IsNullOrWhiteSpace(FilePath))
            throw new InvalidOperationException(
                "An untitled IDE Script must be saved with a file path.");

        return SaveAsAsync(FilePath, cancellationToken);
    }

    public async Task SaveAsAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var normalizedPath = NormalizeScriptPath(filePath, requireExistingFile: false);
        var directoryPath = Path.GetDirectoryName(normalizedPath);
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new InvalidOperationException("The IDE Script path has no parent directory.");

        Directory.CreateDirectory(directoryPath);

        // Text and version are captured before the await so edits made during the write can be
        // detected afterwards.
        var textSnapshot = TextDocument.Text;
        var versionSnapshot = Version;
        await File.WriteAllTextAsync(
            normalizedPath,
            textSnapshot,
            Utf8WithoutBom,
            cancellationToken);

        // An owned document can still be written here, but its path and dirty flag are left to the
        // solution.
        if (IsSolutionOwned)
            return;
        FilePath = normalizedPath;
        // Clears the dirty flag only if nothing changed during the write; later edits stay marked
        // unsaved.
        if (Version == versionSnapshot
            && TextDocument.Text.Equals(textSnapshot, StringComparison.Ordinal))
            IsDirty = false;
    }

    internal static string NormalizeScriptPath(
        string filePath,
        bool requireExistingFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Relative paths resolve against the current directory; a missing extension is appended,
        // so "scripts/main" becomes a full path ending in "main.objoscript", while "main.txt"
        // throws. The extension check ignores case.
        var normalizedPath = Path.GetFullPath(filePath);
        var extension = Path.GetExtension(normalizedPath);
        if (string.IsNullOrEmpty(extension))
            normalizedPath += FileExtension;
        else if (!extension.Equals(FileExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "IDE Scripts must use the '.objoscript' file extension.");

        if (requireExistingFile && !File.Exists(normalizedPath))
            throw new FileNotFoundException("The IDE Script file was not found.", normalizedPath);

        return normalizedPath;
    }

    /// <summary>
    /// Null or blank means untitled; otherwise the path is normalized without requiring the file to
    /// exist.
    /// </summary>
    private static string? NormalizeExistingPath(string? filePath)
        => string.IsNullOrWhiteSpace(filePath) ? null : NormalizeScriptPath(filePath, false);

    private void OnTextDocumentChanged(object? sender, DocumentChangeEventArgs args)
    {
        Version++;
        if (SolutionScript is not null)
        {
            SolutionScript.Code = TextDocument.Text;
            return;
        }
        IsDirty = true;
    }

    /// <summary>
    /// Repeated calls do nothing; unsubscribing both handlers stops the script and editor from
    /// calling into this document.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        if (SolutionScript is not null)
            SolutionScript.PropertyChanged -= OnSolutionScriptChanged;
        TextDocument.Changed -= OnTextDocumentChanged;
    }

    internal sealed record PersonalState(string? FilePath, bool IsDirty, string Text);
}

public static class KeywordCasingExtensions
{
    /// <summary>
    /// Only Lowercase changes the keyword, using invariant-culture lowercasing; any other casing
    /// returns it unchanged.
    /// </summary>
    public static string ApplyToGenerated(this KeywordCasing casing, string canonicalKeyword)
        => casing == KeywordCasing.Lowercase
            ? canonicalKeyword.ToLowerInvariant()
            : canonicalKeyword;
}
