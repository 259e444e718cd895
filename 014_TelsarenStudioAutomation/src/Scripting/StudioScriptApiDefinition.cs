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
    public string RuntimeBindingKey => OwnerType + "." + Name;
}

/// <summary>
/// The public Studio Scripting API: the types and members an IDE script sees. The Studio and the
/// Extension Host build their compile-time catalogues from it, and each member is served by one
/// automation operation.
/// </summary>
public static class StudioScriptApiDefinition
{
    private const string V10 = StudioScriptingApiVersion.IntroducedIn10;
    private const string V11 = StudioScriptingApiVersion.IntroducedIn11;
    private const string V12 = StudioScriptingApiVersion.IntroducedIn12;

    private static readonly ImmutableHashSet<string> LanguageTypeNames =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, "Void", "String", "Integer", "Boolean", "Object", "Exception");

    public static ImmutableArray<StudioScriptApiTypeDefinition> Types { get; } =
    [
        new("Studio", StudioScriptApiTypeKind.Module, null, false, "The Studio that runs the script.", V10),
        new("Solution", StudioScriptApiTypeKind.Class, null, false, "The open solution.", V10),
        new("Project", StudioScriptApiTypeKind.Class, null, false, "A project of the open solution.", V10),
        new("SourceDocument", StudioScriptApiTypeKind.Class, null, false, "A source document of the open solution.", V12),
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

    public static ImmutableArray<StudioScriptApiMemberDefinition> Members { get; } =
    [
        Shared("Studio", "ProductVersion", "String", "The Studio's product version.", V10),
        Shared("Studio", "Solution", "Solution", "The open solution.", V10),
        Shared("Studio", "ActiveProject", "Project", "The active project.", V10),
        Shared("Studio", "IsRunning", "Boolean", "True while the active project runs.", V10),
        SharedMethod("Studio", "AppendOutput", "Void", "Appends text to the script's output.", V10, Parameter("text", "String")),
        SharedMethod("Studio", "ClearOutput", "Void", "Clears the script's output.", V10),
        SharedMethod("Studio", "ShowNotification", "Void", "Shows a notification in the Studio.", V10,
            Parameter("message", "String"), new StudioScriptApiParameterDefinition("severity", "NotificationSeverity", true, "NotificationSeverity.Information")),
        SharedMethod("Studio", "ReadInputLine", "String", "Reads one line of script input.", V10),
        SharedMethod("Studio", "SaveSolution", "Void", "Saves the open solution.", V10),
        SharedMethod("Studio", "StartRun", "Void", "Runs the active project.", V10),
        SharedMethod("Studio", "StopRun", "Void", "Stops the running project.", V10),

        Property("Solution", "Name", "String", "The solution's name.", V10),
        Property("Solution", "Projects", "Project()", "The solution's projects.", V10),
        Property("Solution", "Documents", "SourceDocument()", "The solution's shared source documents.", V12),

        Property("Project", "Id", "String", "The project's identifier.", V10),
        Property("Project", "Name", "String", "The project's name.", V10),
        Property("Project", "Documents", "SourceDocument()", "The project's source documents.", V12),
        Method("Project", "Compile", "CompileResult", "Compiles the project.", V10),
        Method("Project", "Diagnostics", "Diagnostic()", "Lists the project's diagnostics.", V10),

        Property("SourceDocument", "Id", "String", "The document's identifier.", V12),
        Property("SourceDocument", "Name", "String", "The document's name.", V12),
        new("SourceDocument", "Text", StudioScriptApiMemberKind.Property, "String", [], false, false, "The document's text; setting it replaces the text.", V11),
        Method("SourceDocument", "Open", "Void", "Opens the document in the editor.", V12),

        Property("Diagnostic", "Message", "String", "The diagnostic's message.", V10),
        Property("Diagnostic", "Code", "String", "The diagnostic's code.", V10),
        Property("Diagnostic", "Severity", "String", "Error, Warning or Information.", V10),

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
        var issues = ImmutableArray.CreateBuilder<string>();
        var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in Types)
        {
            if (!typeNames.Add(type.Name))
                issues.Add($"Type '{type.Name}' is defined more than once.");
        }

        bool IsKnown(string typeName)
        {
            while (typeName.EndsWith("()", StringComparison.Ordinal))
                typeName = typeName[..^2];
            return LanguageTypeNames.Contains(typeName) || typeNames.Contains(typeName);
        }

        foreach (var type in Types)
        {
            if (!string.IsNullOrEmpty(type.BaseTypeName) && !IsKnown(type.BaseTypeName))
                issues.Add($"Type '{type.Name}' derives from unknown type '{type.BaseTypeName}'.");
        }

        var memberKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in Members)
        {
            if (!typeNames.Contains(member.OwnerType))
                issues.Add($"Member '{member.RuntimeBindingKey}' belongs to unknown type '{member.OwnerType}'.");
            if (!memberKeys.Add(member.RuntimeBindingKey))
                issues.Add($"Member '{member.RuntimeBindingKey}' is defined more than once.");
            if (!IsKnown(member.ReturnTypeName))
                issues.Add($"Member '{member.RuntimeBindingKey}' returns unknown type '{member.ReturnTypeName}'.");
            foreach (var parameter in member.Parameters)
            {
                if (!IsKnown(parameter.TypeName))
                    issues.Add($"Parameter '{parameter.Name}' of '{member.RuntimeBindingKey}' has unknown type '{parameter.TypeName}'.");
            }
        }

        return issues.ToImmutable();
    }

    private static StudioScriptApiParameterDefinition Parameter(string name, string typeName) => new(name, typeName);

    private static StudioScriptApiMemberDefinition Property(string owner, string name, string typeName, string description, string since) =>
        new(owner, name, StudioScriptApiMemberKind.Property, typeName, [], true, false, description, since);

    private static StudioScriptApiMemberDefinition Shared(string owner, string name, string typeName, string description, string since) =>
        new(owner, name, StudioScriptApiMemberKind.Property, typeName, [], true, true, description, since);

    private static StudioScriptApiMemberDefinition Method(string owner, string name, string returnTypeName, string description, string since,
        params StudioScriptApiParameterDefinition[] parameters) =>
        new(owner, name, StudioScriptApiMemberKind.Method, returnTypeName, [.. parameters], false, false, description, since);

    private static StudioScriptApiMemberDefinition SharedMethod(string owner, string name, string returnTypeName, string description, string since,
        params StudioScriptApiParameterDefinition[] parameters) =>
        new(owner, name, StudioScriptApiMemberKind.Method, returnTypeName, [.. parameters], false, true, description, since);
}
