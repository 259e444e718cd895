/*
 * Builds the visual tree for one tool call card in the chat panel. The card is an Expander: its
 * header shows the tool's name followed by a success or failure icon, and its body lists the
 * call's parameters, status and result. Nothing here assigns a DataContext, so each relative
 * binding resolves against the DataContext the Expander inherits from wherever the caller places
 * it. Colours and fonts come from dynamic resources, so the card follows resource and theme
 * changes without being rebuilt. Each call returns a fresh, independent tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.Controls;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

public partial class ChatPanelView : UserControl
{
    // ==================== Tool Call Rendering ====================

    /// <summary>
    /// Creates the collapsible tool call card: a header with the tool name
    /// and an outcome icon, and an expandable body showing the
    /// Parameters, Status, and Result sections.
    /// </summary>
    private Expander BuildToolCallElement()
    {
        // The two-way IsExpanded binding writes each user toggle back to the source, so the open
        // or closed state lives in the bound item rather than only in the control. Visibility uses
        // the "#ChatPanelRoot" element-name form, so it reads ShowToolCalls from the DataContext
        // of the control named ChatPanelRoot, not from the card's own item. That lets one
        // panel-wide setting hide every card at once. Header and body both draw their own spacing,
        // which is why the Expander's padding is zero.
        return new Expander
            {
                Classes = { "AssistantActivityExpander" },
                [!Expander.IsExpandedProperty] = new Binding("IsExpanded") { Mode = BindingMode.TwoWay },
                [!IsVisibleProperty] = new Binding("#ChatPanelRoot.DataContext.ShowToolCalls"),

                Padding = new Thickness(0),

                Header = new TextBlock
                {
                    Classes = { "ToolCallHeaderText" },
                    FontSize = 11,
                    [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryText"),
                    Margin = new Thickness(0, 2, 0, -2),
                    [!AutomationProperties.NameProperty] = new Binding("HeaderText"),
                    Inlines =
                    {
                        new Run
                        {
                            // The header's accessible name is bound separately to HeaderText, so
                            // screen readers announce that string rather than the inline runs.
                            // Only the name is text; the two icons that follow sit in
                            // InlineUIContainers aligned to the text baseline. Each icon is 11
                            // units square to match the header's font size, with a 4-unit left
                            // margin to separate it from the name. HasSucceeded and HasFailed each
                            // control one icon. When both are false, for example while a call is
                            // still running, the header shows the name alone.
                            [!Run.TextProperty] = new Binding("Name"),
                        },
                        new InlineUIContainer
                        {
                            BaselineAlignment = BaselineAlignment.Baseline,
                            Child = new SystemSymbolIcon
                            {
                                Symbol = "Success",
                                Classes = { "ToolCallOutcomeIcon", "Success" },
                                Width = 11,
                                Height = 11,
                                Margin = new Thickness(4, 0, 0, 0),
                                FontSize = 11,
                                [!TemplatedControl.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                                AlignToFontXHeight = true,
                                UseLayoutRounding = false,
                                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("StatusSuccessText"),
                                [!IsVisibleProperty] = new Binding("HasSucceeded"),
                            },
                        },
                        new InlineUIContainer
                        {
                            BaselineAlignment = BaselineAlignment.Baseline,
                            Child = new SystemSymbolIcon
                            {
                                Symbol = "Cancel",
                                Classes = { "ToolCallOutcomeIcon", "Failed" },
                                Width = 11,
                                Height = 11,
                                Margin = new Thickness(4, 0, 0, 0),
                                FontSize = 11,
                                [!TemplatedControl.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                                AlignToFontXHeight = true,
                                UseLayoutRounding = false,
                                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("StatusErrorText"),
                                [!IsVisibleProperty] = new Binding("HasFailed"),
                            },
                        },
                    },
                },

                Content = new Border
                {
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 4, 0, 0),
                    CornerRadius = new CornerRadius(4),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("ChatPanelBackground"),
                    Child = new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                // The section labels are fixed strings, and the values below them
                                // use SelectableTextBlock so users can copy arguments, status and
                                // results. The Parameters and Status labels are always shown, even
                                // when their values are empty. The status code line appears only
                                // when HasStatusCode is true. Both the Result label and its value
                                // are bound to HasResult, so they appear or disappear together.
                                // Long values wrap instead of widening the card.
                                Text = "Parameters",
                                FontSize = 10,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryText"),
                            },
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Arguments"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 11,
                                [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                            },
                            new TextBlock
                            {
                                Text = "Status",
                                FontSize = 10,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryText"),
                            },
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 11,
                            },
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("StatusCode"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 10,
                                [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryText"),
                                [!IsVisibleProperty] = new Binding("HasStatusCode"),
                            },
                            new TextBlock
                            {
                                Text = "Result",
                                FontSize = 10,
                                FontWeight = FontWeight.SemiBold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SecondaryText"),
                                [!IsVisibleProperty] = new Binding("HasResult"),
                            },
                            new SelectableTextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Result"),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 11,
                                [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("EditorCodeFontFamily"),
                                [!IsVisibleProperty] = new Binding("HasResult"),
                            },
                        },
                    },
                },
            };
    }
}
