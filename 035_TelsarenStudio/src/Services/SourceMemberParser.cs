/*
 * Splits a type's source text into lines, takes the first non-comment type declaration and the
 * last matching End line, and keeps everything outside them as preamble and postamble. ReadMembers
 * walks the lines between them and gathers "##" description runs and a Deprecated annotation as
 * pending lines until a member declaration claims them. ReadMember and ReadProperty turn
 * declarations into member objects with 1-based opener, body and closer lines. Lines no member
 * claims become orphan lines. Reassemble sorts orphans and members by those recorded line numbers
 * and rebuilds the text from the member objects, so edits to descriptions, deprecations and bodies
 * land in place. The static helpers let callers inspect or build a declaration line and check a
 * parameter list with the compiler's Lexer and Parser.
 */
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Splits the source of one type (Class, Module, Interface or Enum) into its declaration line and
/// members, keeping every other line, so that <see cref="Reassemble"/> writes the same text back
/// with the members' edits applied. Line numbers are 1-based, as the compiler reports them.
/// </summary>
public sealed partial class SourceMemberParser
{
    /// <summary>
    /// Shared by the declaration patterns: any number of these words in any order, each followed by
    /// whitespace, as in "Public Shared ".
    /// </summary>
    private const string Modifier = @"(?:Public|Private|Protected|Shared|Abstract|Override|Readonly|Async)";

    /// <summary>
    /// The rest group takes everything after the name, such as "(Of T) Inherits Base # note", for
    /// ReadTypeClauses to split. Matching ignores case, so "class" matches and is capitalised
    /// later.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<mods>(?:" + Modifier + @"\s+)*)(?<kw>Class|Module|Interface|Enum)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TypeDeclarationRegex();

    /// <summary>
    /// The \b after the keyword keeps an identifier such as "Subtotal" from matching as Sub. Nested
    /// Enum, Class, Module and Interface are listed so ReadMember can recognise them.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<mods>(?:" + Modifier + @"\s+)*)(?<kw>Sub|Function|Constructor|Destructor|Event|Property|Const|Enum|Class|Module|Interface)\b(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MemberDeclarationRegex();

    /// <summary>
    /// Matches lines that begin with Readonly before Property. ReadMember uses it as a fallback,
    /// and the event boundary scan uses it as a declaration test.
    /// </summary>
    [GeneratedRegex(@"^\s*Readonly\s+(?<mods>(?:" + Modifier + @"\s+)*)Property\b(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReadonlyFirstPropertyRegex();

    /// <summary>
    /// Accepts a bare Deprecated, or Deprecated followed by one quoted message in which a doubled
    /// quote stands for one quote. Nothing else may follow on the line, not even a comment.
    /// </summary>
    [GeneratedRegex(@"^\s*Deprecated(?:\s+""(?<msg>(?:[^""]|"""")*)"")?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeprecationRegex();

    /// <summary>
    /// A description line starts with exactly two '#'. The lookahead rejects "###", so a three-hash
    /// line is not read as a description.
    /// </summary>
    [GeneratedRegex(@"^\s*##(?!#)")]
    private static partial Regex DescriptionRegex();

    /// <summary>
    /// Returns null when the text declares no type, or when the type's End line is missing.
    /// </summary>
    public ParsedSourceFile? Parse(string code)
    {
        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF input. Reassemble joins
        // with '\n', so CRLF input comes back as LF. Null code gives a single empty line, finds no
        // declaration and returns null.
        var lines = (code ?? "").Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        int declarationIndex = -1;
        Match declaration = Match.Empty;
        // Comment lines are skipped, so a commented-out declaration above the real one is not
        // taken.
        for (int i = 0; i < lines.Count; i++)
        {
            if (IsComment(lines[i])) continue;
            declaration = TypeDeclarationRegex().Match(lines[i]);
            if (declaration.Success)
            {
                declarationIndex = i;
                break;
            }
        }
        if (declarationIndex < 0) return null;

        // The capitalised keyword is compared by exact equality with "Enum" and "Interface" below,
        // so "enum" must become "Enum" first.
        string keyword = Capitalise(declaration.Groups["kw"].Value);
        int closerIndex = -1;
        // The search runs backward from the last line, so the outermost End closes the type. For
        // example, in a Class holding a nested Class, the nested "End Class" comes earlier and is
        // passed over.
        for (int i = lines.Count - 1; i > declarationIndex; i--)
        {
            if (IsEndOf(lines[i], keyword))
            {
                closerIndex = i;
                break;
            }
        }
        if (closerIndex < 0) return null;

        var parsed = new ParsedSourceFile
        {
            TypeKeyword = keyword,
            TypeName = declaration.Groups["name"].Value,
            TypeDeclarationLine = lines[declarationIndex],
            TypeCloserLine = lines[closerIndex],
        };
        // Type parameters and Inherits and Implements clauses come only from the declaration line
        // itself.
        ReadTypeClauses(declaration.Groups["rest"].Value, parsed);

        // A Deprecated annotation straight above the declaration belongs to the type; any other
        // line before it stays in the preamble.
        int preambleEnd = declarationIndex;
        if (declarationIndex > 0 && DeprecationRegex().Match(lines[declarationIndex - 1]) is { Success: true } typeDeprecation)
        {
            parsed.IsDeprecated = true;
            parsed.DeprecationMessage = ReadDeprecationMessage(typeDeprecation);
            preambleEnd--;
        }
        // preambleEnd stops before a type-level Deprecated line, because Reassemble writes that
        // line again from IsDeprecated. Keeping it here as well would write it twice.
        parsed.PreambleLines.AddRange(lines.Take(preambleEnd));
        parsed.PostambleLines.AddRange(lines.Skip(closerIndex + 1));

        // An Enum body is not split into members. Each inner line becomes an orphan with its
        // 1-based number, so Reassemble writes them back unchanged and in order.
        if (keyword == "Enum")
        {
            for (int i = declarationIndex + 1; i < closerIndex; i++)
                parsed.OrphanLines.Add(new OrphanLine { SourceLineNumber = i + 1, Text = lines[i] });
            return parsed;
        }

        // In an Interface, members are read as signatures only, so no End line is searched for
        // them.
        ReadMembers(lines, declarationIndex + 1, closerIndex, keyword == "Interface", parsed);
        return parsed;
    }

    /// <summary>
    /// Writes the file back: preamble, the type's Deprecated line and declaration, then members and
    /// other lines in their source order (members added without a line go last), the closer and
    /// the postamble.
    /// </summary>
    public string Reassemble(ParsedSourceFile parsed)
    {
        // The type's Deprecated line is rebuilt with the declaration's own indentation.
        var output = new List<string>(parsed.PreambleLines);
        if (parsed.IsDeprecated)
            output.Add(Leading(parsed.TypeDeclarationLine) + FormatDeprecation(parsed.DeprecationMessage));
        output.Add(parsed.TypeDeclarationLine);

        // Line is the original 1-based start line and decides position. Order is the insertion
        // count and breaks ties, so an orphan and a member with the same Line keep orphans first.
        var items = new List<(int Line, int Order, IEnumerable<string> Text)>();
        int order = 0;
        foreach (var orphan in parsed.OrphanLines)
            items.Add((orphan.SourceLineNumber, order++, [orphan.Text]));
        // MemberStartLine returns int.MaxValue for a member that has no source line, so added
        // members sort after all others.
        foreach (var member in parsed.Members)
            items.Add((MemberStartLine(member), order++, MemberLines(member)));
        foreach (var item in items.OrderBy(item => item.Line).ThenBy(item => item.Order))
            output.AddRange(item.Text);

        output.Add(parsed.TypeCloserLine);
        output.AddRange(parsed.PostambleLines);
        // No newline is appended. Source that ended in '\n' left an empty last line in the
        // postamble, and that reproduces the final newline.
        return string.Join("\n", output);
    }

    /// <summary>
    /// True only when the line parses as a type declaration whose modifiers include Abstract as a
    /// whole word, in any case.
    /// </summary>
    public static bool IsTypeAbstract(string typeDeclarationLine)
    {
        var match = TypeDeclarationRegex().Match(typeDeclarationLine ?? "");
        return match.Success && HasModifier(match.Groups["mods"].Value, "Abstract");
    }

    /// <summary>Public, Protected or Private; a declaration without a scope word is Public.</summary>
    public static string ExtractTypeScope(string typeDeclarationLine)
    {
        // If the line does not parse, the modifiers are empty and the result is Public. Private is
        // tested before Protected, so a line carrying both gives Private.
        var match = TypeDeclarationRegex().Match(typeDeclarationLine ?? "");
        var modifiers = match.Success ? match.Groups["mods"].Value : "";
        if (HasModifier(modifiers, "Private")) return "Private";
        if (HasModifier(modifiers, "Protected")) return "Protected";
        return "Public";
    }

    /// <summary>
    /// "(Of T, U)", "Of T,U" and "T ,U" all become "T, U": the list as it stands inside "(Of …)".
    /// </summary>
    public static string NormaliseTypeParameters(string text)
    {
        // Trace: "(Of T ,U)" loses its parentheses to give "Of T ,U", then loses "Of " to give "T
        // ,U", then splits to "T" and "U", which join as "T, U". "Of" is only removed when a space
        // follows it.
        var value = (text ?? "").Trim();
        if (value.StartsWith('(') && value.EndsWith(')'))
            value = value[1..^1].Trim();
        if (value.StartsWith("Of ", StringComparison.OrdinalIgnoreCase))
            value = value[3..].Trim();
        // Whitespace inside each part collapses to single spaces and empty parts are dropped, so
        // "T,,U" also gives "T, U".
        return string.Join(", ", SplitParameters(value).Select(part => Regex.Replace(part.Trim(), @"\s+", " ")).Where(part => part.Length > 0));
    }

    /// <summary>
    /// Builds the parts in a fixed order with no indentation, annotation or comment. For example,
    /// ("Public", true, "Class", "Shape", "T", "Base", null) gives "Public Abstract Class Shape(Of
    /// T) Inherits Base". typeParameters is trimmed but not normalised.
    /// </summary>
    public static string BuildTypeDeclarationLine(
        string scope,
        bool isAbstract,
        string typeKeyword,
        string typeName,
        string typeParameters,
        string? inheritsClause,
        string? implementsClause)
    {
        var line = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(scope)) line.Append(scope.Trim()).Append(' ');
        if (isAbstract) line.Append("Abstract ");
        line.Append(typeKeyword).Append(' ').Append(typeName);
        if (!string.IsNullOrWhiteSpace(typeParameters)) line.Append("(Of ").Append(typeParameters.Trim()).Append(')');
        if (!string.IsNullOrWhiteSpace(inheritsClause)) line.Append(" Inherits ").Append(inheritsClause.Trim());
        if (!string.IsNullOrWhiteSpace(implementsClause)) line.Append(" Implements ").Append(implementsClause.Trim());
        return line.ToString();
    }

    /// <summary>
    /// Splits on the commas that stand outside parentheses and string literals, so "a As
    /// Integer = Max(1, 2), b As String" gives two parts.
    /// </summary>
    public static List<string> SplitParameters(string text)
    {
        var parts = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return parts;
        // depth counts parentheses, brackets and braces together. Every quote toggles inString, so
        // a doubled quote inside a literal toggles twice and the state stays right.
        int depth = 0, start = 0;
        bool inString = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') inString = !inString;
            else if (inString) continue;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 0)
            {
                parts.Add(text[start..i].Trim());
                start = i + 1;
            }
        }
        // The last part is always added, so "a," gives "a" and an empty string; callers drop empty
        // parts. Blank input returns an empty list before the loop.
        parts.Add(text[start..].Trim());
        return parts;
    }

    /// <summary>
    /// True when the text, put between the parentheses of a Sub declaration, does not parse.
    /// </summary>
    public static bool HasParameterSyntaxError(string parametersText)
    {
        if (string.IsNullOrWhiteSpace(parametersText)) return false;
        // The text is placed inside a one-line Sub header, so a line break can never belong to a
        // valid parameter list.
        if (parametersText.Contains('\n') || parametersText.Contains('\r')) return true;
        // The text is wrapped in a complete Sub with its End Sub so the parser sees a whole
        // declaration. "<parameters>" is the source name given to the Lexer.
        var lexer = new Lexer($"Sub ParameterCheck({parametersText})\nEnd Sub\n", "<parameters>");
        var tokens = lexer.Tokenize();
        // Lexer errors return early, before parsing begins.
        if (lexer.HasErrors) return true;
        var parser = new Parser(tokens);
        parser.Parse();
        return parser.HasErrors;
    }

    /// <summary>
    /// Reads lines from start up to but not including end, which is the type's closer index.
    /// pending holds the indices of description and Deprecated lines that no member has claimed
    /// yet.
    /// </summary>
    private void ReadMembers(List<string> lines, int start, int end, bool signaturesOnly, ParsedSourceFile parsed)
    {
        var pending = new List<int>();
        int descriptionStart = -1, descriptionEnd = -1;
        Match? deprecation = null;

        // Releases the unclaimed annotation lines as orphans and resets the description and
        // deprecation state.
        void FlushPending()
        {
            foreach (int index in pending)
                parsed.OrphanLines.Add(new OrphanLine { SourceLineNumber = index + 1, Text = lines[index] });
            pending.Clear();
            descriptionStart = descriptionEnd = -1;
            deprecation = null;
        }

        for (int i = start; i < end; i++)
        {
            string line = lines[i];
            // A description is accepted only while no Deprecated is pending. A "##" after a
            // Deprecated falls through to ReadMember, which returns null, so both become orphans.
            // The accepted order is description, then Deprecated, then the declaration.
            if (DescriptionRegex().IsMatch(line) && deprecation is null)
            {
                // A blank line or other text between two comment runs starts a new description.
                if (descriptionEnd >= 0 && descriptionEnd != i - 1) FlushPending();
                // The description run keeps its first and last index. These become the member's
                // DescriptionStartLine and DescriptionEndLine.
                if (descriptionStart < 0) descriptionStart = i;
                descriptionEnd = i;
                pending.Add(i);
                continue;
            }
            // A second Deprecated while one is pending also falls through and is treated as a
            // non-member line.
            if (DeprecationRegex().Match(line) is { Success: true } annotation && deprecation is null)
            {
                // A description keeps its Deprecated only when the two are adjacent. If another
                // line stands between them, the description is released first.
                if (descriptionEnd >= 0 && descriptionEnd != i - 1) FlushPending();
                deprecation = annotation;
                pending.Add(i);
                continue;
            }

            // lastIndex is the index of the member's last line, such as its End line. The loop
            // resumes just after it.
            var member = ReadMember(lines, i, end, signaturesOnly, out int lastIndex);
            if (member is null)
            {
                // Any non-member line, a blank one included, detaches pending annotations. So
                // "##", then a blank line, then a Sub leaves the "##" line as an orphan.
                FlushPending();
                parsed.OrphanLines.Add(new OrphanLine { SourceLineNumber = i + 1, Text = line });
                continue;
            }

            // Each "##" line loses its marker and one space, and the lines join with '\n'. The
            // 1-based start line lets MemberStartLine sort the member by its description.
            if (descriptionStart >= 0)
            {
                member.Description = string.Join("\n", Enumerable.Range(descriptionStart, descriptionEnd - descriptionStart + 1)
                    .Select(index => ReadDescriptionLine(lines[index])));
                member.DescriptionStartLine = descriptionStart + 1;
                member.DescriptionEndLine = descriptionEnd + 1;
            }
            if (deprecation is not null)
            {
                member.IsDeprecated = true;
                member.DeprecationMessage = ReadDeprecationMessage(deprecation);
            }
            // The annotation lines now belong to the member, and MemberLines writes them again.
            // Listing them as orphans too would duplicate them.
            pending.Clear();
            descriptionStart = descriptionEnd = -1;
            deprecation = null;
            parsed.Members.Add(member);
            // The for loop's increment moves i to the line after the member.
            i = lastIndex;
        }
        // Annotations left just above the type's closer have no member, so they become orphans.
        FlushPending();
    }

    /// <summary>
    /// Reads the member declared on line <paramref name="index"/>, or returns null when the line
    /// declares none (or a nested type, whose lines stay as they are).
    /// </summary>
    private static MemberInfo? ReadMember(List<string> lines, int index, int end, bool signaturesOnly, out int lastIndex)
    {
        // lastIndex defaults to the declaration line, so a null or single-line result moves the
        // caller on by exactly one line.
        lastIndex = index;
        string line = lines[index];
        var match = MemberDeclarationRegex().Match(line);
        string modifiers;
        string keyword;
        string rest;
        if (match.Success)
        {
            modifiers = match.Groups["mods"].Value;
            keyword = Capitalise(match.Groups["kw"].Value);
            rest = match.Groups["rest"].Value;
        }
        else if (ReadonlyFirstPropertyRegex().Match(line) is { Success: true } readonlyProperty)
        {
            // Readonly is put back in front of the modifiers so that ReadProperty's HasModifier
            // check sees it.
            modifiers = "Readonly " + readonlyProperty.Groups["mods"].Value;
            keyword = "Property";
            rest = readonlyProperty.Groups["rest"].Value;
        }
        else
        {
            return null;
        }

        // A nested type gives no member, so the caller keeps its declaration line as an orphan.
        // lastIndex points at the nested End line when one is found before end.
        if (keyword is "Class" or "Module" or "Interface")
        {
            int nestedEnd = FindEnd(lines, index + 1, end, keyword);
            lastIndex = nestedEnd < 0 ? index : nestedEnd;
            return null;
        }

        // access holds all the modifier words as written, for example "Public Shared", not only a
        // scope.
        string access = modifiers.Trim();
        switch (keyword)
        {
            case "Const":
            {
                // Name, then an optional "As type" that stops at '=', then an optional value that
                // runs to the end of the line.
                var constant = Regex.Match(rest, @"^\s+(?<name>[A-Za-z_]\w*)\s*(?:As\s+(?<type>[^=]+?))?\s*(?:=\s*(?<value>.*))?$", RegexOptions.IgnoreCase);
                if (!constant.Success) return null;
                // A constant is one line, so its opener and closer line numbers are the same.
                return new ConstantMemberInfo
                {
                    Kind = MemberKind.Constant,
                    Name = constant.Groups["name"].Value,
                    TypeName = constant.Groups["type"].Value.Trim(),
                    Value = constant.Groups["value"].Value.Trim(),
                    OpenerText = line,
                    AccessModifier = access,
                    OpenerLine = index + 1,
                    CloserLine = index + 1,
                };
            }
            case "Property":
                return ReadProperty(lines, index, end, modifiers, rest, signaturesOnly, out lastIndex);
            case "Enum":
            {
                var name = Regex.Match(rest, @"^\s+(?<name>[A-Za-z_]\w*)");
                // The nested Enum's End is searched only inside the enclosing type's range.
                int closer = FindEnd(lines, index + 1, end, "Enum");
                if (!name.Success || closer < 0) return null;
                var enumeration = new EnumMemberInfo
                {
                    Kind = MemberKind.Enumeration,
                    Name = name.Groups["name"].Value,
                    AccessModifier = access,
                };
                SetBlock(enumeration, lines, index, closer);
                // Each value line yields a name and an optional value that stops at '#'. "Red = 2
                // # primary" gives Red with "2". Blank and comment-only lines do not match and are
                // skipped. An empty value after "=" gives null.
                foreach (var valueLine in lines.Skip(index + 1).Take(closer - index - 1))
                {
                    var value = Regex.Match(valueLine, @"^\s*(?<name>[A-Za-z_]\w*)\s*(?:=\s*(?<value>[^#]*?))?\s*(?:#.*)?$");
                    if (value.Success)
                        enumeration.Values.Add(new EnumValueInfo
                        {
                            Name = value.Groups["name"].Value,
                            ExplicitValue = value.Groups["value"].Success && value.Groups["value"].Value.Length > 0 ? value.Groups["value"].Value : null,
                        });
                }
                // The whole nested Enum block is consumed here, so the caller resumes after its
                // End Enum.
                lastIndex = closer;
                return enumeration;
            }
        }

        // Sub, Function, Constructor, Destructor and Event.
        var method = new MethodMemberInfo
        {
            Kind = keyword switch
            {
                "Sub" => MemberKind.Sub,
                "Function" => MemberKind.Function,
                "Constructor" => MemberKind.Constructor,
                "Destructor" => MemberKind.Destructor,
                _ => MemberKind.Event,
            },
            AccessModifier = access,
            IsAbstract = HasModifier(modifiers, "Abstract"),
            IsAsync = HasModifier(modifiers, "Async"),
        };
        // Constructors and Destructors carry no name after the keyword. A signature that cannot be
        // read makes the line an orphan.
        if (!ReadSignature(rest, keyword is "Constructor" or "Destructor", method)) return null;
        // Constructor and Destructor members take the keyword itself as their name.
        if (keyword is "Constructor" or "Destructor") method.Name = keyword;

        int closerIndex = -1;
        // Abstract members and interface signatures have no body, so no End line is searched for
        // them.
        if (!signaturesOnly && !method.IsAbstract)
        {
            // An event declaration has no body, so the search for End Event stops at the next
            // declaration indented no deeper than this one, rather than reaching a later
            // handler's End line.
            int searchEnd = end;
            if (keyword == "Event")
            {
                // indent is the count of leading whitespace characters. An Event at four spaces
                // stops its search at the next declaration with four spaces or fewer.
                int indent = Leading(line).Length;
                for (int next = index + 1; next < end && searchEnd == end; next++)
                {
                    if (Leading(lines[next]).Length <= indent
                        && (MemberDeclarationRegex().IsMatch(lines[next]) || ReadonlyFirstPropertyRegex().IsMatch(lines[next])))
                        searchEnd = next;
                }
            }
            // FindEnd takes the first matching End line, so a block of one kind must not contain
            // another block of the same kind.
            closerIndex = FindEnd(lines, index + 1, searchEnd, keyword);
            // An event without a body is a declaration; other members need their End line.
            if (closerIndex < 0 && keyword != "Event") return null;
        }
        // A member without a closer is written as its opener line alone, and its opener and closer
        // line numbers are the same.
        if (closerIndex < 0)
        {
            method.OpenerText = line;
            method.OpenerLine = method.CloserLine = index + 1;
            return method;
        }
        // The member spans from opener to closer. The caller skips to the closer.
        SetBlock(method, lines, index, closerIndex);
        lastIndex = closerIndex;
        return method;
    }

    private static MemberInfo? ReadProperty(List<string> lines, int index, int end, string modifiers, string rest, bool signaturesOnly, out int lastIndex)
    {
        lastIndex = index;
        // Name, an optional "()" array marker, an optional "As type" that stops at '=', and an
        // optional default value that runs to the end of the line.
        var declaration = Regex.Match(rest, @"^\s+(?<name>[A-Za-z_]\w*)\s*(?<array>\(\s*\))?\s*(?:As\s+(?<type>[^=]+?))?\s*(?:=\s*(?<value>.*))?$", RegexOptions.IgnoreCase);
        if (!declaration.Success) return null;
        string name = declaration.Groups["name"].Value;
        string typeName = declaration.Groups["type"].Value.Trim();
        bool isArray = declaration.Groups["array"].Success;
        bool isReadonly = HasModifier(modifiers, "Readonly");
        string access = modifiers.Trim();

        // A property whose next non-blank line is Get is computed and runs to End Property.
        int next = index + 1;
        while (next < end && string.IsNullOrWhiteSpace(lines[next])) next++;
        // Declaring a default value, or reading signatures only, always makes the property stored.
        // Blank lines between the declaration and Get are allowed.
        bool isComputed = !signaturesOnly && !declaration.Groups["value"].Success
            && next < end && Regex.IsMatch(lines[next], @"^\s*Get\s*(?:#.*)?$", RegexOptions.IgnoreCase);
        // A stored property is one line, with opener and closer on the same line.
        if (!isComputed)
        {
            return new PropertyMemberInfo
            {
                Kind = MemberKind.Property,
                Name = name,
                TypeName = typeName,
                IsArray = isArray,
                IsReadonly = isReadonly,
                DefaultValue = declaration.Groups["value"].Success ? declaration.Groups["value"].Value.Trim() : null,
                OpenerText = lines[index],
                AccessModifier = access,
                OpenerLine = index + 1,
                CloserLine = index + 1,
            };
        }

        int closer = FindEnd(lines, index + 1, end, "Property");
        if (closer < 0) return null;
        var computed = new ComputedPropertyMemberInfo
        {
            Kind = MemberKind.ComputedProperty,
            Name = name,
            TypeName = typeName,
            IsArray = isArray,
            AccessModifier = access,
        };
        SetBlock(computed, lines, index, closer);
        // End Get is searched only between Get and End Property. If it is missing, the property
        // keeps its whole body but gets no getter line numbers.
        int getterCloser = FindEnd(lines, next + 1, closer, "Get");
        if (getterCloser >= 0)
        {
            computed.GetterOpenerLine = next + 1;
            computed.GetterBodyStartLine = next + 2;
            computed.GetterCloserLine = getterCloser + 1;
            computed.GetterBody = string.Join("\n", lines.Skip(next + 1).Take(getterCloser - next - 1));
            int setter = getterCloser + 1;
            while (setter < closer && string.IsNullOrWhiteSpace(lines[setter])) setter++;
            // Set must be the next non-blank line after End Get. The \b also accepts a header such
            // as "Set(value As T)".
            if (setter < closer && Regex.IsMatch(lines[setter], @"^\s*Set\b", RegexOptions.IgnoreCase))
            {
                int setterCloser = FindEnd(lines, setter + 1, closer, "Set");
                if (setterCloser >= 0)
                {
                    computed.HasSetter = true;
                    computed.SetterOpenerLine = setter + 1;
                    computed.SetterBodyStartLine = setter + 2;
                    computed.SetterCloserLine = setterCloser + 1;
                    computed.SetterBody = string.Join("\n", lines.Skip(setter + 1).Take(setterCloser - setter - 1));
                }
            }
        }
        lastIndex = closer;
        return computed;
    }

    /// <summary>
    /// Reads "Name(Of T)(parameters) As Type" (constructors and destructors have no name).
    /// </summary>
    private static bool ReadSignature(string rest, bool unnamed, MethodMemberInfo method)
    {
        // position becomes the length of the name match, leading whitespace included, so the
        // generic list and parameter list are read after it.
        int position = 0;
        if (!unnamed)
        {
            var name = Regex.Match(rest, @"^\s+(?<name>[A-Za-z_]\w*)");
            if (!name.Success) return false;
            method.Name = name.Groups["name"].Value;
            position = name.Length;
        }
        string remaining = rest[position..].TrimStart();
        // The generic list comes first, then the parameter list. Trace: " Map(Of T)(x As T) As T"
        // gives Name Map, TypeParameters "T", one parameter x, and ReturnType "T".
        if (Regex.IsMatch(remaining, @"^\(\s*Of\b", RegexOptions.IgnoreCase))
        {
            int close = FindClosingParenthesis(remaining, 0);
            if (close < 0) return false;
            method.TypeParameters = NormaliseTypeParameters(remaining[..(close + 1)]);
            remaining = remaining[(close + 1)..].TrimStart();
        }
        // With no parentheses, the method keeps whatever Parameters it held when created.
        if (remaining.StartsWith('('))
        {
            int close = FindClosingParenthesis(remaining, 0);
            if (close < 0) return false;
            method.Parameters = SplitParameters(remaining[1..close]).Where(part => part.Length > 0).Select(ReadParameter).ToList();
            remaining = remaining[(close + 1)..].TrimStart();
        }
        // The return type stops at '#'. A trailing "()" marks an array return, so "As Integer()"
        // gives ReturnType "Integer" with IsArrayReturn true. A line with no As clause still
        // succeeds.
        var returnType = Regex.Match(remaining, @"^As\s+(?<type>[^#]+?)\s*(?:#.*)?$", RegexOptions.IgnoreCase);
        if (returnType.Success)
        {
            method.ReturnType = returnType.Groups["type"].Value;
            if (method.ReturnType.EndsWith("()", StringComparison.Ordinal))
            {
                method.IsArrayReturn = true;
                method.ReturnType = method.ReturnType[..^2].TrimEnd();
            }
        }
        return true;
    }

    private static ParameterInfo ReadParameter(string text)
    {
        var parameter = new ParameterInfo();
        string remaining = text.Trim();
        // Leading keywords are consumed in any order and any number. ByRef, ByVal and Assigns are
        // removed without setting a flag.
        while (Regex.Match(remaining, @"^(?<word>Optional|ParamArray|Extends|Assigns|ByRef|ByVal)\s+", RegexOptions.IgnoreCase) is { Success: true } word)
        {
            switch (word.Groups["word"].Value.ToLowerInvariant())
            {
                case "optional": parameter.IsOptional = true; break;
                case "paramarray": parameter.IsParamArray = true; break;
                case "extends": parameter.IsExtends = true; break;
            }
            remaining = remaining[word.Length..];
        }
        var parts = Regex.Match(remaining, @"^(?<name>[A-Za-z_]\w*)\s*(?<array>\(\s*\))?\s*(?:As\s+(?<type>[^=]+?))?\s*(?:=\s*(?<value>.*))?$", RegexOptions.IgnoreCase);
        if (!parts.Success)
        {
            // Text that does not fit the pattern is kept whole as the parameter's name.
            parameter.Name = remaining;
            return parameter;
        }
        // Trace: "Optional b() As Integer = 0" sets IsOptional, Name "b" and TypeName "Integer()".
        parameter.Name = parts.Groups["name"].Value;
        // An array parameter, "a() As Integer", keeps its "()" on the type name.
        parameter.TypeName = parts.Groups["type"].Value.Trim() + (parts.Groups["array"].Success ? "()" : "");
        return parameter;
    }

    private static void ReadTypeClauses(string rest, ParsedSourceFile parsed)
    {
        // Trace: "(Of T) Inherits Base Implements IShape # note" gives TypeParameters "T",
        // InheritsClause "Base" and ImplementsClause "IShape".
        string remaining = rest.Trim();
        if (Regex.IsMatch(remaining, @"^\(\s*Of\b", RegexOptions.IgnoreCase))
        {
            int close = FindClosingParenthesis(remaining, 0);
            // An unbalanced "(Of" is left in place. The clause pattern below then fails and no
            // clause is set.
            if (close >= 0)
            {
                parsed.TypeParameters = NormaliseTypeParameters(remaining[..(close + 1)]);
                remaining = remaining[(close + 1)..].Trim();
            }
        }
        // The lazy groups stop at "Implements" or '#'. Inherits is only recognised when it comes
        // before Implements.
        var clauses = Regex.Match(remaining, @"^(?:Inherits\s+(?<inherits>.+?))?\s*(?:Implements\s+(?<implements>.+?))?\s*(?:#.*)?$", RegexOptions.IgnoreCase);
        if (!clauses.Success) return;
        if (clauses.Groups["inherits"].Success) parsed.InheritsClause = clauses.Groups["inherits"].Value.Trim();
        if (clauses.Groups["implements"].Success) parsed.ImplementsClause = clauses.Groups["implements"].Value.Trim();
    }

    /// <summary>
    /// The body is the lines strictly between opener and closer, joined with '\n'. BodyStartLine is
    /// the line after the opener even when the body is empty.
    /// </summary>
    private static void SetBlock(MemberInfo member, List<string> lines, int opener, int closer)
    {
        member.OpenerText = lines[opener];
        member.CloserText = lines[closer];
        member.Body = string.Join("\n", lines.Skip(opener + 1).Take(closer - opener - 1));
        member.OpenerLine = opener + 1;
        member.BodyStartLine = opener + 2;
        member.CloserLine = closer + 1;
    }

    /// <summary>
    /// Index of the first "End keyword" line from <paramref name="start"/>: blocks of one kind do
    /// not nest (inline functions are single expressions), or -1 before <paramref name="end"/>.
    /// </summary>
    private static int FindEnd(List<string> lines, int start, int end, string keyword)
    {
        // end is exclusive, so a caller can limit the search to a range, such as a getter inside
        // its property.
        for (int i = start; i < end; i++)
        {
            if (IsEndOf(lines[i], keyword))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Counts only parentheses from the one at open and skips those inside quotes. For example,
    /// "(Of T)(x)" from 0 returns 5.
    /// </summary>
    private static int FindClosingParenthesis(string text, int open)
    {
        int depth = 0;
        bool inString = false;
        for (int i = open; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') inString = !inString;
            else if (inString) continue;
            else if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return i;
        }
        return -1;
    }

    private static IEnumerable<string> MemberLines(MemberInfo member)
    {
        // Description and Deprecated lines take the indentation of the opener line.
        string indent = Leading(member.OpenerText);
        if (member.Description is not null)
        {
            // An empty description line is written as a bare "##". Other lines get "## " and a
            // space, which ReadDescriptionLine removes again on the next parse.
            foreach (var line in member.Description.Split('\n'))
                yield return indent + (line.Length == 0 ? "##" : "## " + line);
        }
        if (member.IsDeprecated)
            yield return indent + FormatDeprecation(member.DeprecationMessage);
        yield return member.OpenerText;
        // A member with no closer text is a single line, so only its opener is written.
        if (member.CloserText.Length == 0) yield break;
        if (member.Body.Length > 0)
        {
            // Body lines are written exactly as stored, apart from a trailing '\r'.
            foreach (var line in member.Body.Split('\n'))
                yield return line.TrimEnd('\r');
        }
        yield return member.CloserText;
    }

    private static int MemberStartLine(MemberInfo member)
    {
        // A member with no source line sorts after all others.
        if (member.OpenerLine <= 0) return int.MaxValue;
        // The member sorts at its first annotation line: the description start if there is one,
        // otherwise the Deprecated line just above the opener, otherwise the opener.
        if (member.Description is not null && member.DescriptionStartLine > 0) return member.DescriptionStartLine;
        return member.IsDeprecated ? member.OpenerLine - 1 : member.OpenerLine;
    }

    private static string FormatDeprecation(string? message) =>
        string.IsNullOrEmpty(message) ? "Deprecated" : $"Deprecated \"{message.Replace("\"", "\"\"")}\"";

    private static string? ReadDeprecationMessage(Match annotation)
    {
        // Doubled quotes become single again. A blank or whitespace-only message gives null, so it
        // is written back as a bare Deprecated.
        var message = annotation.Groups["msg"].Success ? annotation.Groups["msg"].Value.Replace("\"\"", "\"") : null;
        return string.IsNullOrWhiteSpace(message) ? null : message;
    }

    private static string ReadDescriptionLine(string line)
    {
        // Removes the indentation and the "##" marker, then at most one space. For example, "
        // ##  x" gives " x".
        string text = line.TrimStart()[2..];
        return text.StartsWith(' ') ? text[1..] : text;
    }

    private static bool IsEndOf(string line, string keyword) =>
        Regex.IsMatch(StripComment(line), @"^\s*End\s+" + keyword + @"\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Any line whose first non-blank character is '#' counts, "##" description lines included.
    /// </summary>
    private static bool IsComment(string line) => line.TrimStart().StartsWith('#');

    private static bool HasModifier(string modifiers, string modifier) =>
        Regex.IsMatch(modifiers, @"\b" + modifier + @"\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the leading whitespace, so "\t  Sub" gives "\t  ".
    /// </summary>
    private static string Leading(string line) => line[..(line.Length - line.TrimStart().Length)];

    private static string Capitalise(string word) =>
        word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();

    /// <summary>Removes a trailing '#' comment that stands outside string literals.</summary>
    private static string StripComment(string line)
    {
        // Each quote toggles the string state, so a '#' inside a literal, doubled quotes included,
        // is not taken as a comment.
        bool inString = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') inString = !inString;
            else if (line[i] == '#' && !inString) return line[..i];
        }
        return line;
    }

}
