/*
 * Defines the Studio Scripting API as data: parameter and member records, and static tables of
 * types and members. Private helpers set each member's kind, read-only flag and shared flag. Type
 * names are plain strings, with arrays written as a trailing "()", so nothing in the type system
 * ties a member to its type. Validate checks those links and returns a list of messages rather
 * than throwing. Each entry carries the version string it was introduced in.
 */
using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.Scripting;

/// <summary>
/// One parameter of a Studio Scripting API method. A TypeName ending in "()" is an array.
/// </summary>
public sealed record StudioScriptApiParameterDefinition(
    string Name,
    string TypeName,
    bool IsOptional = false,
    string? DefaultValue = null);

/// <summary>
/// One member of a Studio Scripting API type. RuntimeBindingKey names the runtime handler the
/// Extension Host registers for it.
/// </summary>
public sealed record StudioScriptApiMemberDefinition(
    string OwnerType,
    string Name,
    StudioScriptApiMemberKind Kind,
    string ReturnTypeName,
    ImmutableArray<StudioScriptApiParameterDefinition> Parameters,
    bool IsReadOnly,
    bool IsShared,
    string Description,
    string Since)
{
    /// <summary>
    /// Joins owner and name with a dot, e.g. "Studio" and "SaveSolution" give
    /// "Studio.SaveSolution". Parameters are not part of the key, so two overloads with the same
    /// name share one key.
    /// </summary>
    public string RuntimeBindingKey => OwnerType + "." + Name;
}

/// <summary>
/// The public Studio Scripting API: the types and members an IDE script sees. The Studio and the
/// Extension Host build their compile-time catalogues from it; the Extension Host registers one
/// runtime handler per member (its RuntimeBindingKey).
/// </summary>
public static class StudioScriptApiDefinition
{
    /// <summary>
    /// Short aliases for the version strings stored in each entry's Since field.
    /// </summary>
    private const string V10 = StudioScriptingApiVersion.IntroducedIn10;
    private const string V11 = StudioScriptingApiVersion.IntroducedIn11;
    private const string V12 = StudioScriptingApiVersion.IntroducedIn12;

    /// <summary>
    /// Types a script may name without an entry in Types. The set ignores case, so "string" matches
    /// "String".
    /// </summary>
    private static readonly ImmutableHashSet<string> LanguageTypeNames =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, "Void", "String", "Integer", "Boolean", "Object", "Exception");

    /// <summary>
    /// The arguments are name, kind, base type name, a flag, description and version. The flag is
    /// true only for TextRange and TextEdit. BaseException derives from the language type
    /// Exception, and the other exceptions derive from BaseException.
    /// </summary>
    public static ImmutableArray<StudioScriptApiTypeDefinition> Types { get; } =
    [
        new("Studio", StudioScriptApiTypeKind.Module, null, false, "The Studio that runs the script.", V10),
        new("ISolution", StudioScriptApiTypeKind.Class, null, false, "The open solution.", V10),
        new("Project", StudioScriptApiTypeKind.Class, null, false, "A project of the open solution.", V10),
        new("SourceDocument", StudioScriptApiTypeKind.Class, null, false, "A source document of the open solution.", V12),
        new("SourceContainer", StudioScriptApiTypeKind.Class, null, false, "Where a new source document is created.", V10),
        new("EditorContext", StudioScriptApiTypeKind.Class, null, false, "The active editor's document, caret and selection.", V10),
        new("SelectedMember", StudioScriptApiTypeKind.Class, null, false, "The member around the editor's caret.", V10),
        new("Parameter", StudioScriptApiTypeKind.Class, null, false, "A parameter of the selected member.", V10),
        new("TextRange", StudioScriptApiTypeKind.Class, null, true, "A range of document text: a start offset and a length.", V10),
        new("TextEdit", StudioScriptApiTypeKind.Class, null, true, "Replaces Length characters from Start with NewText.", V10),
        new("Diagnostic", StudioScriptApiTypeKind.Class, null, false, "A compiler diagnostic.", V10),
        new("CompileResult", StudioScriptApiTypeKind.Class, null, false, "The outcome of compiling a project.", V10),
        new("NotificationSeverity", StudioScriptApiTypeKind.Enum, null, false, "How prominently a notification is shown.", V10),
        new(StudioScriptExceptionMap.BaseException, StudioScriptApiTypeKind.Exception, "Exception", false, "A Studio automation request failed.", V10),
        new(StudioScriptExceptionMap.UnavailableException, StudioScriptApiTypeKind.Exception, StudioScriptExceptionMap.BaseException, false, "The Studio or the item asked for is not available.", V10),
        new(StudioScriptExceptionMap.ConflictException, StudioScriptApiTypeKind.Exception, StudioScriptExceptionMap.BaseException, false, "The item changed since the script read it.", V10),
        new(StudioScriptExceptionMap.OperationException, StudioScriptApiTypeKind.Exception, StudioScriptExceptionMap.BaseException, false, "The Studio could not carry out the request.", V10),
        new(StudioScriptExceptionMap.TimeoutException, StudioScriptApiTypeKind.Exception, StudioScriptExceptionMap.BaseException, false, "The request did not finish in time.", V10),
        new(StudioScriptExceptionMap.CancelledException, StudioScriptApiTypeKind.Exception, StudioScriptExceptionMap.BaseException, false, "The request was cancelled.", V10),
    ];

    /// <summary>
    /// A description names in brackets the automation operation that serves the member.
    /// </summary>
    public static ImmutableArray<StudioScriptApiMemberDefinition> Members { get; } =
    [
        Shared("Studio", "ProductVersion", "String", "The Studio's product version (studio.get-info).", V10),
        Shared("Studio", "Solution", "ISolution", "The open solution (solution.get-snapshot).", V10),
        Shared("Studio", "ActiveProject", "Project", "The active project (project.get-active).", V10),
        Shared("Studio", "Editor", "EditorContext", "The active editor (editor.get-context).", V10),
        Shared("Studio", "IsRunning", "Boolean", "True while the active project runs (run.get-state).", V10),
        Shared("Studio", "CanSaveSolution", "Boolean", "True when the solution can be saved (solution.save).", V10),
        SharedMethod("Studio", "SaveSolution", "Void", "Saves the open solution (solution.save).", V10),
        SharedMethod("Studio", "StartRun", "Void", "Runs the active project (run.start).", V10),
        SharedMethod("Studio", "StopRun", "Void", "Stops the running project (run.stop).", V10),
        SharedMethod("Studio", "AppendOutput", "Void", "Appends text to the script's output (output.append).", V10, Parameter("text", "String")),
        SharedMethod("Studio", "ClearOutput", "Void", "Clears the script's output (output.clear).", V10),
        SharedMethod("Studio", "ShowNotification", "Void", "Shows a notification in the Studio (notification.show).", V10,
            Parameter("message", "String"), new StudioScriptApiParameterDefinition("severity", "NotificationSeverity", true, "NotificationSeverity.Information")),
        SharedMethod("Studio", "ReadInputLine", "String", "Reads one line of script input (script.input.read-line).", V10),

        Property("ISolution", "Name", "String", "The solution's name.", V10),
        Property("ISolution", "Revision", "Integer", "The solution revision this snapshot was read at.", V10),
        Property("ISolution", "Projects", "Project()", "The solution's projects.", V10),
        Property("ISolution", "Documents", "SourceDocument()", "The solution's shared source documents.", V12),
        Method("ISolution", "CreateSource", "SourceDocument", "Creates a source document (source.create).", V10,
            Parameter("container", "SourceContainer"), Parameter("kind", "String"), Parameter("name", "String"),
            Parameter("namespace", "String"), new StudioScriptApiParameterDefinition("text", "String", true, "\"\"")),

        Property("Project", "Id", "String", "The project's identifier.", V10),
        Property("Project", "Name", "String", "The project's name.", V10),
        Property("Project", "Documents", "SourceDocument()", "The project's source documents.", V12),
        Property("Project", "SourceContainer", "SourceContainer", "The project's top-level source folder.", V10),
        Method("Project", "Compile", "CompileResult", "Compiles the project (project.compile).", V10),
        Method("Project", "Diagnostics", "Diagnostic()", "Lists the project's diagnostics (diagnostics.list).", V10),

        Property("SourceDocument", "Id", "String", "The document's identifier.", V12),
        Property("SourceDocument", "Name", "String", "The document's name.", V12),
        Property("SourceDocument", "Kind", "String", "Class, Module, Interface, Enum or another source kind.", V12),
        Property("SourceDocument", "Folder", "String", "The folder the document sits in.", V12),
        Property("SourceDocument", "Version", "Integer", "The document version its text was read at.", V12),
        new("SourceDocument", "Text", StudioScriptApiMemberKind.Property, "String", [], false, false,
            "The document's text (document.get-text); setting it replaces the text (document.replace-text).", V11),
        Method("SourceDocument", "ApplyEdits", "Void", "Applies text edits (document.apply-edits).", V12, Parameter("edits", "TextEdit()")),
        Method("SourceDocument", "Rename", "Void", "Renames the document (source.rename).", V12, Parameter("newName", "String")),
        Method("SourceDocument", "MoveTo", "Void", "Nests the document under a module (source.move).", V12, Parameter("parentModule", "SourceDocument")),
        Method("SourceDocument", "Open", "Void", "Opens the document in the editor (editor.open-document).", V12,
            new StudioScriptApiParameterDefinition("reveal", "TextRange", true, "Nothing")),

        Property("SourceContainer", "Folder", "String", "The folder new documents go in.", V10),

        Property("EditorContext", "Document", "SourceDocument", "The document in the editor.", V10),
        Property("EditorContext", "CaretOffset", "Integer", "The caret's offset in the document text.", V10),
        Property("EditorContext", "Selection", "TextRange", "The selected text.", V10),
        Property("EditorContext", "SelectedMember", "SelectedMember", "The member around the caret.", V10),
        Method("EditorContext", "ReplaceSelection", "Void", "Replaces the selected text (editor.replace-selection).", V10, Parameter("text", "String")),
        Method("EditorContext", "InsertText", "Void", "Inserts text at the caret (editor.insert-text).", V10, Parameter("text", "String")),

        Property("SelectedMember", "Name", "String", "The member's name.", V10),
        Property("SelectedMember", "Kind", "String", "The member's kind.", V10),
        Property("SelectedMember", "Range", "TextRange", "The member's text.", V10),
        Property("SelectedMember", "Parameters", "Parameter()", "The member's parameters.", V10),
        Property("SelectedMember", "ReturnType", "String", "The member's return type.", V10),

        Property("Parameter", "Name", "String", "The parameter's name.", V10),
        Property("Parameter", "Type", "String", "The parameter's type.", V10),

        new("TextRange", "New", StudioScriptApiMemberKind.Constructor, "TextRange", [Parameter("start", "Integer"), Parameter("length", "Integer")],
            false, false, "Makes a range from a start offset and a length.", V10),
        Property("TextRange", "Start", "Integer", "The range's start offset.", V10),
        Property("TextRange", "Length", "Integer", "The range's length.", V10),

        new("TextEdit", "New", StudioScriptApiMemberKind.Constructor, "TextEdit", [Parameter("start", "Integer"), Parameter("length", "Integer"), Parameter("newText", "String")],
            false, false, "Makes an edit: Length characters from Start become NewText.", V10),
        Property("TextEdit", "Start", "Integer", "The edit's start offset.", V10),
        Property("TextEdit", "Length", "Integer", "How many characters the edit replaces.", V10),
        Property("TextEdit", "NewText", "String", "The text the edit inserts.", V10),

        Property("Diagnostic", "Message", "String", "The diagnostic's message.", V10),
        Property("Diagnostic", "Code", "String", "The diagnostic's code.", V10),
        Property("Diagnostic", "Severity", "String", "Error, Warning or Information.", V10),
        Property("Diagnostic", "Range", "TextRange", "Where the diagnostic applies.", V10),

        Property("CompileResult", "Succeeded", "Boolean", "True when the compile succeeded.", V10),
        Property("CompileResult", "Diagnostics", "Diagnostic()", "The compile's diagnostics.", V10),

        new("NotificationSeverity", "Information", StudioScriptApiMemberKind.EnumValue, "NotificationSeverity", [], true, true, "An informational notification.", V10),
        new("NotificationSeverity", "Warning", StudioScriptApiMemberKind.EnumValue, "NotificationSeverity", [], true, true, "A warning notification.", V10),
    ];

    /// <summary>
    /// Checks the definition: type names unique (ignoring case), every member on a defined type,
    /// every type it names defined or a language type, and no member defined twice. Returns the
    /// problems found; empty means valid.
    /// </summary>
    public static ImmutableArray<string> Validate()
    {
        // Problems are collected rather than thrown, so one run reports every issue.
        var issues = ImmutableArray.CreateBuilder<string>();
        // Type names are compared ignoring case, so "Project" and "project" count as one name and
        // the second is reported.
        var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All type names are gathered first, so later checks accept a type defined anywhere in the
        // list, including below its first use.
        foreach (var type in Types)
        {
            if (!typeNames.Add(type.Name))
                issues.Add($"Type '{type.Name}' is defined more than once.");
        }

        // Reads typeNames from the first pass, so IsKnown may only be called after that pass
        // completes.
        bool IsKnown(string typeName)
        {
            // Every trailing "()" is stripped, so "Diagnostic()" checks "Diagnostic" and
            // "Integer()()" checks "Integer".
            while (typeName.EndsWith("()", StringComparison.Ordinal))
                typeName = typeName[..^2];
            return LanguageTypeNames.Contains(typeName) || typeNames.Contains(typeName);
        }

        foreach (var type in Types)
        {
            // A null or empty base means no base. A base goes through IsKnown, so a language type
            // such as Exception is accepted.
            if (!string.IsNullOrEmpty(type.BaseTypeName) && !IsKnown(type.BaseTypeName))
                issues.Add($"Type '{type.Name}' derives from unknown type '{type.BaseTypeName}'.");
        }

        var memberKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in Members)
        {
            // The owner must be in Types itself. Unlike IsKnown, this accepts no language type and
            // strips no "()".
            if (!typeNames.Contains(member.OwnerType))
                issues.Add($"Member '{member.RuntimeBindingKey}' belongs to unknown type '{member.OwnerType}'.");
            // Keys are compared ignoring case: "Project.Id" and "project.ID" collide, as would two
            // overloads of one method.
            if (!memberKeys.Add(member.RuntimeBindingKey))
                issues.Add($"Member '{member.RuntimeBindingKey}' is defined more than once.");
            // Void is a language type, so methods returning nothing pass this check.
            if (!IsKnown(member.ReturnTypeName))
                issues.Add($"Member '{member.RuntimeBindingKey}' returns unknown type '{member.ReturnTypeName}'.");
            foreach (var parameter in member.Parameters)
            {
                // Only parameter types are checked; default values such as
                // "NotificationSeverity.Information" are text and are never checked.
                if (!IsKnown(parameter.TypeName))
                    issues.Add($"Parameter '{parameter.Name}' of '{member.RuntimeBindingKey}' has unknown type '{parameter.TypeName}'.");
            }
        }

        // An empty array means the definition is valid.
        return issues.ToImmutable();
    }

    /// <summary>
    /// A required parameter with no default.
    /// </summary>
    private static StudioScriptApiParameterDefinition Parameter(string name, string typeName) => new(name, typeName);

    /// <summary>
    /// An instance property with no parameters, marked read-only. SourceDocument.Text is settable
    /// and is built with the record constructor instead, as are constructors and enum values.
    /// </summary>
    private static StudioScriptApiMemberDefinition Property(string owner, string name, string typeName, string description, string since) =>
        new(owner, name, StudioScriptApiMemberKind.Property, typeName, [], true, false, description, since);

    /// <summary>
    /// A read-only property on the type itself rather than on an instance, used for the Studio
    /// module's properties.
    /// </summary>
    private static StudioScriptApiMemberDefinition Shared(string owner, string name, string typeName, string description, string since) =>
        new(owner, name, StudioScriptApiMemberKind.Property, typeName, [], true, true, description, since);

    /// <summary>
    /// An instance method: not read-only, with its params array copied into an immutable array.
    /// </summary>
    private static StudioScriptApiMemberDefinition Method(string owner, string name, string returnTypeName, string description, string since,
        params StudioScriptApiParameterDefinition[] parameters) =>
        new(owner, name, StudioScriptApiMemberKind.Method, returnTypeName, [.. parameters], false, false, description, since);

    /// <summary>
    /// Like Method but on the type itself, used for the Studio module's methods.
    /// </summary>
    private static StudioScriptApiMemberDefinition SharedMethod(string owner, string name, string returnTypeName, string description, string since,
        params StudioScriptApiParameterDefinition[] parameters) =>
        new(owner, name, StudioScriptApiMemberKind.Method, returnTypeName, [.. parameters], false, true, description, since);
}
