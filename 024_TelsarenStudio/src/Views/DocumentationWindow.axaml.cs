/*
 * Shows the bundled markdown documentation in a window with a navigation tree, a search result
 * list and a markdown viewer. Tree selections, search hits, hyperlinks and the toolbar buttons all
 * funnel into NavigateTo, which records back/forward history, renders the page with rewritten
 * image paths, and posts deferred work to the UI dispatcher. That deferred work themes the
 * rendered visuals and scrolls to an anchor, retrying until the viewer has built its visuals. Copy
 * and select-all, from the keyboard or the macOS menu, act on the focused text box, then the
 * focused editor, then the rendered document. Anchor scrolling and document-wide selection read
 * private viewer state through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Markdown.Avalonia;
using Markdown.Avalonia.Plugins;
using ColorDocument.Avalonia;
using ColorTextBlock.Avalonia;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// Native in-app documentation browser backed by the bundled documentation folder.
/// </summary>
public partial class DocumentationWindow : Window
{
    /// <summary>
    /// Looked up once per process; if the viewer has no such private field this is null, and anchor
    /// scrolling keeps retrying and then stops without scrolling.
    /// </summary>
    private static readonly FieldInfo? HeaderRectsField =
        typeof(MarkdownScrollViewer).GetField("_headerRects", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Null when the field is absent, in which case document selection, copy and select-all over
    /// the rendered page do nothing or yield an empty string.
    /// </summary>
    private static readonly FieldInfo? DocumentField =
        typeof(MarkdownScrollViewer).GetField("_document", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly DocumentationLibrary _library;
    /// <summary>
    /// Receives every external URL and asset file URI; replaceable through the internal constructor
    /// so callers can intercept link opening.
    /// </summary>
    private readonly Action<string> _openDocument;
    private readonly ObservableCollection<DocumentationSearchResult> _searchResults;
    /// <summary>
    /// Back and forward history; both stacks are pushed and popped only by NavigateTo, NavigateBack
    /// and NavigateForward.
    /// </summary>
    private readonly Stack<DocumentationLocation> _backStack;
    private readonly Stack<DocumentationLocation> _forwardStack;
    /// <summary>
    /// Null only until the first successful NavigateTo; back and forward are ignored while it is
    /// null.
    /// </summary>
    private DocumentationLocation? _currentLocation;
    private DocumentationPage? _currentPage;
    /// <summary>
    /// Re-entrancy guard so a selection change raised while a tree link is being opened is ignored.
    /// </summary>
    private bool _isHandlingTreeSelection;
    private bool _isHandlingSearchSelection;

    /// <summary>
    /// Loads the default library and fails construction outright if it cannot be found, rather than
    /// showing an empty window.
    /// </summary>
    public DocumentationWindow()
        : this(
            DocumentationLibrary.TryLoadDefault()
                ?? throw new InvalidOperationException("The bundled documentation folder could not be found."))
    {
    }

    internal DocumentationWindow(DocumentationLibrary library, Action<string>? openDocument = null)
    {
        _library = library;
        // The default handler hands the URL to the operating system shell, which opens it with the
        // registered application.
        _openDocument = openDocument ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        _searchResults = new ObservableCollection<DocumentationSearchResult>();
        _backStack = new Stack<DocumentationLocation>();
        _forwardStack = new Stack<DocumentationLocation>();

        // Named controls used below exist only after InitializeComponent, so all wiring must
        // follow it.
        InitializeComponent();
        SetupNativeMenu();

        NavigationTree.ItemsSource = _library.Navigation;
        SearchResultsList.ItemsSource = _searchResults;

        // Hyperlink routing is installed only when the engine exposes IMarkdownEngine2; otherwise
        // no command is assigned here.
        if (DocumentationMarkdown.Engine is IMarkdownEngine2 markdownEngine)
        {
            markdownEngine.HyperlinkCommand = new DocumentationHyperlinkCommand(OpenDocumentationLink);
        }

        BackButton.Click += (_, _) => NavigateBack();
        ForwardButton.Click += (_, _) => NavigateForward();
        HomeButton.Click += (_, _) => NavigateTo(_library.HomePage.RelativePath, null);
        OpenOnlineButton.Click += (_, _) => OpenExternalUrl("https://docs.telsaren.example");
        SearchBox.TextChanged += (_, _) => UpdateSearchResults();
        NavigationTree.SelectionChanged += OnNavigationSelectionChanged;
        SearchResultsList.SelectionChanged += OnSearchResultSelectionChanged;
        DocumentationMarkdown.DoubleTapped += OnDocumentationMarkdownDoubleTapped;
        // A theme switch changes the resource brushes, so the rendered page is re-themed from the
        // new variant.
        ActualThemeVariantChanged += (_, _) => ScheduleApplyMarkdownVisualTheme();
        // Tunnel routing lets the window see Ctrl/Cmd+C and +A before the focused child handles
        // them.
        AddHandler(InputElement.KeyDownEvent, OnDocumentationWindowKeyDown, RoutingStrategies.Tunnel);
        // The home page is the starting point, so it is shown without pushing any history.
        NavigateTo(_library.HomePage.RelativePath, null, addHistory: false);
    }

    internal void NavigateToPage(string relativePath, string? anchor = null)
    {
        // Jumps requested from outside the window do not add a back entry.
        NavigateTo(relativePath, anchor, addHistory: false);
    }

    private void SetupNativeMenu()
    {
        // The native menu bar is only built on macOS; other platforms use the key handler alone.
        if (!OperatingSystem.IsMacOS())
            return;

        AddHandler(WindowOpenedEvent, OnWindowOpenedForNativeMenu, RoutingStrategies.Bubble | RoutingStrategies.Direct);
    }

    private void OnWindowOpenedForNativeMenu(object? sender, RoutedEventArgs args)
    {
        // Detached on first open so the menu is created once even if the window is opened again.
        RemoveHandler(WindowOpenedEvent, OnWindowOpenedForNativeMenu);
        NativeMenu.SetMenu(this, CreateNativeMenu());
    }

    private NativeMenu CreateNativeMenu()
    {
        // Meta is the Command key, matching the macOS shortcut convention.
        const KeyModifiers modifier = KeyModifiers.Meta;

        var closeItem = new NativeMenuItem("Close")
        {
            Gesture = new KeyGesture(Key.W, modifier),
        };
        closeItem.Click += (_, _) => Close();

        var fileMenu = new NativeMenuItem("File")
        {
            Menu = new NativeMenu
            {
                closeItem,
            },
        };

        var copyItem = new NativeMenuItem("Copy")
        {
            Gesture = new KeyGesture(Key.C, modifier),
        };
        copyItem.Click += async (_, _) => await CopySelectionAsync();

        var selectAllItem = new NativeMenuItem("Select All")
        {
            Gesture = new KeyGesture(Key.A, modifier),
        };
        selectAllItem.Click += (_, _) => SelectAllInActiveContext();

        var editMenu = new NativeMenuItem("Edit")
        {
            Menu = new NativeMenu
            {
                new NativeMenuItem("Undo") { IsEnabled = false },
                new NativeMenuItem("Redo") { IsEnabled = false },
                new NativeMenuItemSeparator(),
                new NativeMenuItem("Cut") { IsEnabled = false, Gesture = new KeyGesture(Key.X, modifier) },
                copyItem,
                new NativeMenuItem("Paste") { IsEnabled = false, Gesture = new KeyGesture(Key.V, modifier) },
                new NativeMenuItemSeparator(),
                selectAllItem,
            },
        };
        // Enabled state is recomputed each time the Edit menu opens, since focus and selection
        // change between openings.
        editMenu.Menu.Opening += (_, _) =>
        {
            copyItem.IsEnabled = CanCopySelection();
            selectAllItem.IsEnabled = CanSelectAll();
        };

        var onlineDocumentationItem = new NativeMenuItem("Online Documentation");
        onlineDocumentationItem.Click += (_, _) => OpenExternalUrl("https://docs.telsaren.example");

        var helpMenu = new NativeMenuItem("Help")
        {
            Menu = new NativeMenu
            {
                onlineDocumentationItem,
            },
        };

        return new NativeMenu
        {
            fileMenu,
            editMenu,
            App.CreateMacOSWindowMenu(this),
            helpMenu,
        };
    }

    private void OnDocumentationWindowKeyDown(object? sender, KeyEventArgs args)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // HasFlag also accepts extra modifiers, so Ctrl+Shift+C is treated like Ctrl+C.
        if (!args.KeyModifiers.HasFlag(modifier))
            return;

        if (args.Key == Key.C)
        {
            // Not awaited so the handler can mark the key handled synchronously.
            _ = CopySelectionAsync();
            args.Handled = true;
        }
        else if (args.Key == Key.A)
        {
            SelectAllInActiveContext();
            args.Handled = true;
        }
    }

    private async Task CopySelectionAsync()
    {
        var selectedText = GetSelectedText();
        // Nothing selected leaves the clipboard unchanged instead of clearing it.
        if (string.IsNullOrEmpty(selectedText))
            return;

        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(selectedText);
    }

    private bool CanCopySelection()
    {
        return !string.IsNullOrEmpty(GetSelectedText());
    }

    private bool CanSelectAll()
    {
        var textBox = GetFocusedTextBox();
        if (!string.IsNullOrEmpty(textBox?.Text))
            return true;

        var textEditor = GetFocusedTextEditor();
        if (!string.IsNullOrEmpty(textEditor?.Text))
            return true;

        // With no focused text control, select-all applies to the rendered page, which is possible
        // whenever a page is loaded.
        return _currentPage is not null;
    }

    /// <summary>
    /// Precedence matches SelectAllInActiveContext: focused text box, then focused editor, then the
    /// rendered document.
    /// </summary>
    private string GetSelectedText()
    {
        var textBoxSelection = GetSelectedText(GetFocusedTextBox());
        if (!string.IsNullOrEmpty(textBoxSelection))
            return textBoxSelection;

        var textEditor = GetFocusedTextEditor();
        // Uses the editor's own selection, so an empty selection falls through to the
        // documentation text.
        if (textEditor?.TextArea.Selection.Length > 0)
            return textEditor.TextArea.Selection.GetText();

        return GetSelectedDocumentationText();
    }

    private void SelectAllInActiveContext()
    {
        var textBox = GetFocusedTextBox();
        if (textBox is not null)
        {
            textBox.SelectAll();
            return;
        }

        var textEditor = GetFocusedTextEditor();
        if (textEditor is not null)
        {
            textEditor.SelectAll();
            return;
        }

        SelectAllDocumentation();
    }

    private string GetSelectedDocumentationText()
    {
        return DocumentField?.GetValue(DocumentationMarkdown) is DocumentElement renderedDocument
            ? renderedDocument.GetSelectedText()
            : string.Empty;
    }

    private void SelectAllDocumentation()
    {
        if (DocumentField?.GetValue(DocumentationMarkdown) is not DocumentElement renderedDocument)
            return;

        // Uses the larger of the rendered content and viewer sizes, plus one pixel, so the end
        // point lies past the last glyph and the whole page is covered.
        var width = Math.Max(renderedDocument.Control.Bounds.Width, DocumentationMarkdown.Bounds.Width);
        var height = Math.Max(renderedDocument.Control.Bounds.Height, DocumentationMarkdown.Bounds.Height);
        renderedDocument.Select(new Point(0, 0), new Point(width + 1, height + 1));
        DocumentationMarkdown.Focus();
    }

    private TextBox? GetFocusedTextBox()
    {
        return GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
    }

    private TextEditor? GetFocusedTextEditor()
    {
        // Focus usually lands on an inner part of the editor, so the visual tree is walked upward
        // to find the enclosing TextEditor.
        if (GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not Visual focusedVisual)
            return null;

        for (Visual? visual = focusedVisual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is TextEditor textEditor)
                return textEditor;
        }

        return null;
    }

    private static string GetSelectedText(TextBox? textBox)
    {
        if (textBox?.Text is not { } text)
            return string.Empty;

        var length = text.Length;
        // SelectionStart exceeds SelectionEnd after a backward drag, so the pair is ordered and
        // clamped; for "hello" with start 4 and end 1 the result is "ell".
        var selectionStart = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, length);
        var selectionEnd = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, length);
        if (selectionEnd <= selectionStart)
            return string.Empty;

        return text.Substring(selectionStart, selectionEnd - selectionStart);
    }

    private void OnDocumentationMarkdownDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (!TrySelectDocumentationWord(args))
            return;

        // Marked handled only when a word was selected; otherwise the viewer's default handling
        // proceeds.
        args.Handled = true;
    }

    private bool TrySelectDocumentationWord(TappedEventArgs args)
    {
        // Each CTextBlock is hit-tested by converting the tap into its own coordinates against a
        // rectangle starting at its origin.
        foreach (var textBlock in DocumentationMarkdown.GetVisualDescendants().OfType<CTextBlock>())
        {
            var position = args.GetPosition(textBlock);
            var bounds = new Rect(textBlock.Bounds.Size);
            if (!bounds.Contains(position))
                continue;

            var text = textBlock.Text;
            if (string.IsNullOrEmpty(text))
                continue;

            // The text pointer keeps its character index to itself, so the index is the length of
            // the text selected from the start up to the pointer; the selection is replaced below.
            textBlock.Select(textBlock.GetBegin(), textBlock.CalcuatePointerFrom(position.X, position.Y));
            var index = textBlock.GetSelectedText().Length;
            textBlock.ClearSelection();
            index = Math.Clamp(index, 0, text.Length);
            // A tap just past a word, on its trailing space or at the text end, steps back one
            // character; in "foo bar" a tap at index 3 moves to 2 and selects "foo".
            if (index == text.Length || (index > 0 && !IsWordSelectionChar(text[index])))
                index--;
            // A tap on punctuation or whitespace with no word to its left returns false and leaves
            // the selection alone.
            if (index < 0 || !IsWordSelectionChar(text[index]))
                return false;

            var start = index;
            // Grows left and then right over word characters; from index 2 in "foo bar" this gives
            // start 0 and end 3.
            while (start > 0 && IsWordSelectionChar(text[start - 1]))
                start--;

            var end = index + 1;
            while (end < text.Length && IsWordSelectionChar(text[end]))
                end++;

            // Any selection spanning other blocks is cleared first so only the tapped word stays
            // selected.
            ClearDocumentationSelection();
            textBlock.Select(start, end);
            DocumentationMarkdown.Focus();
            return true;
        }

        return false;
    }

    private void ClearDocumentationSelection()
    {
        if (DocumentField?.GetValue(DocumentationMarkdown) is DocumentElement renderedDocument)
            renderedDocument.UnSelect();
    }

    private static bool IsWordSelectionChar(char c)
    {
        // Underscore counts as part of a word, so "max_value" is selected whole while "a-b" stops
        // at the hyphen.
        return char.IsLetterOrDigit(c) || c == '_';
    }

    private void ScheduleApplyMarkdownVisualTheme()
    {
        var attempts = 0;
        void Apply()
        {
            // Retries while the rendered visuals are missing: a failed first run reposts up to
            // eight more times, nine runs in total.
            if (!ApplyMarkdownVisualTheme() && attempts++ < 8)
                Dispatcher.UIThread.Post(Apply, DispatcherPriority.Background);
        }

        Dispatcher.UIThread.Post(Apply, DispatcherPriority.Background);
    }

    private bool ApplyMarkdownVisualTheme()
    {
        // Materialized once because table theming and text-block theming both walk the same
        // snapshot.
        var descendants = DocumentationMarkdown.GetVisualDescendants().ToList();
        var textBlocks = descendants.OfType<CTextBlock>().ToList();
        // No text blocks means the markdown has not been laid out yet; false asks the scheduler to
        // try again.
        if (textBlocks.Count == 0)
            return false;

        var inlineCodeForeground = GetBrush("MarkdownCodeForeground", Brushes.White);
        var inlineCodeBackground = GetBrush("MarkdownInlineCodeBackground", Brushes.Transparent);
        var selectionBrush = GetBrush("MarkdownSelectionBrush", Brushes.DodgerBlue);
        // The viewer and each text block both get the selection brush so selection colour matches
        // across blocks.
        DocumentationMarkdown.SelectionBrush = selectionBrush;
        ApplyMarkdownTableTheme(
            descendants,
            GetBrush("MarkdownTableHeaderBackground", Brushes.DimGray),
            GetBrush("EditorBackground", Brushes.Transparent),
            GetBrush("MarkdownTableAlternateRowBackground", Brushes.Transparent),
            GetBrush("MarkdownTableBorder", Brushes.Gray),
            GetBrush("EditorForeground", Brushes.White),
            GetBrush("MarkdownHeadingForeground", Brushes.White));
        MarkdownLinkTheme.Apply(
            textBlocks,
            GetBrush("MarkdownLinkForeground", Brushes.DodgerBlue),
            GetBrush("MarkdownLinkHoverForeground", Brushes.LightBlue));

        var inlineCodeRuns = 0;
        foreach (var textBlock in textBlocks)
        {
            textBlock.SelectionBrush = selectionBrush;
            inlineCodeRuns += ApplyMarkdownInlineCodeTheme(textBlock.Content, inlineCodeForeground, inlineCodeBackground);
        }

        // Reports success when the page has no inline code, or when at least one code run was
        // styled; a page with inline code but no styled runs has not rendered fully and is
        // retried.
        return !CurrentPageContainsInlineCode() || inlineCodeRuns > 0;
    }

    internal static int ApplyMarkdownTableTheme(
        IEnumerable<Visual> descendants,
        IBrush headerBackground,
        IBrush oddRowBackground,
        IBrush evenRowBackground,
        IBrush borderBrush,
        IBrush bodyForeground,
        IBrush headerForeground)
    {
        // Reuses a materialized collection when given one, and otherwise copies once, since the
        // sequence is enumerated twice.
        var allDescendants = descendants as IReadOnlyCollection<Visual> ?? descendants.ToArray();
        var themedRows = 0;
        foreach (var border in allDescendants.OfType<Border>())
        {
            // Borders that are the table itself, or cells whose parent grid is a table, get the
            // border brush.
            if (border.Classes.Contains("Table")
                || (border.GetVisualParent() is Grid parentGrid && parentGrid.Classes.Contains("Table")))
            {
                border.BorderBrush = borderBrush;
            }

            if (border.Classes.Contains("TableHeader"))
            {
                border.Background = headerBackground;
                themedRows++;
            }
            else if (border.Classes.Contains("OddTableRow"))
            {
                border.Background = oddRowBackground;
                themedRows++;
            }
            else if (border.Classes.Contains("EvenTableRow"))
            {
                border.Background = evenRowBackground;
                themedRows++;
            }
        }

        foreach (var textBlock in allDescendants.OfType<CTextBlock>())
        {
            // Text colour comes from the nearest ancestor row border; text outside tables has none
            // and keeps its colour.
            var row = textBlock.GetVisualAncestors()
                .OfType<Border>()
                .FirstOrDefault(border => border.Classes.Contains("TableHeader")
                    || border.Classes.Contains("OddTableRow")
                    || border.Classes.Contains("EvenTableRow"));
            if (row is null)
                continue;

            textBlock.Foreground = row.Classes.Contains("TableHeader") ? headerForeground : bodyForeground;
        }

        // Counts header and body row borders styled; ApplyMarkdownVisualTheme ignores the value.
        return themedRows;
    }

    internal static int ApplyMarkdownInlineCodeTheme(
        IEnumerable<CInline> inlines,
        IBrush inlineCodeForeground,
        IBrush inlineCodeBackground)
    {
        var themedRuns = 0;
        foreach (var inline in inlines)
        {
            // Code runs are styled, and spans are recursed into, so code nested in bold or link
            // spans is also counted.
            if (inline is CCode code)
            {
                code.Foreground = inlineCodeForeground;
                code.Background = inlineCodeBackground;
                code.Padding = new Thickness(2);
                code.CornerRadius = new CornerRadius(3);
                themedRuns++;
            }

            if (inline is CSpan span)
                themedRuns += ApplyMarkdownInlineCodeTheme(span.Content, inlineCodeForeground, inlineCodeBackground);
        }

        return themedRuns;
    }

    private IBrush GetBrush(string key, IBrush fallback)
    {
        // Resolves the resource for the current theme variant and falls back when the key is
        // missing or is not a brush.
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;
    }

    private bool CurrentPageContainsInlineCode()
    {
        var markdown = _currentPage?.Markdown;
        // Fenced blocks are stripped before matching so backticks inside code blocks are not
        // mistaken for inline code.
        return !string.IsNullOrEmpty(markdown)
            && InlineCodeRegex().IsMatch(FencedCodeBlockRegex().Replace(markdown, string.Empty));
    }

    private void OnNavigationSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores re-entrant changes, non-navigation items and nodes without a target, such as
        // pure grouping nodes.
        if (_isHandlingTreeSelection ||
            NavigationTree.SelectedItem is not DocumentationNavNode node ||
            string.IsNullOrWhiteSpace(node.Target))
        {
            return;
        }

        _isHandlingTreeSelection = true;
        try
        {
            // Tree targets go through link resolution, so they may be pages, anchors, external
            // URLs or assets.
            OpenDocumentationLink(node.Target);
        }
        finally
        {
            _isHandlingTreeSelection = false;
        }
    }

    private void OnSearchResultSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isHandlingSearchSelection ||
            SearchResultsList.SelectedItem is not DocumentationSearchResult result)
        {
            return;
        }

        _isHandlingSearchSelection = true;
        try
        {
            NavigateTo(result.PagePath, result.Anchor);
        }
        finally
        {
            _isHandlingSearchSelection = false;
            // Clearing the selection lets the same result be chosen again; the resulting change
            // event is ignored because no item is selected.
            SearchResultsList.SelectedItem = null;
        }
    }

    internal void OpenDocumentationLink(object? parameter)
    {
        var target = parameter?.ToString();
        if (string.IsNullOrWhiteSpace(target))
            return;

        // Relative links resolve against the current page, or against the home page before any
        // page has loaded.
        var currentPath = _currentPage?.RelativePath ?? _library.HomePage.RelativePath;
        var link = _library.ResolveLink(target, currentPath);
        switch (link.Kind)
        {
            case DocumentationLinkKind.Internal:
                NavigateTo(link.PagePath!, link.Anchor);
                break;
            case DocumentationLinkKind.External:
                OpenExternalUrl(link.ExternalUri!.ToString());
                break;
            case DocumentationLinkKind.Asset:
                // Asset files are handed to the external opener as file URIs rather than rendered
                // in the viewer.
                OpenExternalUrl(new Uri(link.AssetPath!).AbsoluteUri);
                break;
            case DocumentationLinkKind.Missing:
                // A missing target is reported in the status bar and the current page stays as it
                // is.
                StatusText.Text = "Documentation link not found: " + target;
                break;
        }
    }

    private void NavigateBack()
    {
        // A current location is required so it can be moved onto the forward stack; NavigateTo is
        // called without history to avoid pushing twice.
        if (_backStack.Count == 0 || _currentLocation is null)
            return;

        _forwardStack.Push(_currentLocation);
        var destination = _backStack.Pop();
        NavigateTo(destination.PagePath, destination.Anchor, addHistory: false);
    }

    private void NavigateForward()
    {
        if (_forwardStack.Count == 0 || _currentLocation is null)
            return;

        _backStack.Push(_currentLocation);
        var destination = _forwardStack.Pop();
        NavigateTo(destination.PagePath, destination.Anchor, addHistory: false);
    }

    private void NavigateTo(string pagePath, string? anchor, bool addHistory = true)
    {
        var page = _library.GetPage(pagePath);
        // An unknown page leaves the current page, history and scroll position unchanged.
        if (page is null)
        {
            StatusText.Text = "Documentation page not found: " + pagePath;
            return;
        }

        // A null anchor becomes an empty string so record equality treats "no anchor"
        // consistently.
        var location = new DocumentationLocation(page.RelativePath, anchor ?? string.Empty);
        // Re-opening the exact current page and anchor adds no history entry; any new location
        // clears the forward stack.
        if (addHistory && _currentLocation is not null && _currentLocation != location)
        {
            _backStack.Push(_currentLocation);
            _forwardStack.Clear();
        }

        _currentLocation = location;
        _currentPage = page;
        PageTitleText.Text = page.Title;
        // Scroll is reset before the new markdown is assigned so each page opens at the top unless
        // an anchor scroll follows.
        DocumentationMarkdown.ScrollValue = new Vector(0, 0);
        DocumentationMarkdown.Markdown = PrepareMarkdown(page);
        // The new page creates fresh visuals, so theming must be reapplied after they are built.
        ScheduleApplyMarkdownVisualTheme();
        StatusText.Text = Path.Combine(_library.RootDirectory, page.RelativePath);
        UpdateNavigationButtons();

        if (!string.IsNullOrWhiteSpace(anchor))
            ScheduleScrollToAnchor(anchor);
    }

    private string PrepareMarkdown(DocumentationPage page)
    {
        var markdown = DocumentationHeadingSyntax.RemoveExplicitAnchors(page.Markdown);
        // Image links resolved to local assets are rewritten to absolute URIs so the viewer can
        // load them; others keep their original text.
        return ImageRegex().Replace(
            markdown,
            match =>
            {
                var href = match.Groups["href"].Value;
                var link = _library.ResolveImage(href, page.RelativePath);
                if (link.Kind != DocumentationLinkKind.Asset || link.AssetPath is null)
                    return match.Value;

                var imageUri = new Uri(link.AssetPath).AbsoluteUri;
                return $"![{match.Groups["alt"].Value}]({imageUri})";
            });
    }

    private void UpdateSearchResults()
    {
        var query = SearchBox.Text ?? string.Empty;
        _searchResults.Clear();

        // An empty or whitespace query restores the navigation tree in place of the result list.
        if (string.IsNullOrWhiteSpace(query))
        {
            NavigationTree.IsVisible = true;
            SearchResultsList.IsVisible = false;
            return;
        }

        // The library search is capped at 25 results.
        foreach (var result in _library.Search(query, 25))
            _searchResults.Add(result);

        NavigationTree.IsVisible = false;
        SearchResultsList.IsVisible = true;
    }

    private void UpdateNavigationButtons()
    {
        BackButton.IsEnabled = _backStack.Count > 0;
        ForwardButton.IsEnabled = _forwardStack.Count > 0;
    }

    private void ScheduleScrollToAnchor(string anchor)
    {
        var attempts = 0;
        void Scroll()
        {
            // Retries until the header rectangles exist: up to thirteen runs in total.
            if (!TryScrollToAnchor(anchor) && attempts++ < 12)
                Dispatcher.UIThread.Post(Scroll, DispatcherPriority.Background);
        }

        Dispatcher.UIThread.Post(Scroll, DispatcherPriority.Background);
    }

    /// <summary>
    /// True ends the retries, whether it scrolled or failed for good; false means the rendered
    /// headers are not available yet.
    /// </summary>
    private bool TryScrollToAnchor(string anchor)
    {
        var page = _currentPage;
        if (page is null)
            return true;

        // Anchors match case-insensitively, and a heading may carry several anchors.
        var heading = page.Headings.FirstOrDefault(item =>
            item.Anchors.Contains(anchor, StringComparer.OrdinalIgnoreCase));
        if (heading is null)
        {
            StatusText.Text = "Documentation anchor not found: #" + anchor;
            return true;
        }

        // Header rectangles are read from the viewer's private state and matched by text and
        // level, since they carry no anchor.
        if (HeaderRectsField?.GetValue(DocumentationMarkdown) is not IEnumerable headerRects)
            return false;

        foreach (var headerRect in headerRects)
        {
            var type = headerRect.GetType();
            var header = type.GetProperty("Header")?.GetValue(headerRect);
            var title = header?.GetType().GetProperty("Text")?.GetValue(header) as string;
            var level = header?.GetType().GetProperty("Level")?.GetValue(header) as int?;
            if (!string.Equals(title, heading.Title, StringComparison.OrdinalIgnoreCase) ||
                level != heading.Level)
            {
                continue;
            }

            if (type.GetProperty("BaseBound")?.GetValue(headerRect) is not Rect destination)
                return false;

            // Leaves 12 pixels above the heading, clamped at zero; a header at y 300 scrolls to
            // 288 and one at y 5 scrolls to 0.
            DocumentationMarkdown.ScrollValue = new Vector(0, Math.Max(0, destination.Y - 12));
            return true;
        }

        return false;
    }

    private void OpenExternalUrl(string url)
    {
        // Failures from the opener are reported in the status bar instead of escaping to the click
        // handler.
        try
        {
            _openDocument(url);
            StatusText.Text = url;
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not open " + url + ": " + exception.Message;
        }
    }

    /// <summary>
    /// Value equality on page path and anchor is what NavigateTo uses to skip duplicate history
    /// entries.
    /// </summary>
    private sealed record DocumentationLocation(string PagePath, string Anchor);

    /// <summary>
    /// Always executable, so CanExecuteChanged is never raised and its accessors do nothing.
    /// </summary>
    private sealed class DocumentationHyperlinkCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object?> _execute;

        public DocumentationHyperlinkCommand(Action<object?> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }
    }

    /// <summary>
    /// Captures the alt text and the href up to the first closing parenthesis of a markdown image.
    /// </summary>
    [GeneratedRegex("!\\[(?<alt>[^\\]]*)\\]\\((?<href>[^)]+)\\)")]
    private static partial Regex ImageRegex();

    /// <summary>
    /// Lazily matches from one triple backtick to the next, across line breaks.
    /// </summary>
    [GeneratedRegex("```[\\s\\S]*?```")]
    private static partial Regex FencedCodeBlockRegex();

    /// <summary>
    /// Matches single-backtick spans on one line that are not part of a longer backtick run; "`x`"
    /// matches but "``" does not.
    /// </summary>
    [GeneratedRegex("(?<!`)`[^`\\r\\n]+`(?!`)")]
    private static partial Regex InlineCodeRegex();
}
