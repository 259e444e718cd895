/*
 * Builds the chat agent's tool table. RegisterTools first gives the registry two delegates, a
 * scope check and a project-state version source, then registers each tool with a name, a
 * description, a parameter schema, a Task-returning handler, a category and a cache policy. Each
 * handler reads its arguments by name through GetString, GetInteger or GetLongInteger and supplies
 * fallbacks for optional values. It then forwards them to a method of this partial class, usually
 * together with the cancellation token. Write tools put shared guard or revision parameter
 * definitions ahead of their own.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Reflection;
using SmartReader;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Provides and executes the local tools that an Telsaren AI chat agent may call.
/// </summary>
public partial class AiToolProvider
{
    /// <summary>
    /// Every handler is a lambda that calls an instance method, so the registry holds a reference
    /// to this provider through those delegates. Each Register call passes name, description,
    /// parameter list, handler, category and cache policy, in that order.
    /// </summary>
    public void RegisterTools(ChatToolRegistry registry)
    {
        // This is a method-group conversion: the registry receives ValidateExecutionScope as a
        // delegate, not its result. The check runs whenever the registry calls it, not at this
        // point.
        registry.InvocationGuard = ValidateExecutionScope;
        // GetProjectStateVersion is also passed as a delegate, so each read yields the version
        // current at that moment rather than a value captured at registration time.
        registry.ProjectStateVersionProvider = GetProjectStateVersion;

        // An empty parameter list declares a tool with no arguments. The handler discards the
        // argument collection with _ and forwards only the cancellation token.
        registry.Register(
            "GetProjectStructure",
            "Gets the project structure for the conversation's project focus (or every project when focused on the whole solution) and shared code.",
            new List<ChatToolParameter>(),
            async (_, ct) => await GetProjectStructure(ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // GetString looks up the argument by the same key declared in the parameter list. The two
        // strings must stay identical, or the handler receives whatever GetString yields for a key
        // it cannot find.
        registry.Register(
            "ReadSourceFile",
            "Reads the full source code by exact documentId or unambiguous source/qualified name.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "fileName", Description = "The exact documentId or an unambiguous source/qualified name" },
            },
            async (args, ct) => await ReadSourceFile(GetString(args, "fileName"), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // This tool uses ToolCachePolicy.None, as do GetCurrentSymbolInfo, GetCompletionsAtCursor
        // and ReadActiveIdeScript. The other source and compile tools in this method use
        // ProjectState.
        registry.Register(
            "GetCurrentContext",
            "Gets the current project-source or IDE Script editor context: document kind, file, member when applicable, cursor location, current line text, selected text, and symbol under the caret.",
            new List<ChatToolParameter>(),
            async (_, ct) => await GetCurrentContext(ct),
            ToolCategory.Read,
            ToolCachePolicy.None);

        // The inner call is wrapped in a lambda, so GetCurrentSymbolInfo does not start when the
        // handler starts. ReadSemanticContext receives the tool name and the delegate, and decides
        // when to invoke it. GetCompletionsAtCursor, GetTypeInfo and LookupGlobalFunction use the
        // same wrapping.
        registry.Register(
            "GetCurrentSymbolInfo",
            "Gets authoritative symbol information for the identifier under the caret using the active editor's language profile and semantic hover engine. This uses the StudioScript API catalog for an IDE Script and the application catalog for project source.",
            new List<ChatToolParameter>(),
            async (_, ct) => await ReadSemanticContext("GetCurrentSymbolInfo", () => GetCurrentSymbolInfo(ct), ct),
            ToolCategory.Read,
            ToolCachePolicy.None);

        // GetString runs inside the deferred lambda, so the mode is read only when
        // ReadSemanticContext invokes it. The value is forwarded as read, and blank, missing or
        // unrecognised modes are left for GetCompletionsAtCursor to interpret.
        registry.Register(
            "GetCompletionsAtCursor",
            "Gets completion suggestions available at the current caret position using the active editor's exact language profile. This includes the host-only Studio API only when an IDE Script is active.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "mode", Description = "Optional completion mode: auto, statement, dot, type, or parameters. Leave blank for auto." },
            },
            async (args, ct) => await ReadSemanticContext("GetCompletionsAtCursor", () => GetCompletionsAtCursor(GetString(args, "mode"), ct), ct),
            ToolCategory.Read,
            ToolCachePolicy.None);

        // This tool supplies the script ID, text version and selection values that both
        // ReplaceActiveIdeScript tools later take as exact arguments. Their handlers have no other
        // source for those values.
        registry.Register(
            "ReadActiveIdeScript",
            "Reads the exact current buffer and guarded edit metadata for the active IDE Script. Returns its ephemeral script ID, text version, source, caret, selection, dirty/running state, and current StudioScript diagnostics. Use this before explaining or editing an IDE Script. It cannot read arbitrary script files.",
            new List<ChatToolParameter>(),
            async (_, ct) => await ReadActiveIdeScript(ct),
            ToolCategory.Read,
            ToolCachePolicy.None);

        // Unlike ReadActiveIdeScript, which uses None, this script tool is registered with
        // ProjectState caching, even though it works on the same active buffer.
        registry.Register(
            "CompileActiveIdeScript",
            "Compiles the exact current active IDE Script buffer with the StudioScript profile and returns errors and warnings without running, debugging, or saving the script. Use this after IDE Script edits.",
            new List<ChatToolParameter>(),
            async (_, ct) => await CompileActiveIdeScript(ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // This tool shares its Read category and ProjectState policy with CompileAndCheck further
        // down. Both take no arguments and pass only the token.
        registry.Register(
            "GetErrorsAndWarnings",
            "Gets all current compilation errors and warnings.",
            new List<ChatToolParameter>(),
            async (_, ct) => await GetErrorsAndWarnings(ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // The typeName argument is read inside the deferred lambda, so it is fetched only when
        // ReadSemanticContext actually runs the lookup.
        registry.Register(
            "GetTypeInfo",
            "Gets authoritative type information for a given type name. When an IDE Script is active, this uses its StudioScript catalog, including host-only Studio API types; otherwise it uses the application and current-project type information.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "typeName", Description = "The type name to look up (e.g. 'App', 'String', 'Integer')" },
            },
            async (args, ct) => await ReadSemanticContext("GetTypeInfo", () => GetTypeInfo(GetString(args, "typeName"), ct), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // This follows the same deferred pattern as GetTypeInfo. The first string passed to
        // ReadSemanticContext matches the registered tool name and must be kept in step with it if
        // the tool is renamed.
        registry.Register(
            "LookupGlobalFunction",
            "Gets authoritative information for a built-in or user-defined global function, using the StudioScript profile when an IDE Script is active.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "functionName", Description = "The global function name to look up (e.g. 'Print', 'Input', 'TypeOf')" },
            },
            async (args, ct) => await ReadSemanticContext("LookupGlobalFunction", () => LookupGlobalFunction(GetString(args, "functionName"), ct), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // The query string goes to SearchCode unchanged. The handler applies no case folding or
        // trimming of its own.
        registry.Register(
            "SearchCode",
            "Searches all source files for a text pattern (case-insensitive substring match). Returns matching file names and lines.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "query", Description = "The text to search for" },
            },
            async (args, ct) => await SearchCode(GetString(args, "query"), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // Both lists arrive as single comma-separated strings. This handler neither splits them
        // nor enforces the eight-type limit given in the description; it passes both strings to
        // InspectSourceTypes as received. memberNames is marked optional, so it may be absent.
        registry.Register(
            "InspectSourceTypes",
            "Inspects several user-defined source types in one call. Returns each declaration, compact member signatures, all constructors, and full bodies for requested member names. Prefer this over repeated ReadSourceFile/ListMembers/ReadMemberCode calls when studying related types before an edit.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "typeNames", Description = "Comma-separated documentIds or unambiguous source type/qualified names (maximum 8), e.g. 'Polygon, Box, World'" },
                new ChatToolParameter { Name = "memberNames", Description = "Optional comma-separated member names whose full bodies should be included for every matching type, e.g. 'InitialiseStorage, Clone, Add'.", Required = false },
            },
            async (args, ct) => await InspectSourceTypes(GetString(args, "typeNames"), GetString(args, "memberNames"), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // The cancellation token is passed before memberId, so memberId is the trailing argument
        // of ReadMemberCode; EditMemberCode and RenameMember use the same order. memberId is the
        // only optional parameter here.
        registry.Register(
            "ReadMemberCode",
            "Reads the code of a single member (method, property, etc.) from a source file.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
                new ChatToolParameter { Name = "memberName", Description = "The member name (e.g. 'Run')" },
                new ChatToolParameter { Name = "memberId", Description = "Exact version-bound memberId from ListMembers or InspectSourceTypes; required for overloads", Required = false },
            },
            async (args, ct) => await ReadMemberCode(GetString(args, "fileName"), GetString(args, "memberName"), ct, GetString(args, "memberId")),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // Takes only the file reference. Per the memberId descriptions, this tool and
        // InspectSourceTypes are where the agent gets the memberIds accepted by ReadMemberCode,
        // EditMemberCode and RenameMember.
        registry.Register(
            "ListMembers",
            "Lists all members (methods, properties, constants, etc.) of a source file with their signatures. Does not include code bodies.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
            },
            async (args, ct) => await ListMembers(GetString(args, "fileName"), ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // Categorised as Read rather than Write and cached under ProjectState, the same as
        // GetErrorsAndWarnings.
        registry.Register(
            "CompileAndCheck",
            "Compiles the project and returns any errors or warnings. Use after making edits to verify they compile.",
            new List<ChatToolParameter>(),
            async (_, ct) => await CompileAndCheck(ct),
            ToolCategory.Read,
            ToolCachePolicy.ProjectState);

        // From here through ReadExample, handlers are plain lambdas that call a synchronous method
        // and wrap its string with Task.FromResult. The cancellation token is ignored by these
        // handlers, and all six use ToolCachePolicy.Immutable.
        registry.Register(
            "QueryTelsarenLanguage",
            "Queries the bundled, authoritative Telsaren language reference. Use this first for syntax, keywords, language behaviour, and whether a term is valid. The generic query-intent word 'syntax' does not have to appear in a matching section; semantic terms still must match. It returns explicit negative evidence when a requested keyword or phrase is not documented; accept that result instead of repeating broad searches.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "query", Description = "One focused language question or term (e.g. 'Is Overridable a keyword?', 'constructor syntax', 'class inheritance')" },
            },
            (args, ct) => Task.FromResult(QueryTelsarenLanguage(GetString(args, "query"))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // The query is forwarded unchanged. This tool shares the synchronous Task.FromResult shape
        // and Immutable policy of the other bundled documentation tools.
        registry.Register(
            "SearchDocs",
            "Discovers Telsaren language and standard-library documentation sections. Results distinguish exact/all-term evidence from partial suggestions. Prefer QueryTelsarenLanguage for syntax or keyword validity and FindDocsForSymbol for a known API symbol.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "query", Description = "The search query (e.g. 'String Contains', 'For loop', 'Dictionary')" },
            },
            (args, ct) => Task.FromResult(SearchDocs(GetString(args, "query"))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // symbolName may contain a dotted form such as a type and member together. It is passed as
        // one string without splitting.
        registry.Register(
            "FindDocsForSymbol",
            "Finds the most relevant documentation sections for a symbol name such as a type, method, or global function. Prefer this over broad doc search when you already know the symbol.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "symbolName", Description = "The symbol to look up (e.g. 'String', 'String.Contains', 'Print')" },
            },
            (args, ct) => Task.FromResult(FindDocsForSymbol(GetString(args, "symbolName"))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // The integer arguments use GetInteger with explicit fallbacks: 0 for an absent
        // startCharacter and 4000 for an absent maxCharacters. For example, a call with only
        // sectionId becomes ReadDocSection(sectionId, 0, 4000). The 1,000 to 8,000 bound stated in
        // the description is not checked in this handler.
        registry.Register(
            "ReadDocSection",
            "Reads a bounded excerpt of a documentation section by ID. The default is 4,000 characters; use startCharacter only when the required detail lies beyond the returned excerpt.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "sectionId", Description = "The section ID (e.g. 'string#containssubstring')" },
                new ChatToolParameter { Name = "startCharacter", Description = "Optional zero-based character offset. Defaults to 0.", Type = "integer", Required = false },
                new ChatToolParameter { Name = "maxCharacters", Description = "Optional excerpt length from 1,000 to 8,000. Defaults to 4,000.", Type = "integer", Required = false },
            },
            (args, ct) => Task.FromResult(ReadDocSection(
                GetString(args, "sectionId"),
                GetInteger(args, "startCharacter", 0),
                GetInteger(args, "maxCharacters", 4000))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // This handler runs synchronously and is cached as Immutable, like the documentation tools
        // above. Its query goes to FindExamples unchanged.
        registry.Register(
            "FindExamples",
            "Searches bundled Telsaren example programs and compiler test programs. Prefer this when the user asks for a pattern, sample, or how to do something idiomatically.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "query", Description = "The example query (e.g. 'generics constraints', 'for loop', 'Dictionary')" },
            },
            (args, ct) => Task.FromResult(FindExamples(GetString(args, "query"))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // The exampleId is expected to be one returned by FindExamples. The handler forwards it
        // without any validation of its own.
        registry.Register(
            "ReadExample",
            "Reads a bundled example program in full by example ID (returned by FindExamples).",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "exampleId", Description = "The example ID (e.g. 'generics/generic_method')" },
            },
            (args, ct) => Task.FromResult(ReadExample(GetString(args, "exampleId"))),
            ToolCategory.Read,
            ToolCachePolicy.Immutable);

        // This is the first Write tool. SolutionRevisionParameter is a shared definition listed
        // ahead of the tool's own parameters. The handler reads the revision under the key
        // expectedSolutionRevision with GetLongInteger, falling back to -1L when it is absent, and
        // passes it after the source name and code but before the token.
        registry.Register(
            "ApplyTestClass",
            "Creates or updates the Test-scoped class associated with a production Class or Module. Pass the complete Telsaren test class, not a patch. Studio compiles it in an isolated TestBuild before any project mutation; invalid code leaves the project unchanged and returns actionable diagnostics that you should correct before calling this tool again. Use this instead of generic source-write tools for tests.",
            new List<ChatToolParameter>
            {
                SolutionRevisionParameter,
                new ChatToolParameter { Name = "sourceName", Description = "Production Class or Module name, or an existing Test-scoped Class name." },
                new ChatToolParameter { Name = "sourceCode", Description = "Complete Telsaren source for the destination Test class, including Class and End Class lines." },
            },
            async (args, ct) => await ApplyTestClass(
                GetString(args, "sourceName"),
                GetString(args, "sourceCode"),
                GetLongInteger(args, "expectedSolutionRevision", -1L),
                ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // The collection expression spreads every element of SourceEditGuardParameters first, then
        // appends this tool's own parameters into a new list. GetSourceEditGuard(args) gathers the
        // guard arguments into one value for EditMemberCode. newBody is declared last but passed
        // third, ahead of the guard.
        registry.Register(
            "EditMemberCode",
            "Edits a member body in a source file. Use the version-bound memberId for overloads; name-only selection must be unique.",
            [
                .. SourceEditGuardParameters,
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
                new ChatToolParameter { Name = "memberName", Description = "The member name (e.g. 'Run', 'Name')" },
                new ChatToolParameter { Name = "memberId", Description = "Exact version-bound memberId from ListMembers or InspectSourceTypes; required for overloads", Required = false },
                new ChatToolParameter { Name = "newBody", Description = "The new body code for the member (lines between opener and closer)" },
            ],
            async (args, ct) => await EditMemberCode(GetString(args, "fileName"), GetString(args, "memberName"), GetString(args, "newBody"), GetSourceEditGuard(args), ct, GetString(args, "memberId")),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // This tool uses the same guard spread and guard-building call. memberCode may hold
        // several declarations, but it reaches AddMember as one string in a single call.
        registry.Register(
            "AddMember",
            "Adds one or more methods or properties to an existing source file in one atomic replacement. Put multiple complete member declarations in memberCode when they target the same file. Use CreateSourceFile first when the requested class/module/interface/enum file does not exist.",
            [
                .. SourceEditGuardParameters,
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
                new ChatToolParameter { Name = "memberCode", Description = "One or more complete member declarations, each including its opener, body, and closer" },
            ],
            async (args, ct) => await AddMember(GetString(args, "fileName"), GetString(args, "memberCode"), GetSourceEditGuard(args), ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // RenameMember receives oldName, then newName, then the guard, the token and the optional
        // memberId. In the parameter list, newName is declared after memberId, so declaration
        // order and call order differ.
        registry.Register(
            "RenameMember",
            "Renames only a member declaration identifier. Does not update references or call sites. Constructors and destructors cannot be renamed.",
            [
                .. SourceEditGuardParameters,
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
                new ChatToolParameter { Name = "oldName", Description = "The current member name" },
                new ChatToolParameter { Name = "memberId", Description = "Exact version-bound memberId from ListMembers or InspectSourceTypes; required for overloads", Required = false },
                new ChatToolParameter { Name = "newName", Description = "The new member name" },
            ],
            async (args, ct) => await RenameMember(GetString(args, "fileName"), GetString(args, "oldName"), GetString(args, "newName"), GetSourceEditGuard(args), ct, GetString(args, "memberId")),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // This tool uses the same guard pattern as the other source edits. Only the file reference
        // and the complete new text are passed alongside the guard and token.
        registry.Register(
            "ReplaceSourceFile",
            "Replaces the entire source code of an existing file. Use this for major restructuring. This does not create new files; use CreateSourceFile for new classes, modules, interfaces, or enums.",
            [
                .. SourceEditGuardParameters,
                new ChatToolParameter { Name = "fileName", Description = "An exact documentId, or an unambiguous source name/qualified name (e.g. 'App')" },
                new ChatToolParameter { Name = "newCode", Description = "The complete new source code" },
            ],
            async (args, ct) => await ReplaceSourceFile(GetString(args, "fileName"), GetString(args, "newCode"), GetSourceEditGuard(args), ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // This tool does not use SourceEditGuardParameters; like ApplyTestClass and
        // MoveSourceFile, it carries only SolutionRevisionParameter. The handler passes location
        // before placementReference, the reverse of their declared order. Then come parentModule,
        // the revision (falling back to -1L) and the token.
        registry.Register(
            "CreateSourceFile",
            "Creates a new source file with explicit placement. Prefer placementReference when the new type belongs beside an existing type; Studio copies that file's project/shared, folder, and parent-module placement. Otherwise provide location and, when nested, parentModule. The tool never guesses a missing location. Provide complete source code including the type declaration and End line.",
            new List<ChatToolParameter>
            {
                SolutionRevisionParameter,
                new ChatToolParameter { Name = "fileName", Description = "The new file/type name without extension (e.g. 'Person')" },
                new ChatToolParameter { Name = "sourceCode", Description = "Complete source code for the new file, including the opening type declaration and closing End line" },
                new ChatToolParameter { Name = "kind", Description = "Optional source kind: Class, Module, Interface, or Enum. Defaults to the kind declared in sourceCode, then Class.", Required = false },
                new ChatToolParameter { Name = "placementReference", Description = "Recommended exact documentId or unambiguous source/qualified name whose project/shared, folder, and parent-module placement should be copied (e.g. 'Polygon'). Do not combine with location or parentModule.", Required = false },
                new ChatToolParameter { Name = "location", Description = "Explicit target when placementReference is omitted: activeProject, shared, or a project name. Required unless placementReference is supplied.", Required = false },
                new ChatToolParameter { Name = "parentModule", Description = "Optional exact module documentId or unambiguous module/qualified name in location. Creates the source as a nested type. Enumerations cannot be separate nested source files.", Required = false }
            },
            async (args, ct) => await ExecuteCreateSourceFileAsync(
                GetString(args, "fileName"),
                GetString(args, "sourceCode"),
                GetString(args, "kind"),
                GetString(args, "location"),
                GetString(args, "placementReference"),
                GetString(args, "parentModule"),
                GetLongInteger(args, "expectedSolutionRevision", -1L),
                ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // The collection expression places the single revision parameter first, followed by three
        // tool parameters. The optional location is forwarded as received, and the revision again
        // falls back to -1L.
        registry.Register(
            "MoveSourceFile",
            "Moves an existing class, interface, module, or container source file into an existing module, including across project/shared-code scopes. Use this to correct misplaced source; do not create a duplicate or stub. Specify location when the module name is not unique.",
            [
                SolutionRevisionParameter,
                new ChatToolParameter { Name = "fileName", Description = "The exact source documentId or an unambiguous source/qualified name" },
                new ChatToolParameter { Name = "parentModule", Description = "The exact destination module documentId or an unambiguous module/qualified name" },
                new ChatToolParameter { Name = "location", Description = "Optional destination scope: activeProject, shared, or a project name. Omit only when parentModule uniquely identifies one module in the conversation scope.", Required = false },
            ],
            async (args, ct) => await MoveSourceFile(
                GetString(args, "fileName"),
                GetString(args, "parentModule"),
                GetString(args, "location"),
                GetLongInteger(args, "expectedSolutionRevision", -1L),
                ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // Script edits take no source edit guard or solution revision; they rely on scriptId and
        // expectedVersion from ReadActiveIdeScript instead. An absent expectedVersion becomes -1L
        // through GetLongInteger.
        registry.Register(
            "ReplaceActiveIdeScriptText",
            "Replaces the complete active IDE Script buffer as one undoable, unsaved edit. Requires the exact scriptId and expectedVersion returned by ReadActiveIdeScript, refuses stale or running scripts, and never saves, runs, or debugs the script.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "scriptId", Description = "The ephemeral script ID returned by ReadActiveIdeScript" },
                new ChatToolParameter { Name = "expectedVersion", Description = "The exact text version returned by ReadActiveIdeScript", Type = "integer" },
                new ChatToolParameter { Name = "newText", Description = "The complete replacement IDE Script source" },
            },
            async (args, ct) => await ReplaceActiveIdeScriptText(
                GetString(args, "scriptId"),
                GetLongInteger(args, "expectedVersion", -1L),
                GetString(args, "newText"),
                ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // selectionStart and selectionLength fall back to -1 through GetInteger, while the version
        // falls back to -1L through GetLongInteger. The handler does no range or consistency check
        // of its own before calling ReplaceActiveIdeScriptSelection.
        registry.Register(
            "ReplaceActiveIdeScriptSelection",
            "Replaces only the current active IDE Script selection as one undoable, unsaved edit. Requires the exact script ID, version, selection start, and selection length returned by ReadActiveIdeScript. Refuses an empty, changed, stale, or running selection and never saves, runs, or debugs the script.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "scriptId", Description = "The ephemeral script ID returned by ReadActiveIdeScript" },
                new ChatToolParameter { Name = "expectedVersion", Description = "The exact text version returned by ReadActiveIdeScript", Type = "integer" },
                new ChatToolParameter { Name = "selectionStart", Description = "The exact zero-based selection start returned by ReadActiveIdeScript", Type = "integer" },
                new ChatToolParameter { Name = "selectionLength", Description = "The exact selection length returned by ReadActiveIdeScript", Type = "integer" },
                new ChatToolParameter { Name = "newText", Description = "Replacement text for the selected script range" },
            },
            async (args, ct) => await ReplaceActiveIdeScriptSelection(
                GetString(args, "scriptId"),
                GetLongInteger(args, "expectedVersion", -1L),
                GetInteger(args, "selectionStart", -1),
                GetInteger(args, "selectionLength", -1),
                GetString(args, "newText"),
                ct),
            ToolCategory.Write,
            ToolCachePolicy.ProjectState);

        // WebSearch and FetchWebPage are the only registrations here with ToolCategory.Network.
        // Both still use ProjectState caching like the source tools.
        registry.Register(
            "WebSearch",
            "Searches the configured web provider. Returns a compact numbered list of titles, URLs, dates when known, and snippets. Prefer one precise query, then use FetchWebPage only for the most relevant result.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "query", Description = "One concise, specific search query" },
            },
            async (args, ct) => await WebSearch(GetString(args, "query"), ct),
            ToolCategory.Network,
            ToolCachePolicy.ProjectState);

        // The URL string is passed unchanged to FetchWebPage. This handler does no parsing, scheme
        // check or address filtering of its own.
        registry.Register(
            "FetchWebPage",
            "Fetches one public HTTP or HTTPS page and returns its main text as compact markdown. Use after WebSearch to inspect a relevant result. Local/private addresses, binary content, oversized responses, and unsafe redirects are rejected.",
            new List<ChatToolParameter>
            {
                new ChatToolParameter { Name = "url", Description = "A public HTTP or HTTPS result URL" },
            },
            async (args, ct) => await FetchWebPage(GetString(args, "url"), ct),
            ToolCategory.Network,
            ToolCachePolicy.ProjectState);
    }
}
