/*
 * Holds the editor fields for constants, enums, notes and the member description panel, and the
 * generated change hooks that write edits in the item editor back into the open source file. Most
 * hooks return early while `_suppressEditorSync` or `_suppressMethodMetadataFlush` is set. They
 * then either reject the input and restore the field, hand a rename off as a semantic rename
 * request, or flush the matching metadata group (method, property or constant) into source. Code
 * that assigns a bound property itself sets `_suppressMethodMetadataFlush` and clears it in a
 * `finally`, so the nested hook returns early.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels
{
    public partial class ItemTabViewModel : ObservableObject
    {
        // --- Constant property members ---

        [ObservableProperty]
        public partial bool IsPropertySharedToggleVisible { get; set; } = false;

        [ObservableProperty]
        public partial string? ConstantName { get; set; }

        [ObservableProperty]
        public partial string? ConstantTypeName { get; set; }

        [ObservableProperty]
        public partial string? ConstantValue { get; set; }

        [ObservableProperty]
        public partial string? ConstantScope { get; set; }

        // --- Enum member properties ---

        [ObservableProperty]
        public partial bool IsEnumSelected { get; set; }

        [ObservableProperty]
        public partial string? EnumName { get; set; }

        [ObservableProperty]
        public partial string? EnumScope { get; set; }

        // --- Note properties ---

        [ObservableProperty]
        public partial bool IsNoteSelected { get; set; }

        [ObservableProperty]
        public partial bool IsNotePreviewMode { get; set; }

        [ObservableProperty]
        public partial string? NoteName { get; set; }

        [ObservableProperty]
        public partial string? NoteContent { get; set; }

        // --- Member Description panel ---

        [ObservableProperty]
        public partial string? MemberDescription { get; set; }

        /// <summary>
        /// Raising change for `IsMemberDeprecationMessageEnabled` keeps anything bound to that
        /// derived flag in step whenever the deprecated toggle flips.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMemberDeprecationMessageEnabled))]
        public partial bool MemberIsDeprecated { get; set; }

        [ObservableProperty]
        public partial string? MemberDeprecationMessage { get; set; }

        [ObservableProperty]
        public partial bool IsMemberAdvancedPanelExpanded { get; set; }

        // --- Selection ---

        partial void OnSelectedMemberNodeChanged(MemberNodeViewModel? value)
        {
            // When the selection is being synchronised from the multi-selection, the set is left
            // as is; otherwise a single assignment replaces it.
            if (!_synchronisingMemberSelection)
            {
                // A null selection becomes an empty collection, so clearing the single selection
                // also clears the multi-selection.
                IEnumerable<MemberNodeViewModel> nodes = value is not null ? [value] : [];
                ReplaceSelectedMemberNodes(nodes);
            }
            // Runs whether or not the multi-selection was replaced.
            ApplySelectedMemberNodeChange(value);
        }

        // --- Body editor ---

        partial void OnEditorTextChanged(string? value)
        {
            // With sync suppressed or no member open, the editor text is not written back
            // anywhere.
            if (_suppressEditorSync || _currentMember is null) return;
            // The undo step is recorded before the source is touched.
            _undoManager.MarkDocumentAction();

            // For a computed property with an accessor chosen, only that accessor's body is
            // edited, using the getter or setter line range to match.
            if (_currentMember is ComputedPropertyMemberInfo computed && _currentComputedAccessor.HasValue)
            {
                string accessorBody = GetComputedAccessorBody(computed, _currentComputedAccessor.Value);
                int startLine = _currentComputedAccessor == ComputedPropertyAccessorKind.Getter
                    ? computed.GetterBodyStartLine
                    : computed.SetterBodyStartLine;
                int closerLine = _currentComputedAccessor == ComputedPropertyAccessorKind.Getter
                    ? computed.GetterCloserLine
                    : computed.SetterCloserLine;
                bool accessorUpdated = TryUpdateBodySource(startLine, closerLine, accessorBody, value, out string accessorCode, out int accessorCaretLine);
                // The new body is stored only after `TryUpdateBodySource` has run, because that
                // call needs the old accessor body captured above.
                SetComputedAccessorBody(computed, _currentComputedAccessor.Value, value);
                if (accessorUpdated)
                {
                    ApplyUpdatedSourceCode(accessorCode, accessorCaretLine);
                    return;
                }
                // If the targeted line replacement fails, the whole member is flushed to source
                // instead.
                FlushToSourceCode();
                return;
            }

            // Same order as the accessor path: the old `Body` is passed in before it is
            // overwritten on the next line.
            bool updated = TryUpdateBodySource(_currentMember.GetBodyStartLine(), _currentMember.CloserLine, _currentMember.Body, value, out string updatedCode, out int caretLine);
            _currentMember.Body = value;
            if (updated)
                ApplyUpdatedSourceCode(updatedCode, caretLine);
            else
                FlushToSourceCode();
            // Listeners are told about the body change after the source has been updated by either
            // route.
            NotifyMemberBodyCodeChanged(_currentMember);
        }

        // --- Method metadata ---

        partial void OnMethodNameChanged(string value)
        {
            // The suppression flag is what stops the `MethodName = baseName` assignment below from
            // re-entering this handler.
            if (_suppressEditorSync || _suppressMethodMetadataFlush) return;

            // When a semantic rename takes over, it owns the edit; the callback lets it write a
            // name back into the field.
            if (TryRequestSemanticMemberRename(value, name => MethodName = name)) return;

            // A typed name carrying type parameters is split: the parameters move to their own
            // field and only the base name is validated.
            if (TrySplitMethodNameTypeParameters(value, out string baseName, out string typeParametersText))
            {
                if (TryRejectInvalidOrdinaryMemberName(baseName, name => MethodName = name)) return;
                if (TryRejectConflictingMethodName(baseName)) return;

                // Both assignments happen under suppression, so a single metadata flush follows
                // instead of one per field.
                _suppressMethodMetadataFlush = true;
                try
                {
                    MethodTypeParametersText = typeParametersText;
                    MethodName = baseName;
                }
                finally { _suppressMethodMetadataFlush = false; }

                FlushMethodMetadataEdits();
                // The full typed text is committed as the name edit, not just the base name.
                CommitMemberNameEdit(value);
                return;
            }

            if (TryRejectInvalidOrdinaryMemberName(value, name => MethodName = name)) return;
            if (TryRejectConflictingMethodName(value)) return;

            FlushMethodMetadataEdits();
            CommitMemberNameEdit(value);
        }

        partial void OnMethodParametersTextChanged(string value)
        {
            // Validation runs before the suppression check, so the message also reflects text
            // loaded by code.
            MethodParametersValidationMessage = GetMethodParametersValidationMessage(value);
            if (_suppressEditorSync || _suppressMethodMetadataFlush) return;

            // The counter is bumped on every non-suppressed edit, including ones rejected just
            // below.
            _parameterRenameRequestVersion++;
            // Text with a parameter syntax error is not written into the member; listeners only
            // hear that the source has uncommitted text.
            if (SourceMemberParser.HasParameterSyntaxError(value))
            {
                UncommittedSourceTextChanged?.Invoke(_sourceFile);
                return;
            }

            if (TryRequestSemanticParameterRename(value)) return;

            FlushMethodMetadataEdits();
        }

        partial void OnMethodExtendsTypeChanged(string value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnMethodExtendsNameChanged(string value)
        {
            if (_suppressEditorSync) return;

            // Input that normalisation would change, or that is not a valid member name, is
            // rejected and the field goes back to the current receiver name, or "value" when there
            // is none.
            string normalised = NormaliseTelsarenIdentifierInput(value);
            if (!string.Equals(value, normalised, StringComparison.Ordinal) || !IsValidOrdinaryMemberName(value))
            {
                string? receiverName = _currentMember is MethodMemberInfo currentMethod
                    ? GetExtensionReceiver(currentMethod)?.Name
                    : null;
                RestoreMemberNameField(string.IsNullOrWhiteSpace(receiverName) ? "value" : receiverName, name => MethodExtendsName = name);
                return;
            }

            // Renaming an existing receiver becomes a semantic parameter rename when a handler is
            // attached; the field first shows the old name again.
            if (!_isInitialMemberNameEdit && SemanticRenameRequested is not null)
            {
                if (_currentMember is MethodMemberInfo method)
                {
                    ParameterInfo? receiver = GetExtensionReceiver(method);
                    if (receiver is not null && receiver.Name != value)
                    {
                        RestoreMemberNameField(receiver.Name, name => MethodExtendsName = name);
                        RequestSemanticParameterRename(receiver.Name, value, method);
                        return;
                    }
                }
            }

            FlushMethodMetadataEdits();
        }

        partial void OnIsExtensionMethodSelectedChanged(bool value)
        {
            if (_suppressEditorSync || _suppressMethodMetadataFlush) return;

            // Shared and override are cleared when the method becomes an extension; the flag is
            // held while these fields are set, and a single flush follows.
            _suppressMethodMetadataFlush = true;
            try
            {
                if (value)
                {
                    IsMethodShared = false;
                    IsMethodOverride = false;
                }
                if (_currentMember is MethodMemberInfo method)
                    RefreshMethodSharedToggleVisibility(method);
            }
            finally { _suppressMethodMetadataFlush = false; }

            FlushMethodMetadataEdits();
        }

        partial void OnMethodTypeParametersTextChanged(string value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnMethodReturnTypeChanged(string value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnMethodScopeChanged(string value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnIsMethodSharedChanged(bool value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnIsMethodAbstractChanged(bool value)
        {
            if (_suppressEditorSync || _suppressMethodMetadataFlush) return;
            if (_currentMember is not MethodMemberInfo method) return;
            if (IsEventHandler) return;
            // Returns when the model already matches, such as after the field is set back below.
            if (method.IsAbstract == value) return;

            // A method can only be made abstract inside an abstract type; otherwise the checkbox
            // is reset to false under suppression.
            if (value && !EnclosingTypeIsAbstract && !method.IsAbstract)
            {
                _suppressMethodMetadataFlush = true;
                try { IsMethodAbstract = false; }
                finally { _suppressMethodMetadataFlush = false; }
                return;
            }

            // Making a method with a non-empty body abstract needs confirmation; with no
            // confirmation handler the change is undone.
            if (value && !string.IsNullOrWhiteSpace(method.Body))
            {
                var confirm = ConfirmAbstractConversionRequested;
                if (confirm is null)
                {
                    _suppressMethodMetadataFlush = true;
                    try { IsMethodAbstract = false; }
                    finally { _suppressMethodMetadataFlush = false; }
                    return;
                }

                // The callback decides later: proceeding applies the transition, declining resets
                // the checkbox.
                confirm(method, proceed =>
                {
                    if (proceed)
                    {
                        ApplyMethodAbstractnessTransition(method, true);
                        return;
                    }
                    _suppressMethodMetadataFlush = true;
                    try { IsMethodAbstract = false; }
                    finally { _suppressMethodMetadataFlush = false; }
                });
                return;
            }

            // Reached when clearing abstract, or when setting it on a method whose body is empty
            // or whitespace.
            ApplyMethodAbstractnessTransition(method, value);
        }

        partial void OnIsMethodOverrideChanged(bool value)
        {
            FlushMethodMetadataEdits();
        }

        partial void OnIsMethodAsyncChanged(bool value)
        {
            if (_suppressEditorSync || _suppressMethodMetadataFlush) return;
            // Event handlers get their async modifier applied directly rather than through the
            // metadata flush.
            if (IsEventHandler)
            {
                ApplyEventHandlerAsyncModifier(value);
                return;
            }
            FlushMethodMetadataEdits();
        }

        // --- Property metadata ---

        partial void OnPropertyNameChanged(string value)
        {
            if (_suppressEditorSync) return;
            if (_currentMember is not PropertyMemberInfo prop) return;

            // Parsing takes the array flag into account; unparsable input restores the name as the
            // editor formats it.
            if (!TryParsePropertyNameEditorInput(value, prop.IsArray, out string parsedName, out _))
            {
                RestoreMemberNameField(FormatPropertyNameForEditor(prop), name => PropertyName = name);
                return;
            }

            // The comparison ignores case, so a change that only alters letter case skips the
            // duplicate and method-conflict checks.
            if (!parsedName.Equals(prop.Name, StringComparison.OrdinalIgnoreCase))
            {
                if (HasDuplicatePropertyName(parsedName, prop) || HasMethodNameConflict(parsedName, prop))
                {
                    RestoreMemberNameField(FormatPropertyNameForEditor(prop), name => PropertyName = name);
                    return;
                }
            }

            // The restore callback adds "()" back for array properties, matching the editor
            // format.
            if (TryRequestSemanticMemberRename(parsedName, name => PropertyName = name + (prop.IsArray ? "()" : ""))) return;

            FlushPropertyEdits();
            // The raw editor text, including any array suffix, is what gets committed.
            CommitMemberNameEdit(value);
        }

        partial void OnPropertyTypeNameChanged(string value)
        {
            FlushPropertyEdits();
        }

        partial void OnPropertyDefaultValueChanged(string value)
        {
            FlushPropertyEdits();
        }

        partial void OnPropertyScopeChanged(string value)
        {
            FlushPropertyEdits();
        }

        partial void OnPropertyIsSharedChanged(bool value)
        {
            FlushPropertyEdits();
        }

        partial void OnPropertyIsReadonlyChanged(bool value)
        {
            FlushPropertyEdits();
        }

        // --- Constant metadata ---

        partial void OnConstantNameChanged(string? value)
        {
            if (_suppressEditorSync) return;

            // The code is saved first, so a pasted declaration that leaves the source unchanged
            // commits no name edit.
            string codeBefore = _sourceFile.Code;
            if (TryApplyPastedConstantDeclaration(value))
            {
                if (_sourceFile.Code != codeBefore)
                    CommitMemberNameEdit(ConstantName);
                return;
            }

            // Unlike the method name handler, a semantic rename is tried before the name is
            // checked for validity.
            if (TryRequestSemanticMemberRename(value, name => ConstantName = name)) return;
            if (TryRejectInvalidOrdinaryMemberName(value, name => ConstantName = name)) return;

            if (_currentMember is ConstantMemberInfo constant)
            {
                // A name clash with another constant or a method restores the constant's stored
                // name.
                if (HasDuplicateConstantName(value, constant) || HasMethodNameConflict(value, constant))
                {
                    RestoreMemberNameField(constant.Name, name => ConstantName = name);
                    return;
                }
            }

            FlushConstantEdits();
            CommitMemberNameEdit(value);
        }

        /// <summary>
        /// Type, value and scope edits each flush the constant straight to source without any
        /// validation here.
        /// </summary>
        partial void OnConstantTypeNameChanged(string? value)
        {
            FlushConstantEdits();
        }

        partial void OnConstantValueChanged(string? value)
        {
            FlushConstantEdits();
        }

        partial void OnConstantScopeChanged(string? value)
        {
            FlushConstantEdits();
        }
    }
}
