using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services;

internal sealed class MobileDesignerThemeScope : ThemeVariantScope
{
   // Bypass directionality for every mobile variant.
   protected override bool BypassFlowDirectionPolicies => true;
}

/// <summary>
/// Presents runtime-neutral Mobile navigation snapshots with native Avalonia
/// presenters. Bar metrics are measured from retained chrome, not guessed.
/// </summary>
internal sealed class MobileDesignerNavigationPresentation
{
   public ContentControl Host { get; } = new();
   private MobileAvaloniaPresentation? _presentation;
   private string? _composition;

   public MobileLayoutEnvironment Prepare(MobileLayoutDocument document, MobileNavigationNode? root, MobileLayoutEnvironment environment, Control viewport)
   {
      // Only a tabs or stack root counts as declared; a bare page root is handled like no root.
      var hasDeclaredRoot = root is not null && root.Kind != MobileNavigationNodeKind.Page;
      // Without a declared root, toolbar actions or a custom header, there is no chrome to show,
      // so any existing presentation is dropped and the environment is returned unchanged.
      if (!hasDeclaredRoot && document.ToolbarActions.Count == 0 &&
          (document.TitleStyle != MobilePageTitleStyle.Custom || document.Header.Length == 0))
      {
         Release();
         return environment;
      }
      if (!hasDeclaredRoot || root is null)
         root = new MobileNavigationNode { Id = document.PageId, SourceId = document.PageId, Kind = MobileNavigationNodeKind.Page };
      var entries = root.Kind == MobileNavigationNodeKind.Tabs && root.Children.Count > 0 ? root.Children : [root];
      var selected = entries.FindIndex(n => RootSource(n) == document.PageId);
      // FindIndex returns -1 when nothing matches, so the initial tab is used, or tab 0 if that is
      // missing too.
      if (selected < 0) selected = Math.Max(0, entries.FindIndex(n => n.Id == root.InitialTabId));
      var stacks = entries.Select((node, index) =>
      {
         var source = RootSource(node);
         var pages = new List<MobilePageSnapshot> { new(node.Id, source,
            source == document.PageId ? document.Header : "", 0) {
               TitleStyle = source == document.PageId ? document.TitleStyle : default,
               ToolbarActions = source == document.PageId ? [.. document.ToolbarActions] : [],
               ToolbarPlacement = document.ToolbarPlacement } };
         // The edited page is pushed onto the selected stack, so it is always that stack's last
         // page, which is the page measured below.
         if (index == selected && source != document.PageId)
            pages.Add(new(document.PageId, document.PageId, document.Header, 0)
            {
               TitleStyle = document.TitleStyle,
               ToolbarActions = [.. document.ToolbarActions],
               ToolbarPlacement = document.ToolbarPlacement
            });
         return new MobileStackSnapshot(node.Id, node.Header, pages,
            MobileNavigationIcons.TryGetSymbol(node.Icon, out var icon) ? new MobileTabIconSnapshot(icon.Value, null) : null);
      }).ToArray();
      var snapshot = new MobileNavigationSnapshot(stacks, selected, root.Kind == MobileNavigationNodeKind.Tabs, hasDeclaredRoot);
      // The key holds the tab flag and each stack's page instance ids, e.g. "True:a:p1;b:p1,p2". A
      // new key rebuilds the presentation; an unchanged key reuses it.
      var composition = $"{snapshot.HasTabs}:" + string.Join(";", stacks.Select(stack => $"{stack.Id}:{string.Join(',', stack.Pages.Select(page => page.InstanceId))}"));
      if (_composition != composition) { Release(); _presentation = new(Host, null); _composition = composition; }
      // Mirror the designer canvas's physical side insets through Avalonia's
      // logical directional layout. The hosted stack then converts Start/End
      // using the injected effective native direction.
      var isRtl = environment.Direction == MobileLayoutDirection.TrailingToLeading;
      var cutout = environment.SafeInsets;
      // Example: Leading 44 and Trailing 0 give a left margin of 44 in left-to-right and a right
      // margin of 44 in right-to-left.
      Host.Margin = new(isRtl ? cutout.Trailing : cutout.Leading, cutout.Top, isRtl ? cutout.Leading : cutout.Trailing, cutout.Bottom);
      // Present/measure again before capturing the form's actual native content frame.
      Present(snapshot);
      MobileDesignerMeasurements.PrepareTemplate(viewport);
      Present(snapshot);
      MobileDesignerMeasurements.PrepareTemplate(viewport);
      var viewportSize = new Size(environment.Viewport.Width, environment.Viewport.Height);
      Host.InvalidateMeasure();
      viewport.InvalidateMeasure();
      viewport.Measure(viewportSize);
      viewport.Arrange(new Rect(viewportSize));
      var frame = _presentation!.FormForPage(stacks[selected].Pages[^1].InstanceId).CaptureFrame(viewport);
      // Each side keeps the larger of the measured chrome and the cutout. Example: frame.X 0 with
      // a 44 cutout gives 44.
      var leftChrome = Math.Max(frame.X, isRtl ? cutout.Trailing : cutout.Leading);
      var rightChrome = Math.Max(viewportSize.Width - frame.Right, isRtl ? cutout.Leading : cutout.Trailing);
      // Physical left and right are mapped back to leading and trailing by direction.
      return environment with { SafeInsets = new(Math.Max(frame.Y, cutout.Top), isRtl ? rightChrome : leftChrome, Math.Max(viewportSize.Height - frame.Bottom, cutout.Bottom), isRtl ? leftChrome : rightChrome) };
   }

   public void Release()
   {
      _presentation?.Dispose();
      _presentation = null; _composition = null;
      Host.Content = null;
   }

   private void Present(MobileNavigationSnapshot snapshot) =>
      _presentation!.Present(snapshot, MobileNavigationKind.UserInitiated, (ok, error) =>
      {
         if (!ok)
            throw new InvalidOperationException("Could not present Mobile designer navigation.", error);
      });

   /// <summary>
   /// A container resolves to its first child's source, recursively; an empty container yields
   /// null.
   /// </summary>
   private static Guid? RootSource(MobileNavigationNode node) =>
      node.Kind == MobileNavigationNodeKind.Page ? node.SourceId : node.Children.Count > 0 ? RootSource(node.Children[0]) : null;
}
