namespace Telsaren.Studio.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Styling;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

/// <summary>ChatPanelView class.</summary>
public partial class ChatPanelView : UserControl
{
	/// <summary>
	/// Prefixing a binding path with this makes it resolve through the element named ChatPanelRoot,
	/// which is this control, so it reads the panel's view model whatever DataContext the target
	/// inherits. Paths without the prefix resolve against the target's own DataContext.
	/// </summary>
	private const string Root = "#ChatPanelRoot.DataContext.";

	private void BuildLayout()
	{
		// One scope holds every named element of the panel, for "#Name" bindings and lookups by
		// name.
		NameScope nameScope = new();

		// Both steps are needed. Name feeds style selectors, and the scope registration is what
		// "#Name" binding paths look up.
		T Register<T>(T element, string name) where T : StyledElement
		{
			element.Name = name;
			nameScope.Register(name, element);
			return element;
		}

		void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null)
		{
			// Bindings get the local scope explicitly, because it is not attached to the control
			// until the end of BuildLayout. The weak reference keeps bindings from holding the
			// scope alive.
			target.Bind(property, new ReflectionBinding(path) { Mode = mode, Converter = converter, NameScope = new WeakReference<INameScope?>(nameScope) });
		}

		Register(this, "ChatPanelRoot");
		BindResource(this, TemplatedControl.BackgroundProperty, "ChatPanelBackground");

		// Activity expanders lose their default minimum height and margin so they sit tight inside
		// message items.
		Style activityExpanderStyle = new(x => x.OfType<Expander>().Class("AssistantActivityExpander"));
		activityExpanderStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
		activityExpanderStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
		Styles.Add(activityExpanderStyle);

		// This selector reaches into the Expander's control template by part name. If the theme
		// renames ExpanderHeaderLayoutContainer, the setter silently stops applying.
		Style headerContainerStyle = new(x => x.OfType<Expander>().Class("AssistantActivityExpander").Template().OfType<LayoutTransformControl>().Name("ExpanderHeaderLayoutContainer"));
		headerContainerStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
		Styles.Add(headerContainerStyle);

		// This also depends on the template part name ExpanderHeader. A renamed part means the
		// padding stays at the theme default, with no error.
		Style headerToggleStyle = new(x => x.OfType<Expander>().Class("AssistantActivityExpander").Template().OfType<ToggleButton>().Name("ExpanderHeader"));
		headerToggleStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)));
		Styles.Add(headerToggleStyle);

		DockPanel rootPanel = new();
		Content = rootPanel;

		// Header
		Border headerBorder = Register(new Border(), "ConversationMemoryBanner");
		DockPanel.SetDock(headerBorder, Dock.Top);
		BindResource(headerBorder, Border.BorderBrushProperty, "SplitterBackground");
		headerBorder.BorderThickness = new Thickness(0, 0, 0, 1);
		rootPanel.Children.Add(headerBorder);

		StackPanel headerStack = new();
		headerBorder.Child = headerStack;

		Grid conversationHeader = Register(new Grid(), "ChatConversationHeader");
		// The picker takes the remaining width in column "*", and the New button sizes to its
		// content in "Auto".
		conversationHeader.ColumnDefinitions = new ColumnDefinitions("*,Auto");
		conversationHeader.RowDefinitions = new RowDefinitions("Auto");
		conversationHeader.Margin = new Thickness(8, 8, 8, 2);
		conversationHeader.ColumnSpacing = 6;
		headerStack.Children.Add(conversationHeader);

		ComboBox conversationPicker = Register(new ComboBox(), "ConversationPicker");
		Grid.SetColumn(conversationPicker, 0);
		BindTo(conversationPicker, ItemsControl.ItemsSourceProperty, Root + "Conversations");
		BindTo(conversationPicker, SelectingItemsControl.SelectedItemProperty, Root + "SelectedConversation", BindingMode.TwoWay);
		BindTo(conversationPicker, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		conversationPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
		AutomationProperties.SetName(conversationPicker, "AI conversation");
		// A fresh item control is built for every item. The item becomes its DataContext.
		conversationPicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConversationItem());
		conversationHeader.Children.Add(conversationPicker);

		CommandBarButton newConversationCommand = Register(new CommandBarButton(), "NewConversationChatCommand");
		Grid.SetColumn(newConversationCommand, 1);
		newConversationCommand.Label = "New";
		ConfigureCommand(newConversationCommand, "New conversation", "Start a new conversation");
		BindTo(newConversationCommand, Button.CommandProperty, Root + "NewConversationCommand");
		BindTo(newConversationCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		newConversationCommand.Icon = CreateSymbolIcon("Add");
		conversationHeader.Children.Add(newConversationCommand);

		CommandBar headerCommandBar = Register(new CommandBar(), "ChatHeaderCommandBar");
		headerCommandBar.Margin = new Thickness(4);
		headerCommandBar.Background = Brushes.Transparent;
		AutomationProperties.SetName(headerCommandBar, "AI Assistant commands");
		headerCommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Right;
		// The header bar may push primary commands into its overflow menu when the panel is
		// narrow. The connection content stays in place.
		headerCommandBar.IsDynamicOverflowEnabled = true;
		headerCommandBar.OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Auto;
		headerStack.Children.Add(headerCommandBar);

		// MaxWidth caps the connection area inside the header bar, so it cannot squeeze out the
		// primary commands.
		StackPanel connectionStack = new()
		{
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(4, 0, 12, 0),
			MaxWidth = 360,
		};
		headerCommandBar.Content = connectionStack;

		Grid connectionGrid = new()
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			ColumnSpacing = 8,
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		connectionStack.Children.Add(connectionGrid);

		ComboBox connectionPicker = Register(new ComboBox(), "AiConnectionPicker");
		BindTo(connectionPicker, ItemsControl.ItemsSourceProperty, Root + "AiConnections");
		BindTo(connectionPicker, SelectingItemsControl.SelectedItemProperty, Root + "SelectedAiConnection", BindingMode.TwoWay);
		BindTo(connectionPicker, InputElement.IsEnabledProperty, Root + "CanSwitchConnection");
		connectionPicker.MinWidth = 100;
		connectionPicker.MaxWidth = 220;
		connectionPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
		AutomationProperties.SetName(connectionPicker, "AI connection");
		ToolTip.SetTip(connectionPicker, "Choose the connection for the next send");
		connectionPicker.ItemTemplate = new FuncDataTemplate<AiConnectionOption>((_, _) => BuildAiConnectionItem());
		connectionGrid.Children.Add(connectionPicker);

		TextBlock permissionText = Register(new TextBlock(), "AiConnectionPermissionTextBlock");
		Grid.SetColumn(permissionText, 1);
		permissionText.VerticalAlignment = VerticalAlignment.Center;
		BindTo(permissionText, TextBlock.TextProperty, Root + "ConnectionPermissionText");
		BindTo(permissionText, Visual.IsVisibleProperty, Root + "HasSelectedConnection");
		BindResource(permissionText, TextBlock.ForegroundProperty, "SecondaryText");
		permissionText.FontSize = 11;
		// Polite live regions let screen readers announce changes to this text without
		// interrupting.
		AutomationProperties.SetLiveSetting(permissionText, AutomationLiveSetting.Polite);
		ToolTip.SetTip(permissionText, "Code-edit permission for the next message");
		connectionGrid.Children.Add(permissionText);

		TextBlock runningConnectionText = Register(new TextBlock(), "RunningConnectionTextBlock");
		BindTo(runningConnectionText, TextBlock.TextProperty, Root + "RunningConnectionText");
		runningConnectionText.FontSize = 10;
		runningConnectionText.MaxWidth = 220;
		runningConnectionText.TextWrapping = TextWrapping.Wrap;
		BindResource(runningConnectionText, TextBlock.ForegroundProperty, "SecondaryText");
		// The line is hidden while the text is null or empty, so it takes no vertical space when
		// nothing is running.
		BindTo(runningConnectionText, Visual.IsVisibleProperty, Root + "RunningConnectionText", converter: StringConverters.IsNotNullOrEmpty);
		AutomationProperties.SetLiveSetting(runningConnectionText, AutomationLiveSetting.Polite);
		connectionStack.Children.Add(runningConnectionText);

		TextBlock cumulativeTokensText = Register(new TextBlock(), "CumulativeTokensTextBlock");
		BindTo(cumulativeTokensText, TextBlock.TextProperty, Root + "CumulativeTokensText");
		BindResource(cumulativeTokensText, TextBlock.ForegroundProperty, "ChatMetricsForeground");
		cumulativeTokensText.FontSize = 10;
		BindTo(cumulativeTokensText, Visual.IsVisibleProperty, Root + "CumulativeTokensText", converter: StringConverters.IsNotNullOrEmpty);
		// Long token text is cut with an ellipsis. The same text goes into the tooltip and the
		// automation help text, so the full value stays reachable.
		cumulativeTokensText.TextTrimming = TextTrimming.CharacterEllipsis;
		BindTo(cumulativeTokensText, ToolTip.TipProperty, Root + "CumulativeTokensText");
		BindTo(cumulativeTokensText, AutomationProperties.HelpTextProperty, Root + "CumulativeTokensText");
		connectionStack.Children.Add(cumulativeTokensText);

		CommandBarButton viewSystemPromptCommand = Register(new CommandBarButton(), "ViewSystemPromptChatCommand");
		viewSystemPromptCommand.Label = "Prompt";
		ConfigureCommand(viewSystemPromptCommand, "View system prompt", "View the assembled system prompt");
		BindTo(viewSystemPromptCommand, Button.CommandProperty, Root + "ViewSystemPromptCommand");
		BindTo(viewSystemPromptCommand, InputElement.IsEnabledProperty, Root + "CanUseChat");
		viewSystemPromptCommand.Icon = CreateSymbolIcon("TextDocument");
		headerCommandBar.PrimaryCommands.Add(viewSystemPromptCommand);

		CommandBarToggleButton instructionsCommand = Register(new CommandBarToggleButton(), "ProjectInstructionsChatCommand");
		instructionsCommand.Label = "Instructions";
		ConfigureCommand(instructionsCommand, "Project instructions", "Show or hide project instructions");
		BindTo(instructionsCommand, Button.CommandProperty, Root + "ToggleInstructionsPanelCommand");
		// The binding is one-way, so a click does not write the check state back. The command
		// toggles IsInstructionsPanelOpen, and the check mark follows the view model.
		BindTo(instructionsCommand, ToggleButton.IsCheckedProperty, Root + "IsInstructionsPanelOpen", BindingMode.OneWay);
		BindTo(instructionsCommand, InputElement.IsEnabledProperty, Root + "CanUseChat");
		instructionsCommand.Icon = CreateSymbolIcon("DocumentEdit");
		headerCommandBar.PrimaryCommands.Add(instructionsCommand);

		CommandBarButton exportDiagnosticsCommand = Register(new CommandBarButton(), "ExportConversationDiagnosticsCommand");
		exportDiagnosticsCommand.Label = "Diagnostics";
		ConfigureCommand(exportDiagnosticsCommand, "Export AI conversation diagnostics", "Export the complete AI conversation, including prompts and project code");
		BindTo(exportDiagnosticsCommand, InputElement.IsEnabledProperty, Root + "HasConversationDiagnostics");
		// The handler is attached directly rather than through a command binding. Direct plus
		// Bubble routing catches the click raised on the button itself.
		exportDiagnosticsCommand.AddHandler(Button.ClickEvent, OnExportConversationDiagnosticsClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		exportDiagnosticsCommand.Icon = CreateSymbolIcon("Export");
		headerCommandBar.PrimaryCommands.Add(exportDiagnosticsCommand);

		headerCommandBar.PrimaryCommands.Add(new CommandBarSeparator());

		CommandBarButton renameCommand = Register(new CommandBarButton(), "RenameConversationChatCommand");
		renameCommand.Label = "Rename";
		ConfigureCommand(renameCommand, "Rename conversation", "Rename the current conversation");
		BindTo(renameCommand, Button.CommandProperty, Root + "RenameConversationCommand");
		BindTo(renameCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		renameCommand.Icon = CreateSymbolIcon("Rename");
		headerCommandBar.PrimaryCommands.Add(renameCommand);

		CommandBarButton archiveCommand = Register(new CommandBarButton(), "ArchiveConversationChatCommand");
		archiveCommand.Label = "Archive/Restore";
		ConfigureCommand(archiveCommand, "Archive or restore conversation", "Archive or restore the current conversation");
		BindTo(archiveCommand, Button.CommandProperty, Root + "ArchiveConversationCommand");
		BindTo(archiveCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		archiveCommand.Icon = CreateSymbolIcon("Archive");
		headerCommandBar.PrimaryCommands.Add(archiveCommand);

		CommandBarButton deleteCommand = Register(new CommandBarButton(), "DeleteConversationChatCommand");
		deleteCommand.Label = "Delete";
		ConfigureCommand(deleteCommand, "Delete conversation", "Delete the current conversation");
		BindTo(deleteCommand, Button.CommandProperty, Root + "DeleteConversationCommand");
		BindTo(deleteCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		deleteCommand.Icon = CreateSymbolIcon("Delete");
		headerCommandBar.PrimaryCommands.Add(deleteCommand);

		CommandBarButton separateWindowCommand = Register(new CommandBarButton(), "OpenAssistantSeparateWindowCommand");
		separateWindowCommand.Label = "Open in separate window";
		ConfigureCommand(separateWindowCommand, "Open AI Assistant in separate window", "Move the AI Assistant to a separate window");
		BindTo(separateWindowCommand, Button.CommandProperty, Root + "OpenInSeparateWindowCommand");
		BindTo(separateWindowCommand, Visual.IsVisibleProperty, Root + "IsDocked");
		separateWindowCommand.Icon = CreateSymbolIcon("NewWindow");
		headerCommandBar.SecondaryCommands.Add(separateWindowCommand);

		CommandBarButton dockCommand = Register(new CommandBarButton(), "DockAssistantInStudioCommand");
		dockCommand.Label = "Dock in Studio";
		ConfigureCommand(dockCommand, "Dock AI Assistant in Studio", "Move the AI Assistant back into the Studio window");
		BindTo(dockCommand, Button.CommandProperty, Root + "DockInStudioCommand");
		BindTo(dockCommand, Visual.IsVisibleProperty, Root + "IsDetached");
		dockCommand.Icon = CreateSymbolIcon("PanelRight");
		headerCommandBar.SecondaryCommands.Add(dockCommand);

		headerCommandBar.SecondaryCommands.Add(new CommandBarSeparator());

		CommandBarButton projectFocusHeading = Register(new CommandBarButton(), "ProjectFocusMenuHeading");
		projectFocusHeading.Label = "Conversation scope";
		AutomationProperties.SetName(projectFocusHeading, "AI conversation scope");
		// The heading starts disabled and hidden and has no command, so it acts only as a label in
		// the secondary menu.
		projectFocusHeading.IsEnabled = false;
		projectFocusHeading.IsVisible = false;
		headerCommandBar.SecondaryCommands.Add(projectFocusHeading);

		CommandBarSeparator projectFocusSeparator = Register(new CommandBarSeparator(), "ProjectFocusMenuSeparator");
		projectFocusSeparator.IsVisible = false;
		headerCommandBar.SecondaryCommands.Add(projectFocusSeparator);

		CommandBarToggleButton showArchivedCommand = Register(new CommandBarToggleButton(), "ShowArchivedConversationsChatCommand");
		showArchivedCommand.Label = "Show archived conversations";
		ConfigureCommand(showArchivedCommand, "Show archived AI conversations", "Include archived conversations in the conversation list");
		// Unlike the instructions toggle, this one writes straight to the view model property and
		// has no command.
		BindTo(showArchivedCommand, ToggleButton.IsCheckedProperty, Root + "ShowArchivedConversations", BindingMode.TwoWay);
		BindTo(showArchivedCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		showArchivedCommand.Icon = CreateSymbolIcon("Archive");
		headerCommandBar.SecondaryCommands.Add(showArchivedCommand);

		CommandBarButton deletedConversationsCommand = Register(new CommandBarButton(), "DeletedConversationsChatCommand");
		deletedConversationsCommand.Label = "Deleted conversations";
		ConfigureCommand(deletedConversationsCommand, "Manage deleted AI conversations", "Restore or permanently remove deleted conversations");
		BindTo(deletedConversationsCommand, Button.CommandProperty, Root + "ManageDeletedConversationsCommand");
		BindTo(deletedConversationsCommand, InputElement.IsEnabledProperty, Root + "CanSwitchConversation");
		deletedConversationsCommand.Icon = CreateSymbolIcon("Delete");
		headerCommandBar.SecondaryCommands.Add(deletedConversationsCommand);

		Button reviewPermissionsButton = Register(new Button(), "ReviewAiCodeEditingPermissionsButton");
		reviewPermissionsButton.Content = "Review code-edit permissions";
		// The unprefixed path resolves against this button's inherited DataContext, not through
		// ChatPanelRoot.
		BindTo(reviewPermissionsButton, Visual.IsVisibleProperty, "HasPendingCodeEditingReview");
		BindTo(reviewPermissionsButton, Button.CommandProperty, "OpenAiConnectionSettingsCommand");
		reviewPermissionsButton.HorizontalAlignment = HorizontalAlignment.Left;
		reviewPermissionsButton.Margin = new Thickness(8, 0, 8, 4);
		headerStack.Children.Add(reviewPermissionsButton);

		// Project instructions
		Border instructionsPanel = Register(new Border(), "ProjectInstructionsPanel");
		DockPanel.SetDock(instructionsPanel, Dock.Top);
		BindTo(instructionsPanel, Visual.IsVisibleProperty, "IsInstructionsPanelOpen");
		BindResource(instructionsPanel, Border.BorderBrushProperty, "SplitterBackground");
		instructionsPanel.BorderThickness = new Thickness(0, 0, 0, 1);
		instructionsPanel.Padding = new Thickness(8, 6, 8, 6);
		rootPanel.Children.Add(instructionsPanel);

		StackPanel instructionsStack = new() { Spacing = 4 };
		instructionsPanel.Child = instructionsStack;

		TextBlock instructionsTitle = new()
		{
			Text = "Project Instructions",
			FontSize = 11,
			FontWeight = FontWeight.SemiBold,
		};
		BindResource(instructionsTitle, TextBlock.ForegroundProperty, "SecondaryText");
		instructionsStack.Children.Add(instructionsTitle);

		TextBox instructionsBox = Register(new TextBox(), "ProjectInstructionsBox");
		BindTo(instructionsBox, TextBox.TextProperty, "ProjectInstructions");
		instructionsBox.PlaceholderText = "Add project-specific instructions for the AI...";
		BindTo(instructionsBox, InputElement.IsEnabledProperty, "CanUseChat");
		instructionsBox.AcceptsReturn = true;
		instructionsBox.TextWrapping = TextWrapping.Wrap;
		// MaxHeight caps the multi-line instructions box at 120 px, so it cannot push the
		// conversation area off screen.
		instructionsBox.MaxHeight = 120;
		instructionsBox.FontSize = 12;
		instructionsStack.Children.Add(instructionsBox);

		CheckBox repositoryInstructionsCheck = Register(new CheckBox(), "IncludeRepositoryInstructionsCheck");
		repositoryInstructionsCheck.Content = "Include repository instructions";
		BindTo(repositoryInstructionsCheck, ToggleButton.IsCheckedProperty, "IncludeRepositoryInstructions", BindingMode.TwoWay);
		BindTo(repositoryInstructionsCheck, InputElement.IsEnabledProperty, "HasRepositoryInstructions");
		instructionsStack.Children.Add(repositoryInstructionsCheck);

		TextBlock repositoryInstructionsDetail = Register(new TextBlock(), "RepositoryInstructionsDetailText");
		BindTo(repositoryInstructionsDetail, TextBlock.TextProperty, "RepositoryInstructionsDetail");
		BindTo(repositoryInstructionsDetail, ToolTip.TipProperty, "RepositoryInstructionsPath");
		repositoryInstructionsDetail.TextWrapping = TextWrapping.Wrap;
		repositoryInstructionsDetail.FontSize = 11;
		BindResource(repositoryInstructionsDetail, TextBlock.ForegroundProperty, "SecondaryText");
		instructionsStack.Children.Add(repositoryInstructionsDetail);

		// Compact conversation memory
		Border memoryBanner = new();
		DockPanel.SetDock(memoryBanner, Dock.Top);
		BindTo(memoryBanner, Visual.IsVisibleProperty, "HasActiveConversationMemory");
		BindResource(memoryBanner, Border.BackgroundProperty, "ChatBubbleAssistantBackground");
		BindResource(memoryBanner, Border.BorderBrushProperty, "SplitterBackground");
		memoryBanner.BorderThickness = new Thickness(0, 0, 0, 1);
		memoryBanner.Padding = new Thickness(10, 7, 10, 7);
		AutomationProperties.SetName(memoryBanner, "Compact conversation memory active");
		rootPanel.Children.Add(memoryBanner);

		Grid memoryGrid = new()
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
			ColumnSpacing = 8,
		};
		memoryBanner.Child = memoryGrid;

		TextBlock memoryBannerText = Register(new TextBlock(), "ConversationMemoryBannerText");
		Grid.SetColumn(memoryBannerText, 0);
		memoryBannerText.Text = "Earlier conversation is represented by a compact summary.";
		memoryBannerText.TextWrapping = TextWrapping.Wrap;
		memoryBannerText.VerticalAlignment = VerticalAlignment.Center;
		memoryBannerText.FontSize = 11;
		AutomationProperties.SetName(memoryBannerText, "Earlier conversation is represented by a compact summary");
		memoryGrid.Children.Add(memoryBannerText);

		Button viewEditMemoryButton = Register(new Button(), "ViewEditConversationMemoryButton");
		Grid.SetColumn(viewEditMemoryButton, 1);
		viewEditMemoryButton.Content = "View/Edit";
		viewEditMemoryButton.Padding = new Thickness(8, 3, 8, 3);
		BindTo(viewEditMemoryButton, Button.CommandProperty, "ViewEditConversationMemoryCommand");
		BindTo(viewEditMemoryButton, InputElement.IsEnabledProperty, "CanSwitchConversation");
		AutomationProperties.SetName(viewEditMemoryButton, "View or edit compact conversation summary");
		memoryGrid.Children.Add(viewEditMemoryButton);

		Button undoMemoryButton = Register(new Button(), "UndoConversationMemoryButton");
		Grid.SetColumn(undoMemoryButton, 2);
		undoMemoryButton.Content = "Undo";
		undoMemoryButton.Padding = new Thickness(8, 3, 8, 3);
		BindTo(undoMemoryButton, Button.CommandProperty, "UndoConversationMemoryCommand");
		BindTo(undoMemoryButton, InputElement.IsEnabledProperty, "CanSwitchConversation");
		AutomationProperties.SetName(undoMemoryButton, "Undo compact conversation summary");
		memoryGrid.Children.Add(undoMemoryButton);

		// Omitted turns
		Border omittedTurnsNotice = Register(new Border(), "OmittedTurnsNotice");
		DockPanel.SetDock(omittedTurnsNotice, Dock.Top);
		BindTo(omittedTurnsNotice, Visual.IsVisibleProperty, "HasOmittedTurnNotice");
		BindResource(omittedTurnsNotice, Border.BackgroundProperty, "ChatBubbleUserBackground");
		BindResource(omittedTurnsNotice, Border.BorderBrushProperty, "SplitterBackground");
		omittedTurnsNotice.BorderThickness = new Thickness(0, 0, 0, 1);
		omittedTurnsNotice.Padding = new Thickness(10, 7, 10, 7);
		AutomationProperties.SetName(omittedTurnsNotice, "Earlier conversation turns omitted notice");
		rootPanel.Children.Add(omittedTurnsNotice);

		TextBlock omittedTurnsText = Register(new TextBlock(), "OmittedTurnsNoticeText");
		BindTo(omittedTurnsText, TextBlock.TextProperty, "OmittedTurnNoticeText");
		omittedTurnsText.TextWrapping = TextWrapping.Wrap;
		omittedTurnsText.FontSize = 11;
		AutomationProperties.SetName(omittedTurnsText, "Earlier turns were not sent to the model");
		omittedTurnsNotice.Child = omittedTurnsText;

		// Composer
		Border composerBorder = new();
		// The composer docks at the bottom and is added before the scroller, so it keeps its space
		// and messages fill what is left.
		DockPanel.SetDock(composerBorder, Dock.Bottom);
		BindResource(composerBorder, Border.BorderBrushProperty, "ChatInputBorder");
		composerBorder.BorderThickness = new Thickness(0, 1, 0, 0);
		rootPanel.Children.Add(composerBorder);

		StackPanel composerStack = new();
		composerBorder.Child = composerStack;

		Border codeEditingNotice = Register(new Border(), "CodeEditingDisabledNotice");
		BindTo(codeEditingNotice, Visual.IsVisibleProperty, "IsCodeEditingDisabled");
		BindResource(codeEditingNotice, Border.BackgroundProperty, "ChatBubbleUserBackground");
		BindResource(codeEditingNotice, Border.BorderBrushProperty, "SplitterBackground");
		codeEditingNotice.BorderThickness = new Thickness(0, 0, 0, 1);
		codeEditingNotice.Padding = new Thickness(10, 7, 10, 7);
		AutomationProperties.SetName(codeEditingNotice, "Code editing disabled notice");
		composerStack.Children.Add(codeEditingNotice);

		TextBlock codeEditingNoticeText = Register(new TextBlock(), "CodeEditingDisabledNoticeText");
		BindTo(codeEditingNoticeText, TextBlock.TextProperty, "ReadOnlyModeStatusText");
		codeEditingNoticeText.TextWrapping = TextWrapping.Wrap;
		codeEditingNoticeText.FontSize = 11;
		AutomationProperties.SetName(codeEditingNoticeText, "AI Assistant read-only status");
		codeEditingNotice.Child = codeEditingNoticeText;

		CommandBar composerCommandBar = Register(new CommandBar(), "ChatComposerCommandBar");
		composerCommandBar.Margin = new Thickness(4);
		composerCommandBar.Background = Brushes.Transparent;
		AutomationProperties.SetName(composerCommandBar, "AI Assistant message commands");
		composerCommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Right;
		// Overflow is turned off so the input and the Send/Stop buttons always stay in the bar and
		// never move into an overflow menu.
		composerCommandBar.IsDynamicOverflowEnabled = false;
		composerCommandBar.OverflowButtonVisibility = CommandBarOverflowButtonVisibility.Collapsed;
		composerStack.Children.Add(composerCommandBar);

		Grid composerContent = Register(new Grid(), "ChatComposerContent");
		// Content in a CommandBar is otherwise sized to its desired width. Tracking the bar's
		// width lets the input column "*" stretch across the whole composer.
		BindTo(composerContent, Layoutable.WidthProperty, "#ChatComposerCommandBar.Bounds.Width");
		composerContent.ColumnDefinitions = new ColumnDefinitions("*,Auto");
		composerCommandBar.Content = composerContent;

		TextBox chatInput = Register(new TextBox(), "ChatInput");
		Grid.SetColumn(chatInput, 0);
		BindTo(chatInput, TextBox.TextProperty, Root + "InputText");
		BindTo(chatInput, TextBox.PlaceholderTextProperty, Root + "ChatInputWatermark");
		AutomationProperties.SetName(chatInput, "Message");
		BindTo(chatInput, InputElement.IsEnabledProperty, Root + "CanUseChat");
		// The box becomes read-only rather than disabled while a reply runs, so the text stays
		// focusable and selectable.
		BindTo(chatInput, TextBox.IsReadOnlyProperty, Root + "IsChatBusy");
		chatInput.AcceptsReturn = true;
		chatInput.TextWrapping = TextWrapping.Wrap;
		// Each line is 20 px tall, so the text area grows from 40 px at 2 lines to 200 px at 10
		// lines. Padding adds 20 px vertically, for an outer range of about 60 to 220 px before
		// scrolling.
		chatInput.MinLines = 2;
		chatInput.MaxLines = 10;
		chatInput.LineHeight = 20;
		chatInput.Padding = new Thickness(12, 10, 12, 10);
		ScrollViewer.SetHorizontalScrollBarVisibility(chatInput, ScrollBarVisibility.Disabled);
		ScrollViewer.SetVerticalScrollBarVisibility(chatInput, ScrollBarVisibility.Auto);
		chatInput.FontSize = 13;
		chatInput.Margin = new Thickness(4, 4, 8, 4);
		chatInput.HorizontalAlignment = HorizontalAlignment.Stretch;
		composerContent.Children.Add(chatInput);

		CommandBarButton sendCommand = Register(new CommandBarButton(), "SendMessageChatCommand");
		Grid.SetColumn(sendCommand, 1);
		sendCommand.Label = "Send";
		ConfigureCommand(sendCommand, "Send message", "Send message (Enter)");
		BindTo(sendCommand, Button.CommandProperty, Root + "SendMessageCommand");
		// Send and Stop share column 1 and are never both visible. The "!" negates IsChatBusy, so
		// exactly one shows at a time.
		BindTo(sendCommand, Visual.IsVisibleProperty, "!" + Root + "IsChatBusy");
		BindTo(sendCommand, InputElement.IsEnabledProperty, Root + "CanUseChat");
		sendCommand.Icon = CreateSymbolIcon("Send");
		composerContent.Children.Add(sendCommand);

		CommandBarButton stopCommand = Register(new CommandBarButton(), "StopResponseChatCommand");
		Grid.SetColumn(stopCommand, 1);
		stopCommand.Label = "Stop";
		ConfigureCommand(stopCommand, "Stop response", "Stop generating the response");
		BindTo(stopCommand, Button.CommandProperty, Root + "CancelResponseCommand");
		BindTo(stopCommand, Visual.IsVisibleProperty, Root + "IsChatBusy");
		stopCommand.Icon = CreateSymbolIcon("Stop");
		composerContent.Children.Add(stopCommand);

		// Messages
		ScrollViewer messageScroller = Register(new ScrollViewer(), "MessageScroller");
		// The scroller must remain the last child added to the DockPanel. Being undocked, it fills
		// whatever space the top and bottom docked borders leave.
		messageScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		messageScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
		rootPanel.Children.Add(messageScroller);

		ItemsControl messageItems = Register(new ItemsControl(), "MessageItems");
		BindTo(messageItems, ItemsControl.ItemsSourceProperty, "Messages");
		messageItems.Margin = new Thickness(0, 4, 0, 4);
		// Messages are bound without the prefix, so they follow the scroller's inherited
		// DataContext.
		messageItems.ItemTemplate = new FuncDataTemplate<ChatMessageEntry>((_, _) => BuildMessageItem());
		messageScroller.Content = messageItems;

		// The scope is attached only after every element has been registered. Complete then seals
		// it, so any Register call added after this point would fail.
		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}

	private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
	{
		// This is a resource observable rather than a one-off lookup, so brushes update when the
		// theme or resources change.
		target.Bind(property, target.GetResourceObservable(key));
	}

	private static void ConfigureCommand(Control command, string automationName, string tip)
	{
		AutomationProperties.SetName(command, automationName);
		ToolTip.SetTip(command, tip);
		// Tooltips also show on disabled commands, so users can still read what a greyed-out
		// command does.
		ToolTip.SetShowOnDisabled(command, true);
	}

	private static SystemSymbolIconElement CreateSymbolIcon(string symbol)
	{
		return new SystemSymbolIconElement { Symbol = symbol, Width = 14, Height = 14 };
	}

	/// <summary>
	/// The handler is async void because it is an event handler. An exception thrown here is not
	/// returned to any caller.
	/// </summary>
	private async void OnExportConversationDiagnosticsClick(object? sender, RoutedEventArgs e)
	{
		// GetTopLevel returns null when the control is not attached to a window. No picker can be
		// shown then, so the export stops.
		TopLevel? topLevel = TopLevel.GetTopLevel(this);
		if (topLevel is null)
		{
			return;
		}

		IReadOnlyList<IStorageFile>? files = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Export Conversation Diagnostics", SuggestedFileName = "telsaren-conversation-diagnostics.txt", FileTypeChoices = [new FilePickerFileType("Text files") { Patterns = ["*.txt"] }] });
		// A cancelled picker yields null or an empty list. Either way file is null, and no stream
		// is opened.
		IStorageFile? file = files?.FirstOrDefault();
		await using Stream? writer = file is not null ? await file.OpenWriteAsync() : null;
		if (writer is null)
		{
			return;
		}

		// Only a ChatViewModel whose ConversationDiagnostics is non-null and non-empty gets
		// written.
		if (DataContext is not ChatViewModel { ConversationDiagnostics: { Length: > 0, } diagnostics, })
		{
			return;
		}

		// Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds only the diagnostics
		// text as UTF-8.
		await writer.WriteAsync(Encoding.UTF8.GetBytes(diagnostics));
	}
}
