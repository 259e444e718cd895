/*
 * Builds, in code, the expandable row that shows one tool call in the chat panel. Its header holds
 * the call's name plus a success icon and a failure icon, and its body lists parameters, status,
 * an optional status code and an optional result. Every value comes from a ReflectionBinding path
 * against the DataContext, so the item bound there must expose those property names. The helper
 * methods below build the icon, the section labels and the value text that BuildToolCallExpander
 * puts together.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Views;

/// <summary>
/// Chat panel UserControl. Uses reflection-based bindings.
/// </summary>
public partial class ChatPanelView : UserControl
{
    private static Control BuildToolCallExpander()
    {
        // A top margin of 2 and a bottom margin of -2 move the text down two pixels without
        // changing the height it takes in layout.
        var header = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, -2)
        };
        header.Classes.Add("ToolCallHeaderText");
        BindResource(header, TextBlock.FontFamilyProperty, "EditorCodeFontFamily");
        BindResource(header, TextBlock.ForegroundProperty, "SecondaryText");
        // Screen readers get HeaderText as the name, since the Inlines mix a text run with icon
        // containers.
        header.Bind(AutomationProperties.NameProperty, new ReflectionBinding("HeaderText"));

        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, new ReflectionBinding("Name"));
        header.Inlines!.Add(nameRun);
        // Both icons are always added, and each one's visibility is bound to HasSucceeded or
        // HasFailed. A call with neither set shows only its name.
        header.Inlines.Add(new InlineUIContainer
        {
            BaselineAlignment = BaselineAlignment.Baseline,
            Child = CreateOutcomeIcon("Success", "Success", "StatusSuccessText", "HasSucceeded")
        });
        header.Inlines.Add(new InlineUIContainer
        {
            BaselineAlignment = BaselineAlignment.Baseline,
            Child = CreateOutcomeIcon("Cancel", "Failed", "StatusErrorText", "HasFailed")
        });

        var details = new StackPanel { Spacing = 4 };

        details.Children.Add(CreateSectionLabel("Parameters"));

        var arguments = CreateValueText("Arguments", 11);
        BindResource(arguments, TextBlock.FontFamilyProperty, "EditorCodeFontFamily");
        details.Children.Add(arguments);

        details.Children.Add(CreateSectionLabel("Status"));

        details.Children.Add(CreateValueText("StatusText", 11));

        var statusCode = CreateValueText("StatusCode", 10);
        BindResource(statusCode, TextBlock.FontFamilyProperty, "EditorCodeFontFamily");
        BindResource(statusCode, TextBlock.ForegroundProperty, "SecondaryText");
        // The status code line hides when HasStatusCode is false.
        statusCode.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasStatusCode"));
        details.Children.Add(statusCode);

        var resultLabel = CreateSectionLabel("Result");
        // The Result label and the Result value both bind to HasResult, so they show and hide
        // together.
        resultLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasResult"));
        details.Children.Add(resultLabel);

        var result = CreateValueText("Result", 11);
        BindResource(result, TextBlock.FontFamilyProperty, "EditorCodeFontFamily");
        result.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasResult"));
        details.Children.Add(result);

        var body = new Border
        {
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(4),
            Child = details
        };
        BindResource(body, Border.BackgroundProperty, "ChatPanelBackground");

        var expander = new Expander
        {
            Padding = new Thickness(0),
            Header = header,
            Content = body
        };
        expander.Classes.Add("AssistantActivityExpander");
        // TwoWay lets a user's expand or collapse write back to IsExpanded on the bound item.
        expander.Bind(Expander.IsExpandedProperty, new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay });
        // The '#ChatPanelRoot' prefix points the path at the element named ChatPanelRoot, so this
        // reads ShowToolCalls from that element's DataContext, not from the tool call item.
        expander.Bind(Visual.IsVisibleProperty, new ReflectionBinding("#ChatPanelRoot.DataContext.ShowToolCalls"));

        return expander;
    }

    /// <summary>
    /// visibilityPath names a boolean on the bound item. outcomeClass adds a second style class, so
    /// styles can target success and failure icons apart.
    /// </summary>
    private static SystemSymbolIcon CreateOutcomeIcon(string symbol, string outcomeClass, string brushKey, string visibilityPath)
    {
        var icon = new SystemSymbolIcon
        {
            Symbol = symbol,
            Width = 11,
            Height = 11,
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 11,
            AlignToFontXHeight = true,
            UseLayoutRounding = false
        };
        icon.Classes.Add("ToolCallOutcomeIcon");
        icon.Classes.Add(outcomeClass);
        // Font and brush are set through TemplatedControl's FontFamily and Foreground properties,
        // not TextBlock's.
        BindResource(icon, TemplatedControlFontFamily, "EditorCodeFontFamily");
        BindResource(icon, TemplatedControlForeground, brushKey);
        icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        return icon;
    }

    private static TextBlock CreateSectionLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(label, TextBlock.ForegroundProperty, "SecondaryText");
        return label;
    }

    /// <summary>
    /// SelectableTextBlock lets the user select and copy long arguments or results, and wrapping
    /// keeps them inside the panel's width.
    /// </summary>
    private static SelectableTextBlock CreateValueText(string path, double fontSize)
    {
        var text = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = fontSize
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    /// <summary>
    /// Short static aliases for the fully qualified TemplatedControl properties, which
    /// CreateOutcomeIcon passes to BindResource.
    /// </summary>
    private static AvaloniaProperty TemplatedControlFontFamily =>
        Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;

    private static AvaloniaProperty TemplatedControlForeground =>
        Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
}
