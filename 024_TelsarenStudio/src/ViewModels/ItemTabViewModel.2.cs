using Telsaren.Studio.Models;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System.Linq;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

/// <summary>ViewModel for an individual source file tab (var, function, class, extension, etc.).</summary>
public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>
    /// Project module layout version observed by compiler diagnostics.
    /// The explicit value also permits non-mutating remaps to request one diagnostic refresh.
    /// </summary>
    [ObservableProperty]
    private int _projectLibraryVersion;

    /// <summary>Selected definition node in the FromClause dropdown.</summary>
    [ObservableProperty]
    private MemberNodeViewModel? _selectedMemberNode;

    /// <summary>Called when a different definition is selected in the navigation dropdown.</summary>
    partial void OnSelectedMemberNodeChanged(MemberNodeViewModel? value)
    {
        // Setting _syncingSelectedMember prevents the SyncSelectedFromDefinition
        // callback from re-entering this handler when it resets the
        // selection to match the current Definition.
        if (!_syncingSelectedMember
            && value != null
            && value.Definition.Name != Definition?.Name)
        {
            // Navigation happens only when the chosen definition differs by name, so reselecting
            // the current one does nothing.
            _host.SwitchToByName(value.Definition.Name);
            PendingFocusTarget = ItemTabFocusTarget.Editor;
        }
    }

    // ── Tab-based editor properties ──

    /// <summary>
    /// The accessor body text displayed in the member editor tab. For properties
    /// and computed properties this is a single selected getter or setter body so
    /// that each accessor has its own tab and diagnostic panel.
    /// </summary>
    [ObservableProperty]
    private string _editorText = "";

    /// <summary>
    /// Requests explicit user focus for the editor region summarised by the toolbar
    /// command. The owning editor control consumes and clears this after focusing,
    /// preserving normal single-click text navigation without movement.
    /// </summary>
    [ObservableProperty]
    private ItemTabFocusTarget _pendingFocusTarget;

    /// <summary>
    /// Each listed dependent property is re-notified whenever this flag changes, since their values
    /// are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isMethodSelected;

    [ObservableProperty]
    private bool _isPropertySelected;

    [ObservableProperty]
    private bool _isConstantSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(TypeFieldLabel))]
    [NotifyPropertyChangedFor(nameof(TypeFieldWatermark))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    private bool _isComputedPropertySelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodSignature))]
    [NotifyPropertyChangedFor(nameof(IsScopeVisible))]
    [NotifyPropertyChangedFor(nameof(IsAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodAsyncVisible))]
    [NotifyPropertyChangedFor(nameof(IsParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodTypeParametersVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodMetadataSplitterVisible))]
    [NotifyPropertyChangedFor(nameof(IsExtensionMethodToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodOverrideToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractToggleVisible))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractEnabled))]
    [NotifyPropertyChangedFor(nameof(IsMethodAbstractDisabledReason))]
    [NotifyPropertyChangedFor(nameof(IsMethodAdvancedSectionVisible))]
    private bool _isComputedAccessorSelected;

    [ObservableProperty]
    private string _computedAccessorTitle = "";

    partial void OnEditorTextChanged(string value)
    {
        // Attachment pruning runs before the suppression check, so it also sees text written by
        // this view model.
        PruneConversationAttachmentsFromEditorIfRemoved(value);

        // Internal writes set this flag so that updating the document text does not re-apply it as
        // a member body.
        if (_suppressEditorTextUpdate) return;
        // Without a parsed source or an editing member there is nothing to apply; the tab is only
        // flagged dirty.
        if (_parsedSource == null || _editingMember == null)
        {
            FlagDirty();
            EditorTextChanged?.Invoke();
            return;
        }

        // The editor is no longer showing the member or accessor being edited, so its text is not
        // applied to it.
        if (!IsSelection(_selectionController.Selected, _editingMember, _editingPropertyAccessor))
        {
            FlagDirty();
            EditorTextChanged?.Invoke();
            return;
        }

        // The text equals the last applied, normalised body, so re-applying it would only repeat
        // the same replacement.
        if (value == _lastAppliedMemberDocumentText)
        {
            EditorTextChanged?.Invoke();
            return;
        }

        var currentMember = _editingMember;
        MemberInfo? updatedMember;
        string? applyError;
        if (_editingPropertyAccessor == null)
        {
            // Method, functional-method metadata, or Constant.
            updatedMember = _memberDocumentCoordinator.TryApplyMemberBody(IsMethodSelected, value, out applyError);
        }
        else
        {
            // A property fragment is either the loaded standalone getter or the standard setter. Advanced
            // braceless declarations remain source-only with no member body editor to save or price.
            var accessor = _editingPropertyAccessor == ComputedPropertyAccessorKind.Setter
                ? ComputedAccessorApplyMode.Setter
                : ComputedAccessorApplyMode.Getter;
            // Accessor bodies are never applied in method mode.
            updatedMember = _memberDocumentCoordinator.TryApplyMemberBody(false, value, out applyError, accessor);
        }

        // When the apply fails, the previous member stays in place; an error is shown only when
        // the coordinator returned one.
        if (updatedMember == null)
        {
            _semanticAutomationVm.TransitionedSelection = true;
            EditorTextChanged?.Invoke();
            if (applyError != null)
            {
                Console.WriteLine($"[TabItem] Parser error for {(_editingPropertyAccessor == null ? "body" : "accessor")}: {applyError}");
                _host.ShowMemberTextError(applyError);
            }
            return;
        }

        // Without a root type, one is extracted from the return type text, which is empty when
        // there is no return type.
        var rootType = updatedMember.RootType
            ?? IResolutionOverlay.ExtractRootTypeNamePath(updatedMember.ReturnType?.Definition.AsText() ?? "");
        // A virtual static row needs a catalogue entry for the definition, a loaded project and a
        // non-empty root type.
        var isVirtualStaticRow = StdLibCatalog.Find(Definition.Name) != null && Project != null && rootType is { Length: > 0 };
        // Context segments are joined with dots, so segments A and B give the key "A.B".
        var typeKey = string.Join(".", updatedMember.ContextIntro.Select(segment => segment.Name));
        // This branch handles only the zero-parameter member named as the type's new() method.
        if (Definition is TypeInfo d && updatedMember is ComputedPropertyMemberInfo newComputedProperty && d.TypeName == typeKey &&
            !newComputedProperty.IsCompleteGetterForm &&
            updatedMember is FunctionInfo newF && newF.Name == d.UnyNewMethod && newF.Parameters.Count == 0)
        {
            // A return type mismatch is logged but does not stop the update.
            if (newF.ReturnType?.Definition.AsText() != d.TypeName && !isVirtualStaticRow)
            {
                Console.WriteLine($"[TabItem] new() computed property return changed: {newF.ReturnType?.Definition.AsText()} vs {d.TypeName}");
                _statusLogVm.LogError(
                    $"The new() property signature has changed to have the return type {(newF.ReturnType?.Definition.AsText() ?? "")}. If this is intended then rename it; type must match.");
            }

            // The header line rewrites below must not re-enter this handler.
            _suppressEditorTextUpdate = true;
            if (isVirtualStaticRow)
            {
                // For a virtual row, a fresh function owned by the root type replaces the parsed
                // member, returning the definition's type.
                var virtualFunction = new FunctionInfo(
                    rootType!,
                    d.UnyNewMethod!,
                    []);
                virtualFunction.ReturnType = new TypeStructure
                {
                    Definition = new SeparatedTokenList
                    {
                        Tokens = new List<PreprocessedToken>
                        {
                            std_Bridge.CreateToken(d.TypeName, PreprocessedTokenType.Identifier, "type", false, []),
                        }
                    }
                };
                virtualFunction.ManualCodeBody = newF.ManualCodeBody ?? "";
                virtualFunction.BodyStartLine = newF.BodyStartLine > 0 ? newF.BodyStartLine : newF.OpenerLine + 1;
                updatedMember = virtualFunction;
            }
            else
            {
                // Existing project-authored constructors are raw-bodied,
                // so rename detection does not supply the return type.
                newF.ReturnType = new TypeStructure
                {
                    Definition = new SeparatedTokenList
                    {
                        Tokens = new List<PreprocessedToken>
                        {
                            std_Bridge.CreateToken(d.TypeName, PreprocessedTokenType.Identifier, "type", false, []),
                        }
                    }
                };
            }

            // The opener is pinned to the recorded new() line when one exists.
            updatedMember.OpenerLine = d.UnyNewMethodLine
                ?? updatedMember.OpenerLine;

            // Captured before the member replacement; the definition line is set back to this
            // value below.
            long definitionLine = d.DefinitionLine ?? 0;
            _parsedSource.ReplaceMemberData(currentMember, updatedMember);
            _parsedSource.ReplaceMember(currentMember, updatedMember);
            d.UnyNewMethod = newF.Name;
            d.UnyNewMethodLine = newF.OpenerLine;
            _parsedSource.Definition = d;

            // The definition is rewritten only when the member's opener span no longer matches the
            // definition's span.
            if (updatedMember.OpenerLine != d.DefinitionLine
                || updatedMember.OpenerLine + updatedMember.GetOpenerLineCount() - 1 != d.FinishLine)
            {
                int newLineCount = (int)(d.FinishLine ?? 0) - (int)(d.DefinitionLine ?? 0) + 1;
                int delta = newLineCount - (int)(d.LineCount ?? 1);
                d.DefinitionLine = definitionLine;
                d.FinishLine = d.DefinitionLine + newLineCount - 1;
                d.LineCount = newLineCount;

                var lines = _sourceText.SourceLines;
                // Definition lines are 1-based, and every source line from the definition onwards
                // is re-serialised.
                int definitionIndex = (int)definitionLine - 1;
                for (int lineIndex = definitionIndex; lineIndex < lines.Count; lineIndex++)
                    _editSurface.ReplaceLine(lineIndex, d.Serialise(lines[lineIndex]));

                if (delta != 0)
                {
                    // Placeholders after the finish line move by the delta, and the lookup is
                    // rebuilt to match the new positions.
                    _parsedSource.PlaceHolder.OffsetLines(d.FinishLine ?? 0, delta);
                    _parsedSource.PlaceHolder.RebuildLookup();
                }
            }

            _suppressEditorTextUpdate = false;
        }

        if (Definition is TypeInfo typeInfo && typeInfo is ClassInfo classInfo
            && updatedMember is FunctionInfo deInitF
            && deInitF.Name == classInfo.UnyDeInitMethod
            && deInitF.Parameters.Count == 0)
        {
            // Like new(), a deinit return type other than "none" is only logged.
            if (deInitF.ReturnType?.Definition.AsText() != "none")
            {
                Console.WriteLine($"[TabItem] deinit(none) method return changed to: {deInitF.ReturnType?.Definition.AsText()}");
                _statusLogVm.LogError(
                    $"The deinit() method signature has changed to have the return type {(deInitF.ReturnType?.Definition.AsText() ?? "")}. If this is intended then rename it; type must be \"none\".");
            }
        }

        // This replacement runs for every successfully applied body, including the new() path.
        _parsedSource.ReplaceMember(currentMember, updatedMember);
        _semanticAutomationVm.AppliedBodyMemberName = updatedMember.Name;
        // The member's index is recorded as text; IndexOf yields -1 if the member is not in the
        // list.
        _semanticAutomationVm.AppliedBodyKind = _parsedSource.Members.IndexOf(updatedMember).ToString();
        if (updatedMember is ConversationMemberInfo conversation)
            _semanticAutomationVm.AppliedBodyConversationId = conversation.ConversationId;
        // Reconciliation is queued on the UI thread and not awaited, so this handler returns
        // first.
        _ = Dispatcher.UIThread.InvokeAsync(RunReconciliationWorkLoop);
        // Stored normalised so that the editor's echo of this body is caught by the equality check
        // above.
        _lastAppliedMemberDocumentText = ItemTabMemberEditText.Normalise(GetMemberEditorBody(updatedMember));

        // A cached document for the same member and accessor takes the new text without
        // re-entering, and its version goes one past the language service's.
        var cachedEntry = _cachedEditors.FirstOrDefault(kv => IsSameMemberAndAccessor(kv.Key));
        if (cachedEntry.Value != null)
        {
            _suppressEditorTextUpdate = true;
            cachedEntry.Value.Text = value;
            cachedEntry.Value.IsDirty = false;
            _editSurface.SetMemberDocumentVersion(cachedEntry.Value.ResolvedLanguageServiceContext.MemberDocumentVersion + 1);
            _suppressEditorTextUpdate = false;
        }

        OnPendingMembersChanged();
    }
}
