/*
 * Handles the item tab's change callbacks for enum, note, description and deprecation fields, and
 * holds the helpers those views share. Edits are written to the model through flush helpers, and
 * several handlers return early while _suppressEditorSync is set. An enum name edit goes through a
 * chain of checks: rename request, reserved name, then duplicate. Any check that rejects the name
 * restores the field and stops the commit. The static helpers order designer controls
 * parent-first, build member-tree categories with overload groups, sort trees recursively and
 * flatten nested declarations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
#pragma warning disable CS9274

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// ViewModel for a single item tab (Sub, Function, Module, Class, Property, Constant, Designer, Notes, or Statements).
/// </summary>
public partial class ItemTabViewModel : ObservableObject
{
  partial void OnEnumNameChanged(string value)
  {
    if (_suppressEditorSync) return;

    // Type declaration tab: the type name is not renamed from here, so restore the field if it changed.
    if (_currentMember is { IsTypeDeclaration: true })
    {
      // Prefers the parsed type name and falls back to the member's own name when nothing has been
      // parsed.
      var currentTypeName = _parsedSource?.TypeName ?? _currentMember.Name;
      if (!string.Equals(value, currentTypeName, StringComparison.Ordinal))
        RestoreMemberNameField(currentTypeName, name => EnumName = name);
      return;
    }

    // Each Try helper returns true when it has dealt with the value, possibly resetting the field
    // through the lambda, so the steps after it are skipped.
    if (TryRequestSemanticMemberRename(value, name => EnumName = name)) return;
    if (TryRejectReservedOrdinaryMemberName(value, name => EnumName = name)) return;

    if (_currentMember is EnumMemberInfo enumMember && HasDuplicateEnumName(value, enumMember))
    {
      RestoreMemberNameField(enumMember.Name, name => EnumName = name);
      return;
    }

    // Pending enum edits are flushed before the new name is committed.
    FlushEnumEdits();
    CommitMemberNameEdit(value);
  }

  partial void OnEnumScopeChanged(string value)
  {
    FlushEnumEdits();
  }

  partial void OnIsNotePreviewModeChanged(bool value)
  {
    if (_suppressEditorSync || _currentNote == null) return;
    _currentNote.IsPreviewMode = value;
    _sourceFile.IsDirty = true;
  }

  partial void OnNoteNameChanged(string value) => FlushNoteEdits();

  partial void OnNoteContentChanged(string value) => FlushNoteEdits();

  partial void OnMemberDescriptionChanged(string value) => FlushDescription();

  partial void OnMemberIsDeprecatedChanged(bool value)
  {
    if (_suppressEditorSync) return;

    // Unchecking deprecation also empties the message, with _suppressEditorSync raised around that
    // assignment, and the single FlushDeprecationMetadata call below then writes both values.
    if (!value && !string.IsNullOrEmpty(MemberDeprecationMessage))
    {
      _suppressEditorSync = true;
      MemberDeprecationMessage = "";
      _suppressEditorSync = false;
    }

    FlushDeprecationMetadata();
  }

  partial void OnMemberDeprecationMessageChanged(string value) => FlushDeprecationMetadata();

  // Method scope options
  public static List<string> MethodScopeOptions { get; } = ["Public", "Private", "Protected"];

  // Property scope options
  public static List<string> PropertyScopeOptions { get; } = ["Public", "Private", "Protected"];

  // Constant scope options
  public static List<string> ConstantScopeOptions { get; } = ["Public", "Private", "Protected"];

  // Enum scope options
  public static List<string> EnumScopeOptions { get; } = ["Public", "Private", "Protected"];

  internal static readonly HashSet<string> BuiltInControlTypes = DesignerControlViewModel.BuiltInControlTypes;

  /// <summary>
  /// A non-null result from the ResolveEffectiveSourceFiles delegate wins; otherwise the project's
  /// sources are copied to an array, or an empty array is returned when there is no project.
  /// </summary>
  private IReadOnlyList<SourceFile> GetEffectiveSourceFiles()
  {
    var effective = ResolveEffectiveSourceFiles?.Invoke();
    return effective ?? _project?.Sources.ToArray() ?? Array.Empty<SourceFile>();
  }

  private bool IsExternalSourceFile(SourceFile source)
  {
    // Also returns true when no project is loaded, because the comparison with true fails on null.
    return _project?.Sources.Contains(source) != true;
  }

  internal readonly record struct AiCursorContext(
    CompletionContext CompletionContext,
    string FullLineText,
    string WordAtCursor,
    int WordStartColumn);

  private sealed record DesignerClipboardHandler(string EventName, string DeclarationText);
  private sealed record ParsedMultipleField(int SourceLineNumber, MemberInfo Member);

  private sealed record DesignerClipboardEntry(
    string OriginalName,
    double AbsoluteX,
    double AbsoluteY,
    string ParentControlName,
    int ParentTabIndex,
    DesignerControlViewModel Control,
    List<DesignerClipboardHandler> Handlers);

#pragma warning restore CS9274

  /// <summary>
  /// Builds a depth-first pre-order list in which each control comes before its children, and
  /// siblings are ordered by TabIndex, then X, then Y. A name already in seen is skipped, which
  /// stops duplicates and parent cycles. The children are copied with ToList before recursing.
  /// </summary>
  private void CollectAbsolute(DesignerControlViewModel control, HashSet<string> seen, List<DesignerControlViewModel> result)
  {
    if (!seen.Add(control.Name)) return;
    result.Add(control);

    foreach (var child in DesignerControls
               .Where(candidate => candidate.ParentControlName == control.Name)
               .OrderBy(child => child.TabIndex)
               .ThenBy(child => child.X)
               .ThenBy(child => child.Y)
               .ToList())
    {
      CollectAbsolute(child, seen, result);
    }
  }

  private Editor.EditorViewState? CapturePreservedEditorState(CachedMemberDocument entry)
  {
    return _documentCache.TryGetViewState(entry.Document);
  }

  private int GetNoteIndex(NoteInfo note) => _sourceFile.Notes.IndexOf(note);

  /// <summary>
  /// Direct nodes are added first, in their given order. A group with one node is added as is,
  /// while larger groups are wrapped in a MethodOverloadGroup node named after the first member.
  /// That group's nodes are renamed to their overload display text and ordered by it, ignoring
  /// case. Every node in a group must hold a MethodMemberInfo, or the cast throws.
  /// </summary>
  internal static void AddCategoryChildren(
    MemberNodeViewModel category,
    List<MemberNodeViewModel> directNodes,
    Dictionary<string, List<MemberNodeViewModel>> overloadableNodes)
  {
    foreach (var node in directNodes)
      category.Children.Add(node);

    foreach (var nodesInGroup in overloadableNodes.Values)
    {
      if (nodesInGroup.Count == 1)
      {
        category.Children.Add(nodesInGroup[0]);
      }
      else
      {
        var firstNode = nodesInGroup[0];
        var groupNode = new MemberNodeViewModel
        {
          Name = firstNode.MemberInfo?.Name ?? "",
          NodeKind = MemberNodeKind.MethodOverloadGroup,
        };
        foreach (var n in nodesInGroup.OrderBy(node => FormatMethodOverloadDisplayName((MethodMemberInfo)node.MemberInfo!), StringComparer.OrdinalIgnoreCase))
        {
          n.Name = FormatMethodOverloadDisplayName((MethodMemberInfo)n.MemberInfo!);
          groupNode.Children.Add(n);
        }
        category.Children.Add(groupNode);
      }
    }
  }

  /// <summary>
  /// Sorts bottom-up, so children are sorted before their parent, by Name ignoring case. The
  /// collection is cleared and refilled so the same Children instance stays in place.
  /// </summary>
  internal static void SortNodeAndChildren(MemberNodeViewModel parent)
  {
    foreach (var child in parent.Children)
      SortNodeAndChildren(child);

    var sorted = parent.Children
      .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
      .ToList();

    parent.Children.Clear();
    foreach (var c in sorted)
      parent.Children.Add(c);
  }

  /// <summary>
  /// Lazily yields each statement and then its nested statements in pre-order. Only class members,
  /// module members and interface methods are descended into, and any other statement is treated as
  /// having no children.
  /// </summary>
  internal static IEnumerable<Statement> FlattenStatementsForSourceMap(IEnumerable<Statement> statements)
  {
    foreach (var statement in statements)
    {
      yield return statement;

      var nested = statement switch
      {
        ClassDeclaration classDecl => classDecl.Members,
        ModuleDeclaration moduleDecl => moduleDecl.Members,
        InterfaceDeclaration interfaceDecl => (IEnumerable<Statement>)interfaceDecl.Methods,
        _ => Array.Empty<Statement>()
      };

      foreach (var child in FlattenStatementsForSourceMap(nested))
        yield return child;
    }
  }
}
