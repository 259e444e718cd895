/*
 * Turns the values in the member editor fields back into declaration text and source code. Each
 * Flush method returns early while editor sync is suppressed or when the current member is of
 * another kind. Otherwise it rebuilds the member's opener line from the fields, keeping the old
 * indentation, and calls FlushToSourceCode. That method reassembles the whole source from the
 * parsed members and passes it to ApplyUpdatedSourceCode, which writes it, reparses it and picks
 * the current member again by its list index. Body edits take another path: TryUpdateBodySource
 * splices lines straight into the code text.
 */
using System.Text;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Writes the member editors' fields back into the parsed members and the source file. Each
/// flush rebuilds the edited member's declaration line, then the whole source is reassembled and
/// parsed again, so every member's line numbers stay current.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>Raised after the body of a member has been written to the source file.</summary>
    public event Action<MemberInfo>? MemberBodyCodeChanged;

    /// <summary>
    /// Reassembly reads the parsed member objects, so opener, closer, flag and description changes
    /// made to them just before the call are what appear in the new code; with no parse there is
    /// nothing to write.
    /// </summary>
    private void FlushToSourceCode()
    {
        if (_parsedSource is null) return;
        ApplyUpdatedSourceCode(_parser.Reassemble(_parsedSource), null);
    }

    /// <summary>
    /// Writes new source text and parses it again; the member being edited is found again at the
    /// same position in the member list.
    /// </summary>
    private void ApplyUpdatedSourceCode(string code, int? caretLine)
    {
        // The index is taken before reparsing because the new parse yields new member objects; -1
        // means there is no member to pick again afterwards.
        int currentIndex = _currentMember is null || _parsedSource is null ? -1 : _parsedSource.Members.IndexOf(_currentMember);
        // The previous suppression value is saved and restored in the finally block, so a nested
        // call keeps the outer setting and an exception from the Code setter does not leave it on.
        bool oldSuppression = _suppressSourceChanged;
        _suppressSourceChanged = true;
        try
        {
            _sourceFile.Code = code;
        }
        finally
        {
            _suppressSourceChanged = oldSuppression;
        }

        // If the new text does not parse, the file still holds the new code while the previous
        // parse and current member are kept.
        var reparsed = _parser.Parse(code);
        if (reparsed is null) return;
        _parsedSource = reparsed;
        if (currentIndex >= 0 && currentIndex < reparsed.Members.Count)
            _currentMember = reparsed.Members[currentIndex];
        // Only callers with a caret line move the scroll position; FlushToSourceCode passes null
        // and leaves it alone.
        if (caretLine is { } line)
            PendingScrollLine = line;
        OnPropertyChanged(nameof(ParsedSource));
    }

    /// <summary>
    /// Replaces the body lines from <paramref name="startLine"/> up to the line before
    /// <paramref name="closerLine"/> (1-based) when they still read <paramref name="oldBody"/>;
    /// the caret line is the first line that differs.
    /// </summary>
    private bool TryUpdateBodySource(int startLine, int closerLine, string oldBody, string? newBody, out string code, out int caretLine)
    {
        // On every false return the out values are the unchanged code and the start line.
        code = _sourceFile.Code;
        caretLine = startLine;
        // Splitting on '\n' alone keeps any '\r' on untouched lines, and the join uses '\n', so
        // those line endings survive while inserted lines use '\n' only.
        var lines = code.Split('\n').ToList();
        int count = closerLine - startLine;
        if (startLine < 1 || count < 0 || startLine - 1 + count > lines.Count) return false;
        // The lines are replaced only if they still equal the body the editor started from,
        // compared with '\r' stripped; an empty old body counts as zero lines, so count must then
        // be 0.
        var current = lines.GetRange(startLine - 1, count).Select(line => line.TrimEnd('\r')).ToList();
        var oldLines = oldBody.Length == 0 ? [] : oldBody.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        if (!current.SequenceEqual(oldLines)) return false;

        // A null or empty new body removes the range and inserts nothing.
        var newLines = string.IsNullOrEmpty(newBody) ? [] : newBody.Replace("\r\n", "\n").Split('\n').ToList();
        // Example: old lines a, b, c and new lines a, x, c stop at index 1, so the caret goes to
        // startLine + 1, the line holding x.
        int firstDifference = 0;
        while (firstDifference < oldLines.Count && firstDifference < newLines.Count && oldLines[firstDifference] == newLines[firstDifference])
            firstDifference++;
        lines.RemoveRange(startLine - 1, count);
        lines.InsertRange(startLine - 1, newLines);
        code = string.Join("\n", lines);
        caretLine = startLine + firstDifference;
        return true;
    }

    private void NotifyMemberBodyCodeChanged(MemberInfo member) => MemberBodyCodeChanged?.Invoke(member);

    /// <summary>
    /// Any accessor kind other than Getter reads and writes the setter body.
    /// </summary>
    private static string GetComputedAccessorBody(ComputedPropertyMemberInfo computed, ComputedPropertyAccessorKind accessor) =>
        accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterBody : computed.SetterBody;

    /// <summary>
    /// A null body is stored as an empty string.
    /// </summary>
    private static void SetComputedAccessorBody(ComputedPropertyMemberInfo computed, ComputedPropertyAccessorKind accessor, string? body)
    {
        if (accessor == ComputedPropertyAccessorKind.Getter)
            computed.GetterBody = body ?? "";
        else
            computed.SetterBody = body ?? "";
    }

    private void FlushMethodMetadataEdits()
    {
        // With editor sync suppressed, as it is while SelectMember loads the fields, nothing is
        // written; _suppressMethodMetadataFlush blocks this method alone.
        if (_suppressEditorSync || _suppressMethodMetadataFlush || _currentMember is not MethodMemberInfo method) return;
        // Only the leading whitespace of the old opener is kept; everything after it is rebuilt
        // from the fields.
        var opener = new StringBuilder(Indentation(method.OpenerText));
        AppendModifiers(opener, MethodScope, IsMethodShared, IsMethodAbstract, IsMethodOverride, readOnly: false, IsMethodAsync);
        // Constructors and destructors are written without a name or return type. Other kinds
        // become Function when the return type field is not blank, otherwise Sub. Example: scope
        // Public, name Load, parameters "path As String" and return type Boolean give "Public
        // Function Load(path As String) As Boolean".
        bool isNamed = method.Kind is not (MemberKind.Constructor or MemberKind.Destructor);
        bool hasReturn = isNamed && !string.IsNullOrWhiteSpace(MethodReturnType);
        opener.Append(method.Kind switch
        {
            MemberKind.Constructor => "Constructor",
            MemberKind.Destructor => "Destructor",
            MemberKind.Event => "Event",
            _ => hasReturn ? "Function" : "Sub",
        });
        if (isNamed) opener.Append(' ').Append(MethodName?.Trim());
        if (!string.IsNullOrWhiteSpace(MethodTypeParametersText))
            opener.Append("(Of ").Append(MethodTypeParametersText.Trim()).Append(')');
        var parameters = MethodParametersText?.Trim() ?? "";
        // The receiver always comes first, and a blank receiver name becomes "value". Example:
        // type String, name s and parameters "n As Integer" give "Extends s As String, n As
        // Integer".
        if (IsExtensionMethodSelected && !string.IsNullOrWhiteSpace(MethodExtendsType))
        {
            var receiver = $"Extends {(string.IsNullOrWhiteSpace(MethodExtendsName) ? "value" : MethodExtendsName.Trim())} As {MethodExtendsType.Trim()}";
            parameters = parameters.Length == 0 ? receiver : receiver + ", " + parameters;
        }
        // A destructor's line gets no parentheses at all.
        if (method.Kind != MemberKind.Destructor) opener.Append('(').Append(parameters).Append(')');
        if (hasReturn) opener.Append(" As ").Append(MethodReturnType.Trim());
        method.OpenerText = opener.ToString();
        // A Sub that gains a return type becomes a Function (and back), and its End line follows.
        if (method.Kind is MemberKind.Sub or MemberKind.Function && method.CloserText.Length > 0)
            method.CloserText = Indentation(method.CloserText) + (hasReturn ? "End Function" : "End Sub");
        // The flags are stored on the member object as well as in the rebuilt opener text.
        method.IsAbstract = IsMethodAbstract;
        method.IsAsync = IsMethodAsync;
        FlushToSourceCode();
    }

    private void FlushPropertyEdits()
    {
        if (_suppressEditorSync || _currentMember is not PropertyMemberInfo property) return;
        var opener = new StringBuilder(Indentation(property.OpenerText));
        // Properties take no Abstract, Override or Async; Readonly comes from its own toggle.
        // Example: "Private Property Count As Integer = 0".
        AppendModifiers(opener, PropertyScope, PropertyIsShared, abstractMember: false, overrideMember: false, PropertyIsReadonly, asyncMember: false);
        opener.Append("Property ").Append(PropertyName?.Trim()).Append(" As ").Append(PropertyTypeName?.Trim());
        if (!string.IsNullOrWhiteSpace(PropertyDefaultValue))
            opener.Append(" = ").Append(PropertyDefaultValue.Trim());
        property.OpenerText = opener.ToString();
        FlushToSourceCode();
    }

    private void FlushConstantEdits()
    {
        if (_suppressEditorSync || _currentMember is not ConstantMemberInfo constant) return;
        var opener = new StringBuilder(Indentation(constant.OpenerText));
        AppendModifiers(opener, ConstantScope, shared: false, abstractMember: false, overrideMember: false, readOnly: false, asyncMember: false);
        opener.Append("Const ").Append(ConstantName?.Trim()).Append(" As ").Append(ConstantTypeName?.Trim())
            .Append(" = ").Append(ConstantValue?.Trim());
        constant.OpenerText = opener.ToString();
        FlushToSourceCode();
    }

    private void FlushEnumEdits()
    {
        // A member that is the type declaration itself is not rewritten here.
        if (_suppressEditorSync || _currentMember is not EnumMemberInfo enumeration || enumeration.IsTypeDeclaration) return;
        var opener = new StringBuilder(Indentation(enumeration.OpenerText));
        AppendModifiers(opener, EnumScope, shared: false, abstractMember: false, overrideMember: false, readOnly: false, asyncMember: false);
        opener.Append("Enum ").Append(EnumName?.Trim());
        enumeration.OpenerText = opener.ToString();
        FlushToSourceCode();
    }

    /// <summary>Notes are kept with the source file, not in its code.</summary>
    private void FlushNoteEdits()
    {
        // Only the note object and the file's dirty flag change; no reparse happens because notes
        // are not in the code.
        if (_suppressEditorSync || _currentNote is null) return;
        _currentNote.Name = NoteName ?? "";
        _currentNote.Content = NoteContent ?? "";
        _sourceFile.IsDirty = true;
    }

    private void FlushDescription()
    {
        if (_suppressEditorSync || _currentMember is null || _currentMember.IsTypeDeclaration) return;
        // A blank description is stored as null, and CRLF line breaks are folded to LF before
        // reassembly.
        _currentMember.Description = string.IsNullOrWhiteSpace(MemberDescription) ? null : MemberDescription.Replace("\r\n", "\n");
        FlushToSourceCode();
    }

    private void FlushDeprecationMetadata()
    {
        if (_suppressEditorSync || _currentMember is null) return;
        _currentMember.IsDeprecated = MemberIsDeprecated;
        // A message is kept only while the member is deprecated, so clearing the flag also drops
        // the message.
        _currentMember.DeprecationMessage = MemberIsDeprecated && !string.IsNullOrWhiteSpace(MemberDeprecationMessage)
            ? MemberDeprecationMessage.Trim()
            : null;
        FlushToSourceCode();
    }

    /// <summary>Modifiers in the order the compiler reads them: scope, Shared, Abstract, Override, Readonly, Async.</summary>
    private static void AppendModifiers(StringBuilder opener, string? scope, bool shared, bool abstractMember, bool overrideMember, bool readOnly, bool asyncMember)
    {
        // Each modifier is followed by a space, so the keyword appended after them needs no
        // separator.
        if (!string.IsNullOrWhiteSpace(scope)) opener.Append(scope.Trim()).Append(' ');
        if (shared) opener.Append("Shared ");
        if (abstractMember) opener.Append("Abstract ");
        if (overrideMember) opener.Append("Override ");
        if (readOnly) opener.Append("Readonly ");
        if (asyncMember) opener.Append("Async ");
    }

    /// <summary>
    /// Returns the leading whitespace of the line; a line of only whitespace is returned whole.
    /// </summary>
    private static string Indentation(string line) => line[..(line.Length - line.TrimStart().Length)];
}
