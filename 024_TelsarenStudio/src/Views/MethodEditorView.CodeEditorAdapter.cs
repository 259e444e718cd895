/*
 * Connects the method editor view to a shared code-editor component through
 * ITelsarenCodeEditorAdapter. Each property reads the owner's bound view model, main view model or
 * editor on every access instead of caching it. Definition requests find the main view model on
 * demand, resolve the symbol through the go-to-definition provider, then report the outcome in the
 * status text or navigate to the member. A hover request record and a shared content template are
 * declared alongside it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Rendering;
using Telsaren.Compiler;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;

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

        /// <summary>
        /// Falls back to fixed text when no view model is bound.
        /// </summary>
        public string DisplayName =>
            _owner._boundViewModel?.SourceFile.Name ?? "Telsaren source";

        /// <summary>
        /// Prefers the bound view model's active document, then the non-body document, then the
        /// editor's own document.
        /// </summary>
        public TextDocument? Document =>
            _owner._boundViewModel?.ActiveDocument
            ?? _owner._nonBodyDocument
            ?? _owner._editor?.Document;

        /// <summary>
        /// Comparing with true makes a missing view model count as not dirty.
        /// </summary>
        public bool IsDirty =>
            _owner._boundViewModel?.SourceFile.IsDirty == true;

        public bool IsReadOnly =>
            _owner._mainVm?.IsSolutionReadOnly == true;

        /// <summary>
        /// With no main view model, completion falls back to the standard library application
        /// catalog.
        /// </summary>
        public IBuiltInApiCatalog BuiltInApiCatalog =>
            _owner._mainVm?.CompletionProvider.BuiltInApiCatalog
            ?? Telsaren.StdLib.StdLibMetadata.ApplicationCatalog;

        public CompletionProvider? CompletionProvider =>
            _owner._mainVm?.CompletionProvider;

        public HoverInfoProvider? HoverInfoProvider =>
            _owner._mainVm?.HoverInfoProvider;

        public GoToDefinitionProvider? GoToDefinitionProvider =>
            _owner._mainVm?.GoToDefinitionProvider;

        /// <summary>
        /// ToArray returns a snapshot, and an empty array when there is no main view model.
        /// </summary>
        public IReadOnlyList<Telsaren.Studio.Services.CompilationError> Diagnostics =>
            _owner._mainVm?.AnalysisErrors.ToArray() ?? Array.Empty<Telsaren.Studio.Services.CompilationError>();

        public CompletionContext CreateCompletionContext(CompletionTrigger trigger, int cursorOffset) =>
            _owner.BuildCompletionContext(trigger, cursorOffset);

        public DefinitionTarget? ResolveDefinition(
            CompletionContext context,
            string wordAtCursor,
            string fullLineText,
            int wordStartColumn)
        {
            // Finds the main view model on first use and stores it on the owner, so later calls
            // skip the lookup.
            _owner._mainVm ??= _owner.FindMainViewModel();
            // Returns null when there is no solution or either provider is missing.
            if (_owner._mainVm?.CurrentSolution == null ||
                CompletionProvider == null ||
                GoToDefinitionProvider == null)
            {
                return null;
            }

            // A bound source file gets its own resolved language project; otherwise the main view
            // model's editor language project is used.
            return GoToDefinitionProvider.Resolve(
                CompletionProvider,
                context,
                wordAtCursor,
                fullLineText,
                wordStartColumn,
                _owner._mainVm.CurrentSolution,
                _owner._boundViewModel?.SourceFile is { } sourceFile
                    ? _owner._mainVm.ResolveEditorLanguageProject(sourceFile)
                    : _owner._mainVm.EditorLanguageProject);
        }

        public void NavigateToDefinition(DefinitionTarget? target, string symbolName)
        {
            _owner._mainVm ??= _owner.FindMainViewModel();
            if (_owner._mainVm == null)
                return;

            // Missing and built-in targets only set the status text.
            if (target == null)
            {
                _owner._mainVm.StatusText = "Cannot find definition of '" + symbolName + "'";
                return;
            }

            if (target.IsBuiltIn)
            {
                _owner._mainVm.StatusText = "'" + symbolName + "' is a built-in symbol";
                return;
            }

            // A target that has no navigation key is ignored without any message.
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
        /// Builds a new value on each read, with inlay hints and snippets both enabled.
        /// </summary>
        public TelsarenCodeEditorFeatures Features => new(EnableInlayHints: true, EnableSnippets: true);
    }

    /// <summary>
    /// Holds a hover request's id with its word, start offset, line text and column, and whether
    /// overloads are expanded.
    /// </summary>
    private sealed record PendingHoverInfo(
        int RequestId,
        string Word,
        int WordStartOffset,
        string FullLineText,
        int WordStartColumn,
        bool ExpandOverloads);

    /// <summary>
    /// Shared by all instances: a Border takes the templated control's background and padding and
    /// wraps a ContentPresenter bound to its content, content template and alignments.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> ContentChromeTemplate = new((_, _) =>
        new Border
        {
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
            },
        });
}
