/*
 * Implements the assistant's chat tools for reading catalog type details, searching text across
 * source documents, and changing source files: editing a member body, adding members, renaming a
 * declaration, replacing a whole file and moving a file under a parent module. The tools that
 * change text read the document through ReadDocument, check the request, write with
 * ReplaceDocumentText and add a write receipt. The move tool calls MoveSourceAsync instead. Every
 * rejected request comes back as a ChatToolResult carrying a short machine-readable code next to
 * the human message, so the caller can react without parsing prose.
 */
using System.Linq;
using System.Text;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Returns false with empty info when the catalog lacks the type. Otherwise it builds a text
    /// block: header lines, then Properties, Methods and Events sections. Each section is sorted by
    /// name without regard to case and omitted when empty, and each member's description goes on an
    /// indented line below it.
    /// </summary>
    private static bool TryFormatCatalogTypeInfo(string typeName, IBuiltInApiCatalog catalog,
        string catalogKind, out string info)
    {
        // An out parameter must be assigned on every path, including the early false return.
        info = "";
        if (!catalog.HasType(typeName))
        {
            return false;
        }

        var sb = new StringBuilder();
        // The lookup ignores case, so a request for "button" prints the catalog's own spelling,
        // such as "Button". All later catalog calls use that spelling.
        string registeredName = catalog.GetRegisteredTypeNames()
            .First(name => name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
        sb.AppendLine($"Type: {registeredName}");
        sb.AppendLine($"Kind: {catalogKind}");
        string baseName = catalog.GetTypeBaseName(registeredName);
        if (baseName is { Length: > 0 })
        {
            sb.AppendLine($"Inherits: {baseName}");
        }

        // Includes members inherited along the base chain, with a derived type's members hiding
        // base members of the same name.
        IReadOnlyList<MemberDescriptor> members = GetAllCatalogMembers(catalog, registeredName);
        var properties = members
            .Where(m => m.Kind == MemberDescriptorKind.Property)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // ThenBy on parameter count lists overloads from fewest parameters up, e.g. Add(), then
        // Add(x), then Add(x, y).
        var methods = members
            .Where(m => m.Kind == MemberDescriptorKind.Method)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Parameters.Count)
            .ToList();
        var events = members
            .Where(m => m.Kind == MemberDescriptorKind.Event)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (properties.Count > 0)
        {
            sb.AppendLine("\nProperties:");
            foreach (var member in properties)
            {
                sb.AppendLine($"  {CompletionProvider.FormatMemberDetail(member)}");
                if (!string.IsNullOrWhiteSpace(member.Description))
                {
                    sb.AppendLine($"    {member.Description}");
                }
            }
        }
        if (methods.Count > 0)
        {
            sb.AppendLine("\nMethods:");
            foreach (var member in methods)
            {
                sb.AppendLine($"  {CompletionProvider.FormatMemberDetail(member)}");
                if (!string.IsNullOrWhiteSpace(member.Description))
                {
                    sb.AppendLine($"    {member.Description}");
                }
            }
        }
        if (events.Count > 0)
        {
            sb.AppendLine("\nEvents:");
            foreach (var member in events)
            {
                // Events use the local FormatEventDetail rather than CompletionProvider's member
                // formatter.
                sb.AppendLine($"  {FormatEventDetail(member)}");
                if (!string.IsNullOrWhiteSpace(member.Description))
                {
                    sb.AppendLine($"    {member.Description}");
                }
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        info = sb.ToString().TrimEnd();
        return true;
    }

    /// <summary>
    /// Walks from the type up through GetTypeBaseName until the name is blank or a type repeats, so
    /// a cyclic base chain still ends. Members are grouped by name, and a name already taken lower
    /// in the chain hides every base member with that name, overloads included. For example, if
    /// Derived has Show(x) and Base has Show() and Show(x, y), only Show(x) is returned.
    /// </summary>
    private static IReadOnlyList<MemberDescriptor> GetAllCatalogMembers(
        IBuiltInApiCatalog catalog,
        string typeName)
    {
        var visitedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var members = new List<MemberDescriptor>();
        for (string current = typeName;
             !string.IsNullOrWhiteSpace(current) && visitedTypes.Add(current);
             current = catalog.GetTypeBaseName(current))
        {
            foreach (var member in catalog.GetMembers(current).GroupBy(member => member.Name,
                         StringComparer.OrdinalIgnoreCase))
            {
                // The set holds names only, ignoring case, not full signatures.
                if (seenSignatures.Add(member.Key))
                {
                    members.AddRange(member);
                }
            }
        }

        return members;
    }

    /// <summary>
    /// The checks run in order enum, interface, module, and the first set containing the name wins;
    /// a name in none of them is reported as Class.
    /// </summary>
    private static string GetTypeKind(string typeName, TypeCheckResult result)
    {
        if (result.EnumNames.Contains(typeName))
        {
            return "Enum";
        }
        if (result.InterfaceNames.Contains(typeName))
        {
            return "Interface";
        }
        if (result.ModuleNames.Contains(typeName))
        {
            return "Module";
        }

        return "Class";
    }

    /// <summary>
    /// Produces text such as "Event Click(sender)". A non-void Type adds " As " plus its name, and
    /// an event with no parameters shows "()".
    /// </summary>
    private static string FormatEventDetail(MemberDescriptor descriptor)
    {
        string parameters = string.Join(", ", descriptor.Parameters.Select(CompletionProvider.FormatParameter));
        string parameterList = descriptor.Parameters.Count > 0 ? "(" + parameters + ")" : "()";
        string returnText = descriptor.Type == TypeSymbol.Void ? "" : " As " + descriptor.Type.Name;
        return "Event " + descriptor.Name + parameterList + returnText;
    }

    /// <summary>
    /// Does a case-insensitive substring match on each line of every document in focus. If any
    /// document read fails, that failure is returned at once and partial matches are dropped.
    /// </summary>
    private async Task<ChatToolResult> SearchCode(string query, CancellationToken ct)
    {
        var (snapshot, failure) = await GetSolutionSnapshot(ct);
        if (failure != null) return failure;

        var sb = new StringBuilder();
        int matchCount = 0;

        foreach (var doc in GetDocumentsInFocus(snapshot!))
        {
            var read = await _automation.GetDocumentTextAsync(
                new DocumentGetTextParameters(doc.Id), ct);
            if (!read.IsSuccess)
            {
                return FromAutomationFailure(read);
            }

            // Splitting on '\n' leaves any '\r' on each line; the TrimEnd below removes it from
            // the output. Line numbers shown are one-based.
            var lines = read.Result!.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    // The documentId suffix lets a later tool call target the exact document even
                    // when names repeat.
                    sb.AppendLine($"{doc.Name}:{i + 1}: {lines[i].TrimEnd()} [documentId={doc.Id}]");
                    // The pre-increment makes the 50th match append the cap note and return, even
                    // if no later line would have matched.
                    if (++matchCount >= 50)
                    {
                        sb.AppendLine("... (results capped at 50 matches, narrow your query)");
                        return ChatToolResult.Succeeded(sb.ToString());
                    }
                }
            }
        }

        // An empty builder can only mean zero matches, because every match appends a line.
        return ChatToolResult.Succeeded(sb.Length > 0
            ? sb.ToString()
            : "No matches found for '" + query + "'.");
    }

    /// <summary>
    /// Only methods and computed properties with non-blank closer text can be edited here. The new
    /// body is set on the parsed member, and the whole file is rebuilt from the parse, so every
    /// other member comes back as the parser holds it.
    /// </summary>
    private async Task<ChatToolResult> EditMemberCode(string fileName, string memberName,
        string newBody, SourceEditGuard guard, CancellationToken ct, string? memberId = null)
    {
        var (read, readFailure) = await ReadDocument(fileName, false, ct, guard);
        if (readFailure != null) return readFailure;

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(read!.Text);
        // A null parse result stops the edit before anything is written.
        if (parsed == null)
        {
            return ToolInvalidArguments("Could not parse '" + fileName + "'.",
                "source_parse_failed");
        }

        // memberId, when given, lets ResolveMember pick one declaration when the name alone is
        // ambiguous.
        var (member, memberFailure) = ResolveMember(read, parsed, memberName, memberId);
        if (memberFailure != null) return memberFailure;

        if (!((member! is MethodMemberInfo) || member is ComputedPropertyMemberInfo)
            || string.IsNullOrWhiteSpace(member.CloserText))
        {
            return ToolInvalidArguments($"Member '{memberName}' in '{fileName}' does not have an editable body. " +
                    "Use ReplaceSourceFile to change an auto-property, constant, enumeration, or abstract declaration.",
                "member_has_no_editable_body");
        }
        // Mutating the parsed member is how the change reaches Reassemble; nothing else carries
        // the new body.
        member.Body = CleanBody(newBody);

        var replaced = await ReplaceDocumentText(read.Document, parser.Reassemble(parsed), ct);
        return replaced.IsSuccess
            ? ChatToolResult.Succeeded(FormatWriteReceipt($"Updated '{memberName}' in '{fileName}'.",
                read.Document.Id, replaced))
            : FromAutomationFailure(replaced);
    }

    /// <summary>
    /// Appends one or more members just before the type's closing line after checking that they
    /// parse and that they clash with no existing member.
    /// </summary>
    private async Task<ChatToolResult> AddMember(string fileName, string memberCode,
        SourceEditGuard guard, CancellationToken ct)
    {
        var (read, readFailure) = await ReadDocument(fileName, true, ct, guard);
        if (readFailure != null) return readFailure;

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(read!.Text);
        if (parsed == null)
        {
            return ToolInvalidArguments("Could not parse '" + fileName + "'.",
                "source_parse_failed");
        }

        // Wraps memberCode in a throwaway type with the file's own keyword so the same parser
        // checks it. For a class file the text is "Class __AiMemberValidation", the code, then
        // "End Class". A null result or zero members rejects the request.
        var proposedMembers = parser.Parse(
            $"{parsed.TypeKeyword} __AiMemberValidation\n{memberCode.Trim()}\n"
            + $"End {parsed.TypeKeyword}");
        if (proposedMembers == null || proposedMembers.Members.Count == 0)
        {
            return ToolInvalidArguments(
                "memberCode must contain at least one complete method or property declaration.",
                "invalid_member_code");
        }

        // Each accepted proposal is added to this copy, so two clashing members inside memberCode
        // are also rejected, not only clashes with the file.
        var existingMembers = new List<MemberInfo>(parsed.Members);
        foreach (var proposed in proposedMembers.Members)
        {
            var duplicate = existingMembers.FirstOrDefault(existing => HasSameMemberSignature(existing, proposed));
            if (duplicate != null)
            {
                return ToolInvalidArguments(
                    $"Member '{proposed.OpenerText.Trim()}' duplicates the existing " +
                    $"declaration '{duplicate.OpenerText.Trim()}' in '{fileName}'. " +
                    "Use EditMemberCode or ReplaceSourceFile to change the existing member.",
                    "member_already_exists");
            }
            existingMembers.Add(proposed);
        }

        // Find the type closer and insert before it
        var lines = parsed.TypeCloserLine;
        string text = read.Text.TrimEnd();
        // LastIndexOf ignoring case finds the final occurrence of the closer text in the trimmed
        // source, which is taken as the type's end. A missing closer stops the edit.
        int closerIdx = text.LastIndexOf(lines, StringComparison.OrdinalIgnoreCase);
        if (closerIdx < 0)
        {
            return ToolInvalidArguments("Could not find type closer in '" + fileName + "'.",
                "source_closer_not_found");
        }

        string beforeCloser = text.Substring(0, closerIdx);
        string afterCloser = text.Substring(closerIdx);
        // The caller's trimmed memberCode is inserted as written, not the parsed form, with one
        // blank line before and after it.
        string insertion = beforeCloser.TrimEnd() + "\n\n" + memberCode.Trim() + "\n\n" + afterCloser;
        // CleanSourceCode runs over the whole combined text, not just the new members.
        var replaced = await ReplaceDocumentText(read.Document, CleanSourceCode(insertion), ct);
        return replaced.IsSuccess
            ? ChatToolResult.Succeeded(
                $"Added {proposedMembers.Members.Count:N0} {(proposedMembers.Members.Count == 1 ? "member" : "members")} " +
                $"to '{fileName}'." +
                FormatWriteReceipt("", read.Document.Id, replaced))
            : FromAutomationFailure(replaced);
    }

    /// <summary>
    /// Names are compared without regard to case. If either member is not a method, a matching name
    /// alone counts as a clash. Two methods clash only when their parameter type names match in
    /// order, ignoring case and parameter names: Foo(Integer) and foo(integer) clash, while
    /// Foo(Integer) and Foo(String) do not.
    /// </summary>
    private static bool HasSameMemberSignature(MemberInfo existing, MemberInfo proposed)
    {
        if (!existing.Name.Equals(proposed.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (existing is not MethodMemberInfo existingMethod || proposed is not MethodMemberInfo proposedMethod)
        {
            return true;
        }

        return existingMethod.Parameters.Select(parameter => parameter.TypeName)
            .SequenceEqual(proposedMethod.Parameters.Select(parameter => parameter.TypeName),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renames only the declaration identifier in this file by splicing the source at the parser's
    /// token offsets. Call sites are not touched by this method.
    /// </summary>
    private async Task<ChatToolResult> RenameMember(string fileName, string oldName,
        string newName, SourceEditGuard guard, CancellationToken ct, string? memberId = null)
    {
        var (read, readFailure) = await ReadDocument(fileName, false, ct, guard);
        if (readFailure != null) return readFailure;

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(read!.Text);
        if (parsed == null)
        {
            return ToolInvalidArguments("Could not parse '" + fileName + "'.",
                "source_parse_failed");
        }

        var (member, memberFailure) = ResolveMember(read, parsed, oldName, memberId);
        if (memberFailure != null) return memberFailure;
        // Constructors and destructors are rejected because their declaration names are fixed.
        if (member!.Kind is MemberKind.Constructor or MemberKind.Destructor)
        {
            return ToolInvalidArguments("Constructors and destructors have fixed declaration names.",
                "fixed_member_name");
        }

        // The name must lex to exactly one identifier plus Eof, and the lexeme must equal the
        // input. "Foo Bar" fails on token count, and " Foo" fails because its lexeme "Foo" differs
        // from the input.
        var newTokens = new Lexer(newName, "<source>", null, true).Tokenize();
        if (newTokens.Count != 2 || newTokens[0].Type != TokenType.Identifier
            || newTokens[0].Lexeme != newName || newTokens[1].Type != TokenType.Eof)
        {
            return ToolInvalidArguments("The new name must be one valid identifier.",
                "invalid_member_name");
        }
        // A null token means the declaration could not be matched to the current text, so nothing
        // is written.
        var nameToken = FindDeclarationNameToken(read.Text, member);
        if (nameToken == null)
        {
            return ToolInvalidArguments("Could not locate the exact declaration identifier. Read the source again.",
                "member_declaration_unavailable");
        }

        // Replace the declaration identifier only. The parser owns its offsets,
        // so this path preserves comments, initializers, constraints, bodies,
        // default values, and exact whitespace elsewhere on the opener line.
        string newSource = read.Text[..nameToken.Value.StartOffset]
            + newName
            + read.Text[nameToken.Value.EndOffset..];

        var replaced = await ReplaceDocumentText(read.Document, newSource, ct);
        return replaced.IsSuccess
            ? ChatToolResult.Succeeded(FormatWriteReceipt(
                $"Renamed '{oldName}' to '{newName}' in '{fileName}'.",
                read.Document.Id, replaced))
            : FromAutomationFailure(replaced);
    }

    /// <summary>
    /// Writes the cleaned new code over the whole document without parsing it, so no member-level
    /// checks apply.
    /// </summary>
    private async Task<ChatToolResult> ReplaceSourceFile(string fileName, string newCode,
        SourceEditGuard guard, CancellationToken ct)
    {
        var (read, readFailure) = await ReadDocument(fileName, true, ct, guard);
        if (readFailure != null) return readFailure;

        var replaced = await ReplaceDocumentText(read!.Document, CleanSourceCode(newCode), ct);
        return replaced.IsSuccess
            ? ChatToolResult.Succeeded(
                FormatWriteReceipt("Replaced source of '" + fileName + "'.", read.Document.Id, replaced))
            : FromAutomationFailure(replaced);
    }

    /// <summary>
    /// Refuses unless expectedSolutionRevision matches the solution the document was read from. It
    /// then finds exactly one parent module and checks the destination scope for a source with the
    /// same name before asking automation to move the file.
    /// </summary>
    private async Task<ChatToolResult> MoveSourceFile(
        string fileName, string? parentModule, string? location,
        long expectedSolutionRevision, CancellationToken ct)
    {
        // Blank or whitespace inputs are treated as not given.
        string? requestedLocation = string.IsNullOrWhiteSpace(location) ? null : location;
        string? requestedParent = string.IsNullOrWhiteSpace(parentModule) ? null : parentModule;
        if (requestedParent == null)
        {
            return ToolInvalidArguments("Provide a parent module name.", "missing_parent_module");
        }

        var (read, readFailure) = await ReadDocument(fileName, true, ct);
        if (readFailure != null) return readFailure;
        // A negative or stale revision is rejected before any lookup. The same revision is passed
        // to MoveSourceAsync.
        if (expectedSolutionRevision < 0 || read!.Solution.SolutionRevision != expectedSolutionRevision)
        {
            return SourceContextChanged();
        }

        AutomationDocumentSnapshot parent;
        AutomationDocumentSnapshot[] documents;
        // With a location, the parent is looked up only inside that target container. Ambiguity is
        // checked before FindModule so that several matches give an ambiguity error rather than an
        // arbitrary pick.
        if (requestedLocation != null)
        {
            var target = ResolveCreateSourceTarget(read.Solution, requestedLocation);
            if (target == null)
            {
                return ToolInvalidArguments("Destination location '" + requestedLocation
                        + "' was not found. Use 'activeProject', 'shared', or an existing project name from GetProjectStructure.",
                    "invalid_source_location");
            }
            documents = GetDocumentsInTarget(read.Solution, target.Value.Container).ToArray();
            var matches = documents.Where(d => d.Kind == AutomationSourceKind.Module
                && MatchesDocumentReference(d, documents, requestedParent)).ToArray();
            if (matches.Length > 1)
            {
                return AmbiguousSource(read.Solution, requestedParent, matches);
            }
            parent = FindModule(documents, requestedParent) ?? default!;
            if (parent == null)
            {
                return ToolNotFound("Parent module '" + requestedParent + "' was not found in "
                        + target.Value.Description + ". Use GetProjectStructure to copy its exact qualified name and location. "
                        + "Do not create another source file.",
                    "parent_module_not_found");
            }
        }
        else
        {
            // Without a location, the search covers the conversation scope. No match is not-found,
            // and several matches ask the caller to retry with a location.
            var matches = FindModulesInConversationScope(read.Solution, requestedParent).ToArray();
            if (matches.Length == 0)
            {
                return ToolNotFound("Parent module '" + requestedParent + "' was not found. Use "
                        + "GetProjectStructure to copy its exact qualified name and location. Do not create another "
                        + "source file.",
                    "parent_module_not_found");
            }
            if (matches.Length > 1)
            {
                string choices = string.Join("; ", matches.Select(match => DescribeDocumentPlacement(read.Solution, match)));
                return ToolInvalidArguments(
                    $"Parent module '{requestedParent}' is ambiguous: {choices}. " +
                    "Retry MoveSourceFile once with location set to the intended project or 'shared'.",
                    "ambiguous_parent_module");
            }
            parent = matches[0];
            // These documents come from the parent's scope and are used below to build the
            // qualified name.
            documents = GetDocumentsInDocumentScope(read.Solution, parent).ToArray();
        }

        // A parent without a project id belongs to the solution-wide scope; otherwise the
        // destination is that project, folder and parent.
        var destination = new AutomationSourceContainer(
            parent.ProjectId == null ? AutomationSourceScope.Solution : AutomationSourceScope.Project,
            parent.ProjectId, parent.Folder, parent.Id);
        // The file being moved is excluded, so its own entry never counts as a collision.
        var collisions = FindSourceNameCollisions(read.Solution, read.Document.Name, destination)
            .Where(document => !document.Id.Equals(read.Document.Id, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (collisions.Length > 0)
        {
            return ToolInvalidArguments(
                $"Source '{read.Document.Name}' cannot be moved to {DescribeTargetPlacement(read.Solution, destination)} because the " +
                $"destination compilation scope already contains that name at {string.Join("; ", collisions.Select(
                    document => DescribeDocumentPlacement(read.Solution, document)))}. " +
                "Do not create or rename placeholders; inspect the existing source and choose which real " +
                "declaration should remain.",
                "source_name_collision");
        }

        var moved = await _automation.MoveSourceAsync(
            new SourceMoveParameters(read.Document.Id, parent.Id, expectedSolutionRevision), ct);
        if (!moved.IsSuccess)
        {
            return FromAutomationFailure(moved);
        }

        // The qualified name is built from the pre-move snapshot's documents and printed as parent
        // name, a dot, then the file name.
        string qualified = GetQualifiedDocumentName(parent, documents);
        // The moved document is selected using the id returned by the move result.
        SelectCreatedSourceFile(moved.Result!.Document.Id);
        return ChatToolResult.Succeeded(
            $"Moved source file '{read.Document.Name}' to {DescribeDocumentPlacement(read.Solution, moved.Result.Document)} " +
            $"(qualified type: {qualified}.{read.Document.Name})." + FormatWriteReceipt(string.Empty, moved.Result.Document.Id, moved));
    }
}
