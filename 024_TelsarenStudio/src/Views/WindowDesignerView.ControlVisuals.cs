/*
 * Builds the designer's preview visuals for several control kinds: text areas, list boxes drawn as
 * empty read-only DataGrids, popup menus as combo boxes, segmented buttons, radio button groups,
 * colour pickers and tab panels. Each factory reads the sizing, typography and content properties
 * of a DesignerControlViewModel and returns a ready-sized Avalonia control. The tab panel factory
 * also writes to the view's shared dictionaries _tabPanelVisuals and _tabHeaderHeights, keyed by
 * control name. It pushes header clicks back into the view model as undoable changes. Padding
 * tweaks that need the control template are posted to the UI thread after TemplateApplied, because
 * template parts do not exist before then.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;

namespace Telsaren.Studio.Views
{
    public partial class WindowDesignerView : UserControl, IDesignerMenuHost
    {
        /// <summary>
        /// Builds a multi-line TextBox preview that mirrors the text-area settings. A negative
        /// character limit is clamped to 0 before it is assigned to MaxLength.
        /// </summary>
        private static TextBox CreateTextAreaVisual(DesignerControlViewModel control)
        {
            var textArea = new TextBox
            {
                Text = GetTextInputPreviewText(control),
                AcceptsReturn = true,
                AcceptsTab = control.AcceptTabs,
                TextWrapping = control.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Width = control.Width,
                Height = control.Height,
                IsReadOnly = control.ReadOnly,
                MaxLength = Math.Max(0, control.MaximumCharactersAllowed),
                PlaceholderText = GetTextInputDesignerWatermark(control, "TextArea", true),
                TextAlignment = ParseTextAlignment(control.TextAlignment),
                VerticalContentAlignment = TextBoxControlHelpers.FromTelsarenVerticalTextAlignment(control.VerticalTextAlignment),
            };
            // The returned instance replaces the local, so the placeholder layout and the return
            // value both apply to whatever TextBox ApplyTextInputForeground hands back.
            textArea = ApplyTextInputForeground(textArea, control);
            // The padding nudge is attached only when a designer watermark is actually shown.
            if (!string.IsNullOrEmpty(textArea.PlaceholderText))
                ApplyDesignerTextInputPlaceholderLayout(textArea);
            return textArea;
        }

        /// <summary>
        /// Renders a list box as a DataGrid that has columns but no rows. The grid is read-only and
        /// not hit-testable, so it only shows headers, grid lines, borders and scrollbars.
        /// </summary>
        private Control CreateListBoxVisual(DesignerControlViewModel control)
        {
            // The count is forced to at least 1, so a zero or negative ColumnCount still yields
            // one column. Headers and alignments are requested for that same count and indexed up
            // to it below.
            int columnCount = Math.Max(1, control.ColumnCount);
            var headers = ControlInspectorView.GetListBoxDesignerPreviewHeaders(control.InitialColumns, columnCount);
            var alignments = ControlInspectorView.GetListBoxColumnTextAlignmentsForEditor(control.ColumnTextAlignments, columnCount);
            // A 1-pixel border on each side takes 2 pixels from the width the columns can share.
            // For example, a width of 200 with a border leaves 198.
            double borderInset = control.HasBorder ? 2 : 0;
            double availableColumnWidth = Math.Max(0, control.Width - borderInset);
            var (columnWidths, columnMinimums) = ResolveDesignerListBoxColumnWidths(
                control.ColumnWidths, columnCount, availableColumnWidth);

            var dataGrid = new DataGrid
            {
                Width = control.Width,
                Height = control.Height,
                AutoGenerateColumns = false,
                CanUserReorderColumns = false,
                CanUserResizeColumns = false,
                CanUserSortColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = control.HasHeaders
                    ? DataGridHeadersVisibility.Column
                    : DataGridHeadersVisibility.None,
                GridLinesVisibility = control.GridLinesVisible
                    ? DataGridGridLinesVisibility.All
                    : DataGridGridLinesVisibility.None,
                IsReadOnly = true,
                IsHitTestVisible = false,
                BorderBrush = control.HasBorder ? GetBrush("DesignerControlBorder", Brushes.Gray) : null,
                BorderThickness = control.HasBorder ? new Thickness(1) : new Thickness(0),
                Background = GetBrush("DesignerControlBackground", Brushes.White),
                ItemsSource = Array.Empty<object>(),
                HorizontalScrollBarVisibility = control.HasHorizontalScrollbar
                    ? control.HideUnneededScrollbars
                        ? ScrollBarVisibility.Auto
                        : ScrollBarVisibility.Visible
                    : ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = control.HasVerticalScrollbar
                    ? control.HideUnneededScrollbars
                        ? ScrollBarVisibility.Auto
                        : ScrollBarVisibility.Visible
                    : ScrollBarVisibility.Disabled,
            };
            // Zero or negative heights leave the DataGrid's own row and header heights in place.
            if (control.RowHeight > 0)
                dataGrid.RowHeight = control.RowHeight;
            if (control.HeaderHeight > 0)
                dataGrid.ColumnHeaderHeight = control.HeaderHeight;
            DesktopRuntimeTheme.ApplyDataGridBandHeightStyles(dataGrid);

            for (int c = 0; c < columnCount; c++)
            {
                string header = headers[c];
                var alignment = ParseTextAlignment(alignments[c]);
                dataGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    HeaderTemplate = (Avalonia.Controls.Templates.IDataTemplate)CreateListBoxHeaderTemplate(alignment),
                    Width = new DataGridLength(columnWidths[c], DataGridLengthUnitType.Pixel),
                    MinWidth = columnMinimums[c] ? 0 : dataGrid.MinColumnWidth,
                    IsReadOnly = true,
                });
            }
            return dataGrid;
        }

        /// <summary>
        /// Turns a comma-separated width list into pixel widths. Plain numbers are pixels, "N%" is
        /// a share of availableWidth, and "*" shares what is left equally. Example: "100,25%,*,*"
        /// over 400 gives fixed 100 + 100 = 200, so each star column gets (400 - 200) / 2 = 100.
        /// </summary>
        private static (double[] Widths, bool[] ExplicitMinimums) ResolveDesignerListBoxColumnWidths(
            string columnWidths,
            int columnCount,
            double availableWidth)
        {
            // An empty string splits into a single empty entry. That entry fails to parse, so the
            // first column becomes a star column.
            var specifications = columnWidths.Split(',', StringSplitOptions.TrimEntries);
            var widths = new double[columnCount];
            var explicitMinimums = new bool[columnCount];
            var units = new DesignerListBoxWidthUnit[columnCount];
            var specifiedValues = new double[columnCount];
            double fixedWidth = 0;
            int starColumns = 0;

            for (int c = 0; c < columnCount; c++)
            {
                // Columns beyond the listed specifications default to star.
                string text = c < specifications.Length ? specifications[c] : "*";
                // A "%" suffix is stripped before parsing. A bare "%", unparseable text, NaN or
                // infinity all fall back to star, just like "*".
                bool percent = text.EndsWith('%');
                if (text == "*" ||
                    !double.TryParse(
                        percent ? text[..^1] : text,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double value) ||
                    !double.IsFinite(value))
                {
                    units[c] = DesignerListBoxWidthUnit.Star;
                }
                else
                {
                    units[c] = percent ? DesignerListBoxWidthUnit.Percent : DesignerListBoxWidthUnit.Pixel;
                    specifiedValues[c] = value;
                }

                switch (units[c])
                {
                    case DesignerListBoxWidthUnit.Pixel:
                        // Zero or negative pixel values add nothing to the fixed total.
                        if (specifiedValues[c] > 0) fixedWidth += specifiedValues[c];
                        break;
                    case DesignerListBoxWidthUnit.Percent:
                        // A percentage can only be resolved against a positive available width.
                        // Otherwise the column is counted among the star columns.
                        if (availableWidth > 0)
                            fixedWidth += availableWidth * Math.Max(0, specifiedValues[c]) / 100.0;
                        else starColumns++;
                        break;
                    case DesignerListBoxWidthUnit.Star:
                        starColumns++;
                        break;
                }
            }
            // The remainder is shared equally and never goes negative. Example: available 300 with
            // fixed 350 gives 0 for every star column.
            double starWidth = starColumns > 0 && availableWidth > 0 ? Math.Max(0, availableWidth - fixedWidth) / starColumns : 0;
            for (int c = 0; c < columnCount; c++)
            {
                // This flag is set only for pixel or percent columns whose value is zero or
                // negative, such as "0" or "-5%". It drives the MinWidth choice in
                // CreateListBoxVisual.
                explicitMinimums[c] = units[c] is DesignerListBoxWidthUnit.Pixel or DesignerListBoxWidthUnit.Percent &&
                    specifiedValues[c] <= 0;
                // Percent widths are recomputed the same way as in the first pass. Negative
                // percentages give 0, and so does any width with no available space.
                widths[c] = units[c] switch
                {
                    DesignerListBoxWidthUnit.Pixel => Math.Max(0, specifiedValues[c]),
                    DesignerListBoxWidthUnit.Percent => availableWidth > 0
                        ? availableWidth * Math.Max(0, specifiedValues[c]) / 100.0
                        : 0,
                    DesignerListBoxWidthUnit.Star => availableWidth > 0 ? starWidth : 0,
                    _ => 0,
                };
            }
            return (widths, explicitMinimums);
        }

        /// <summary>
        /// Shows a popup menu as a ComboBox. Each newline-separated entry of InitialRows becomes an
        /// item, and empty lines are kept. The "PopupMenu" placeholder is visible when nothing is
        /// selected.
        /// </summary>
        private static Control CreatePopupMenuVisual(DesignerControlViewModel control)
        {
            var comboBox = new ComboBox
            {
                Width = control.Width,
                Height = control.Height,
                PlaceholderText = "PopupMenu",
            };
            ApplyDesignerComboBoxTextStyle(comboBox, control.FontSize);
            if (!string.IsNullOrEmpty(control.InitialRows))
            {
                foreach (string row in control.InitialRows.Split('\n'))
                    comboBox.Items.Add(CreateDesignerComboBoxItem(row, control.FontSize));
                // An out-of-range SelectedRowIndex, including -1, leaves the combo box with no
                // selection.
                if (control.SelectedRowIndex >= 0 && control.SelectedRowIndex < comboBox.Items.Count)
                    comboBox.SelectedIndex = control.SelectedRowIndex;
            }
            return comboBox;
        }

        private static ComboBoxItem CreateDesignerComboBoxItem(string text, double fontSize)
        {
            var item = new ComboBoxItem
            {
                Content = text,
                FontSize = fontSize,
            };
            return item;
        }

        /// <summary>
        /// Styles are added to the combo box so the TextBlocks and TextBoxes inside its template
        /// inherit the designer font size. Any inner TextBox is also vertically centred.
        /// </summary>
        private static void ApplyDesignerComboBoxTextStyle(ComboBox comboBox, double fontSize)
        {
            comboBox.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.FontSizeProperty, fontSize) },
            });
            comboBox.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, fontSize),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
        }

        /// <summary>
        /// The layout is posted to the UI thread so the template's descendants exist when they are
        /// searched. adjustedTextBox remembers the last box that was changed, because each nudge
        /// shifts the padding by another pixel. Without it, repeated TemplateApplied events would
        /// make the text drift downward.
        /// </summary>
        private static void ApplyDesignerComboBoxEditableTextLayout(ComboBox comboBox, double fontSize)
        {
            TextBox? adjustedTextBox = null;
            comboBox.TemplateApplied += (_, _) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    var textBox = comboBox.FindDescendantOfType<TextBox>();
                    if (textBox == null || textBox == adjustedTextBox)
                        return;
                    adjustedTextBox = textBox;
                    textBox.FontSize = fontSize;
                    textBox.VerticalContentAlignment = VerticalAlignment.Center;
                    textBox.Padding = NudgeTextInputPlaceholderPadding(textBox.Padding);
                });
            };
        }

        /// <summary>
        /// The one-shot flag ensures the cumulative nudge runs once per TextBox, even if its
        /// template is applied again.
        /// </summary>
        private static void ApplyDesignerTextInputPlaceholderLayout(TextBox textBox)
        {
            bool adjusted = false;
            textBox.TemplateApplied += (_, _) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (adjusted)
                        return;
                    adjusted = true;
                    textBox.Padding = NudgeTextInputPlaceholderPadding(textBox.Padding);
                });
            };
        }

        /// <summary>
        /// Moves the content down one pixel without changing its overall height. For example,
        /// (4,6,4,6) becomes (4,7,4,5). A bottom of 0 stays 0 while the top still grows by one.
        /// </summary>
        internal static Thickness NudgeTextInputPlaceholderPadding(Thickness padding)
        {
            return new Thickness(
                padding.Left,
                padding.Top + 1,
                padding.Right,
                Math.Max(0, padding.Bottom - 1));
        }

        private Control CreateSegmentedButtonVisual(DesignerControlViewModel control)
        {
            var segmentedButtonView = new SegmentedButtonView
            {
                Width = control.Width,
                Height = control.Height,
            };
            // The preview model and the parsed segment list both come from the same Segments text.
            // The images array therefore has one entry per parsed segment, and a segment with no
            // icon passes an empty asset name.
            var model = SegmentedButtonLayout.Preview(
                control.Segments, control.SelectionMode, control.AllowEmptySelection, control.EqualSegmentWidths);
            segmentedButtonView.Update(
                model.Rows.ToArray(),
                model.Multiple,
                model.EqualSegmentWidths,
                0,
                SegmentedButtonLayout.Parse(control.Segments)
                    .Select(item => TryCreateDesignerImage(item.IconAsset ?? string.Empty))
                    .ToArray());
            return segmentedButtonView;
        }

        private static Control CreateRadioButtonGroupVisual(DesignerControlViewModel control)
        {
            // Only a normalised value of exactly "Horizontal" lays the rows out sideways. Anything
            // else, including the "Vertical" fallback, stacks them vertically.
            var stack = new StackPanel
            {
                Width = control.Width,
                Height = control.Height,
                Orientation = DesignerControlViewModel.NormaliseOrientation(control.Orientation, "Vertical") == "Horizontal"
                    ? Orientation.Horizontal : Orientation.Vertical,
                Spacing = Math.Max(0, control.RowSpacing),
                ClipToBounds = true,
            };
            // The value is stored as a resource on the panel, so the child RadioButtons resolve
            // RadioButtonMinHeight through the resource lookup of their ancestors.
            if (control.RowHeight > 0)
                stack.Resources["RadioButtonMinHeight"] = (double)control.RowHeight;
            if (!string.IsNullOrEmpty(control.InitialRows))
            {
                string[] texts = control.InitialRows.Split('\n');
                // Row i is checked only when it equals SelectedRowIndex, so an out-of-range index
                // leaves every row unchecked.
                for (int i = 0; i < texts.Length; i++)
                    stack.Children.Add(CreateDesignerRadioButtonGroupRow(
                        control, texts[i], i == control.SelectedRowIndex));
            }
            else
            {
                // With no rows, a single disabled, unchecked placeholder row shows the control's
                // kind.
                stack.Children.Add(CreateDesignerRadioButtonGroupRow(
                    control, "RadioButtonGroup", false, false));
            }
            return stack;
        }

        /// <summary>
        /// The group name includes the control name. Rows of one group are therefore mutually
        /// exclusive, while separate groups on the canvas do not affect each other.
        /// </summary>
        private static RadioButton CreateDesignerRadioButtonGroupRow(
            DesignerControlViewModel control, string text, bool isChecked, bool isEnabled = true)
        {
            var radioButton = new RadioButton
            {
                Content = text,
                GroupName = "Designer_" + control.Name,
                IsChecked = isChecked,
                IsEnabled = isEnabled,
                FontSize = control.FontSize,
                FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                MinWidth = 0,
                ClipToBounds = false,
            };
            if (control.SupportsTypographyProperties && !string.IsNullOrEmpty(control.FontName))
            {
                radioButton.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
            }
            // This records which typography values the user set explicitly, so the theme defaults
            // below fill in only the properties that were not overridden.
            var state = new ControlState
            {
                AvaloniaControl = radioButton,
                HasFontSizeOverride = control.HasExplicitDesignerProperty(
                    nameof(DesignerControlViewModel.FontSize)),
                HasFontWeightOverride = control.HasExplicitDesignerProperty(
                    nameof(DesignerControlViewModel.Bold)),
                HasFontFamilyOverride = !string.IsNullOrEmpty(control.FontName),
            };
            // Reapplies the theme defaults. It is passed to DesktopThemeControlAdapter.Attach for
            // both callbacks and also run once right away, so the defaults hold before any
            // callback fires.
            void Apply()
            {
                if (!state.HasFontSizeOverride)
                    radioButton.FontSize = control.DefaultFontSize;
                // NaN means no default weight. Otherwise the float is truncated to an int, so
                // 700.0 becomes FontWeight 700, which is Bold.
                if (!state.HasFontWeightOverride && !float.IsNaN(control.DefaultFontWeight))
                    radioButton.FontWeight = (FontWeight)(int)control.DefaultFontWeight;
                if (!state.HasFontFamilyOverride &&
                    control.SupportsTypographyProperties &&
                    !string.IsNullOrEmpty(control.DefaultFontName))
                {
                    radioButton.FontFamily = FontResolution.ResolveFontFamily(control.DefaultFontName);
                }
            }
            DesktopThemeControlAdapter.Attach(radioButton, "RadioButton", Apply, Apply);
            Apply();
            return radioButton;
        }

        /// <summary>
        /// A display-only colour picker. Focus and hit testing are off so it never reacts to the
        /// pointer or keyboard.
        /// </summary>
        private static Control CreateColourPickerVisual(DesignerControlViewModel control)
        {
            var colorPicker = new ColorPicker
            {
                Width = control.Width,
                Height = control.Height,
                Color = PackedColour.ToAvaloniaColor(control.SelectedColour),
                IsAlphaVisible = control.ShowAlpha,
                SelectedIndex = ColourPickerViewMethods.FromName(control.ColourPickerSelectedView),
                Palette = ColourPickerPaletteMethods.Create(ColourPickerPaletteMethods.FromName(control.ColourPickerPalette)),
                Focusable = false,
                IsHitTestVisible = false,
            };
            return colorPicker;
        }

        private Control CreateTabPanelVisual(DesignerControlViewModel control)
        {
            var tabControl = new TabControl
            {
                Width = control.Width,
                Height = control.Height,
                FontSize = control.TabFontSize,
            };
            var presenter = new TabPanelHeaderStrip(tabControl)
            {
                OverflowMode = control.TabOverflowMode == "Scroll" ? 1 : 0,
            };
            // A header click selects the tab in the view model. Unknown tabs and the
            // already-selected tab are ignored. When the DataContext is an ItemTabViewModel, the
            // old index is captured first so undo and redo can restore either value.
            presenter.TabRequested += (tab, _) =>
            {
                int index = tabControl.Items.IndexOf(tab);
                int old = control.SelectedTabIndex;
                if (index < 0 || index == old)
                    return;
                control.SelectedTabIndex = index;
                if (DataContext is ItemTabViewModel itemTab) itemTab.PushPropertyUndoAction(
                    () => { control.SelectedTabIndex = old; },
                    () => { control.SelectedTabIndex = index; });
            };
            var initialTabs = string.IsNullOrEmpty(control.InitialTabs)
                ? Array.Empty<string>()
                : control.InitialTabs.Split('\n');

            for (int i = 0; i < initialTabs.Length; i++)
            {
                // The empty transparent Canvas is the tab's content. The LayoutUpdated handler
                // later uses its offset as the header height.
                var header = new Canvas
                {
                    Background = (IBrush)Brushes.Transparent,
                };
                var headerLabel = new TextBlock
                {
                    Text = initialTabs[i],
                    MaxLines = 1,
                    FontSize = control.TabFontSize,
                    FontWeight = control.Bold ? FontWeight.Bold : FontWeight.Normal,
                    FontStyle = control.Italic ? FontStyle.Italic : FontStyle.Normal,
                };
                if (!string.IsNullOrEmpty(control.FontName))
                {
                    headerLabel.FontFamily = FontResolution.ResolveFontFamily(control.FontName);
                }
                // Allow the header label's glyphs to paint past the header viewport.
                ControlMethods.AllowTabHeaderInkOverhang(headerLabel);
                // The label shows a single line, so the full tab text is also offered as a
                // tooltip.
                ToolTip.SetTip(headerLabel, initialTabs[i]);
                object tabHeader = headerLabel;
                // With close buttons enabled, the label is wrapped together with a close button
                // whose accessible name is the tab text.
                if (control.ShowCloseButtons)
                {
                    var closeButton = new TabHeaderCloseButton();
                    closeButton.SetAccessibleName(initialTabs[i]);
                    tabHeader = new TabHeaderChrome(headerLabel, closeButton);
                }
                tabControl.Items.Add(new TabItem
                {
                    Header = tabHeader,
                    Content = header,
                });
            }

            // Setting the initial SelectedIndex below raises SelectionChanged. The flag stops that
            // event from writing back into the view model until the posted reset runs.
            bool suppressSelectionChanged = true;
            tabControl.SelectionChanged += (_, _) =>
            {
                if (suppressSelectionChanged)
                    return;
                if (tabControl.SelectedIndex >= 0 && tabControl.SelectedIndex != control.SelectedTabIndex)
                    control.SelectedTabIndex = tabControl.SelectedIndex;
            };
            // The stored index is clamped into range. For example, 5 with three tabs selects index
            // 2, and -1 selects 0. No tabs gives -1.
            tabControl.SelectedIndex = initialTabs.Length == 0
                ? -1
                : Math.Clamp(control.SelectedTabIndex, 0, initialTabs.Length - 1);
            // Registering by name replaces any earlier visual built for a control with the same
            // name.
            _tabPanelVisuals[control.Name] = tabControl;
            // Enable selection handling after the initial state settles.
            Dispatcher.UIThread.Post(() => suppressSelectionChanged = false);

            // Measure the header height from the live visual tree.
            tabControl.IsHitTestVisible = false;
            string controlName = control.Name;
            // The header height is taken as the vertical offset of the selected tab's content
            // Canvas inside the tab control. A SelectedIndex of -1 is treated as 0, and only
            // positive offsets are stored.
            tabControl.LayoutUpdated += (_, _) =>
            {
                int selectedIndex = Math.Max(0, tabControl.SelectedIndex);
                if (selectedIndex < tabControl.Items.Count &&
                    tabControl.Items[selectedIndex] is TabItem tabItem &&
                    tabItem.Content is Canvas contentPresenter)
                {
                    var position = contentPresenter.TranslatePoint(new Point(0, 0), tabControl);
                    if (position.HasValue && position.Value.Y > 0)
                        _tabHeaderHeights[controlName] = position.Value.Y;
                }
            };

            // The outer Border sizes and clips the preview. BorderColour is reinterpreted as an
            // unsigned ARGB value for Color.FromUInt32.
            Border tabPanel = new Border
            {
                Width = control.Width,
                Height = control.Height,
                ClipToBounds = true,
                Child = tabControl,
            };
            if (control.HasBorder)
            {
                tabPanel.BorderThickness = new Thickness(control.BorderThickness);
                tabPanel.BorderBrush = new SolidColorBrush(
                    Avalonia.Media.Color.FromUInt32((uint)control.BorderColour));
            }
            return tabPanel;
        }
    }
}
