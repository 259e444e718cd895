using System;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using ColorDocument.Avalonia;
using Markdown.Avalonia;

namespace Telsaren.Studio.Views;

internal sealed class MobileSetupMarkdown : MarkdownScrollViewer
{
    /// <summary>
    /// Keeps the MarkdownScrollViewer styles and template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(MarkdownScrollViewer);
    /// <summary>
    /// Reads the private _document field of MarkdownScrollViewer by reflection; the null-forgiving
    /// operator means a missing field fails only later, when Document is first read.
    /// </summary>
    private static readonly FieldInfo DocumentField =
        typeof(MarkdownScrollViewer).GetField("_document", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private DocumentElement Document => (DocumentElement)DocumentField.GetValue(this)!;

    internal MobileSetupMarkdown(string markdown)
    {
        Classes.Add("setup-instructions");
        Focusable = true;
        SelectionEnabled = true;
        Markdown = markdown;
        // Single() throws unless the template yields exactly one ScrollViewer, so the template
        // must already be applied here.
        var scroll = this.GetVisualDescendants().OfType<ScrollViewer>().Single();
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.BringIntoViewOnFocusChange = false;
        // Avalonia resolves dynamic resources from render-time theme
        // dictionaries. Re-apply after rendering so different theme
        // variants update already-highlighted inline/code-block runs.
        ActualThemeVariantChanged += (_, _) =>
            Dispatcher.UIThread.Post(ApplyCodeTheme, DispatcherPriority.Background);
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(ApplyCodeTheme, DispatcherPriority.Background);
        var copy = new MenuItem { Header = "Copy" };
        copy.Click += async (_, _) => await CopySelectionAsync();
        var selectAll = new MenuItem { Header = "Select All" };
        selectAll.Click += (_, _) => SelectAll();
        ContextMenu = new ContextMenu { ItemsSource = new[] { copy, selectAll } };
        // Copy is disabled whenever nothing is selected.
        ContextMenu.Opening += (_, _) => copy.IsEnabled = SelectedText.Length > 0;
    }

    internal string SelectedText => Document.GetSelectedText();

    internal void SelectAll()
    {
        UpdateLayout();
        // Selecting from the origin to one pixel past the rendered bounds covers the whole
        // document; UpdateLayout above makes those bounds current before they are used.
        Document.Select(default, new Point(Document.Control.Bounds.Width + 1, Document.Control.Bounds.Height + 1));
        Focus();
    }

    internal async System.Threading.Tasks.Task CopySelectionAsync()
    {
        var text = SelectedText;
        // An empty selection or no clipboard leaves the clipboard as it was.
        if (!string.IsNullOrEmpty(text) && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    protected override void OnKeyDown(KeyEventArgs args)
    {
        var copyModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Only the exact modifier counts, so Ctrl+Shift+C or Cmd+Alt+A go to the base handler.
        if (args.KeyModifiers == copyModifier && args.Key is Key.A or Key.C)
        {
            if (args.Key == Key.A) SelectAll();
            else _ = CopySelectionAsync();
            args.Handled = true;
            return;
        }
        base.OnKeyDown(args);
    }

    /// <summary>
    /// Resolves the two brushes against the current ActualThemeVariant and writes them onto every
    /// CTextBlock's inline content; it always runs posted at Background priority so the visual tree
    /// is built first.
    /// </summary>
    private void ApplyCodeTheme()
    {
        // MarkdownScrollViewer only resolves the
        // Markdown.* theme resource keys once, at Markdown.set
        // time -- which happens in the SetupWindow constructor,
        // BEFORE the window is attached to the visual tree and
        // long before its Loaded would re-resolve anything.
        // Setting RequestedThemeVariant afterwards therefore
        // cannot restyle the already-resolved inline code runs.
        //
        // Re-walk the parsed inline tree and write the two
        // theme-resolved values (code foreground, inline code
        // background) onto each TextElement -- see
        // DocumentationWindow.ApplyMarkdownInlineCodeTheme for
        // why that same ColorTextBlock engine bug makes static
        // Brush=/Background= stick the same way.
        if (!this.TryFindResource("MarkdownCodeForeground", ActualThemeVariant, out var foreground) ||
            !this.TryFindResource("MarkdownInlineCodeBackground", ActualThemeVariant, out var background))
        {
            return; // window isn't available to resolve live resources
        }

        foreach (var tb in this.GetVisualDescendants().OfType<CTextBlock>())
        {
            DocumentationWindow.ApplyMarkdownInlineCodeTheme(
                tb.Content, (Avalonia.Media.IBrush)foreground, (Avalonia.Media.IBrush)background);
        }
    }
}
