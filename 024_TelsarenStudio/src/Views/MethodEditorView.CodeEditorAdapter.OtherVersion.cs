/*
 * An adapter nested in MethodEditorView gives a code editor component access to the view's bound
 * method view model, the main view model and the editor's document through
 * ITelsarenCodeEditorAdapter. Most members read the owner's fields again on each access and fall
 * back to defaults when either view model is null. Definition lookup and navigation first fill the
 * owner's _mainVm through FindMainViewModel if it is still null, then pass the work to
 * GoToDefinitionProvider and NavigateToMember. A private record holds the data of one hover
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using AvaloniaEdit.Document;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Editor;
using Telsaren.Studio.ViewModels;
using Telsaren.Compiler;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    private sealed class MethodEditorCodeEditorAdapter : ITelsarenCodeEditorAdapter
    {
        private readonly MethodEditorView _owner;

        public MethodEditorCodeEditorAdapter(MethodEditorView owner)
        {
            _owner = owner;
        }

        public string DisplayName => _owner._boundViewModel?.SourceFile.Name ?? "Telsaren source";
        /// <summary>
        /// The document falls back from the bound view model's active document to the non-body
        /// document, then to the editor's own document, so it is null when none of these is set.
        /// </summary>
        public TextDocument Document => _owner._boundViewModel?.ActiveDocument ?? _owner._nonBodyDocument ?? _owner._editor?.Document;
        public bool IsDirty => _owner._boundViewModel?.SourceFile.IsDirty ?? false;
        public bool IsReadOnly => _owner._mainVm?.IsSolutionReadOnly ?? false;
        public IBuiltInApiCatalog BuiltInApiCatalog => _owner._mainVm?.CompletionProvider.BuiltInApiCatalog ?? Telsaren.StdLib.StdLibMetadata.ApplicationCatalog;
        public CompletionProvider CompletionProvider => _owner._mainVm?.CompletionProvider;
        public HoverInfoProvider HoverInfoProvider => _owner._mainVm?.HoverInfoProvider;
        public GoToDefinitionProvider GoToDefinitionProvider => _owner._mainVm?.GoToDefinitionProvider;
        /// <summary>
        /// The analysis errors are copied into a new array on each read; with no main view model an
        /// empty array is returned.
        /// </summary>
        public IReadOnlyList<CompilationError> Diagnostics => _owner._mainVm?.AnalysisErrors.ToArray() ?? Array.Empty<CompilationError>();

        public CompletionContext CreateCompletionContext(CompletionTrigger trigger, int cursorOffset)
        {
            return _owner.BuildCompletionContext(trigger, cursorOffset, null);
        }

        public DefinitionTarget ResolveDefinition(CompletionContext context, string wordAtCursor, string fullLineText, int wordStartColumn)
        {
            // The main view model is looked up only when the cached field is null, and resolution
            // returns null when there is no current solution or either provider is missing.
            _owner._mainVm ??= _owner.FindMainViewModel();
            if (_owner._mainVm?.CurrentSolution == null || CompletionProvider == null || GoToDefinitionProvider == null)
                return null;

            // The project passed is the one resolved for the bound source file when there is one,
            // otherwise the main view model's editor language project.
            return GoToDefinitionProvider.Resolve(
                CompletionProvider,
                context,
                wordAtCursor,
                fullLineText,
                wordStartColumn,
                _owner._mainVm.CurrentSolution,
                _owner._boundViewModel?.SourceFile is { } file
                    ? _owner._mainVm.ResolveEditorLanguageProject(file)
                    : _owner._mainVm.EditorLanguageProject);
        }

        public void NavigateToDefinition(DefinitionTarget target, string symbolName)
        {
            _owner._mainVm ??= _owner.FindMainViewModel();
            if (_owner._mainVm == null)
                return;

            // A missing or built-in target only sets the status text; a target without a
            // navigation key does nothing at all.
            if (target == null)
            {
                _owner._mainVm.StatusText = $"Cannot find definition of '{symbolName}'";
                return;
            }

            if (target.IsBuiltIn)
            {
                _owner._mainVm.StatusText = $"'{symbolName}' is a built-in symbol";
                return;
            }

            if (target.NavigationKey != null)
            {
                _owner._mainVm.NavigateToMember(
                    target.NavigationKey,
                    target.MemberName,
                    target.MemberKind,
                    target.SourceLine);
            }
        }

        /// <summary>
        /// A new features value with both flags true is built on each read.
        /// </summary>
        public TelsarenCodeEditorFeatures Features => new(true, true);
    }

    /// <summary>
    /// Carries the word, its start offset and column, the line text and an overload-expansion flag
    /// for one hover request, tagged with its request id.
    /// </summary>
    private sealed record PendingHoverInfo(
        int RequestId,
        string Word,
        int WordStartOffset,
        string FullLineText,
        int WordStartColumn,
        bool ExpandOverloads);
}
