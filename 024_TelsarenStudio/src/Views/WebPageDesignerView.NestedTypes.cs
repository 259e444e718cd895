/*
 * Holds the helper types behind the web page designer view. They build the navigation bar preview,
 * and state objects carry an owner view, an item, an index or a tag into event handlers and
 * per-item lookups. Each bar entry becomes either a thin separator or a horizontal panel with an
 * optional icon, a label and a dropdown caret, styled from the bar's tokens and typography. The
 * state objects resolve placements for the current breakpoint, route chip clicks to page selection
 * and pass context menu requests to the owning view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private sealed partial class NavigationPreview
    {
        /// <summary>
        /// Brand text sits closer to its neighbours (4 units each side instead of 7). Brand and
        /// selected text are both drawn bold, and selected text is also underlined.
        /// </summary>
        internal Avalonia.Controls.TextBlock CreateNavigationText(string text, bool selected = false, bool brand = false)
        {
            Avalonia.Controls.TextBlock block = new Avalonia.Controls.TextBlock
            {
                Text = text,
                Foreground = foreground,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextDecorations = (selected ? Avalonia.Media.TextDecorations.Underline : null),
                Margin = new Avalonia.Thickness((brand ? 4 : 7), 0.0)
            };
            // Typography from the bar item is applied first, so the bold weight set below
            // overrides any weight it sets.
            Telsaren.Studio.Views.WebPageDesignerView.ApplyPreviewTypography(block, bar.item);
            if (selected || brand)
            {
                block.FontWeight = Avalonia.Media.FontWeight.Bold;
            }
            return block;
        }

        /// <summary>
        /// Turns one navigation model entry into its preview control, reading the selection from
        /// the bar item's model.
        /// </summary>
        internal Avalonia.Controls.Control CreateNavigationEntry(Telsaren.Studio.Models.WebLayout.WebNavigationBarItemModel entry)
        {
            if (entry.IsSeparator)
            {
                // A separator becomes a 1 by 22 vertical rule in the bar's border colour, whatever
                // the entry's other properties are.
                return new Avalonia.Controls.Border
                {
                    Width = 1.0,
                    Height = 22.0,
                    Background = Telsaren.Studio.Views.WebPageDesignerView.ParseColour(bar.tokens.Border),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(4.0, 0.0)
                };
            }

            // The outer panel carries the disabled look (0.55 opacity), so it also dims a split
            // caret added beside the row.
            Avalonia.Controls.StackPanel result = new Avalonia.Controls.StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6.0,
                Opacity = (entry.Enabled ? 1.0 : 0.55)
            };
            // The inner row holds the icon and label and owns the 7-unit side margin, which is why
            // the label's own margin is cleared below.
            Avalonia.Controls.StackPanel row = new Avalonia.Controls.StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6.0,
                Margin = new Avalonia.Thickness(7.0, 0.0)
            };
            result.Children.Add(row);
            // The literal "None" marks an entry without an icon.
            if (entry.Symbol != "None")
            {
                row.Children.Add(new Telsaren.Studio.Controls.SystemSymbolIcon
                {
                    Symbol = entry.Symbol,
                    Width = 16.0,
                    Height = 16.0,
                    Foreground = foreground
                });
            }

            // A dropdown counts only if at least one child is visible and not a separator. Hidden
            // children or separators alone give no caret.
            bool hasDesignerDropdown = entry.Children.Any((Telsaren.Studio.Models.WebLayout.WebNavigationBarItemModel child) => child.Visible && !child.IsSeparator);
            // Without a URL the caret joins the label, so text "Products" with no URL and a
            // visible child reads "Products ⌄".
            string label = entry.Text + ((hasDesignerDropdown && entry.URL.Length == 0) ? " ⌄" : "");
            // An entry is selected only when the model holds a selected id equal to this entry's
            // id, so an empty selection never matches.
            Avalonia.Controls.TextBlock text = CreateNavigationText(label, bar.item.Model.SelectedNavigationItemId.HasValue && bar.item.Model.SelectedNavigationItemId.GetValueOrDefault() == entry.Id, false);
            text.Margin = default(Avalonia.Thickness);
            row.Children.Add(text);
            // With a URL the caret becomes its own 30-wide centred block, and spacing drops to 0
            // so it sits right after the row's margin.
            if (hasDesignerDropdown && entry.URL.Length != 0)
            {
                result.Spacing = 0.0;
                Avalonia.Controls.TextBlock caretAction = CreateNavigationText("⌄", false, false);
                caretAction.Margin = default(Avalonia.Thickness);
                caretAction.Width = 30.0;
                caretAction.TextAlignment = Avalonia.Media.TextAlignment.Center;
                result.Children.Add(caretAction);
            }
            return result;
        }
    }
    private sealed class ResolvedPlacementState
    {
        public IReadOnlyList<WebControlPlacement> resolved;

        /// <summary>
        /// Pairs the item's id with the placement at the same position in resolved, so index must
        /// be within resolved's range.
        /// </summary>
        internal System.ValueTuple<System.Guid, Telsaren.Studio.Models.WebLayout.WebControlPlacement> PairWithPlacement(Telsaren.Studio.ViewModels.WebDesignerItemViewModel item, int index)
        {
            return new System.ValueTuple<System.Guid, Telsaren.Studio.Models.WebLayout.WebControlPlacement>(item.Id, resolved[index]);
        }
    }
    private sealed class ResizeHandleState
    {
        public Telsaren.Studio.Views.WebPageDesignerView.ResizeHandleTag tag;
        public Telsaren.Studio.Views.WebPageDesignerView owner;

        internal bool MatchesControl(Telsaren.Studio.ViewModels.WebDesignerItemViewModel item)
        {
            return item.Id == tag.ControlId;
        }

        /// <summary>
        /// The breakpoint is read from the owner's view model on every call, so the result follows
        /// breakpoint changes made after this state was created.
        /// </summary>
        internal Telsaren.Studio.Models.WebLayout.WebControlPlacement GetCurrentPlacement(Telsaren.Studio.ViewModels.WebDesignerItemViewModel item)
        {
            WebBreakpoint currentBreakpoint = owner._vm.CurrentBreakpoint;
            return item.Model.GetPlacement(currentBreakpoint);
        }
    }
    /// <summary>
    /// Auto layout lets the runtime choose the order of the two fields.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct PreviewRowState
    {
        public long rowHeight;

        public Avalonia.Controls.StackPanel preview;
    }
    private sealed class PagePanelItemState
    {
        public Telsaren.Studio.Views.WebPageDesignerView owner;
        public Telsaren.Studio.ViewModels.WebDesignerItemViewModel item;
    }
    private sealed class PagePanelChipState
    {
        public Avalonia.Controls.Border chip;

        public int index;

        public Telsaren.Studio.Views.WebPageDesignerView.PagePanelItemState itemState;

        /// <summary>
        /// Only a left-button press selects this chip's page. If the view model is null the
        /// selection is skipped but the surface still takes focus, and the event is marked handled.
        /// </summary>
        internal void OnChipPointerPressed(object a, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
            {
                itemState.owner._vm?.SelectPagePanelPage(itemState.item, index);
                itemState.owner.Surface.Focus();
                e.Handled = true;
            }
        }
    }
    private sealed class ControlContextState
    {
        public Telsaren.Studio.Views.WebPageDesignerView owner;

        public Telsaren.Studio.ViewModels.WebDesignerItemViewModel item;

        /// <summary>
        /// Passes along the stored item, so the menu is built for the control this state belongs
        /// to.
        /// </summary>
        internal void OnContextRequested(object a, Avalonia.Input.ContextRequestedEventArgs e)
        {
            owner.ShowControlContextMenu(item, e);
        }
    }
    /// <summary>
    /// Eight handle positions, listed clockwise from the top-left corner.
    /// </summary>
    internal enum ResizeEdge
    {
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }
}
