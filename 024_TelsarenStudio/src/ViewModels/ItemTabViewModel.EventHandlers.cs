using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;
using Telsaren.StdLib;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The designers' add-event-handler flow on the tab, as the desktop, mobile and page
/// designers call it: the events a control offers, the handler Subs added for picked events, and what a
/// double-click on a mobile control does. Handlers are named control name, "_", event name, as the
/// web page designer and the build's handler binding name them.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>Supplies the events a project control type declares (by type name); set by the window.</summary>
    public Func<string, List<EventDefinitionItem>>? GetProjectControlEvents { get; set; }

    /// <summary>
    /// The events of <paramref name="controlType"/> that <paramref name="controlName"/> has no handler
    /// for yet: the mobile catalogue's on a mobile page, else the built-in control's and those its
    /// project type declares.
    /// </summary>
    internal List<EventDefinitionItem> GetAvailableControlEvents(string controlName, string controlType)
    {
        var declared = DeclaredMethodNames();
        return GetControlEvents(controlType)
            .Where(item => !declared.Contains(controlName + "_" + item.Name))
            .ToList();
    }

    /// <summary>
    /// Adds one handler Sub (a Function for an event with a result) per event to this item's code,
    /// as one undoable change; events with a handler already are skipped. The last handler added
    /// opens in the editor, as a new member does.
    /// </summary>
    internal void AddControlEventHandlers(string controlName, IEnumerable<string> eventNames)
    {
        if (string.IsNullOrWhiteSpace(controlName) || ControlTypeOf(controlName) is not { } controlType)
            return;
        var before = _sourceFile.Code;
        var parsed = _parser.Parse(before);
        if (parsed is null)
            return;
        var events = GetControlEvents(controlType);
        var indent = parsed.Members.FirstOrDefault() is { } first
            ? first.OpenerText[..(first.OpenerText.Length - first.OpenerText.TrimStart().Length)]
            : "    ";
        string? added = null;
        foreach (var eventName in eventNames)
        {
            var item = events.FirstOrDefault(e => e.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase));
            if (item is null)
                continue;
            var methodName = controlName + "_" + item.Name;
            if (parsed.Members.OfType<MethodMemberInfo>().Any(method =>
                    method.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)))
                continue;
            var isFunction = !string.IsNullOrWhiteSpace(item.ReturnType);
            var keyword = isFunction ? "Function" : "Sub";
            parsed.Members.Add(new MethodMemberInfo
            {
                Kind = isFunction ? MemberKind.Function : MemberKind.Sub,
                Name = methodName,
                ReturnType = item.ReturnType ?? "",
                OpenerText = $"{indent}{keyword} {methodName}({item.Parameters})" + (isFunction ? " As " + item.ReturnType : ""),
                CloserText = $"{indent}End {keyword}"
            });
            added = methodName;
        }
        if (added is null)
            return;
        var after = _parser.Reassemble(parsed);
        ApplyUpdatedSourceCode(after, null);
        SelectMemberByName(added, null);
        _undoManager.Push(new DesignerChangeUndoAction(
            () => ApplyUpdatedSourceCode(before, null),
            () => ApplyUpdatedSourceCode(after, null)));
    }

    /// <summary>
    /// A double-click on a mobile control shows its code when it has a handler already, and otherwise
    /// asks for the event picker.
    /// </summary>
    internal DesignerDoubleClickResult HandleMobileControlDoubleClick(Guid controlId)
    {
        if (MobileDesigner?.Document is not { } document || !document.Controls.TryGetValue(controlId, out var control))
            return new DesignerDoubleClickResult(DesignerDoubleClickAction.None);
        var declared = DeclaredMethodNames();
        var events = GetControlEvents(control.Type.ToString());
        if (events.Any(item => declared.Contains(control.Name + "_" + item.Name)))
        {
            IsCodeViewActive = true;
            return new DesignerDoubleClickResult(DesignerDoubleClickAction.None);
        }
        var available = events.Where(item => !declared.Contains(control.Name + "_" + item.Name)).ToList();
        return new DesignerDoubleClickResult(DesignerDoubleClickAction.ShowEventPicker, available);
    }

    /// <summary>
    /// A double-click on a window's control shows its code when it has a handler already, and
    /// otherwise asks for the event picker with the events it offers.
    /// </summary>
    internal DesignerDoubleClickResult HandleDesignerControlDoubleClick(DesignerControlViewModel control)
    {
        var declared = DeclaredMethodNames();
        var events = GetControlEvents(control.ControlType);
        if (events.Any(item => declared.Contains(control.Name + "_" + item.Name)))
        {
            IsCodeViewActive = true;
            return new DesignerDoubleClickResult(DesignerDoubleClickAction.None);
        }
        return new DesignerDoubleClickResult(DesignerDoubleClickAction.ShowEventPicker, events);
    }

    /// <summary>The class this item declares and the name of the class it inherits, as its code reads.</summary>
    internal (string ClassName, string? BaseType) GetDeclaredClass()
    {
        var parsed = _parser.Parse(_sourceFile.Code);
        return (parsed?.TypeName is { Length: > 0 } name ? name : _sourceFile.Name, parsed?.InheritsClause?.Trim());
    }

    /// <summary>
    /// Adds a handler (Event ... End Event) for each of the class's own events picked, as one undoable
    /// change; an event that has a handler already is skipped.
    /// </summary>
    internal void AddClassEventHandlers(IEnumerable<EventDefinitionItem> events)
    {
        var before = _sourceFile.Code;
        var parsed = _parser.Parse(before);
        if (parsed is null)
            return;
        var indent = parsed.Members.FirstOrDefault() is { } first
            ? first.OpenerText[..(first.OpenerText.Length - first.OpenerText.TrimStart().Length)]
            : "    ";
        var added = false;
        foreach (var item in events)
        {
            if (parsed.Members.OfType<MethodMemberInfo>().Any(method => method.Kind == MemberKind.Event &&
                    method.CloserText.Length > 0 && method.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            parsed.Members.Add(new MethodMemberInfo
            {
                Kind = MemberKind.Event,
                Name = item.Name,
                ReturnType = item.ReturnType ?? "",
                OpenerText = $"{indent}Event {item.Name}({item.Parameters})" + (string.IsNullOrWhiteSpace(item.ReturnType) ? "" : " As " + item.ReturnType),
                CloserText = $"{indent}End Event"
            });
            added = true;
        }
        if (!added)
            return;
        var after = _parser.Reassemble(parsed);
        ApplyUpdatedSourceCode(after, null);
        _undoManager.Push(new DesignerChangeUndoAction(
            () => ApplyUpdatedSourceCode(before, null),
            () => ApplyUpdatedSourceCode(after, null)));
        IsCodeViewActive = true;
    }

    /// <summary>The events of a class's built-in base type, from the catalogue of the item's kind.</summary>
    internal List<EventDefinitionItem> GetBuiltInClassEvents(string baseType)
    {
        var catalog = _sourceFile.Kind switch
        {
            SourceKind.MobilePage => StdLibMetadata.MobileCatalog,
            SourceKind.WebPage or SourceKind.WebContainer => StdLibMetadata.WebCatalog,
            _ => StdLibMetadata.ApplicationCatalog
        };
        return TypeSymbol.FromBuiltInName(baseType) is { } symbol
            ? catalog.GetAllMembers(symbol)
                .Where(member => member.Kind == MemberDescriptorKind.Event)
                .Select(member => CreateEventItem(member, baseType))
                .ToList()
            : [];
    }

    /// <summary>
    /// The completion context, line and identifier at <paramref name="line"/>/<paramref name="column"/>
    /// (1-based) of the document open in the editor, built as the method editor builds it for its
    /// own caret; false when no document is open.
    /// </summary>
    internal bool TryGetAiCursorContext(int line, int column, CompletionTrigger trigger, out AiCursorContext context, string sourceKey)
    {
        context = default;
        if (ActiveDocument is not { } document || document.LineCount == 0)
            return false;
        var documentLine = document.GetLineByNumber(Math.Clamp(line, 1, document.LineCount));
        var offset = documentLine.Offset + Math.Clamp(column - 1, 0, documentLine.Length);
        var fullLine = document.GetText(documentLine.Offset, documentLine.Length);
        var upToCursor = fullLine[..(offset - documentLine.Offset)];

        var prefix = "";
        if (trigger is CompletionTrigger.StatementLevel or CompletionTrigger.TypePosition)
        {
            var start = upToCursor.Length;
            while (start > 0 && (char.IsLetterOrDigit(upToCursor[start - 1]) || upToCursor[start - 1] == '_'))
                start--;
            prefix = upToCursor[start..];
        }
        else if (trigger is CompletionTrigger.Dot && upToCursor.LastIndexOf('.') is var dot and >= 0)
        {
            prefix = upToCursor[(dot + 1)..];
        }

        // The word under the caret: step back onto the identifier the caret ends, then take it whole.
        var wordStart = offset - documentLine.Offset;
        if (wordStart == fullLine.Length || wordStart > 0 && !IsIdentifierCharacter(fullLine[wordStart]) && IsIdentifierCharacter(fullLine[wordStart - 1]))
            wordStart = Math.Max(0, wordStart - 1);
        while (wordStart > 0 && IsIdentifierCharacter(fullLine[wordStart - 1]))
            wordStart--;
        var wordEnd = wordStart;
        while (wordEnd < fullLine.Length && IsIdentifierCharacter(fullLine[wordEnd]))
            wordEnd++;

        var parts = ParsedSource?.InheritsClause?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        context = new AiCursorContext(
            new CompletionContext
            {
                MethodBodyText = document.Text,
                CursorOffset = offset,
                ContainingTypeName = sourceKey,
                CurrentMethodName = CurrentMemberInfo?.Name,
                IsCurrentMethodShared = CurrentMemberInfo?.IsShared ?? false,
                SuperclassName = parts is { Length: >= 2 } ? parts[^1] : null,
                MethodParameters = BuildActiveMethodParametersForCompletion(),
                Trigger = trigger,
                LineTextUpToCursor = upToCursor,
                Prefix = prefix,
                SourceFileName = sourceKey,
                SourceLine = GetSourceLine(documentLine.LineNumber),
                SourceColumn = offset - documentLine.Offset + 1
            },
            fullLine,
            fullLine[wordStart..wordEnd],
            wordStart);
        return true;
    }

    private static bool IsIdentifierCharacter(char character) => char.IsLetterOrDigit(character) || character == '_';

    /// <summary>
    /// Adds a new Sub (<see cref="MemberKind.Sub"/>) or event definition (<see cref="MemberKind.Event"/>)
    /// under the first free name (Method1, Event1, …) as one undoable code change.
    /// </summary>
    internal void AddNewMember(MemberKind kind)
    {
        var before = _sourceFile.Code;
        var parsed = _parser.Parse(before);
        if (parsed is null || kind is not (MemberKind.Sub or MemberKind.Event))
            return;
        var stem = kind == MemberKind.Sub ? "Method" : "Event";
        var taken = parsed.Members.Select(member => member.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (taken.Contains(stem + number))
            number++;
        // Code in the editor carries no block indentation (the writer adds it on disk), so a first
        // member starts at the margin.
        var indent = parsed.Members.FirstOrDefault() is { } first
            ? first.OpenerText[..(first.OpenerText.Length - first.OpenerText.TrimStart().Length)]
            : "";
        parsed.Members.Add(new MethodMemberInfo
        {
            Kind = kind,
            Name = stem + number,
            OpenerText = $"{indent}{(kind == MemberKind.Sub ? "Sub" : "Event")} {stem}{number}()",
            CloserText = kind == MemberKind.Sub ? $"{indent}End Sub" : ""
        });
        var after = _parser.Reassemble(parsed);
        ApplyUpdatedSourceCode(after, null);
        // The new member opens in the editor, and its first name edit names it (no rename).
        SelectMemberByName(stem + number, kind);
        _isInitialMemberNameEdit = true;
        _undoManager.Push(new DesignerChangeUndoAction(
            () => ApplyUpdatedSourceCode(before, null),
            () => ApplyUpdatedSourceCode(after, null)));
    }

    private HashSet<string> DeclaredMethodNames() =>
        (_parser.Parse(_sourceFile.Code)?.Members.OfType<MethodMemberInfo>() ?? [])
        .Select(method => method.Name)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The type of the named control: a mobile page's layout control, else a window's designer control.
    private string? ControlTypeOf(string controlName)
    {
        if (MobileDesigner?.Document is { } document)
            return document.Controls.Values.FirstOrDefault(control =>
                control.Name.Equals(controlName, StringComparison.OrdinalIgnoreCase))?.Type.ToString();
        return FindDesignerControl(controlName)?.ControlType;
    }

    private List<EventDefinitionItem> GetControlEvents(string controlType)
    {
        if (MobileDesigner is not null)
            return MobileControlEventPickerItems.Create(controlType);
        var result = new List<EventDefinitionItem>();
        var builtIn = DesignerControlViewModel.CanonicaliseBuiltInControlType(controlType) ?? controlType;
        if (TypeSymbol.FromBuiltInName(builtIn) is { } symbol)
        {
            result.AddRange(StdLibMetadata.ApplicationCatalog.GetAllMembers(symbol)
                .Where(member => member.Kind == MemberDescriptorKind.Event)
                .Select(member => CreateEventItem(member, builtIn)));
        }
        if (GetProjectControlEvents?.Invoke(controlType) is { } projectEvents)
            result.AddRange(projectEvents);
        return result
            .DistinctBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static EventDefinitionItem CreateEventItem(MemberDescriptor member, string declaringType)
    {
        var parameters = string.Join(", ", member.Parameters.Select(parameter =>
            $"{parameter.Name}{(parameter.IsArray ? "()" : "")} As {parameter.DeclaredTypeName ?? parameter.Type.ToString()}"));
        var returnType = member.Type == TypeSymbol.Void
            ? null
            : (member.DeclaredReturnTypeName ?? member.Type.ToString()) + (member.IsArrayReturn ? "()" : "");
        return new EventDefinitionItem
        {
            Name = member.Name,
            Signature = $"{member.Name}({parameters}){(returnType is null ? "" : " As " + returnType)}",
            Source = declaringType,
            Description = member.Description,
            Parameters = parameters,
            ReturnType = returnType,
        };
    }
}
