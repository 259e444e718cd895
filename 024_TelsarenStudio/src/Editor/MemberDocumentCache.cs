using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Models;

using MemberKey = (Telsaren.Studio.Models.MemberKind Kind, string LowerName);

namespace Telsaren.Studio.Editor;

/// <summary>
/// Keeps one TextDocument per member so the editor's undo history, selection,
/// and collapse folds survive selection changes. Editing mutates the cached
/// document in place — no clone/replace, so folds persist without re-derivation.
///
/// Keys are (MemberKind, name.ToUpperInvariant()) plus an identity suffix, so
/// members of different kinds or blocks with the same name never alias.
/// </summary>
public class MemberDocumentCache
{
    public const string ComputedGetterSuffix = "get";
    public const string ComputedSetterSuffix = "set";

    private readonly Dictionary<MemberKey, TextDocument> _cache = new();
    /// <summary>
    /// Keyed by document reference, so a rename or remap that only moves a document keeps its view
    /// state.
    /// </summary>
    private readonly Dictionary<TextDocument, EditorViewState> _viewState = new();

    public AvaloniaEdit.Document.TextDocument GetOrCreate(MemberInfo member) =>
        GetOrCreate(member, null, member.Body ?? "");

    /// <summary>
    /// Computed properties contain two editable blocks under one member name;
    /// callers provide their logical suffix so get/set display and undo state stay separate
    /// without affecting equal method handlers or definitions that happen to share a name.
    /// </summary>
    public AvaloniaEdit.Document.TextDocument GetOrCreate(
        MemberInfo member,
        string? keySuffix,
        string body)
    {
        var key = MakeKey(member, keySuffix);

        // Validate the hit: a new declaration (rename, fold change, initializer
        // edit, or an initializer's multi-line/single-line lowering shift line
        // numbers) makes the member read a different body from the same key. A
        // stale cached document would paint the wrong block's text.
        if (_cache.TryGetValue(key, out var cached))
        {
            // Matching text returns the same instance, keeping its undo stack. A mismatch discards
            // the document together with its view state.
            if (cached.Text == body) return cached;
            _cache.Remove(key);
            _viewState.Remove(cached);
        }

        // A fresh document starts with an empty undo stack.
        var doc = new AvaloniaEdit.Document.TextDocument(body);
        _cache[key] = doc;
        return doc;
    }

    public void PruneStaleEntries(IEnumerable<MemberInfo> currentMembers)
    {
        var liveKeys = new HashSet<MemberKey>();
        foreach (var m in currentMembers)
        {
            // The key uses the member's current OpenerLine, so line-keyed entries still under an
            // older line are dropped here unless they were remapped first.
            liveKeys.Add(MakeKey(m));
            // Computed properties also own getter and setter documents under
            // suffixed keys; keep those alive with the property.
            if (m is ComputedPropertyMemberInfo computed)
            {
                liveKeys.Add(MakeKey(computed, ComputedGetterSuffix));
                // The setter key is kept only while HasSetter is true, so a setter document
                // outlives its setter only until the next prune.
                if (computed.HasSetter)
                    liveKeys.Add(MakeKey(computed, ComputedSetterSuffix));
            }
        }
        // Keys are collected first because removing from a Dictionary while enumerating its Keys
        // throws.
        var stale = new List<MemberKey>();
        foreach (var key in _cache.Keys)
            if (!liveKeys.Contains(key)) stale.Add(key);

        foreach (var key in stale)
            _cache.Remove(key);

        // View state whose document has left the cache is dropped, so both maps hold the same
        // documents.
        if (_viewState.Count > 0)
        {
            var liveDocuments = new HashSet<TextDocument>(_cache.Values);
            foreach (var document in _viewState.Keys
                         .Where(document => !liveDocuments.Contains(document))
                         .ToList())
                _viewState.Remove(document);
        }
    }

    public void Rename(MemberInfo member, string oldName, string newName)
    {
        // Keys are upper-cased, so a rename that changes only letter case leaves every key valid.
        if (oldName.ToUpperInvariant() == newName.ToUpperInvariant()) return;

        var kind = member.Kind;
        var oldUpper = ApplyMemberIdentitySuffix(
            member,
            oldName.ToUpperInvariant());
        var newUpper = ApplyMemberIdentitySuffix(
            member,
            newName.ToUpperInvariant());

        // Suffixed entries (such as computed getter/setter blocks) follow the
        // rename too. Re-key any entry whose name starts with the old one; the
        // block suffix is unchanged.
        foreach (var key in _cache.Keys.Where(key =>
                     key.Kind == kind
                     && (key.LowerName == oldUpper
                         || key.LowerName.StartsWith(oldUpper + "#", StringComparison.Ordinal)))
                 .ToList())
        {
            var suffix = key.LowerName.Length == oldUpper.Length
                ? ""
                : key.LowerName[oldUpper.Length..];
            var renamedKey = (kind, newUpper + suffix);
            var doc = _cache[key];
            _cache.Remove(key);
            // An entry already stored under the new key is replaced.
            _cache[renamedKey] = doc;
        }
    }

    public bool CanUndo(MemberInfo? member)
    {
        if (member == null) return false;
        // Only the unsuffixed key is consulted, so getter and setter documents do not affect this
        // result.
        var key = MakeKey(member);
        return _cache.TryGetValue(key, out var doc) && doc.UndoStack.CanUndo;
    }

    public bool CanRedo(MemberInfo? member)
    {
        if (member == null) return false;
        var key = MakeKey(member);
        return _cache.TryGetValue(key, out var doc) && doc.UndoStack.CanRedo;
    }

    public AvaloniaEdit.Document.TextDocument? TryGetDocument(MemberInfo member) =>
        TryGetDocument(member, null);

    /// <summary>
    /// Finds an existing document for one computed block without creating from
    /// a rebuilt full-member body; external text changes must retain the prior
    /// document so undo/redo snapshots and the visible initializer line agree.
    /// </summary>
    public AvaloniaEdit.Document.TextDocument? TryGetDocument(
        MemberInfo member,
        string? keySuffix)
    {
        var key = MakeKey(member, keySuffix);
        return _cache.TryGetValue(key, out var doc) ? doc : null;
    }

    public void RestoreEntry(MemberInfo member, TextDocument doc) =>
        RestoreEntry(member, null, doc);

    /// <summary>
    /// Restores a cache entry under the same suffixed key that created it,
    /// including computed getter/setter documents.
    /// </summary>
    public void RestoreEntry(MemberInfo member, string? keySuffix, TextDocument doc) =>
        _cache[MakeKey(member, keySuffix)] = doc;

    // Some members key on OpenerLine (see MakeKey), but the cache survives parser
    // re-runs. When an edit shifts an opener's line, the member gets the new
    // line but the entry stays under the old key: the next full-member
    // GetOrCreate would miss and materialize a blank replacement. Moving the
    // entry keeps its document and undo history.
    internal void RemapMemberSourceLines(IEnumerable<(MemberInfo Member, int SourceLine)> members)
    {
        var remaps = new List<(MemberKey OldKey, MemberKey NewKey, TextDocument Document)>();
        foreach (var (member, sourceLine) in members)
        {
            // The old key is rebuilt with the previous line. For members without a line component
            // both keys are equal and are skipped.
            var oldKey = MakeKey(member, openerLineOverride: sourceLine);
            var newKey = MakeKey(member);
            if (oldKey.Equals(newKey)) continue;

            if (_cache.TryGetValue(oldKey, out var doc))
                remaps.Add((oldKey, newKey, doc));
        }
        foreach (var (oldKey, _, _) in remaps)
            _cache.Remove(oldKey);
        foreach (var (_, newKey, doc) in remaps)
            _cache[newKey] = doc;
    }

    /// <summary>
    /// Reattaches the remembered source position only when the document still
    /// belongs to this cache instance. Callers hold disposable save state, so
    /// restoring an old state after a project reload must not resurrect it.
    /// </summary>
    public bool TrySaveViewState(TextDocument document, EditorViewState state)
    {
        // ContainsValue scans every cached document.
        if (!_cache.ContainsValue(document)) return false;

        _viewState[document] = state;
        return true;
    }

    public EditorViewState? TryGetViewState(TextDocument document) =>
        _viewState.TryGetValue(document, out var state) ? state : null;

    /// <summary>
    /// Wipes every cached document. Undo stacks reference ranges captured
    /// against the previous member bodies; once the underlying file has been
    /// replaced, those are no longer valid and would produce wrong edits.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
        _viewState.Clear();
    }

    // Keys pair the member kind with the upper-cased name, the member's
    // identity suffix and an optional block suffix.
    private static MemberKey MakeKey(
        MemberInfo member,
        string? keySuffix = null,
        int? openerLineOverride = null)
    {
        var name = member.Name.ToUpperInvariant();
        name = ApplyMemberIdentitySuffix(
            member,
            name,
            openerLineOverride);

        // Sub-block key extensions keep the member name readable as a prefix
        // so renames can carry them along.
        if (!string.IsNullOrWhiteSpace(keySuffix))
            name += "#" + keySuffix.ToUpperInvariant();

        return (member.Kind, name);
    }

    /// <summary>
    /// Builds the identity suffix for a member. Transition members separate
    /// definitions from handlers. Method members of the line-keyed kinds add
    /// their opener line (or the given override) so several members with one
    /// name keep their own document. Everything else has no line component,
    /// so its key does not change when lines shift.
    /// </summary>
    private static string ApplyMemberIdentitySuffix(
        MemberInfo member,
        string upperName,
        int? openerLineOverride = null)
    {
        // An abstract transition keys as a definition and any other transition as a handler, so
        // both can share a name.
        if (member.Kind == MemberKind.Event)
            return upperName + (member.IsAbstract
                ? "#DEFINITION"
                : "#HANDLER");
        if (member is MethodMemberInfo
            && member.Kind is MemberKind.Sub
                           or MemberKind.ComputedProperty
                           or MemberKind.Function)
        {
            var opener = openerLineOverride ?? member.OpenerLine;
            return upperName
                + "#LINE:"
                + opener.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return upperName;
    }
}
