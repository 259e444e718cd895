/*
 * Adds stub implementations for interface members that a selected class does not yet provide, and
 * can first rewrite the class header's Implements clause. Build finds the source and analyses it
 * once for each project that compiles it. For each analysis it walks the class and its ancestors
 * to collect existing members and implemented interfaces, and plans one addition per unmet
 * requirement. The planned stubs are rendered as text and inserted before the closing part of the
 * class. Every analysis is then repeated, and the change is rejected if any error appears that was
 * not already there. Failures return a result with null code and an error message.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class InterfaceMemberGenerationService
{
    /// <summary>
    /// Returns the rewritten code and the number of added members, or a rejection; the source's
    /// Code property is assigned during the run. Cancellation surfaces as an exception from Analyse
    /// and is not caught here, since only InvalidOperationException is handled below.
    /// </summary>
    public static InterfaceGenerationResult Build(EditorCompilationSnapshot snapshot, string sourceId,
        IReadOnlyList<string>? interfaces = null, bool generateMembers = true,
        CancellationToken cancellation = default)
    {
        try
        {
            var solution = snapshot.Solution;
            // Single throws InvalidOperationException when the id matches no source or several,
            // and the catch turns that into a rejection.
            SourceFile source = solution.SharedCode.Concat(solution.Projects.SelectMany(p => p.Sources))
                .Single(s => s.Id == sourceId);
            ParsedSourceFile parsed = new SourceMemberParser().Parse(source.Code);
            if (parsed?.TypeKeyword != "Class")
                return Reject("Select a class to generate interface members.");
            // SetInterfaces only edits the header line, so the class header keeps its line number,
            // which FindClass relies on when it re-lexes source.Code.
            if (interfaces != null) source.Code = SetInterfaces(source.Code, interfaces);
            if (!generateMembers)
                return new InterfaceGenerationResult(source.Code, 0, "");

            // Shared code is analysed against every project, and other code only against the
            // projects that list it. Non-test sources get a debug and a release analysis per
            // project, so a shared file in two projects yields four contexts.
            var contexts = (solution.SharedCode.Contains(source)
                ? solution.Projects.ToArray()
                : solution.Projects.Where(p => p.Sources.Contains(source)).ToArray())
                .SelectMany(project => source.BuildScope == SourceBuildScope.Test
                    ? [Analyse(solution, project, source, cancellation)]
                    : new[] { Analyse(solution, project, source, cancellation), Analyse(solution, project, source, cancellation, true) })
                .ToArray();
            // Additions accumulate across all contexts. A requirement already met by a planned
            // addition is skipped, so a member required in several contexts is added once.
            List<(MemberDescriptor Member, bool IsOverride)> additions = [];
            bool classFound = false;
            foreach (Context context in contexts)
            {
                TypeCheckResult? facts = context.Analysis.TypeCheckResult;
                if (facts == null) return Reject("Fix the source syntax errors before generating interface members.");
                // A context whose compilation lacks the class is skipped; the request is rejected
                // only when no context finds it.
                ClassDeclaration? declaration = FindClass(context.Compilation, facts, source);
                if (declaration == null) continue;
                classFound = true;
                TypeSymbol type = facts.ClassRegistry[facts.ResolvedTypeDeclarations[declaration]];
                // A generic class is viewed as constructed over its own type parameters, so
                // interface members specialised through it mention those parameter names.
                if (declaration.TypeParameters is { Count: > 0 } typeParameters)
                    type = TypeSymbol.Construct(type,
                        typeParameters.Select(parameter => TypeSymbol.TypeParameter(parameter.Name.Lexeme)).ToArray());
                List<(MemberDescriptor Member, bool IsLocal)> members = HierarchyMembers(facts, type).ToList();
                foreach (TypeSymbol contract in RequiredInterfaces(facts, type))
                {
                    if (contract == TypeSymbol.Unknown ||
                        (!facts.InterfaceNames.Contains(contract.Name) && !IsBuiltInInterface(contract.Name)))
                        return Reject($"Interface '{contract}' could not be resolved.");
                    // Shared interface members are not requirements. Passing the programme sources
                    // lets Members copy optional parameter defaults as source text.
                    MemberDescriptor[] required = Members(facts, contract, context.Analysis.Programme?.Sources)
                        .Where(static m => !m.IsShared).ToArray();
                    foreach (MemberDescriptor item in required)
                    {
                        if (UnknownType(item.Type) || item.Parameters.Any(p => UnknownType(p.Type)))
                            return Reject($"The types required by '{item.Name}' could not be resolved.");
                        // Existing abstract, shared or non-public members never satisfy a
                        // requirement.
                        if (members.Any(m => Satisfies(facts, item, m.Member))) continue;
                        // For planned additions Satisfies skips the abstract check.
                        int plannedIndex = additions.FindIndex(entry => Satisfies(facts, item, entry.Member, true));
                        if (plannedIndex >= 0) continue;
                        // A same-slot member that fails Satisfies blocks generation if it is
                        // declared in this class, or if the requirement is a property or event. An
                        // inherited method in the slot is left to be overridden.
                        if (members.Where(m => SameSlot(item, m.Member)).Any(m => m.IsLocal || item.Kind != MemberDescriptorKind.Method))
                            return Reject($"'{item.Name}' conflicts with an existing member. Update that member before generating implementations.");
                        int conflictingAddition = additions.FindIndex(entry => SameSlot(item, entry.Member));
                        // Two interfaces asking for one property of the same type are merged into
                        // a read-write property. For example, with Readonly Property Name As
                        // String planned, a later Property Name As String fails Satisfies against
                        // it, and the entry becomes read-write. Any other clash in one slot is
                        // incompatible.
                        if (conflictingAddition >= 0)
                        {
                            var existing = additions[conflictingAddition];
                            if (item.Kind == MemberDescriptorKind.Property && item.Type.Equals(existing.Member.Type))
                            {
                                additions[conflictingAddition] = (WithType(item, item.Type, isReadonly: false), false);
                                continue;
                            }
                            return Reject($"The interfaces require incompatible declarations of '{item.Name}'.");
                        }
                        // A method is marked Override when an inherited method of the same name
                        // could take the required argument count, as judged by AcceptsArity.
                        bool isOverride = item.Kind == MemberDescriptorKind.Method &&
                            members.Any(m => !m.IsLocal && m.Member.Kind == MemberDescriptorKind.Method &&
                                m.Member.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase) &&
                                AcceptsArity(m.Member, item.Parameters.Count));
                        additions.Add((item, isOverride));
                    }
                }
            }
            if (!classFound) return Reject("The selected class could not be resolved in its project.");
            string result = source.Code;
            if (additions.Count > 0)
            {
                // The file's existing line ending is reused: CRLF if any occurs, otherwise LF.
                string newline = result.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
                // The code is parsed again because SetInterfaces may have changed it after the
                // first parse.
                parsed = new SourceMemberParser().Parse(result);
                string[] lines = result.Split('\n');
                // Splitting on '\n' leaves any '\r' in each line, so the +1 per line gives exact
                // character offsets for both endings. insertAt skips the postamble lines and one
                // more line, and the block goes in at the start of that line. For example, "Class
                // A\nEnd Class" with an empty postamble gives insertAt 1 and offset 8.
                int insertAt = lines.Length - parsed.PostambleLines.Count - 1;
                int offset = lines.Take(insertAt).Sum(line => line.Length + 1);
                // Members are indented four spaces deeper than the type declaration line.
                string indent = new string(parsed.TypeDeclarationLine.TakeWhile(char.IsWhiteSpace).ToArray()) + "    ";
                // The block starts with a newline, leaving a blank line after the preceding
                // content. Members are separated by blank lines, and the block ends with a newline
                // before the line it precedes.
                string block = newline + string.Join(newline + newline, additions.Select(entry =>
                    Render(entry.Member, entry.IsOverride, indent, newline))) + newline;
                result = result.Insert(offset, block);
                source.Code = result;
                foreach (Context context in contexts)
                {
                    // Each context is re-analysed with its own project and release flag against
                    // the updated code.
                    MultiFileCompiler.AnalysisResult updated = Analyse(solution, context.Project, source,
                        cancellation, context.Release).Analysis;
                    // Errors are compared as counts per (File, Message). Pre-existing errors are
                    // tolerated, but any new message, or an extra occurrence of an existing one,
                    // rejects the generation.
                    Dictionary<(string File, string Message), int> baseline = context.Analysis.Errors
                        .GroupBy(static error => (error.File, error.Message))
                        .ToDictionary(static group => group.Key, static group => group.Count());
                    foreach (IGrouping<(string File, string Message), CompilationError> group in
                             updated.Errors.GroupBy(static error => (error.File, error.Message)))
                    {
                        if (!baseline.TryGetValue(group.Key, out int count) || group.Count() > count)
                            return Reject($"Cannot generate interface members: {group.First().Message}");
                    }
                }
            }
            return new InterfaceGenerationResult(result, additions.Count, "");
        }
        catch (InvalidOperationException exception)
        {
            // Lookups that throw InvalidOperationException (Single, First, unresolved Implements
            // tokens, unreadable defaults) become a rejection carrying the exception message.
            return Reject("Cannot generate interface members: " + exception.Message);
        }
    }

    /// <summary>
    /// One analysis of the source within a project. Release records which option set produced it,
    /// so the re-analysis after insertion can repeat it.
    /// </summary>
    private sealed record Context(TelsarenProject Project, CompilationSources Compilation,
        MultiFileCompiler.AnalysisResult Analysis, bool Release);

    /// <summary>
    /// Test sources use test compilation sources, TestBuild options and a test API catalog, and
    /// ignore release. Other sources always use Debug compilation sources, with release choosing
    /// ReleaseBuild or DebugBuild options. Target kind and local OS override the preset in both
    /// cases.
    /// </summary>
    private static Context Analyse(TelsarenSolution solution, TelsarenProject project, SourceFile source,
        CancellationToken cancellation, bool release = false)
    {
        cancellation.ThrowIfCancellationRequested();
        bool test = source.BuildScope == SourceBuildScope.Test;
        CompilationSources compilation = solution.GetCompilationSourcesWithMap(project,
            test ? CompilationTarget.Test : CompilationTarget.Debug);
        CompilationOptions options = (test ? CompilationOptions.TestBuild :
            release ? CompilationOptions.ReleaseBuild : CompilationOptions.DebugBuild) with
        {
            Target = project.Type.ToCompilationTargetKind(),
            TargetOS = BuildTargetInfo.GetLocalTargetOS()
        };
        IBuiltInApiCatalog catalog = test
            ? TestCompilationService.CreateCatalog(solution, project)
            : compilation.BuiltInApiCatalog;
        return new Context(project, compilation, MultiFileCompiler.Analyze(compilation.Sources,
            cancellation, compilation.RawSourceByFile, compilation.NestedSegments, catalog, options,
            null, compilation.EventHandlerSources, compilation.WebLayoutDiagnostics), release);
    }

    /// <summary>
    /// Matches the class by position. The line of the first Class token in the source text is
    /// compared with each class declaration's location, mapped back through nested segments, and
    /// that file's source-map entry must name this source. SingleOrDefault throws if several
    /// declarations match.
    /// </summary>
    private static ClassDeclaration? FindClass(CompilationSources compilation,
        TypeCheckResult facts, SourceFile source)
    {
        int headerLine = new Lexer(source.Code, "interfaces")
            .Tokenize().First(t => t.Type == TokenType.Class).Location.Line;
        return facts.ResolvedTypeDeclarations.Keys
            .OfType<ClassDeclaration>().SingleOrDefault(declaration =>
            {
                (string file, int line) = CompilationSourceMapper.RemapToOriginalSource(
                    declaration.Location.File, declaration.Location.Line, compilation.NestedSegments);
                return compilation.SourceMap.TryGetValue(file, out var info) &&
                    info.SourceId == source.Id && line == headerLine;
            });
    }

    /// <summary>
    /// Walks the class and then each parent, yielding every interface named in their Implements
    /// lists. Each is substituted with the type arguments at that level, so a base class's generic
    /// interface is specialised. visited stops at a repeated name, compared case-insensitively,
    /// which ends parent cycles.
    /// </summary>
    private static IEnumerable<TypeSymbol> RequiredInterfaces(TypeCheckResult facts, TypeSymbol type)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (TypeSymbol? current = type; current != null && visited.Add(current.Name); current = current.Parent)
        {
            ClassDeclaration? declaration = facts.ResolvedTypeDeclarations
                .FirstOrDefault(pair => pair.Key is ClassDeclaration && pair.Value.Equals(current.Name,
                    StringComparison.OrdinalIgnoreCase)).Key as ClassDeclaration;
            var substitutions = GenericTypeSpecializer.CreateSubstitutions(current,
                facts.GenericTypeDefinitions, null, _ => true);
            foreach (Token token in declaration?.Interfaces ?? [])
            {
                if (!facts.ResolvedTypeTokens.TryGetValue(token, out TypeSymbol? interfaceType))
                    throw new InvalidOperationException($"Interface '{token.Lexeme}' could not be resolved.");
                yield return GenericTypeSpecializer.SubstituteType(interfaceType, substitutions);
            }
        }
    }

    /// <summary>
    /// Yields the type's own members flagged local, then every ancestor's members flagged not
    /// local, with the same cycle guard as RequiredInterfaces.
    /// </summary>
    private static IEnumerable<(MemberDescriptor Member, bool IsLocal)> HierarchyMembers(
        TypeCheckResult facts, TypeSymbol type)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool isLocal = true;
        for (TypeSymbol? current = type; current != null && visited.Add(current.Name); current = current.Parent)
        {
            foreach (MemberDescriptor member in Members(facts, current))
                yield return (member, isLocal);
            isLocal = false;
        }
    }

    /// <summary>
    /// Collects declared method overloads, properties and events by type name, plus built-in
    /// catalog members, each specialised to the type's arguments. When sources are given, members
    /// with optional parameters get their declared default expressions as source text. These are
    /// found through the callable whose descriptor is the template, or, for an interface event,
    /// through the interface's event declaration of that name.
    /// </summary>
    private static IEnumerable<MemberDescriptor> Members(TypeCheckResult facts, TypeSymbol type,
        IReadOnlyList<CheckedSource>? sources = null)
    {
        List<MemberDescriptor> members = [];
        if (facts.ClassMethodSignatures.TryGetValue(type.Name, out var methods))
            members.AddRange(methods.Values.SelectMany(overloads => overloads));
        if (facts.ClassPropertyDescriptors.TryGetValue(type.Name, out var properties))
            members.AddRange(properties.Values);
        if (facts.ClassEvents.TryGetValue(type.Name, out var events))
            members.AddRange(events.Values);
        members.AddRange(facts.BuiltInApiCatalog.GetMembers(type.Name));
        foreach (MemberDescriptor template in members)
        {
            MemberDescriptor member = GenericTypeSpecializer.SpecializeMember(type, template,
                facts.GenericTypeDefinitions, _ => true);
            if (sources != null && template.Parameters.Any(parameter => parameter.IsOptional))
            {
                Statement? callable = facts.ResolvedCallableDeclarations
                    .FirstOrDefault(pair => pair.Value.Descriptor == template).Key;
                IReadOnlyList<Parameter>? parameters = callable switch
                {
                    SubDeclaration sub => sub.Parameters,
                    FunctionDeclaration function => function.Parameters,
                    _ => facts.ResolvedTypeDeclarations.FirstOrDefault(pair =>
                        pair.Value == type.Name && pair.Key is InterfaceDeclaration).Key is InterfaceDeclaration iface
                        ? iface.Methods.OfType<EventDeclaration>().FirstOrDefault(evt =>
                            evt.Name.Lexeme.Equals(template.Name, StringComparison.OrdinalIgnoreCase))?.Parameters
                        : null
                };
                // Declaration parameters are read by the descriptor's index, so their order is
                // taken as matching. Where no declaration or no default is found, the descriptor's
                // own default stays.
                member = WithType(member, member.Type, parameters: member.Parameters.Select((parameter, index) =>
                    new ParameterDescriptor
                    {
                        Name = parameter.Name,
                        Type = parameter.Type,
                        IsOptional = parameter.IsOptional,
                        IsByRef = parameter.IsByRef,
                        IsParamArray = parameter.IsParamArray,
                        IsArray = parameter.IsArray,
                        IsAssigns = parameter.IsAssigns,
                        DefaultValue = parameters?[index].DefaultValue is { } defaultValue
                            ? SourceText(defaultValue, sources)
                            : parameter.DefaultValue
                    }).ToArray());
            }

            yield return member;
        }
    }

    /// <summary>
    /// Returns an expression's exact text from the compiled text of the single checked source whose
    /// file matches its location, compared case-insensitively. A span without offsets throws, which
    /// Build reports as a rejection.
    /// </summary>
    private static string SourceText(Expression expression, IReadOnlyList<CheckedSource> sources)
    {
        string text = sources.Single(s => s.File.Equals(expression.Location.File,
            StringComparison.OrdinalIgnoreCase)).CompiledText;
        SourceSpan span = expression.Span;
        if (!span.HasOffsets) throw new InvalidOperationException("An optional parameter's default could not be read.");
        return text[span.StartOffset..span.EndOffset];
    }

    /// <summary>
    /// Copies a descriptor, replacing its type and optionally its readonly flag and parameter list;
    /// each other listed field is carried over.
    /// </summary>
    private static MemberDescriptor WithType(MemberDescriptor member, TypeSymbol type,
        bool? isReadonly = null, IReadOnlyList<ParameterDescriptor>? parameters = null) => new()
    {
        Name = member.Name, Kind = member.Kind, Type = type,
        Parameters = parameters ?? member.Parameters, Access = member.Access,
        IsShared = member.IsShared, IsAbstract = member.IsAbstract,
        IsReadonly = isReadonly ?? member.IsReadonly, IsAsync = member.IsAsync,
        TypeParameters = member.TypeParameters
    };

    /// <summary>
    /// Recurses into type arguments, so a constructed type with an unknown argument at any depth
    /// counts as unknown.
    /// </summary>
    private static bool UnknownType(TypeSymbol type) =>
        type == TypeSymbol.Unknown || (type.TypeArguments?.Any(UnknownType) ?? false);

    /// <summary>
    /// These four names are accepted as interfaces without appearing among the declared interface
    /// names.
    /// </summary>
    private static bool IsBuiltInInterface(string name) =>
        name.Equals("Comparable", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Iterable", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Iterator", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Database", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides whether two members compete for one declaration. The same name, compared
    /// case-insensitively, is enough unless both are methods. Methods also need equal
    /// type-parameter counts and pairwise equal parameter types, so overloads get separate slots.
    /// Return types are not compared.
    /// </summary>
    private static bool SameSlot(MemberDescriptor required, MemberDescriptor member) =>
        required.Name.Equals(member.Name, StringComparison.OrdinalIgnoreCase) &&
        (required.Kind != MemberDescriptorKind.Method || member.Kind != MemberDescriptorKind.Method ||
         required.TypeParameters.Count == member.TypeParameters.Count &&
         required.Parameters.Count == member.Parameters.Count &&
         required.Parameters.Zip(member.Parameters).All(pair => pair.First.Type.Equals(pair.Second.Type)));

    /// <summary>
    /// For example, (a, Optional b, ParamArray c) needs at least one argument and accepts any
    /// number above that, while (a, Optional b) accepts one or two.
    /// </summary>
    private static bool AcceptsArity(MemberDescriptor member, int count)
    {
        int required = member.Parameters.Count(p => !p.IsOptional && !p.IsParamArray);
        return count >= required && (member.Parameters.Any(p => p.IsParamArray) ||
            count <= member.Parameters.Count);
    }

    /// <summary>
    /// A member stands in for a requirement only if it is public, non-shared, of the same kind and
    /// name, and non-abstract unless generated is set. Properties match on equal type, and a
    /// read-write requirement needs a read-write member. Methods and events then match parameter by
    /// parameter, and events also need an exact parameter count.
    /// </summary>
    private static bool Satisfies(TypeCheckResult facts, MemberDescriptor required,
        MemberDescriptor member, bool generated = false)
    {
        if (!required.Name.Equals(member.Name, StringComparison.OrdinalIgnoreCase) ||
            required.Kind != member.Kind || member.IsShared || (!generated && member.IsAbstract) ||
            member.Access != AccessModifier.Public)
            return false;
        if (required.Kind == MemberDescriptorKind.Property)
            return required.Type.Equals(member.Type) && (required.IsReadonly || !member.IsReadonly);
        if (required.TypeParameters.Count != member.TypeParameters.Count ||
            !AcceptsArity(member, required.Parameters.Count)) return false;
        if (required.Kind == MemberDescriptorKind.Event &&
            required.Parameters.Count != member.Parameters.Count) return false;
        if (required.Parameters.Any(p => p.IsParamArray) && !member.Parameters.Any(p => p.IsParamArray)) return false;
        for (int i = 0; i < required.Parameters.Count; i++)
        {
            ParameterDescriptor expected = required.Parameters[i];
            // Required parameters beyond the member's list are compared with its last parameter,
            // the ParamArray. Arity has already ensured the member has parameters whenever this
            // loop runs.
            ParameterDescriptor actual = member.Parameters[Math.Min(i, member.Parameters.Count - 1)];
            if (!expected.Type.Equals(actual.Type) || expected.IsByRef != actual.IsByRef ||
                expected.IsAssigns != actual.IsAssigns) return false;
        }
        if (!required.Type.Equals(member.Type))
        {
            // An Async member satisfies a requirement returning Void whatever its own return type.
            if (required.Type != TypeSymbol.Void || !member.IsAsync)
            {
                // Otherwise the member's type must be assignable to the required type. Failing
                // that, it must implement it through its class hierarchy, matched by name alone
                // when the requirement is not parameterised, or list it in the built-in catalog.
                if (!member.Type.IsAssignableTo(required.Type) &&
                    !RequiredInterfaces(facts, member.Type).Any(contract =>
                        contract.Equals(required.Type) ||
                        (!required.Type.IsParameterized &&
                         contract.Name.Equals(required.Type.Name, StringComparison.OrdinalIgnoreCase))) &&
                    !facts.BuiltInApiCatalog.GetInterfaces(member.Type.Name).Contains(required.Type.Name))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every stub body throws RuntimeException naming the member. For example, a void method Save
    /// with x As Integer and a four-space indent gives "    Sub Save(x As Integer)", the throw line
    /// and "    End Sub". Events get only a declaration line, and properties a Get block plus a Set
    /// block unless readonly.
    /// </summary>
    private static string Render(MemberDescriptor member, bool isOverride, string indent, string newline)
    {
        string body = $"Throw New RuntimeException(\"Not implemented: {member.Name}\")";
        // Modifiers appear in the order Optional, ByRef, ParamArray, Assigns. A default is emitted
        // only for an optional parameter that has one.
        string parameters = string.Join(", ", member.Parameters.Select(parameter =>
            (parameter.IsOptional ? "Optional " : "") + (parameter.IsByRef ? "ByRef " : "") +
            (parameter.IsParamArray ? "ParamArray " : "") + (parameter.IsAssigns ? "Assigns " : "") +
            parameter.Name + " As " + parameter.Type +
            (parameter.IsOptional && parameter.DefaultValue != null ? " = " + parameter.DefaultValue : "")));
        if (member.Kind == MemberDescriptorKind.Event)
            return $"{indent}Event {member.Name}({parameters})" +
                (member.Type == TypeSymbol.Void ? "" : $" As {member.Type}");
        if (member.Kind == MemberDescriptorKind.Property)
        {
            var lines = new List<string>
            {
                $"{indent}{(member.IsReadonly ? "Readonly " : "")}Property {member.Name} As {member.Type}",
                indent + "    Get", indent + "        " + body, indent + "    End Get"
            };
            if (!member.IsReadonly) lines.AddRange([indent + "    Set", indent + "        " + body, indent + "    End Set"]);
            lines.Add(indent + "End Property");
            return string.Join(newline, lines);
        }
        // Void maps to Sub, and any other type to Function with an As clause; Override is prefixed
        // when Build marked the method so.
        string keyword = member.Type == TypeSymbol.Void ? "Sub" : "Function";
        string typeParameters = member.TypeParameters.Count > 0
            ? $"(Of {string.Join(", ", member.TypeParameters.Select(parameter => parameter.Name.Lexeme))})" : "";
        return $"{indent}{(isOverride ? "Override " : "")}{keyword} {member.Name}{typeParameters}({parameters})" +
            $"{(keyword == "Function" ? $" As {member.Type}" : "")}{newline}{indent}    {body}{newline}{indent}End {keyword}";
    }

    /// <summary>
    /// Rewrites the first class header so it implements exactly the given names. Everything from
    /// the Implements keyword, or from the header's end when there is none, through the last header
    /// token is replaced. For example, "Class Foo Implements A" with B and C becomes "Class Foo
    /// Implements B, C". An empty list removes the clause.
    /// </summary>
    private static string SetInterfaces(string code, IReadOnlyList<string> interfaces)
    {
        var lexer = new Lexer(code, "interfaces");
        List<Token> tokens = lexer.Tokenize();
        Token declaration = tokens.First(t => t.Type == TokenType.Class);
        Token[] headerTokens = tokens.Where(t => t.Location.Line == declaration.Location.Line &&
            t.Type is not TokenType.Eof and not TokenType.Newline).ToArray();
        Token implements = headerTokens.FirstOrDefault(t => t.Type == TokenType.Implements);
        // A Length of zero is taken to mean the header has no Implements token, so new text is
        // appended at the header's end.
        int offset = implements.Length > 0 ? implements.StartOffset
            : headerTokens[^1].EndOffset;
        int removeEnd = headerTokens[^1].EndOffset;
        // A leading space is added only when appending, since replacing keeps the space that
        // preceded the old keyword.
        string replacement = interfaces.Count == 0 ? ""
            : (implements.Length > 0 ? "" : " ") + "Implements " + string.Join(", ", interfaces);
        return code[..offset] + replacement + code[removeEnd..];
    }

    /// <summary>
    /// Rejections carry null code and zero additions.
    /// </summary>
    private static InterfaceGenerationResult Reject(string error) => new(null, 0, error);
}
