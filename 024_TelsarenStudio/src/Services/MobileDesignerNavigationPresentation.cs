/*
 * Builds a navigation snapshot from an authored stack or tab root, so the live designer shows the
 * document inside its branch. It then measures where the document's page frame lands and widens
 * the environment's safe insets to cover the surrounding chrome. Prepare works out the selected
 * stack and pushes the document on top when the document is not that stack's root page. One
 * presentation stays in Host until the composition key changes or Release runs. A null root, a
 * page root or a tab root with no children releases the presentation and returns the environment
 * unchanged.
 */
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Styling;

namespace Telsaren.Studio.Services;

// A document that is persistent content in a stack or tab branch retains
// that authored branch in the live designer.  The fixed header never becomes
// the document's unrelated native parent.
internal sealed class MobileDesignerNavigationPresentation
{
    public ContentControl Host { get; } = new();

    MobileAvaloniaPresentation? _presentation;
    string? _composition;

    // Margins reduce the branch's bounded root before it is measured.  The
    // native frame then supplies exact layout, state, and drawing clips.
    public MobileLayoutEnvironment Prepare(
        MobileLayoutDocument document,
        MobileNavigationNode? root,
        MobileLayoutEnvironment environment,
        Control viewport)
    {
        // Nothing needs wrapping here, so any earlier presentation is dropped.
        if (root is null || root.Kind == MobileNavigationNodeKind.Page
            || (root.Kind == MobileNavigationNodeKind.Tabs && root.Children.Count == 0))
        {
            Release();
            return environment;
        }
        var nodes = root.Kind == MobileNavigationNodeKind.Tabs
                ? root.Children
                : [root];
        // The stack whose root page is the document is selected; otherwise the initial tab is
        // used, and Math.Max turns a miss (-1) into stack 0.
        var selected = nodes.FindIndex(
            node => RootSource(node) == document.PageId);
        if (selected < 0) selected = Math.Max(0, nodes.FindIndex(
            node => node.Id == root.InitialTabId));
        // Each stack starts with its root page, and only a root that is the document gets the
        // document's header; the selected stack also gets the document pushed when its root is
        // another page, so its top page always shows the document.
        var stacks = nodes.Select((node, index) => new MobileStackSnapshot(
            node.Id,
            node.Header,
            [
                new MobilePageSnapshot(
                    node.Id,
                    RootSource(node),
                    RootSource(node) == document.PageId ? document.Header : "",
                    0),
                ..(index == selected
                   && RootSource(node) != document.PageId
                    ? new[] { new MobilePageSnapshot(
                        document.PageId, document.PageId, document.Header, 0) }
                    : [])
            ],
            MobileNavigationIcons.TryGetSymbol(
                    node.Icon,
                    out var symbol)
                ? new MobileTabIconSnapshot(symbol.Value, null)
                : null)).ToArray();
        // A tab bar is shown only for a tab root; a stack root becomes a single stack.
        var snapshot = new MobileNavigationSnapshot(
            stacks,
            selected,
            root.Kind == MobileNavigationNodeKind.Tabs,
            true);
        // Key example: tabs A (page A) and B (pages B, D) give "True:A:A;B:B,D"; changing only
        // headers or icons keeps the key and reuses the presentation.
        var composition = $"{snapshot.HasTabs}:" + string.Join(";", stacks.Select(
            stack => $"{stack.Id}:{string.Join(',', stack.Pages.Select(
                page => page.InstanceId))}"));
        if (_composition != composition)
        {
            Release();
            // The unregistered authoring host replaces a Page's lifecycle only
            // while this local composition is materialized.
            _presentation = new MobileAvaloniaPresentation(Host, null);
            _composition = composition;
        }
        var rightToLeft = environment.Direction == MobileLayoutDirection.RightToLeft;
        var insets = environment.SafeInsets;
        // The insets are leading/trailing but Thickness is left/top/right/bottom, so right-to-left
        // swaps the sides.
        Host.Margin = new Thickness(
            rightToLeft ? insets.Trailing : insets.Leading,
            insets.Top,
            rightToLeft ? insets.Leading : insets.Trailing,
            insets.Bottom);
        Present(snapshot);
        // The reconciler arranges through the template's first tree-like
        // ancestor, which is the viewport in the completed panel hierarchy.
        // Preparing a fresh form is not reconciliation; it invalidates the
        // preceding frame.
        MobileDesignerMeasurements.PrepareTemplate(viewport);
        Present(snapshot);
        MobileDesignerMeasurements.PrepareTemplate(viewport);

        var requested = new Size(
            environment.Viewport.Width,
            environment.Viewport.Height);
        Host.InvalidateMeasure();
        viewport.InvalidateMeasure();
        viewport.Measure(requested);
        viewport.Arrange(new Rect(requested));
        // This is the top page of the selected stack, which is the document's own form.
        var frame = _presentation!
            .FormForPage(stacks[selected].Pages[^1].InstanceId)
            .CaptureFrame(viewport);
        // Insets can only grow: a frame at X 0 with a leading inset of 16 keeps 16, and a 56-high
        // header over a top inset of 20 gives 56.
        var leading = Math.Max(
            frame.X,
            rightToLeft ? insets.Trailing : insets.Leading);
        var trailing = Math.Max(
            requested.Width - frame.Right,
            rightToLeft ? insets.Leading : insets.Trailing);
        // Left and right are turned back into leading and trailing for right-to-left layouts.
        return environment with
        {
            SafeInsets = new MobileLayoutInsets(
                Math.Max(frame.Y, insets.Top),
                rightToLeft ? trailing : leading,
                Math.Max(requested.Height - frame.Bottom, insets.Bottom),
                rightToLeft ? leading : trailing)
        };
    }

    /// <summary>
    /// Clearing _composition forces the next Prepare to build a new presentation; calling this
    /// again is harmless.
    /// </summary>
    public void Release()
    {
        _presentation?.Dispose();
        _presentation = null;
        _composition = null;
        Host.Content = null;
    }

    /// <summary>
    /// Follows the first child down to a page, giving null for a branch with no children.
    /// </summary>
    static Guid? RootSource(MobileNavigationNode node) =>
        node.Kind == MobileNavigationNodeKind.Page
            ? node.SourceId
            : node.Children.Count > 0 ? RootSource(node.Children[0]) : null;

    /// <summary>
    /// Needs _presentation to be set, which Prepare ensures; a failed presentation is raised as an
    /// exception.
    /// </summary>
    void Present(MobileNavigationSnapshot snapshot) => _presentation!.Present(
        snapshot,
        MobileNavigationKind.None,
        (ok, error) =>
        {
            if (!ok)
                throw new InvalidOperationException(
                    "Could not present Mobile designer navigation.", error);
        });
}
