/*
 * Builds, in code rather than XAML, the visual tree for one chat message bubble and the templates
 * for its parts. BuildMessageItem creates a fresh name scope, BuildAssistantMessage fills it while
 * building the bubble, and the scope is then attached to the bubble's root. Inside, an item list
 * picks a template for each entry type and a fallback Markdown viewer shows the message itself
 * when there are no items. A footer with a copy button and metrics appears once the message is
 * complete. Every binding is a reflection binding against whatever DataContext the bubble
 * inherits.
 */
#nullable enable
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Markdown.Avalonia;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Views;

public partial class ChatPanelView : UserControl
{
    private Control BuildAssistantMessage(INameScope nameScope)
    {
        var bubble = new Border
        {
            Margin = new Thickness(8, 2, 8, 2),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            Name = "BubbleBorder"
        };
        // Registering in the caller's scope lets code find this border by name; because each
        // bubble gets its own scope, repeating the name in every bubble causes no clash.
        nameScope.Register("BubbleBorder", bubble);

        var stack = new StackPanel { Spacing = 2 };
        bubble.Child = stack;

        var roleLabel = new TextBlock
        {
            Name = "RoleLabel",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        nameScope.Register("RoleLabel", roleLabel);
        BindResource(roleLabel, TextBlock.ForegroundProperty, "SecondaryText");
        stack.Children.Add(roleLabel);

        var items = new ItemsControl();
        // Each entry in PresentationItems gets a template by its runtime type: text entries become
        // Markdown viewers, thinking entries become expanders, and tool call entries go to
        // BuildToolCallElement.
        items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("PresentationItems"));
        items.DataTemplates.Add(new FuncDataTemplate<AssistantTextEntry>((_, _) => CreateMarkdownViewer()));
        items.DataTemplates.Add(new FuncDataTemplate<ThinkingActivityEntry>((_, _) => BuildThinkingActivity()));
        items.DataTemplates.Add(new FuncDataTemplate<ToolCallEntry>((_, _) => BuildToolCallElement()));
        stack.Children.Add(items);

        // This viewer sits after the item list and draws from the bubble's DataContext: it shows a
        // message that has no presentation items, such as the user's own.
        var messageViewer = CreateMarkdownViewer();
        // The leading "!" negates the bound value, so this viewer and the item list above take
        // turns: the viewer is visible only when HasPresentationItems is false.
        messageViewer.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasPresentationItems"));
        stack.Children.Add(messageViewer);

        var footer = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The copy button and metrics stay hidden until IsComplete is true; the metrics text also
        // needs HasMetrics.
        footer.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsComplete"));
        stack.Children.Add(footer);

        var copyButton = new Button
        {
            Padding = new Thickness(4),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Opacity = 0.5
        };
        // The button is added before the metrics and docked right, so it sits at the right edge
        // while the metrics, added last, fill the space to its left.
        DockPanel.SetDock(copyButton, Dock.Right);
        AutomationProperties.SetName(copyButton, "Copy message");
        ToolTip.SetTip(copyButton, "Copy message");
        // The button inherits the bubble's DataContext, which OnCopyMessageClick reads to find the
        // message to copy.
        copyButton.Click += OnCopyMessageClick;

        var copyIcon = new SystemSymbolIcon
        {
            Symbol = "Copy",
            Width = 14,
            Height = 14
        };
        BindResource(copyIcon, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "SecondaryText");
        copyButton.Content = copyIcon;
        footer.Children.Add(copyButton);

        var metrics = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        metrics.Bind(TextBlock.TextProperty, new ReflectionBinding("MetricsText"));
        metrics.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasMetrics"));
        BindResource(metrics, TextBlock.ForegroundProperty, "ChatMetricsForeground");
        footer.Children.Add(metrics);

        return bubble;
    }

    private MarkdownScrollViewer CreateMarkdownViewer()
    {
        var viewer = new MarkdownScrollViewer
        {
            SelectionEnabled = false,
            Plugins = new MdAvPlugins
            {
                Plugins = { new MarkdownSyntaxPlugin { ShowCodeCopyButton = true } }
            }
        };
        // The same "Content" path serves both uses: inside the item list it reads the text entry,
        // and as the fallback viewer it reads the message itself.
        viewer.Bind(MarkdownScrollViewer.MarkdownProperty, new ReflectionBinding("Content"));
        // Each viewer gets its own newly created Styles collection from CreateMarkdownStyles.
        viewer.Styles.Add(CreateMarkdownStyles());
        return viewer;
    }

    /// <summary>
    /// The styles a chat Markdown viewer starts with; the theme's own Markdown styles apply on top.
    /// </summary>
    private static Styles CreateMarkdownStyles() => new();

    /// <summary>
    /// One message of the conversation, in its own name scope so every bubble can hold the same
    /// element names.
    /// </summary>
    private Control BuildMessageItem()
    {
        var nameScope = new NameScope();
        var bubble = BuildAssistantMessage(nameScope);
        // The scope is attached only after BuildAssistantMessage has registered every name in it.
        NameScope.SetNameScope(bubble, nameScope);
        return bubble;
    }

    private async void OnCopyMessageClick(object? sender, RoutedEventArgs e)
    {
        // The handler does nothing unless the sender's DataContext is a ChatMessageEntry and the
        // window exposes a clipboard; the copied text is the message's Content.
        if (sender is Control { DataContext: ChatMessageEntry message } &&
            TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(message.Content);
        }
    }

    private Control BuildThinkingActivity()
    {
        var expander = new Expander { Padding = new Thickness(0) };
        expander.Classes.Add("AssistantActivityExpander");
        // The binding is two-way, so a user's click to expand or collapse is written back to the
        // entry's IsExpanded, and the entry can also open or close the expander itself.
        expander.Bind(Expander.IsExpandedProperty,
            new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay });

        var header = new TextBlock
        {
            Text = "Thinking...",
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0, 2, 0, -2)
        };
        BindResource(header, TextBlock.ForegroundProperty, "SecondaryText");
        expander.Header = header;

        var contentBorder = new Border
        {
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(4)
        };
        BindResource(contentBorder, Border.BackgroundProperty, "ChatPanelBackground");
        expander.Content = contentBorder;

        var content = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        // SelectableTextBlock lets the user select and copy the thinking text, unlike the Markdown
        // viewers, which have selection turned off.
        content.Bind(TextBlock.TextProperty, new ReflectionBinding("Content"));
        BindResource(content, TextBlock.ForegroundProperty, "SecondaryText");
        contentBorder.Child = content;

        return expander;
    }
}
