/*
 * Loads a selected member into the editor fields and checks name and parameter edits before they
 * are written. SelectMember records the current member and accessor, then fills every field with
 * editor sync suppressed so the Flush methods ignore the load. Selection can come from a source
 * line, a name or a sidebar node. The name checks refuse invalid identifiers, keywords and clashes
 * by putting the old name back under the same suppression. When a rename callback is set, a
 * changed member or parameter name goes to it as a solution-wide rename instead of being written
 * directly.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Member selection (loading a member into the editor fields) and the checks that member-name
/// and parameter edits go through before they are written.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>
    /// ReplaceSelectedMemberNodes refills this list, and the multi-selection properties are
    /// computed from its count.
    /// </summary>
    private readonly ObservableCollection<MemberNodeViewModel> _selectedMemberNodes = [];

    /// <summary>Renames a declaration across the solution: source, offset of its name, new name.</summary>
    internal Func<SourceFile, int, string, Task<MainWindowViewModel.SemanticRenameResult>>? SemanticRenameRequested { get; set; }

    /// <summary>Renames a designer control across the solution: source, old name, new name.</summary>
    internal Func<SourceFile, string, string, Task<bool>>? SemanticDesignerRenameRequested { get; set; }

    /// <summary>Asks whether a method with a body may become abstract; the answer comes through the callback.</summary>
    internal Action<MethodMemberInfo, Action<bool>>? ConfirmAbstractConversionRequested { get; set; }

    /// <summary>Raised when typed text is kept out of the source because it does not parse yet.</summary>
    public event Action<SourceFile>? UncommittedSourceTextChanged;

    internal bool IsApplyingSemanticRename { get; set; }

    public int? SelectMemberAtSourceLine(int line)
    {
        if (_parsedSource is null || _parsedSource.Members.Count == 0) return null;
        var member = _parsedSource.Members.FirstOrDefault(candidate =>
                line >= (candidate.Description is not null && candidate.DescriptionStartLine > 0 ? candidate.DescriptionStartLine : candidate.OpenerLine)
                && line <= Math.Max(candidate.OpenerLine, candidate.CloserLine))
            ?? _parsedSource.Members.FirstOrDefault(candidate => candidate.OpenerLine >= line)
            ?? _parsedSource.Members[^1];
        // In a computed property with a setter, a line at or after the setter's opener selects the
        // setter; other lines of a computed property select the getter, and other members get no
        // accessor.
        ComputedPropertyAccessorKind? accessor = member is ComputedPropertyMemberInfo { HasSetter: true } computed
            && line >= computed.SetterOpenerLine && computed.SetterOpenerLine > 0
                ? ComputedPropertyAccessorKind.Setter
                : member is ComputedPropertyMemberInfo ? ComputedPropertyAccessorKind.Getter : null;
        SelectMember(member, accessor);
        // The returned line is clamped into the member's opener-to-closer range, so a description
        // line above the opener maps to the opener and a line past the last member maps to its
        // closer.
        return Math.Clamp(line, member.OpenerLine, Math.Max(member.OpenerLine, member.CloserLine));
    }

    public void SelectMemberByName(string name, MemberKind? kind)
    {
        // Names compare without case; a null kind matches any kind, the first match wins, and no
        // match leaves the selection as it was.
        var member = _parsedSource?.Members.FirstOrDefault(candidate =>
            candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (kind is null || candidate.Kind == kind));
        if (member is not null) SelectMember(member);
    }

    public void SelectMemberByName(MemberKind kind, string name, bool isAbstract)
    {
        // Among members of that kind and name, one with the wanted abstractness is preferred,
        // otherwise the first, so an abstract and a concrete declaration of one name can be told
        // apart.
        var candidates = _parsedSource?.Members
            .Where(candidate => candidate.Kind == kind && candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
        var member = candidates.FirstOrDefault(candidate => candidate.IsAbstract == isAbstract) ?? candidates.FirstOrDefault();
        if (member is not null) SelectMember(member);
    }

    /// <summary>
    /// With no parse or no members this selects null, which clears the editors.
    /// </summary>
    public void SelectFirstMember() => SelectMember(_parsedSource?.Members.FirstOrDefault());

    private void ApplySelectedMemberNodeChange(MemberNodeViewModel? node)
    {
        if (node?.MemberInfo is { } member) SelectMember(member);
    }

    private void ReplaceSelectedMemberNodes(IEnumerable<MemberNodeViewModel> nodes)
    {
        // The dependent properties are raised after the list is refilled because both are computed
        // from its count.
        _selectedMemberNodes.Clear();
        foreach (var node in nodes) _selectedMemberNodes.Add(node);
        OnPropertyChanged(nameof(IsMultipleMembersSelected));
        OnPropertyChanged(nameof(MultipleMemberSelectionMessage));
    }

    /// <summary>Two or more members are selected in the member sidebar (the content shows no editor then).</summary>
    public bool IsMultipleMembersSelected => _selectedMemberNodes.Count > 1;

    public string MultipleMemberSelectionMessage => $"{_selectedMemberNodes.Count} members selected";

    /// <summary>
    /// Shows the member in the editor fields. The fields are written with editor sync suppressed, so
    /// loading them writes nothing back to the source.
    /// </summary>
    private void SelectMember(MemberInfo? member, ComputedPropertyAccessorKind? accessor = null)
    {
        // A computed property always gets an accessor, the getter by default. Any other member
        // gets none. Clearing the initial-name-edit flag lets later name changes of this member
        // take the rename path.
        _currentMember = member;
        _currentComputedAccessor = member is ComputedPropertyMemberInfo ? accessor ?? ComputedPropertyAccessorKind.Getter : null;
        _isInitialMemberNameEdit = false;
        bool oldSuppression = _suppressEditorSync;
        _suppressEditorSync = true;
        try
        {
            LoadMemberIntoEditors(member);
            LoadEnumValues(member as EnumMemberInfo);
        }
        finally
        {
            _suppressEditorSync = oldSuppression;
        }
        // The active document is set only after suppression is lifted.
        SetActiveDocument(member, _currentComputedAccessor);
    }

    private void LoadMemberIntoEditors(MemberInfo? member)
    {
        NoMemberSelected = member is null;
        var method = member as MethodMemberInfo;
        var computed = member as ComputedPropertyMemberInfo;
        // These type-level flags are refreshed on every selection because the parsed source may
        // have been replaced since the last one.
        IsInterfaceMember = string.Equals(_parsedSource?.TypeKeyword, "Interface", StringComparison.OrdinalIgnoreCase);
        EnclosingTypeIsAbstract = _parsedSource is not null && SourceMemberParser.IsTypeAbstract(_parsedSource.TypeDeclarationLine);
        IsMethodSelected = method is not null;
        // An Event with no closer text is a definition, and one with a closer is a handler with a
        // body.
        IsEventDefinition = method is { Kind: MemberKind.Event, CloserText.Length: 0 };
        IsEventHandler = method is { Kind: MemberKind.Event, CloserText.Length: > 0 };
        IsConstructorOrDestructor = method?.Kind is MemberKind.Constructor or MemberKind.Destructor;
        IsDestructor = method?.Kind == MemberKind.Destructor;
        IsComputedPropertySelected = computed is not null;
        IsComputedAccessorSelected = computed is not null && _currentComputedAccessor is not null;
        ComputedAccessorTitle = computed is null ? ""
            : $"{computed.Name} — {(_currentComputedAccessor == ComputedPropertyAccessorKind.Setter ? "Set" : "Get")}";
        IsPropertySelected = member is PropertyMemberInfo;
        IsConstantSelected = member is ConstantMemberInfo;
        IsEnumSelected = member is EnumMemberInfo;
        IsNoteSelected = false;
        // The && terms bind before ||: the body shows for a method that is not an event
        // definition, not abstract and not in an interface, or for any selected computed accessor.
        IsMethodBodyVisible = method is not null && !IsEventDefinition && !method.IsAbstract && !IsInterfaceMember || IsComputedAccessorSelected;

        if (method is not null)
        {
            var receiver = GetExtensionReceiver(method);
            MethodName = method.Name;
            MethodTypeParametersText = method.TypeParameters;
            // An array return type is shown with "()" appended, for example "Integer()".
            MethodReturnType = method.ReturnType + (method.IsArrayReturn ? "()" : "");
            // The receiver is left out of the parameter text and shown in its own fields;
            // FlushMethodMetadataEdits puts it back in front when writing.
            MethodParametersText = ReadParametersText(method.OpenerText, includeReceiver: false);
            IsExtensionMethodSelected = receiver is not null;
            MethodExtendsName = receiver?.Name ?? "";
            MethodExtendsType = receiver?.TypeName ?? "";
            MethodScope = ReadScope(method.AccessModifier);
            IsMethodShared = method.IsShared;
            IsMethodAbstract = method.IsAbstract;
            // Override is found as a whole word, in any case, in the member's modifier text.
            IsMethodOverride = Regex.IsMatch(method.AccessModifier, @"\bOverride\b", RegexOptions.IgnoreCase);
            IsMethodAsync = method.IsAsync;
            RefreshMethodSharedToggleVisibility(method);
        }
        else if (computed is not null)
        {
            // A computed property reuses the method name, return type, scope and Shared fields.
            MethodName = computed.Name;
            MethodReturnType = computed.TypeName + (computed.IsArray ? "()" : "");
            MethodScope = ReadScope(computed.AccessModifier);
            IsMethodShared = computed.IsShared;
        }
        if (member is PropertyMemberInfo property)
        {
            PropertyName = FormatPropertyNameForEditor(property);
            PropertyTypeName = property.TypeName;
            PropertyDefaultValue = property.DefaultValue ?? "";
            PropertyScope = ReadScope(property.AccessModifier);
            PropertyIsShared = property.IsShared;
            PropertyIsReadonly = property.IsReadonly;
            IsPropertyReadonlyToggleVisible = true;
        }
        if (member is ConstantMemberInfo constant)
        {
            ConstantName = constant.Name;
            ConstantTypeName = constant.TypeName;
            ConstantValue = constant.Value;
            ConstantScope = ReadScope(constant.AccessModifier);
        }
        if (member is EnumMemberInfo enumeration)
        {
            EnumName = enumeration.Name;
            EnumScope = ReadScope(enumeration.AccessModifier);
        }
        MemberDescription = member?.Description ?? "";
        MemberIsDeprecated = member?.IsDeprecated ?? false;
        MemberDeprecationMessage = member?.DeprecationMessage ?? "";
        // For a computed property the editor shows the selected accessor's body rather than the
        // member body.
        EditorText = computed is not null && _currentComputedAccessor is { } accessor
            ? GetComputedAccessorBody(computed, accessor)
            : member?.Body ?? "";
    }

    /// <summary>
    /// Takes the first scope word in any case and title-cases it, so "PRIVATE Shared" gives
    /// "Private"; with no scope word the result is "Public".
    /// </summary>
    private static string ReadScope(string accessModifier) =>
        Regex.Match(accessModifier, @"\b(Public|Private|Protected)\b", RegexOptions.IgnoreCase) is { Success: true } scope
            ? char.ToUpperInvariant(scope.Value[0]) + scope.Value[1..].ToLowerInvariant()
            : "Public";

    /// <summary>The text between the parameter parentheses of a declaration line, as written.</summary>
    private static string ReadParametersText(string openerText, bool includeReceiver)
    {
        // The pattern matches the declaration keyword, an optional name and an optional "(Of ...)"
        // list, and ends on the opening parenthesis of the parameters, so the type parameter list
        // is not read as the parameters.
        var declaration = Regex.Match(openerText, @"\b(?:Sub|Function|Constructor|Destructor|Event)\b(?:\s+[A-Za-z_]\w*)?\s*(?:\(\s*Of\b[^)]*\))?\s*\(", RegexOptions.IgnoreCase);
        if (!declaration.Success) return "";
        // Depth counting starts at the opening parenthesis, so inner pairs such as "a() As
        // Integer" stay inside the list, and quote characters switch off counting inside string
        // literals. Example: in "Sub F(a() As Integer, b As String)" depth goes 1, 2, 1, 0 and the
        // last parenthesis closes the list.
        int open = declaration.Index + declaration.Length - 1;
        int depth = 0, close = -1;
        bool inString = false;
        for (int i = open; i < openerText.Length && close < 0; i++)
        {
            char c = openerText[i];
            if (c == '"') inString = !inString;
            else if (inString) continue;
            else if (c == '(') depth++;
            else if (c == ')' && --depth == 0) close = i;
        }
        // An unclosed parameter list gives an empty string.
        if (close < 0) return "";
        // Empty parts are dropped and the rest rejoined with ", ", so spacing between parameters
        // is normalised; the Extends receiver is removed unless asked for.
        var parts = SourceMemberParser.SplitParameters(openerText[(open + 1)..close]).Where(part => part.Length > 0);
        if (!includeReceiver)
            parts = parts.Where(part => !part.StartsWith("Extends ", StringComparison.OrdinalIgnoreCase));
        return string.Join(", ", parts);
    }

    private static ParameterInfo? GetExtensionReceiver(MethodMemberInfo method) =>
        method.Parameters.FirstOrDefault(parameter => parameter.IsExtends);

    /// <summary>Shared applies to Subs and Functions of a class or module, never to extension methods.</summary>
    private void RefreshMethodSharedToggleVisibility(MethodMemberInfo method)
    {
        // Reads IsInterfaceMember and IsExtensionMethodSelected, so it must run after
        // LoadMemberIntoEditors has set both.
        IsMethodSharedToggleVisible = method.Kind is MemberKind.Sub or MemberKind.Function
            && !IsInterfaceMember
            && !IsExtensionMethodSelected;
    }

    private static string FormatPropertyNameForEditor(PropertyMemberInfo property) =>
        property.Name + (property.IsArray ? "()" : "");

    /// <summary>Accepts "Name" or, for an array property, "Name()".</summary>
    private static bool TryParsePropertyNameEditorInput(string value, bool isArray, out string name, out bool parsedIsArray)
    {
        // Example: "Items ()" for an array property gives the name "Items" and succeeds; "Items"
        // for an array property, or "Items()" for a plain one, fails because the brackets must
        // match the property.
        var text = NormaliseTelsarenIdentifierInput(value);
        parsedIsArray = text.EndsWith("()", StringComparison.Ordinal);
        name = parsedIsArray ? text[..^2].TrimEnd() : text;
        return parsedIsArray == isArray && IsValidOrdinaryMemberName(name);
    }

    private static string NormaliseTelsarenIdentifierInput(string? value) => (value ?? "").Trim();

    /// <summary>
    /// ASCII letters, digits and underscores, not starting with a digit, and not a keyword of the
    /// language's lexer.
    /// </summary>
    private static bool IsValidOrdinaryMemberName(string name) =>
        Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") && !Lexer.IsKeyword(name);

    /// <summary>Puts a name back into its field without the change being taken for an edit.</summary>
    private void RestoreMemberNameField(string name, Action<string> setField)
    {
        // The field is written with suppression on, so its change handling does not treat the
        // restored name as a new edit.
        bool oldSuppression = _suppressEditorSync;
        _suppressEditorSync = true;
        try
        {
            setField(name);
        }
        finally
        {
            _suppressEditorSync = oldSuppression;
        }
    }

    /// <summary>The name edit has been written to the source; the member is found again by its new name.</summary>
    internal void CommitMemberNameEdit(string? value)
    {
        // The source already holds the new name, so this only clears the initial-edit flag, marks
        // the file dirty and raises ParsedSource.
        _isInitialMemberNameEdit = false;
        _sourceFile.IsDirty = true;
        OnPropertyChanged(nameof(ParsedSource));
    }

    private bool TryRejectInvalidOrdinaryMemberName(string? value, Action<string> setField)
    {
        // True means the value was refused; the field then shows the current member's name again,
        // or an empty string when nothing is selected.
        if (IsValidOrdinaryMemberName(NormaliseTelsarenIdentifierInput(value))) return false;
        RestoreMemberNameField(_currentMember?.Name ?? "", setField);
        return true;
    }

    private bool TryRejectReservedOrdinaryMemberName(string? value, Action<string> setField)
    {
        // Refuses only keywords; any other value, valid or not, is left for later checks.
        if (!Lexer.IsKeyword(NormaliseTelsarenIdentifierInput(value))) return false;
        RestoreMemberNameField(_currentMember?.Name ?? "", setField);
        return true;
    }

    /// <summary>Methods may share a name (overloads); any other member of that name blocks it.</summary>
    private bool TryRejectConflictingMethodName(string name)
    {
        // Only a method edit is checked: other methods of the same name are allowed as overloads,
        // while any non-method member of that name, ignoring case, blocks it.
        if (_currentMember is not MethodMemberInfo method) return false;
        bool conflict = OtherMembers(method).Any(member => member is not MethodMemberInfo
            && member.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!conflict) return false;
        RestoreMemberNameField(method.Name, field => MethodName = field);
        return true;
    }

    /// <summary>
    /// The reverse check for non-method members: any method of that name, ignoring case, is a
    /// conflict.
    /// </summary>
    private bool HasMethodNameConflict(string name, MemberInfo member) =>
        OtherMembers(member).Any(other => other is MethodMemberInfo && other.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Properties, computed properties and constants share one set of names, so any of them with
    /// the same name blocks the edit.
    /// </summary>
    private bool HasDuplicatePropertyName(string name, MemberInfo property) =>
        OtherMembers(property).Any(other => other is PropertyMemberInfo or ComputedPropertyMemberInfo or ConstantMemberInfo
            && other.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    private bool HasDuplicateConstantName(string? name, ConstantMemberInfo constant) =>
        HasDuplicatePropertyName(name ?? "", constant);

    /// <summary>
    /// An enum conflicts only with other enums.
    /// </summary>
    private bool HasDuplicateEnumName(string? name, EnumMemberInfo enumeration) =>
        OtherMembers(enumeration).Any(other => other is EnumMemberInfo && other.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Members are compared by reference, so only the member itself is skipped.
    /// </summary>
    private IEnumerable<MemberInfo> OtherMembers(MemberInfo member) =>
        _parsedSource?.Members.Where(other => !ReferenceEquals(other, member)) ?? [];

    /// <summary>
    /// A whole declaration pasted into the constant's name field, "[Scope] Const Name As Type =
    /// Value", fills all of the constant's fields and is written once.
    /// </summary>
    private bool TryApplyPastedConstantDeclaration(string? value)
    {
        if (_currentMember is not ConstantMemberInfo constant) return false;
        // Example: "Private Const Max As Integer = 10" gives scope Private, name Max, type Integer
        // and value 10; the type stops before the first "=", so the value may itself contain "=".
        var declaration = Regex.Match(value ?? "",
            @"^\s*(?:(?<scope>Public|Private|Protected)\s+)?Const\s+(?<name>[A-Za-z_]\w*)\s+As\s+(?<type>[^=]+?)\s*=\s*(?<value>.+?)\s*$",
            RegexOptions.IgnoreCase);
        if (!declaration.Success) return false;
        string name = declaration.Groups["name"].Value;
        // A refused paste still returns true, so the caller does not write the pasted text as a
        // name; the field shows the constant's name again.
        if (!IsValidOrdinaryMemberName(name) || HasDuplicateConstantName(name, constant) || HasMethodNameConflict(name, constant))
        {
            RestoreMemberNameField(constant.Name, field => ConstantName = field);
            return true;
        }
        // All fields are set under suppression so no assignment flushes on its own, and
        // FlushConstantEdits then writes them once; a paste without a scope keeps the current
        // scope.
        bool oldSuppression = _suppressEditorSync;
        _suppressEditorSync = true;
        try
        {
            ConstantName = name;
            ConstantTypeName = declaration.Groups["type"].Value;
            ConstantValue = declaration.Groups["value"].Value;
            if (declaration.Groups["scope"].Success) ConstantScope = ReadScope(declaration.Groups["scope"].Value);
        }
        finally
        {
            _suppressEditorSync = oldSuppression;
        }
        FlushConstantEdits();
        return true;
    }

    /// <summary>"Name(Of T, U)" gives "Name" and "T, U".</summary>
    private static bool TrySplitMethodNameTypeParameters(string value, out string baseName, out string typeParametersText)
    {
        // Example: "Map(Of K, V)" gives the base name "Map" and the normalised type parameters of
        // "(Of K, V)"; without a match the base name is the input unchanged and the type
        // parameters are empty.
        var match = Regex.Match(value ?? "", @"^\s*(?<name>[A-Za-z_]\w*)\s*(?<tp>\(\s*Of\b.*\))\s*$", RegexOptions.IgnoreCase);
        baseName = match.Success ? match.Groups["name"].Value : value ?? "";
        typeParametersText = match.Success ? SourceMemberParser.NormaliseTypeParameters(match.Groups["tp"].Value) : "";
        return match.Success;
    }

    /// <summary>
    /// An empty string means there is no error message to show.
    /// </summary>
    private static string GetMethodParametersValidationMessage(string? parametersText) =>
        SourceMemberParser.HasParameterSyntaxError(parametersText ?? "")
            ? "The parameters could not be read. Write them as: name As Type, other As Type"
            : "";

    /// <summary>
    /// A name edit of an existing member becomes a solution-wide rename when one is offered: the
    /// field shows the old name until the rename has been applied.
    /// </summary>
    private bool TryRequestSemanticMemberRename(string? value, Action<string> setField)
    {
        // No rename is requested during an initial name edit, without a callback, for an invalid
        // name, or for a name that is unchanged in an exact comparison (a change of case alone
        // does count). Each of these returns false and leaves the edit to the caller.
        var name = NormaliseTelsarenIdentifierInput(value);
        if (_isInitialMemberNameEdit || SemanticRenameRequested is null || _currentMember is not { } member
            || member.Name.Equals(name, StringComparison.Ordinal) || !IsValidOrdinaryMemberName(name))
            return false;
        int offset = GetSourceOffsetOfName(member);
        if (offset < 0) return false;
        // The field goes back to the old name at once, and the rename task is started without
        // being awaited here.
        RestoreMemberNameField(member.Name, setField);
        _ = SemanticRenameRequested(_sourceFile, offset, name);
        return true;
    }

    /// <summary>
    /// A parameter list that differs from the declared one only in one parameter's name is a rename
    /// of that parameter.
    /// </summary>
    private bool TryRequestSemanticParameterRename(string value)
    {
        if (_isInitialMemberNameEdit || SemanticRenameRequested is null || _currentMember is not MethodMemberInfo method) return false;
        // Parameters are matched by position after the receiver is dropped. Example: declared "a
        // As Integer, b As String" and typed "a As Integer, c As String" give the rename b to c. A
        // different count, a second changed name or a part the pattern cannot read means it is not
        // a rename.
        var before = method.Parameters.Where(parameter => !parameter.IsExtends).ToList();
        var after = SourceMemberParser.SplitParameters(value).Where(part => part.Length > 0).ToList();
        if (before.Count != after.Count) return false;
        (string Old, string New)? renamed = null;
        for (int i = 0; i < before.Count; i++)
        {
            // Leading Optional, ParamArray, ByRef, ByVal or Assigns words are skipped to reach the
            // name, and the text after the name is not compared.
            var match = Regex.Match(after[i], @"^(?<prefix>(?:(?:Optional|ParamArray|ByRef|ByVal|Assigns)\s+)*)(?<name>[A-Za-z_]\w*)(?<rest>.*)$", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            string name = match.Groups["name"].Value;
            if (name.Equals(before[i].Name, StringComparison.Ordinal)) continue;
            if (renamed is not null) return false;
            renamed = (before[i].Name, name);
        }
        // A list in which no name changed returns false.
        if (renamed is not { } change) return false;
        RequestSemanticParameterRename(change.Old, change.New, method);
        return true;
    }

    private void RequestSemanticParameterRename(string oldName, string newName, MethodMemberInfo method)
    {
        // The current code is lexed and parsed to find the declaration token of the old parameter
        // name in this method; if lexing reports errors or no parameter matches, the token is null
        // and validation still starts.
        var lexer = new Lexer(_sourceFile.Code, _sourceFile.Name);
        var tokens = lexer.Tokenize();
        Token? token = null;
        if (!lexer.HasErrors)
        {
            var parser = new Parser(tokens);
            var statements = parser.Parse();
            token = FlattenStatementsForSourceMap(statements)
                .SelectMany(statement => GetDeclaredParameters(statement, method))
                .FirstOrDefault(parameter => parameter.Name.Lexeme.Equals(oldName, StringComparison.Ordinal))
                ?.Name;
        }
        _ = ValidateMethodParameterRenameAsync(method, oldName, newName, token, _parameterRenameRequestVersion);
    }

    private static bool IsDeclarationNameLine(int line, MethodMemberInfo method) => line == method.OpenerLine;

    /// <summary>Offset in the source of the member's name on its declaration line, or -1.</summary>
    private int GetSourceOffsetOfName(MemberInfo member)
    {
        // Splitting on '\n' keeps any '\r' in the line lengths, so the sum of each earlier line's
        // length plus one for its '\n' is the raw offset. Example: lines of 10 and 5 characters
        // before the opener put it at offset 16.
        var lines = _sourceFile.Code.Split('\n');
        if (member.OpenerLine < 1 || member.OpenerLine > lines.Length) return -1;
        int lineStart = lines.Take(member.OpenerLine - 1).Sum(line => line.Length + 1);
        // The first whole-word, case-insensitive match of the name on the opener line gives the
        // offset; no match gives -1.
        var name = Regex.Match(lines[member.OpenerLine - 1], @"\b" + Regex.Escape(member.Name) + @"\b", RegexOptions.IgnoreCase);
        return name.Success ? lineStart + name.Index : -1;
    }

    /// <summary>
    /// An abstract method keeps only its declaration line; a concrete one gets an empty body and
    /// its End line back.
    /// </summary>
    private void ApplyMethodAbstractnessTransition(MethodMemberInfo method, bool isAbstract)
    {
        // Making a method abstract clears its body and End line. Making it concrete again without
        // an End line adds "End Sub" or "End Function", chosen from the return type field and
        // indented like the opener. FlushMethodMetadataEdits then rebuilds the opener and writes
        // everything.
        method.IsAbstract = isAbstract;
        if (isAbstract)
        {
            method.Body = "";
            method.CloserText = "";
        }
        else if (method.CloserText.Length == 0)
        {
            method.CloserText = Indentation(method.OpenerText) + "End " + (string.IsNullOrWhiteSpace(MethodReturnType) ? "Sub" : "Function");
        }
        FlushMethodMetadataEdits();
    }

    /// <summary>An event handler's only editable modifier is Async, set on its declaration line.</summary>
    private void ApplyEventHandlerAsyncModifier(bool isAsync)
    {
        if (_currentMember is not MethodMemberInfo handler) return;
        // Any Async is removed first so it cannot appear twice, then placed again just before the
        // Event keyword when wanted. Example: "Public Event Click()" with async on becomes "Public
        // Async Event Click()".
        var opener = Regex.Replace(handler.OpenerText, @"\bAsync\s+", "", RegexOptions.IgnoreCase);
        if (isAsync)
            opener = Regex.Replace(opener, @"\bEvent\b", "Async Event", RegexOptions.IgnoreCase);
        handler.OpenerText = opener;
        handler.IsAsync = isAsync;
        FlushToSourceCode();
    }
}
