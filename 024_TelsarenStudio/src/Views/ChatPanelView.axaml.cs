/*
 * Builds the whole AI chat panel in code: a DockPanel with four stacked top bars (conversation and
 * connection controls, project instructions, a compact-memory banner and an omitted-turns notice),
 * a composer docked at the bottom, and a scrolling message list filling the rest. Almost every
 * control takes its state from reflection bindings, most of them routed by RootBinding through the
 * view's own DataContext, and its brushes from live resource lookups through BindResource.
 * Controls are named through a local helper that registers them in a NameScope, which is attached
 * to the view and completed only after the last control exists. The constructor runs BuildLayout
 * once, and the members below it are small helpers for bindings, icons and command descriptions.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Markdown.Avalonia;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using ProjAvalonia = Avalonia;
using System;

namespace Telsaren.Studio.Views;

/// <summary>
/// AI chat panel with selectable backend connections.
/// </summary>
public partial class ChatPanelView : UserControl
{
    /// <summary>
    /// BuildLayout runs after InitializeComponent, so the Content it assigns replaces whatever
    /// content the control holds at that point; the layout is built once per instance.
    /// </summary>
    public ChatPanelView()
    {
        InitializeComponent();
        BuildLayout();
    }

    private void BuildLayout()
    {
        // One scope collects every control named below; it is attached to the view and completed
        // only at the end of this method, after the last registration.
        var nameScope = new NameScope();

        // Sets the element's Name, registers it under the same key, and returns it so construction
        // and naming fit in one expression. Each name can be registered once and only before
        // Complete is called; reusing a name for a different element fails at registration rather
        // than shadowing the earlier control.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // The view itself is the first entry in the scope, so the root can be found by name like
        // any child.
        Named(this, "ChatPanelRoot");
        // Theme brushes come from resource lookups that stay live, so a change to the resource
        // repaints the control without rebuilding the layout.
        BindResource(this, BackgroundProperty, "ChatPanelBackground");

        // These three styles apply only to Expanders that carry the AssistantActivityExpander
        // class somewhere under this view. This one drops the expander's own minimum height and
        // outer margin so it can shrink to its header.
        var activityExpanderStyle = new Style(x => x.OfType<Expander>().Class("AssistantActivityExpander"));
        activityExpanderStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        activityExpanderStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        Styles.Add(activityExpanderStyle);

        // Template() steps into the Expander's control template, so this targets the template part
        // named ExpanderHeaderLayoutContainer, which a Margin set on the Expander itself could not
        // reach.
        var headerContainerStyle = new Style(x => x.OfType<Expander>().Class("AssistantActivityExpander")
            .Template().OfType<LayoutTransformControl>().Name("ExpanderHeaderLayoutContainer"));
        headerContainerStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        Styles.Add(headerContainerStyle);

        // Same template path, reaching the header ToggleButton to give it 8 px horizontal and 4 px
        // vertical padding.
        var headerToggleStyle = new Style(x => x.OfType<Expander>().Class("AssistantActivityExpander")
            .Template().OfType<ToggleButton>().Name("ExpanderHeader"));
        headerToggleStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)));
        Styles.Add(headerToggleStyle);

        // Children are docked in the order they are added: the four top bars stack downward in
        // sequence, the composer sits at the bottom, and the message scroller, added last, takes
        // the remaining space because a DockPanel fills with its last child by default.
        var rootPanel = new DockPanel();
        Content = rootPanel;

        // Conversation header, assistant commands and permission review
        var headerBorder = Named(new Border { BorderThickness = new Thickness(0, 0, 0, 1) }, "ConversationMemoryBanner");
        // First top-docked child, so it stays above the instructions panel, memory banner and
        // omitted-turns notice; its bottom-only 1 px border draws the divider.
        DockPanel.SetDock(headerBorder, Dock.Top);
        BindResource(headerBorder, Border.BorderBrushProperty, "SplitterBackground");
        rootPanel.Children.Add(headerBorder);

        var headerStack = new StackPanel();
        headerBorder.Child = headerStack;

        // The star column gives the picker all the width the New button's Auto column leaves.
        var conversationHeader = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto"),
            Margin = new Thickness(8, 8, 8, 2),
            ColumnSpacing = 6
        }, "ChatConversationHeader");
        headerStack.Children.Add(conversationHeader);

        var conversationPicker = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ConversationPicker");
        Grid.SetColumn(conversationPicker, 0);
        conversationPicker.Bind(ItemsControl.ItemsSourceProperty, RootBinding("Conversations"));
        // TwoWay selection writes a picked entry back to SelectedConversation, and a change made
        // in the view model moves the picker.
        conversationPicker.Bind(SelectingItemsControl.SelectedItemProperty, RootBinding("SelectedConversation", BindingMode.TwoWay));
        // The picker, New, Rename, Archive/Restore, Delete, the show-archived toggle, the
        // deleted-conversations command and both memory buttons all share CanSwitchConversation,
        // so one flag locks every conversation change at once.
        conversationPicker.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        AutomationProperties.SetName(conversationPicker, "AI conversation");
        // The factory ignores its item and name-scope arguments; the same BuildTitleItem call
        // serves every conversation entry.
        conversationPicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTitleItem());
        conversationHeader.Children.Add(conversationPicker);

        var newConversationButton = Named(new CommandBarButton { Label = "New", Icon = CreateIcon("Add") }, "NewConversationChatCommand");
        Grid.SetColumn(newConversationButton, 1);
        DescribeCommand(newConversationButton, "New conversation", "Start a new conversation");
        newConversationButton.Bind(Button.CommandProperty, RootBinding("NewConversationCommand"));
        newConversationButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        conversationHeader.Children.Add(newConversationButton);

        // With dynamic overflow, primary commands move into the overflow menu when the bar gets
        // too narrow, and Auto shows the overflow button only when it has something in it.
        var headerCommandBar = Named(new CommandBar
        {
            Margin = new Thickness(4),
            Background = Brushes.Transparent,
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Right,
            IsDynamicOverflowEnabled = true,
            OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Auto
        }, "ChatHeaderCommandBar");
        AutomationProperties.SetName(headerCommandBar, "AI Assistant commands");
        // The header stack reads top to bottom: conversation row, this command bar, then the
        // permission review button.
        headerStack.Children.Add(headerCommandBar);

        // The bar's content area holds the connection status column, capped at 360 px wide.
        var connectionStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 0),
            MaxWidth = 360
        };
        headerCommandBar.Content = connectionStack;

        var connectionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        connectionStack.Children.Add(connectionGrid);

        // Width stays between 100 and 220 px, so a long connection name cannot widen the header
        // without bound.
        var connectionPicker = Named(new ComboBox
        {
            MinWidth = 100,
            MaxWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "AiConnectionPicker");
        connectionPicker.Bind(ItemsControl.ItemsSourceProperty, RootBinding("AiConnections"));
        connectionPicker.Bind(SelectingItemsControl.SelectedItemProperty, RootBinding("SelectedAiConnection", BindingMode.TwoWay));
        connectionPicker.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConnection"));
        AutomationProperties.SetName(connectionPicker, "AI connection");
        ToolTip.SetTip(connectionPicker, "Choose the connection for the next send");
        // Typed to AiConnectionOption, this template matches only items of that type.
        connectionPicker.ItemTemplate = new FuncDataTemplate<AiConnectionOption>((_, _) => BuildDescriptionItem());
        connectionGrid.Children.Add(connectionPicker);

        var permissionText = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        }, "AiConnectionPermissionTextBlock");
        Grid.SetColumn(permissionText, 1);
        permissionText.Bind(TextBlock.TextProperty, RootBinding("ConnectionPermissionText"));
        permissionText.Bind(Visual.IsVisibleProperty, RootBinding("HasSelectedConnection"));
        BindResource(permissionText, TextBlock.ForegroundProperty, "SecondaryText");
        // Polite live setting lets screen readers announce a permission change without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(permissionText, AutomationLiveSetting.Polite);
        ToolTip.SetTip(permissionText, "Code-edit permission for the next message");
        connectionGrid.Children.Add(permissionText);

        var runningConnectionText = Named(new TextBlock
        {
            FontSize = 10,
            MaxWidth = 220,
            TextWrapping = TextWrapping.Wrap
        }, "RunningConnectionTextBlock");
        runningConnectionText.Bind(TextBlock.TextProperty, RootBinding("RunningConnectionText"));
        BindResource(runningConnectionText, TextBlock.ForegroundProperty, "SecondaryText");
        // A second binding to the same property, with IsNotNullOrEmpty as its converter, turns the
        // text into visibility: a null or empty string hides the line, any other string shows it.
        var runningVisible = RootBinding("RunningConnectionText");
        runningVisible.Converter = StringConverters.IsNotNullOrEmpty;
        runningConnectionText.Bind(Visual.IsVisibleProperty, runningVisible);
        AutomationProperties.SetLiveSetting(runningConnectionText, AutomationLiveSetting.Polite);
        connectionStack.Children.Add(runningConnectionText);

        var tokensText = Named(new TextBlock
        {
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "CumulativeTokensTextBlock");
        tokensText.Bind(TextBlock.TextProperty, RootBinding("CumulativeTokensText"));
        BindResource(tokensText, TextBlock.ForegroundProperty, "ChatMetricsForeground");
        var tokensVisible = RootBinding("CumulativeTokensText");
        tokensVisible.Converter = StringConverters.IsNotNullOrEmpty;
        tokensText.Bind(Visual.IsVisibleProperty, tokensVisible);
        // Text, tooltip and help text share one source, so a count cut off by the ellipsis stays
        // readable in full on hover and to assistive technology.
        tokensText.Bind(ToolTip.TipProperty, RootBinding("CumulativeTokensText"));
        tokensText.Bind(AutomationProperties.HelpTextProperty, RootBinding("CumulativeTokensText"));
        connectionStack.Children.Add(tokensText);

        var viewPromptButton = Named(new CommandBarButton { Label = "Prompt", Icon = CreateIcon("TextDocument") }, "ViewSystemPromptChatCommand");
        DescribeCommand(viewPromptButton, "View system prompt", "View the assembled system prompt");
        viewPromptButton.Bind(Button.CommandProperty, RootBinding("ViewSystemPromptCommand"));
        viewPromptButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanUseChat"));
        headerCommandBar.PrimaryCommands.Add(viewPromptButton);

        var instructionsToggle = Named(new CommandBarToggleButton { Label = "Instructions", Icon = CreateIcon("DocumentEdit") }, "ProjectInstructionsChatCommand");
        DescribeCommand(instructionsToggle, "Project instructions", "Show or hide project instructions");
        instructionsToggle.Bind(Button.CommandProperty, RootBinding("ToggleInstructionsPanelCommand"));
        // OneWay keeps IsChecked from writing back; the panel state reaches the view model through
        // ToggleInstructionsPanelCommand instead, and the check mark follows
        // IsInstructionsPanelOpen when that property changes.
        instructionsToggle.Bind(ToggleButton.IsCheckedProperty, RootBinding("IsInstructionsPanelOpen", BindingMode.OneWay));
        instructionsToggle.Bind(InputElement.IsEnabledProperty, RootBinding("CanUseChat"));
        headerCommandBar.PrimaryCommands.Add(instructionsToggle);

        var exportDiagnosticsButton = Named(new CommandBarButton { Label = "Diagnostics", Icon = CreateIcon("Export") }, "ExportConversationDiagnosticsCommand");
        DescribeCommand(exportDiagnosticsButton, "Export AI conversation diagnostics", "Export the complete AI conversation, including prompts and project code");
        exportDiagnosticsButton.Bind(InputElement.IsEnabledProperty, RootBinding("HasConversationDiagnostics"));
        // Unlike its neighbours, this command is wired to a Click handler on the view instead of a
        // bound command; it is enabled only while HasConversationDiagnostics is true.
        exportDiagnosticsButton.Click += OnExportConversationDiagnosticsClick;
        headerCommandBar.PrimaryCommands.Add(exportDiagnosticsButton);

        // The separator divides panel-wide commands from those acting on the current conversation.
        headerCommandBar.PrimaryCommands.Add(new CommandBarSeparator());

        var renameButton = Named(new CommandBarButton { Label = "Rename", Icon = CreateIcon("Rename") }, "RenameConversationChatCommand");
        DescribeCommand(renameButton, "Rename conversation", "Rename the current conversation");
        renameButton.Bind(Button.CommandProperty, RootBinding("RenameConversationCommand"));
        renameButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        headerCommandBar.PrimaryCommands.Add(renameButton);

        var archiveButton = Named(new CommandBarButton { Label = "Archive/Restore", Icon = CreateIcon("Archive") }, "ArchiveConversationChatCommand");
        DescribeCommand(archiveButton, "Archive or restore conversation", "Archive or restore the current conversation");
        archiveButton.Bind(Button.CommandProperty, RootBinding("ArchiveConversationCommand"));
        archiveButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        headerCommandBar.PrimaryCommands.Add(archiveButton);

        var deleteButton = Named(new CommandBarButton { Label = "Delete", Icon = CreateIcon("Delete") }, "DeleteConversationChatCommand");
        DescribeCommand(deleteButton, "Delete conversation", "Delete the current conversation");
        deleteButton.Bind(Button.CommandProperty, RootBinding("DeleteConversationCommand"));
        deleteButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        headerCommandBar.PrimaryCommands.Add(deleteButton);

        var openSeparateButton = Named(new CommandBarButton { Label = "Open in separate window", Icon = CreateIcon("NewWindow") }, "OpenAssistantSeparateWindowCommand");
        DescribeCommand(openSeparateButton, "Open AI Assistant in separate window", "Move the AI Assistant to a separate window");
        openSeparateButton.Bind(Button.CommandProperty, RootBinding("OpenInSeparateWindowCommand"));
        // The separate-window and dock commands follow two different flags, IsDocked and
        // IsDetached, each controlling only its own button's visibility.
        openSeparateButton.Bind(Visual.IsVisibleProperty, RootBinding("IsDocked"));
        headerCommandBar.SecondaryCommands.Add(openSeparateButton);

        var dockButton = Named(new CommandBarButton { Label = "Dock in Studio", Icon = CreateIcon("PanelRight") }, "DockAssistantInStudioCommand");
        DescribeCommand(dockButton, "Dock AI Assistant in Studio", "Move the AI Assistant back into the Studio window");
        dockButton.Bind(Button.CommandProperty, RootBinding("DockInStudioCommand"));
        dockButton.Bind(Visual.IsVisibleProperty, RootBinding("IsDetached"));
        headerCommandBar.SecondaryCommands.Add(dockButton);

        headerCommandBar.SecondaryCommands.Add(new CommandBarSeparator());

        // This heading and the separator after it start hidden and disabled, and nothing in this
        // method changes that; they are only registered by name.
        var focusHeading = Named(new CommandBarButton
        {
            Label = "Conversation scope",
            IsEnabled = false,
            IsVisible = false
        }, "ProjectFocusMenuHeading");
        AutomationProperties.SetName(focusHeading, "AI conversation scope");
        headerCommandBar.SecondaryCommands.Add(focusHeading);

        headerCommandBar.SecondaryCommands.Add(Named(new CommandBarSeparator { IsVisible = false }, "ProjectFocusMenuSeparator"));

        var showArchivedToggle = Named(new CommandBarToggleButton { Label = "Show archived conversations", Icon = CreateIcon("Archive") }, "ShowArchivedConversationsChatCommand");
        DescribeCommand(showArchivedToggle, "Show archived AI conversations", "Include archived conversations in the conversation list");
        // TwoWay with no command: toggling writes ShowArchivedConversations directly.
        showArchivedToggle.Bind(ToggleButton.IsCheckedProperty, RootBinding("ShowArchivedConversations", BindingMode.TwoWay));
        showArchivedToggle.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        headerCommandBar.SecondaryCommands.Add(showArchivedToggle);

        var deletedConversationsButton = Named(new CommandBarButton { Label = "Deleted conversations", Icon = CreateIcon("Delete") }, "DeletedConversationsChatCommand");
        DescribeCommand(deletedConversationsButton, "Manage deleted AI conversations", "Restore or permanently remove deleted conversations");
        deletedConversationsButton.Bind(Button.CommandProperty, RootBinding("ManageDeletedConversationsCommand"));
        deletedConversationsButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanSwitchConversation"));
        headerCommandBar.SecondaryCommands.Add(deletedConversationsButton);

        var reviewPermissionsButton = Named(new Button
        {
            Content = "Review code-edit permissions",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 0, 8, 4)
        }, "ReviewAiCodeEditingPermissionsButton");
        // Plain ReflectionBinding paths resolve against the button's inherited DataContext, not
        // through RootBinding's explicit source on the view.
        reviewPermissionsButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasPendingCodeEditingReview"));
        reviewPermissionsButton.Bind(Button.CommandProperty, new ReflectionBinding("OpenAiConnectionSettingsCommand"));
        headerStack.Children.Add(reviewPermissionsButton);

        // Project instructions
        var instructionsPanel = Named(new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6)
        }, "ProjectInstructionsPanel");
        DockPanel.SetDock(instructionsPanel, Dock.Top);
        // Visible only while IsInstructionsPanelOpen is true, the same flag the Instructions
        // toggle mirrors.
        instructionsPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsInstructionsPanelOpen"));
        BindResource(instructionsPanel, Border.BorderBrushProperty, "SplitterBackground");
        rootPanel.Children.Add(instructionsPanel);

        var instructionsStack = new StackPanel { Spacing = 4 };
        instructionsPanel.Child = instructionsStack;

        var instructionsTitle = new TextBlock
        {
            Text = "Project Instructions",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(instructionsTitle, TextBlock.ForegroundProperty, "SecondaryText");
        instructionsStack.Children.Add(instructionsTitle);

        var instructionsBox = Named(new TextBox
        {
            PlaceholderText = "Add project-specific instructions for the AI...",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120,
            FontSize = 12
        }, "ProjectInstructionsBox");
        // TextBox.Text binds TwoWay by default in Avalonia, so typed instructions flow back to
        // ProjectInstructions.
        instructionsBox.Bind(TextBox.TextProperty, new ReflectionBinding("ProjectInstructions"));
        instructionsBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanUseChat"));
        instructionsStack.Children.Add(instructionsBox);

        var includeRepositoryCheck = Named(new CheckBox { Content = "Include repository instructions" }, "IncludeRepositoryInstructionsCheck");
        includeRepositoryCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IncludeRepositoryInstructions") { Mode = BindingMode.TwoWay });
        // The checkbox can be used only when HasRepositoryInstructions is true, and its checked
        // state writes IncludeRepositoryInstructions back.
        includeRepositoryCheck.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HasRepositoryInstructions"));
        instructionsStack.Children.Add(includeRepositoryCheck);

        var repositoryDetailText = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11
        }, "RepositoryInstructionsDetailText");
        repositoryDetailText.Bind(TextBlock.TextProperty, new ReflectionBinding("RepositoryInstructionsDetail"));
        repositoryDetailText.Bind(ToolTip.TipProperty, new ReflectionBinding("RepositoryInstructionsPath"));
        BindResource(repositoryDetailText, TextBlock.ForegroundProperty, "SecondaryText");
        instructionsStack.Children.Add(repositoryDetailText);

        // Compact conversation memory banner
        var memoryBanner = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7)
        };
        // Third top-docked child; unlike most containers here, it is not registered in the name
        // scope.
        DockPanel.SetDock(memoryBanner, Dock.Top);
        memoryBanner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActiveConversationMemory"));
        BindResource(memoryBanner, Border.BackgroundProperty, "ChatBubbleAssistantBackground");
        BindResource(memoryBanner, Border.BorderBrushProperty, "SplitterBackground");
        AutomationProperties.SetName(memoryBanner, "Compact conversation memory active");
        rootPanel.Children.Add(memoryBanner);

        // The text takes the star column; View/Edit and Undo sit in the two Auto columns to its
        // right, 8 px apart.
        var memoryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        memoryBanner.Child = memoryGrid;

        var memoryText = Named(new TextBlock
        {
            Text = "Earlier conversation is represented by a compact summary.",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        }, "ConversationMemoryBannerText");
        Grid.SetColumn(memoryText, 0);
        AutomationProperties.SetName(memoryText, "Earlier conversation is represented by a compact summary");
        memoryGrid.Children.Add(memoryText);

        var viewEditMemoryButton = Named(new Button
        {
            Content = "View/Edit",
            Padding = new Thickness(8, 3, 8, 3)
        }, "ViewEditConversationMemoryButton");
        Grid.SetColumn(viewEditMemoryButton, 1);
        // Both memory buttons bind by plain path, so they read from the banner's inherited
        // DataContext.
        viewEditMemoryButton.Bind(Button.CommandProperty, new ReflectionBinding("ViewEditConversationMemoryCommand"));
        viewEditMemoryButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanSwitchConversation"));
        AutomationProperties.SetName(viewEditMemoryButton, "View or edit compact conversation summary");
        memoryGrid.Children.Add(viewEditMemoryButton);

        var undoMemoryButton = Named(new Button
        {
            Content = "Undo",
            Padding = new Thickness(8, 3, 8, 3)
        }, "UndoConversationMemoryButton");
        Grid.SetColumn(undoMemoryButton, 2);
        undoMemoryButton.Bind(Button.CommandProperty, new ReflectionBinding("UndoConversationMemoryCommand"));
        undoMemoryButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanSwitchConversation"));
        AutomationProperties.SetName(undoMemoryButton, "Undo compact conversation summary");
        memoryGrid.Children.Add(undoMemoryButton);

        // Omitted turns notice
        var omittedNotice = Named(new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7)
        }, "OmittedTurnsNotice");
        // Fourth and last top-docked child, directly above the message list.
        DockPanel.SetDock(omittedNotice, Dock.Top);
        omittedNotice.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasOmittedTurnNotice"));
        BindResource(omittedNotice, Border.BackgroundProperty, "ChatBubbleUserBackground");
        BindResource(omittedNotice, Border.BorderBrushProperty, "SplitterBackground");
        AutomationProperties.SetName(omittedNotice, "Earlier conversation turns omitted notice");
        rootPanel.Children.Add(omittedNotice);

        var omittedNoticeText = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11
        }, "OmittedTurnsNoticeText");
        omittedNoticeText.Bind(TextBlock.TextProperty, new ReflectionBinding("OmittedTurnNoticeText"));
        AutomationProperties.SetName(omittedNoticeText, "Earlier turns were not sent to the model");
        omittedNotice.Child = omittedNoticeText;

        // Composer
        var composerBorder = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        // Docked Bottom before the scroller is added, so the list gets only the space between the
        // top bars and the composer.
        DockPanel.SetDock(composerBorder, Dock.Bottom);
        BindResource(composerBorder, Border.BorderBrushProperty, "ChatInputBorder");
        rootPanel.Children.Add(composerBorder);

        var composerStack = new StackPanel();
        composerBorder.Child = composerStack;

        // Sits above the command bar in the composer stack and shows ReadOnlyModeStatusText only
        // while IsCodeEditingDisabled is true.
        var codeEditingNotice = Named(new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 7, 10, 7)
        }, "CodeEditingDisabledNotice");
        codeEditingNotice.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsCodeEditingDisabled"));
        BindResource(codeEditingNotice, Border.BackgroundProperty, "ChatBubbleUserBackground");
        BindResource(codeEditingNotice, Border.BorderBrushProperty, "SplitterBackground");
        AutomationProperties.SetName(codeEditingNotice, "Code editing disabled notice");
        composerStack.Children.Add(codeEditingNotice);

        var codeEditingNoticeText = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11
        }, "CodeEditingDisabledNoticeText");
        codeEditingNoticeText.Bind(TextBlock.TextProperty, new ReflectionBinding("ReadOnlyModeStatusText"));
        AutomationProperties.SetName(codeEditingNoticeText, "AI Assistant read-only status");
        codeEditingNotice.Child = codeEditingNoticeText;

        // Overflow is off and its button collapsed; this bar carries no primary commands, so its
        // content grid holds the input and Send/Stop.
        var composerCommandBar = Named(new CommandBar
        {
            Margin = new Thickness(4),
            Background = Brushes.Transparent,
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Right,
            IsDynamicOverflowEnabled = false,
            OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Collapsed
        }, "ChatComposerCommandBar");
        AutomationProperties.SetName(composerCommandBar, "AI Assistant message commands");
        composerStack.Children.Add(composerCommandBar);

        var composerContent = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") }, "ChatComposerContent");
        // Width follows the command bar's actual Bounds.Width, so the star column has the bar's
        // full width to hand to the text box.
        composerContent.Bind(Layoutable.WidthProperty, new ReflectionBinding("Bounds.Width") { Source = composerCommandBar });
        composerCommandBar.Content = composerContent;

        // The box grows from 2 to 10 lines of 20 px each, then scrolls vertically; horizontal
        // scrolling is disabled further down so long lines wrap.
        var chatInput = Named(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinLines = 2,
            MaxLines = 10,
            LineHeight = 20,
            Padding = new Thickness(12, 10, 12, 10),
            FontSize = 13,
            Margin = new Thickness(4, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "ChatInput");
        Grid.SetColumn(chatInput, 0);
        chatInput.Bind(TextBox.TextProperty, RootBinding("InputText"));
        chatInput.Bind(TextBox.PlaceholderTextProperty, RootBinding("ChatInputWatermark"));
        AutomationProperties.SetName(chatInput, "Message");
        chatInput.Bind(InputElement.IsEnabledProperty, RootBinding("CanUseChat"));
        // Enabled follows CanUseChat, but while IsChatBusy the box is only read-only, so its text
        // stays focusable and selectable during a response.
        chatInput.Bind(TextBox.IsReadOnlyProperty, RootBinding("IsChatBusy"));
        ScrollViewer.SetHorizontalScrollBarVisibility(chatInput, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(chatInput, ScrollBarVisibility.Auto);
        composerContent.Children.Add(chatInput);

        var sendButton = Named(new CommandBarButton { Label = "Send", Icon = CreateIcon("Send") }, "SendMessageChatCommand");
        Grid.SetColumn(sendButton, 1);
        DescribeCommand(sendButton, "Send message", "Send message (Enter)");
        sendButton.Bind(Button.CommandProperty, RootBinding("SendMessageCommand"));
        // The leading ! negates IsChatBusy, so Send shows only while idle and Stop, in the same
        // grid cell, only while busy; the two swap in place.
        sendButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!DataContext.IsChatBusy") { Source = this });
        sendButton.Bind(InputElement.IsEnabledProperty, RootBinding("CanUseChat"));
        composerContent.Children.Add(sendButton);
        // Enter sends, as the button's tip says, before the box takes it as a new line; Shift+Enter
        // still adds one.
        chatInput.AddHandler(KeyDownEvent, (_, e) =>
        {
            // The handler is registered for the tunnelling phase, so it sees the key before the
            // TextBox does; any modifier, not just Shift, lets the key pass through to the box.
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
                return;
            // Marked handled before the command check, so an unmodified Enter never reaches the
            // box; when sending is not possible it does nothing at all.
            e.Handled = true;
            // Reads the command currently bound to the Send button, so the key obeys the same
            // CanExecute as a click; the null argument matches the button having no
            // CommandParameter.
            if (sendButton.Command?.CanExecute(null) == true)
                sendButton.Command.Execute(null);
        }, RoutingStrategies.Tunnel);

        // Same column as Send; visibility alone keeps the two from overlapping.
        var stopButton = Named(new CommandBarButton { Label = "Stop", Icon = CreateIcon("Stop") }, "StopResponseChatCommand");
        Grid.SetColumn(stopButton, 1);
        DescribeCommand(stopButton, "Stop response", "Stop generating the response");
        stopButton.Bind(Button.CommandProperty, RootBinding("CancelResponseCommand"));
        stopButton.Bind(Visual.IsVisibleProperty, RootBinding("IsChatBusy"));
        composerContent.Children.Add(stopButton);

        // Messages
        var messageScroller = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, "MessageScroller");
        // With horizontal scrolling disabled, message items are measured to the panel's width and
        // must wrap rather than scroll sideways.
        rootPanel.Children.Add(messageScroller);

        var messageItems = Named(new ItemsControl { Margin = new Thickness(0, 4, 0, 4) }, "MessageItems");
        messageItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Messages"));
        // One BuildMessageItem call per ChatMessageEntry; Messages items of any other type do not
        // match this template.
        messageItems.ItemTemplate = new FuncDataTemplate<ChatMessageEntry>((_, _) => BuildMessageItem());
        messageScroller.Content = messageItems;

        // The scope is attached only now, once every control is built, and Complete closes it, so
        // a later registration in it would throw.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a binding whose source is the view itself and whose path starts at DataContext, so it
    /// reads the view's current view model whatever the target's own DataContext is;
    /// RootBinding("InputText"), for example, becomes DataContext.InputText on this view and
    /// re-resolves when the view's DataContext changes.
    /// </summary>
    private ReflectionBinding RootBinding(string path, BindingMode mode = BindingMode.Default)
        => new ReflectionBinding("DataContext." + path) { Source = this, Mode = mode };

    /// <summary>
    /// GetResourceObservable looks the key up from the control upward through its resources, styles
    /// and the application, and pushes a new value whenever the resource changes, so bound brushes
    /// follow theme changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Every command icon is 14 by 14 px; the symbol string is passed through unchanged.
    /// </summary>
    private static SystemSymbolIconElement CreateIcon(string symbol)
        => new SystemSymbolIconElement { Symbol = symbol, Width = 14, Height = 14 };

    /// <summary>
    /// Gives a command its screen-reader name and a tooltip; ShowOnDisabled lets the tip appear
    /// even while a bound IsEnabled keeps the command disabled, which most commands here have.
    /// </summary>
    private static void DescribeCommand(Control command, string automationName, string tip)
    {
        AutomationProperties.SetName(command, automationName);
        ToolTip.SetTip(command, tip);
        ToolTip.SetShowOnDisabled(command, true);
    }
}
