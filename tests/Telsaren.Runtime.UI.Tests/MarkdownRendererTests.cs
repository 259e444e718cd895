/*
 * Renders parsed Markdown into an Avalonia StackPanel on the headless platform and inspects the
 * controls that result. Each test builds a MarkdownRenderState around a panel, parses text with
 * MarkdownDocumentService and passes both to MarkdigAvaloniaRenderer.Render. It then reads
 * CTextBlock text, task markers, hyperlinks or the state's image loading fields.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ColorTextBlock.Avalonia;
using Telsaren.MarkdownCore;

namespace Telsaren.Runtime.UI.Tests;

public sealed class MarkdownRendererTests
{
    [AvaloniaFact]
    public void MarkdownFileRendersHeadingsAndTaskList()
    {
        var panel = new StackPanel();
        // The panel sits in a window that is shown before text is read through the selection
        // helper.
        var window = new Window { Content = panel };
        var state = new MarkdownRenderState(panel) { Style = MarkdownViewerDefaults.DarkDefaults };

        MarkdigAvaloniaRenderer.Render(state, MarkdownDocumentService.Parse("""
            # Release notes

            ## Tasks

            - [x] Build the compiler
            - [ ] Ship Studio
            """, allowRawHtml: false));
        window.Show();

        var texts = panel.GetLogicalDescendants().OfType<CTextBlock>().Select(block => block.Text).ToList();
        Assert.Contains("Release notes", texts);
        Assert.Contains("Tasks", texts);
        var markers = panel.GetLogicalDescendants().OfType<MarkdownTaskListMarker>().ToList();
        // One marker per task item, in document order: checked, then unchecked.
        Assert.Equal([true, false], markers.Select(marker => marker.IsChecked));
        MarkdownTextSelection.SelectAll(panel);
        // Carriage returns are removed and the ends trimmed, so only the line content and order
        // are compared, one line per heading or item.
        Assert.Equal("Release notes\nTasks\nBuild the compiler\nShip Studio", MarkdownTextSelection.GetText(panel).Replace("\r", "").Trim());
    }

    [AvaloniaFact]
    public void AnAngleBracketAutolinkRendersAsALink()
    {
        var panel = new StackPanel();
        MarkdigAvaloniaRenderer.Render(new MarkdownRenderState(panel), MarkdownDocumentService.Parse("Write to <ada@example.com>", false));

        var link = panel.GetLogicalDescendants().OfType<CTextBlock>().SelectMany(block => block.Content).OfType<CHyperlink>().Single();
        // An address in angle brackets becomes one hyperlink whose parameter carries the mailto
        // scheme.
        Assert.Equal("mailto:ada@example.com", link.CommandParameter);
    }

    [AvaloniaFact]
    public void RenderingAgainReplacesTheDocumentAndCancelsItsImageLoads()
    {
        var panel = new StackPanel();
        var state = new MarkdownRenderState(panel);
        MarkdigAvaloniaRenderer.Render(state, MarkdownDocumentService.Parse("one\n\ntwo", false));
        // The first render's token is captured before rendering again, so the test can see whether
        // it was cancelled.
        var firstLoads = state.ImageLoadCancellation.Token;

        MarkdigAvaloniaRenderer.Render(state, MarkdownDocumentService.Parse("three", false));

        // "one\n\ntwo" gave two blocks; after the second render only the single paragraph of
        // "three" remains, and the version has counted two renders.
        Assert.Single(panel.Children);
        Assert.True(firstLoads.IsCancellationRequested);
        Assert.Equal(2, state.ImageRenderVersion);
    }
}
