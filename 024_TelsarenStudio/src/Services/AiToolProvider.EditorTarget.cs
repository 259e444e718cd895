/*
 * Captures what the active editor tab shows when a chat request is sent, as a JSON snapshot, a
 * fingerprint signature and a coarser language/project profile. Later tool calls compare the
 * frozen target in `_executionEditorTarget` against the live editor and are denied when it no
 * longer matches; semantic reads check this on the dispatcher before and after the read. The rest
 * supports source editing: resolving where and as what kind a new source file is created, finding
 * name collisions, selecting the created file, and giving members stable IDs tied to document id,
 * version and position.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Telsaren.Studio.Models;
using Telsaren.Compiler;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    private readonly partial record struct SourceEditGuard(string DocumentId, long Version);
    /// <summary>
    /// The snapshot holds bounded text only. Selection text and the caret's line are capped at 4000
    /// UTF-16 units, and the word at the caret at 256. Each `*Truncated` flag compares the emitted
    /// length with the real one. The returned record also carries the tab, the signature and the
    /// profile, which later checks compare against.
    /// </summary>
    internal EditorTargetSnapshot CaptureEditorTarget()
    {
        var tab = _vm.ActiveTab;
        // Runs before any text, version or signature below is read, so those reads see the tab
        // after the flush.
        if (tab is ItemTabViewModel editor) editor.FlushEdits();
        var kind = tab is ItemTabViewModel ? ChatActiveDocumentKind.ProjectSource :
            tab is IdeScriptTabViewModel ? ChatActiveDocumentKind.IdeScript : ChatActiveDocumentKind.None;
        var script = tab as IdeScriptTabViewModel;
        var source = (tab as ItemTabViewModel)?.SourceFile;
        var text = script?.Document.Text ?? source?.Code ?? "";
        var member = (tab as ItemTabViewModel)?.CurrentMemberInfo;
        var requestedOffset = _vm.CurrentEditorCaretOffset ?? 0;
        // A missing caret becomes 0, and a caret past the end is pulled back. For example, caret
        // 50 in 20-character text gives offset 20.
        var offset = Math.Clamp(requestedOffset, 0, text.Length);
        var selectionStart = _vm.CurrentEditorSelectionStart;
        var selectionLength = _vm.CurrentEditorSelectionLength;
        // Written as `start > Length - length` instead of `start + length > Length` so a large
        // length cannot overflow the sum. For example, text of 10 characters with start 8 and
        // length 5 gives 8 > 5, so the selection is dropped to null/0.
        if (selectionStart is null or < 0 || selectionLength < 0 || selectionStart > text.Length - selectionLength)
        {
            selectionStart = null;
            selectionLength = 0;
        }
        var (line, column) = AutomationTextCoordinates.GetLineAndColumn(text, offset);
        // The success flag is ignored; `lineStart` and `lineLength` are used as set by the call.
        AutomationTextCoordinates.TryGetLineBounds(text, line, out var lineStart, out var lineLength);
        var selectedText = selectionStart is { } start
            ? text.Substring(start, Math.Min(selectionLength, 4000))
            : "";
        // Cutting at 4000 can split a surrogate pair, so a trailing high surrogate is dropped. The
        // text may then be 3999 units long, which still reports truncated.
        if (selectedText.Length > 0 && char.IsHighSurrogate(selectedText[^1])) selectedText = selectedText[..^1];
        // This is the text of the caret's line, serialized below under `enclosingMemberSource`.
        var lineText = text.Substring(lineStart, Math.Min(lineLength, 4000));
        if (lineText.Length > 0 && char.IsHighSurrogate(lineText[^1])) lineText = lineText[..^1];
        var word = GetWordAtOffset(text, offset);
        var intentPolicy = "Editor selected when this request was sent; source may subsequently change.";
        var activeKind = kind == ChatActiveDocumentKind.IdeScript ? "ideScript" :
            kind == ChatActiveDocumentKind.ProjectSource ? "projectSource" : "none";
        var activeLanguage = script is null ? "Application" : "StudioScript";
        var displayName = script?.DisplayName ?? source?.Name ?? "";
        var sourceDocumentId = source?.Id;
        var sourceVersion = source?.DocumentVersion;
        var scriptDocumentId = script?.AiDocumentId;
        var scriptVersion = script?.ScriptDocument.Version;
        bool? hasFile = script is null ? null : script.FilePath is not null;
        var isDirty = script?.IsDirty;
        var isRunning = script?.IsRunning;
        var solutionId = _vm.CurrentSolution?.Id;
        var solutionRevision = _vm.CurrentSolution?.SolutionRevision;
        // Script tabs have no parsed member, so they report fixed placeholders instead of a member
        // name and kind.
        var enclosing = script is null ? member?.Name ?? "(none)" : "(script)";
        var memberKind = script is null ? member?.Kind.ToString() ?? "" : "IDE Script";
        var snapshot = JsonSerializer.Serialize(new
        {
            intentPolicy,
            activeDocumentKind = activeKind,
            activeLanguage,
            displayName,
            sourceDocumentId,
            sourceVersion,
            scriptDocumentId,
            scriptVersion,
            hasFile,
            isDirty,
            isRunning,
            solutionId,
            solutionRevision,
            enclosingMember = enclosing,
            memberKind,
            memberOpenerLine = member?.OpenerLine,
            caretOffset = offset,
            line = kind == ChatActiveDocumentKind.None ? 0 : line,
            column = kind == ChatActiveDocumentKind.None ? 0 : column,
            enclosingMemberSource = lineText,
            enclosingMemberSourceTruncated = lineText.Length < lineLength,
            selectionStart,
            selectionLength,
            selectedText,
            selectedTextTruncated = selectedText.Length < selectionLength,
            wordAtCursor = word[..Math.Min(word.Length, 256)],
            wordAtCursorTruncated = word.Length > 256,
        });
        return new EditorTargetSnapshot(kind, script?.AiDocumentId, snapshot, tab, CurrentEditorSignature(), CurrentEditorProfile());
    }

    /// <summary>
    /// Hashes one JSON object, so any change to these fields gives a different fingerprint. That
    /// includes solution revision, document versions, member opener, editor text, method
    /// parameters, raw caret, cursor line/column and raw selection. Moving the caret alone is
    /// therefore enough to change it.
    /// </summary>
    private string CurrentEditorSignature()
    {
        var tab = _vm.ActiveTab;
        var item = tab as ItemTabViewModel;
        var script = tab as IdeScriptTabViewModel;
        var member = item?.CurrentMemberInfo;
        return ComputeFingerprint(JsonSerializer.Serialize(new
        {
            solutionId = _vm.CurrentSolution?.Id,
            solutionRevision = _vm.CurrentSolution?.SolutionRevision,
            sourceDocumentId = item?.SourceFile.Id,
            sourceVersion = item?.SourceFile.DocumentVersion,
            scriptDocumentId = script?.AiDocumentId,
            scriptVersion = script?.ScriptDocument.Version,
            memberOpenerLine = member?.OpenerLine,
            memberOpenerText = member?.OpenerText,
            editorText = item?.EditorText,
            methodParameters = item?.MethodParametersText,
            caretOffset = _vm.CurrentEditorCaretOffset,
            cursorLine = _vm.CursorLine,
            cursorColumn = _vm.CursorColumn,
            selectionStart = _vm.CurrentEditorSelectionStart,
            selectionLength = _vm.CurrentEditorSelectionLength,
        }));
    }

    /// <summary>
    /// Unlike the signature, this omits text, versions and caret. Only switching language,
    /// solution, script document or active project changes it.
    /// </summary>
    private string CurrentEditorProfile() => JsonSerializer.Serialize(new
    {
        solutionId = _vm.CurrentSolution?.Id,
        language = _vm.ActiveTab is IdeScriptTabViewModel ? "StudioScript" : "Application",
        scriptDocumentId = (_vm.ActiveTab as IdeScriptTabViewModel)?.AiDocumentId,
        projectId = _vm.ActiveTab is IdeScriptTabViewModel ? null : _vm.ActiveProject?.Id,
    });

    private ChatToolResult? SemanticTargetFailure(string toolName)
    {
        // Only GetTypeInfo and LookupGlobalFunction are held to the coarser profile. Every other
        // tool needs the same tab and an identical signature. With no frozen target, both paths
        // return null, meaning the call may proceed.
        if (toolName is not ("GetTypeInfo" or "LookupGlobalFunction")) return ChangedEditorTarget();
        var frozen = _executionEditorTarget;
        return frozen is not null && frozen.ProfileSignature != CurrentEditorProfile()
            ? new ChatToolResult(ChatToolResultStatus.Denied, "editor_profile_changed", "The editor's language/project profile changed after Send. Send a new request for that profile.", null, false, false)
            : null;
    }

    private void CheckSemanticTarget(string toolName)
    {
        // The throwing form of the same check. `ReadSemanticContext` catches the exception and
        // turns it back into its result.
        if (SemanticTargetFailure(toolName) is { } failure) throw new FrozenEditorTargetException(failure);
    }

    /// <summary>
    /// The check runs on the dispatcher both before and after the awaited read. An editor change
    /// during the read therefore still denies it, and the value read is discarded. Only
    /// `FrozenEditorTargetException` is converted; other exceptions from `read` propagate.
    /// </summary>
    private async Task<ChatToolResult> ReadSemanticContext(string toolName, Func<Task<string>> read, CancellationToken ct)
    {
        try
        {
            var preflight = await _dispatcher.InvokeAsync(() => SemanticTargetFailure(toolName), ct);
            if (preflight is not null) return preflight;
            var value = await read();
            return await _dispatcher.InvokeAsync(() => SemanticTargetFailure(toolName), ct)
                ?? ChatToolResult.Succeeded(value);
        }
        catch (FrozenEditorTargetException exception)
        {
            return exception.Result;
        }
    }

    private ChatToolResult? ChangedEditorTarget()
    {
        var frozen = _executionEditorTarget;
        // Both the tab reference and the signature must match. Returning to the same tab after
        // typing still fails, because the text or caret is part of the signature.
        return frozen is not null && (frozen.Tab != _vm.ActiveTab ||
            frozen.Signature != CurrentEditorSignature())
            ? new ChatToolResult(ChatToolResultStatus.Denied, "editor_context_changed", "The editor target changed after Send. Use the frozen GetCurrentContext observation and explicit source IDs for this request, or send a new request from the intended editor.", null, false, false)
            : null;
    }

    /// <summary>
    /// Sent with edit tools so a write can be refused when the document's id or version no longer
    /// matches what the model read.
    /// </summary>
    private static readonly ChatToolParameter[] SourceEditGuardParameters =
    [
        new() { Name = "expectedDocumentId", Description = "The exact documentId returned by the source read" },
        new() { Name = "expectedVersion", Description = "The exact documentVersion returned by the source read", Type = "integer" }
    ];

    private static readonly ChatToolParameter SolutionRevisionParameter = new()
    {
        Name = "expectedSolutionRevision",
        Description = "The solutionRevision returned by the latest project read or successful change",
        Type = "integer"
    };

    private static readonly HashSet<string> IdeScriptContextSensitiveTools =
    [
        "GetCurrentContext",
        "GetCurrentSymbolInfo",
        "GetCompletionsAtCursor",
        "ReadActiveIdeScript",
        "CompileActiveIdeScript",
        "GetTypeInfo",
        "LookupGlobalFunction",
        "ReplaceActiveIdeScriptText",
        "ReplaceActiveIdeScriptSelection",
    ];

    /// <summary>
    /// The first argument omits a byte-order mark; the second makes decoding or encoding throw on
    /// invalid bytes instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// A lazy iterator, so the solution is searched only as the result is enumerated. Names compare
    /// ignoring case. Shared documents are always reported. For a project target only that
    /// project's documents follow, and an unknown project id adds none. Otherwise documents in
    /// every project are searched.
    /// </summary>
    private static IEnumerable<AutomationDocumentSnapshot> FindSourceNameCollisions(
        AutomationSolutionSnapshot solution,
        string fileName,
        AutomationSourceContainer target)
    {
        var shared = solution.SharedDocuments.Where(document => document.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        foreach (var document in shared) yield return document;
        if (target.Scope == AutomationSourceScope.Project && target.ProjectId is not null)
        {
            var projectDocuments = solution.Projects.FirstOrDefault(project => project.Id.Equals(target.ProjectId, StringComparison.OrdinalIgnoreCase))?.Documents ?? ImmutableArray<AutomationDocumentSnapshot>.Empty;
            foreach (var document in projectDocuments.Where(document => document.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))) yield return document;
            yield break;
        }
        foreach (var document in solution.Projects.SelectMany(project => project.Documents)
                     .Where(document => document.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))) yield return document;
    }

    /// <summary>Resolves a creation location: empty, activeProject or project select the focused project;
    /// shared or sharedCode select shared code; any other text is matched against project names, ignoring case.</summary>
    private CreateSourceTarget? ResolveCreateSourceTarget(AutomationSolutionSnapshot solution, string? location)
    {
        // A null result here means no focused project was found, not an unknown location.
        if (string.IsNullOrWhiteSpace(location) ||
            location.Equals("activeProject", StringComparison.OrdinalIgnoreCase) ||
            location.Equals("project", StringComparison.OrdinalIgnoreCase))
        {
            var focusProjectId = GetFocusProjectId(solution);
            var focusedProject = focusProjectId is null ? null : solution.Projects.FirstOrDefault(candidate =>
                candidate.Id.Equals(focusProjectId, StringComparison.OrdinalIgnoreCase));
            return focusedProject is null
                ? null
                : new CreateSourceTarget(new AutomationSourceContainer(AutomationSourceScope.Project, focusedProject.Id, "", null),
                    $"project '{focusedProject.Name}'");
        }
        if (location.Equals("shared", StringComparison.OrdinalIgnoreCase) ||
            location.Equals("sharedCode", StringComparison.OrdinalIgnoreCase))
            return new CreateSourceTarget(new AutomationSourceContainer(AutomationSourceScope.Solution, null, "", null), "shared code");

        // Names are compared after trimming, so " Core " matches a project named "Core". An
        // unmatched name yields null.
        var byName = solution.Projects.FirstOrDefault(project => project.Name.Equals(location.Trim(), StringComparison.OrdinalIgnoreCase));
        return byName is null
            ? null
            : new CreateSourceTarget(new AutomationSourceContainer(AutomationSourceScope.Project, byName.Id, "", null), $"project '{byName.Name}'");
    }

    /// <summary>
    /// Starts from Class with an empty error. An explicit kind is parsed ignoring case, and
    /// `Enum.TryParse` also accepts numeric text. When no kind is given, the parsed type keyword
    /// may replace Class. For example, no kind with source starting "Interface Foo" gives
    /// Interface. An explicit "Window" parses but is rejected by the switch.
    /// </summary>
    private static bool TryResolveSourceKind(string? kindText, string sourceCode, out SourceKind kind, out string? error)
    {
        kind = SourceKind.Class;
        error = "";
        if (!string.IsNullOrWhiteSpace(kindText) && !Enum.TryParse(kindText.Trim(), ignoreCase: true, out kind))
        {
            error = $"Unknown source kind '{kindText}'. Use Class, Module, Interface, or Enum.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(kindText) && new SourceMemberParser().Parse(sourceCode) is { } parsed &&
            TryMapSourceKind(parsed.TypeKeyword, out var sourceKind)) kind = sourceKind; // Without an explicit kind, the source's type keyword decides.

        switch (kind)
        {
            case SourceKind.Window or SourceKind.MenuBar or SourceKind.Toolbar or SourceKind.NavigationBar:
                error = "CreateSourceFile supports Class, Module, Interface, and Enum. Use Studio's UI for Window, MenuBar, Toolbar, or NavigationBar files.";
                return false;
            default: return true;
        }
    }

    /// <summary>
    /// `kind` is only applied by the caller when this returns true, so a parsed Window keyword
    /// never leaks through.
    /// </summary>
    private static bool TryMapSourceKind(string typeKeyword, out SourceKind kind)
        => Enum.TryParse(typeKeyword, ignoreCase: true, out kind) && kind is
            SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enum;

    /// <summary>
    /// Any kind other than the four falls back to a Class template.
    /// </summary>
    private static string CreateDefaultSourceCode(SourceKind kind, string name) => kind switch
    {
        SourceKind.Class => $"Class {name}\n\nEnd Class",
        SourceKind.Module => $"Module {name}\n\nEnd Module",
        SourceKind.Interface => $"Interface {name}\n\nEnd Interface",
        SourceKind.Enum => $"Enum {name}\n\nEnd Enum",
        _ => $"Class {name}\n\nEnd Class"
    };

    /// <summary>
    /// Throws for any kind outside the four that have automation counterparts.
    /// </summary>
    private static AutomationSourceKind ToAutomationSourceKind(SourceKind kind) => kind switch
    {
        SourceKind.Class => AutomationSourceKind.Class,
        SourceKind.Module => AutomationSourceKind.Module,
        SourceKind.Interface => AutomationSourceKind.Interface,
        SourceKind.Enum => AutomationSourceKind.Enum,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Searches each root in order and selects the first match. If no node matches, the selection
    /// stays as it was.
    /// </summary>
    private void SelectCreatedSourceFile(string documentId)
    {
        foreach (var node in _vm.NavigatorNodes)
        {
            var found = FindNavigatorNodeByDocumentId(node, documentId);
            if (found is null) continue;
            _vm.SelectedNavigatorNode = found;
            return;
        }
    }

    /// <summary>
    /// Pre-order depth-first search, comparing document IDs ignoring case.
    /// </summary>
    private static NavigatorNodeViewModel? FindNavigatorNodeByDocumentId(NavigatorNodeViewModel node, string documentId)
    {
        if (node.SourceFile?.Id.Equals(documentId, StringComparison.OrdinalIgnoreCase) == true) return node;
        foreach (var child in node.Children)
        {
            var found = FindNavigatorNodeByDocumentId(child, documentId);
            if (found is not null) return found;
        }
        return null;
    }

    private static string CleanBody(string text) => SourceCodeNormalizer.NormalizeEditorBodyText(text).Trim();

    private static string CleanSourceCode(string code) => SourceCodeNormalizer.NormalizeSourceCode(code);

    private static readonly HashSet<string> FrozenSemanticTools =
        ["GetCurrentSymbolInfo", "GetCompletionsAtCursor", "GetTypeInfo", "LookupGlobalFunction"];
    /// <summary>
    /// The ID hashes document id, document version and the member's index in `parsed.Members`. Any
    /// new version, or members shifting position, invalidates earlier IDs. For example, "doc:7:2"
    /// identifies the third member of version 7.
    /// </summary>
    private static string MemberId(AutomationDocumentRead read, ParsedSourceFile parsed, MemberInfo member)
        => "member:" + ComputeFingerprint($"{read.Document.Id}:{read.Document.DocumentVersion}:{parsed.Members.IndexOf(member)}");
    private static string FormatMemberIdentity(AutomationDocumentRead read, ParsedSourceFile parsed, MemberInfo member)
        => "memberId=" + MemberId(read, parsed, member) + "\n";

    /// <summary>
    /// A supplied id must match, ordinally, one of the members with that name. Otherwise the id is
    /// treated as stale and a context-changed error is returned. Without an id the name must be
    /// unique: zero matches gives not found, and several give an ambiguity error listing each
    /// memberId with its opener text.
    /// </summary>
    private static (MemberInfo? Member, ChatToolResult? Error) ResolveMember(
        AutomationDocumentRead read, ParsedSourceFile parsed, string name, string? id)
    {
        var matches = parsed.Members.Where(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (!string.IsNullOrEmpty(id))
        {
            var exact = matches.FirstOrDefault(m => MemberId(read, parsed, m).Equals(id, StringComparison.Ordinal));
            return exact is null ? (null, SourceContextChanged()) : (exact, null);
        }
        if (matches.Length == 1) return (matches[0], null);
        if (matches.Length == 0) return (null, ToolNotFound($"Member '{name}' not found in '{read.Document.Name}'.", "member_not_found"));
        return (null, ToolInvalidArguments("Member '" + name + "' is ambiguous. Copy an exact memberId: " +
            string.Join("; ", matches.Select(m => FormatMemberIdentity(read, parsed, m).Trim() + " " + m.OpenerText.Trim())), "ambiguous_member"));
    }
    private static Token? FindDeclarationNameToken(string source, MemberInfo member)
    {
        // Kinds without a declaration keyword map to null, which no token type equals, so no
        // declaration is selected for them.
        TokenType? kind = member.Kind switch
        {
            MemberKind.Event => TokenType.Event,
            MemberKind.Function => TokenType.Function,
            MemberKind.Property => TokenType.Property,
            MemberKind.Sub => TokenType.Sub,
            _ => null,
        };
        // The whole source is lexed, and token locations are compared with the member's line range
        // below.
        var tokens = new Lexer(source, "<source>", null, true, null).Tokenize();
        var memberEndLine = member.GetHeaderEndLine();
        // Stops one short of the end so `tokens[i + 1]` always exists.
        for (var i = 0; i < tokens.Count - 1; i++)
        {
            // `&&` binds tighter than `||`, so a Sub token counts only for properties, in addition
            // to the kind's own keyword.
            var isDeclaration = tokens[i].Type == kind || member.Kind == MemberKind.Property && tokens[i].Type == TokenType.Sub;
            var inMember = tokens[i].Location.Line >= member.OpenerLine && tokens[i].Location.Line <= memberEndLine;
            // Skips a keyword directly after End or AddHandler, so closing lines such as "End Sub"
            // and handler statements are not taken as declarations.
            var followsEndOrHandler = i > 0 && tokens[i - 1].Type is TokenType.End or TokenType.AddHandler;
            if (!inMember || !isDeclaration || followsEndOrHandler)
                continue;
            var name = tokens[i + 1];
            // Only an identifier equal to the member name, ignoring case, is accepted. With no
            // such token in the header lines, null is returned.
            if (name.Type == TokenType.Identifier && name.Lexeme.Equals(member.Name, StringComparison.OrdinalIgnoreCase)) return name;
        }
        return null;
    }
}
