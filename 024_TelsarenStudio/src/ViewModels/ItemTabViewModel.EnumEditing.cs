using System.Collections.ObjectModel;
using System.ComponentModel;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The enumeration editor's values, focus requests, breakpoints and the member document the code
/// editor shows.
/// </summary>
public partial class ItemTabViewModel
{
    private TextDocument? _activeDocument;

    public ObservableCollection<EnumValueViewModel> EnumValues { get; } = [];

    /// <summary>Raised when the view should move the keyboard focus to the member's name field.</summary>
    public event Action? FocusNameRequested;

    /// <summary>Raised when the breakpoints of this source changed.</summary>
    public event Action? BreakpointsChanged;

    /// <summary>Breakpoints were changed since the source was last compiled.</summary>
    public bool IsBreakpointDirty { get; set; }

    public bool UsesSemanticRename => SemanticRenameRequested is not null;

    /// <summary>A parameter list kept out of the source because it does not parse yet.</summary>
    public bool HasUncommittedSourceDraft => !string.IsNullOrEmpty(MethodParametersValidationMessage);

    /// <summary>The document of the member body the code editor shows, null when no member is selected.</summary>
    public TextDocument? ActiveDocument => _activeDocument;

    /// <summary>The name of a type's own enumeration is changed by renaming the file.</summary>
    public bool IsTopLevelEnumeration => _currentMember is { IsTypeDeclaration: true };

    public bool CanReorderEnumValues => IsEnumSelected && EnumValues.Count > 1;

    public string EnumNameToolTip => IsTopLevelEnumeration
        ? "Rename the enumeration's source file to rename it."
        : "The enumeration's name.";

    public void RequestEditorFocus() => PendingFocusTarget = ItemTabFocusTarget.CodeEditor;

    /// <summary>True (and cleared) when the pending focus request is for this target.</summary>
    public bool ConsumePendingFocusTarget(ItemTabFocusTarget target)
    {
        if (PendingFocusTarget != target) return false;
        PendingFocusTarget = ItemTabFocusTarget.None;
        return true;
    }

    public void NotifyBreakpointsChanged() => BreakpointsChanged?.Invoke();

    /// <summary>
    /// Every valid edit is written as it is made; false while a draft that does not parse is
    /// pending.
    /// </summary>
    internal bool FlushEdits() => !HasUncommittedSourceDraft;

    /// <summary>The project's Container source of that name, for the designer's container preview.</summary>
    public SourceFile? FindContainerSourceFile(string containerName) =>
        _project?.Sources.FirstOrDefault(source => source.Kind == SourceKind.Container
            && source.Name.Equals(containerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Maps an offset in the code editor's member body to an offset in the whole source.</summary>
    public int GetSourceOffset(int editorOffset)
    {
        if (_currentMember is null) return editorOffset;
        int bodyStartLine = _currentMember is ComputedPropertyMemberInfo computed && _currentComputedAccessor is { } accessor
            ? accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterBodyStartLine : computed.SetterBodyStartLine
            : _currentMember.GetBodyStartLine();
        return TryGetLineStartOffset(_sourceFile.Code, bodyStartLine, out var bodyStart) ? bodyStart + editorOffset : editorOffset;
    }

    /// <summary>
    /// The parameters code completion offers inside the shown member: the method's own, or the
    /// "value" of a property setter.
    /// </summary>
    public IReadOnlyList<(string Name, string TypeName, bool IsArray)> BuildActiveMethodParametersForCompletion()
    {
        if (_currentMember is ComputedPropertyMemberInfo computed)
            return _currentComputedAccessor == ComputedPropertyAccessorKind.Setter
                ? [("value", computed.TypeName, computed.IsArray)]
                : [];
        if (_currentMember is not MethodMemberInfo method) return [];
        return method.Parameters
            .Select(parameter => parameter.TypeName.EndsWith("()", StringComparison.Ordinal)
                ? (parameter.Name, parameter.TypeName[..^2], true)
                : (parameter.Name, parameter.TypeName, false))
            .ToList();
    }

    /// <summary>Maps a line of the code editor's member body to its line in the whole source.</summary>
    public int GetSourceLine(int editorLine)
    {
        if (_currentMember is null) return editorLine;
        int bodyStartLine = _currentMember is ComputedPropertyMemberInfo computed && _currentComputedAccessor is { } accessor
            ? accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterBodyStartLine : computed.SetterBodyStartLine
            : _currentMember.GetBodyStartLine();
        return bodyStartLine + editorLine - 1;
    }

    public string GetEnumNameValidationMessage(string text)
    {
        var name = NormaliseTelsarenIdentifierInput(text);
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            return "An enumeration name starts with a letter or underscore and has only letters, digits and underscores.";
        if (Lexer.IsKeyword(name))
            return $"'{name}' is a reserved word.";
        if (_currentMember is EnumMemberInfo enumeration && HasDuplicateEnumName(name, enumeration))
            return $"This type already has an enumeration named '{name}'.";
        return "";
    }

    public void MoveEnumValue(EnumValueViewModel dragged, EnumValueViewModel target, bool placeAfter)
    {
        if (ReferenceEquals(dragged, target) || !EnumValues.Contains(dragged) || !EnumValues.Contains(target)) return;
        EnumValues.Remove(dragged);
        int index = EnumValues.IndexOf(target) + (placeAfter ? 1 : 0);
        EnumValues.Insert(index, dragged);
        FlushEnumValues();
    }

    [RelayCommand]
    private void AddEnumValue()
    {
        int number = EnumValues.Count + 1;
        while (EnumValues.Any(value => value.Name.Equals($"Value{number}", StringComparison.OrdinalIgnoreCase))) number++;
        var added = new EnumValueViewModel { Name = $"Value{number}" };
        added.PropertyChanged += OnEnumValueChanged;
        EnumValues.Add(added);
        OnPropertyChanged(nameof(CanReorderEnumValues));
        FlushEnumValues();
    }

    [RelayCommand]
    private void RemoveEnumValue(EnumValueViewModel? value)
    {
        if (value is null || !EnumValues.Remove(value)) return;
        value.PropertyChanged -= OnEnumValueChanged;
        OnPropertyChanged(nameof(CanReorderEnumValues));
        FlushEnumValues();
    }

    /// <summary>Shows the values of the selected enumeration; each edit is written to its body.</summary>
    private void LoadEnumValues(EnumMemberInfo? enumeration)
    {
        foreach (var value in EnumValues) value.PropertyChanged -= OnEnumValueChanged;
        EnumValues.Clear();
        foreach (var value in enumeration?.Values ?? [])
        {
            var row = new EnumValueViewModel { Name = value.Name, ExplicitValue = value.ExplicitValue ?? "" };
            row.PropertyChanged += OnEnumValueChanged;
            EnumValues.Add(row);
        }
        OnPropertyChanged(nameof(CanReorderEnumValues));
        OnPropertyChanged(nameof(IsTopLevelEnumeration));
        OnPropertyChanged(nameof(EnumNameToolTip));
    }

    private void OnEnumValueChanged(object? sender, PropertyChangedEventArgs e) => FlushEnumValues();

    private void FlushEnumValues()
    {
        if (_suppressEditorSync || _currentMember is not EnumMemberInfo enumeration) return;
        string indent = Indentation(enumeration.OpenerText) + "    ";
        enumeration.Values = EnumValues
            .Where(value => value.Name.Trim().Length > 0)
            .Select(value => new EnumValueInfo
            {
                Name = value.Name.Trim(),
                ExplicitValue = string.IsNullOrWhiteSpace(value.ExplicitValue) ? null : value.ExplicitValue.Trim(),
            })
            .ToList();
        enumeration.Body = string.Join("\n", enumeration.Values.Select(value =>
            indent + value.Name + (value.ExplicitValue is null ? "" : " = " + value.ExplicitValue)));
        FlushToSourceCode();
    }

    /// <summary>The code editor's document for the member (one per computed accessor), kept across selections.</summary>
    private void SetActiveDocument(MemberInfo? member, ComputedPropertyAccessorKind? accessor)
    {
        _activeDocument = member switch
        {
            null => null,
            ComputedPropertyMemberInfo computed when accessor is { } kind => _documentCache.GetOrCreate(
                computed,
                kind == ComputedPropertyAccessorKind.Getter ? MemberDocumentCache.ComputedGetterSuffix : MemberDocumentCache.ComputedSetterSuffix,
                GetComputedAccessorBody(computed, kind)),
            _ => _documentCache.GetOrCreate(member),
        };
        OnPropertyChanged(nameof(ActiveDocument));
        ActiveDocumentChanged?.Invoke();
    }
}
