/*
 * Hosts the chat panel's code-behind. It tracks one attached ChatPanelViewModel, listens to its
 * property changes and to each message in SessionMessages, and keeps ActiveSessionMessages, the
 * responses viewer's Markdown and input focus in step with that view model. Click, pointer and
 * focus handlers change view model state directly: toggling the session list and quick actions,
 * stepping MessageSessionState, and closing overlays on presses outside them. Theme helpers push a
 * markdown background resource or a ColorPicker theme onto visual roots found at run time.
 * Markdown theme refreshes can be queued on the dispatcher and retried per root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ChatPanelView : UserControl
{
    /// <summary>
    /// Resolved by name in OnApplyTemplate. It stays null until a template is applied, so every use
    /// is null-checked.
    /// </summary>
    private MarkdownScrollViewer? _responsesViewer;
    private TextBox? _chatInput;
    /// <summary>
    /// The view model whose events this view is subscribed to. It can briefly differ from
    /// DataContext, which is why the attach paths compare the two by reference.
    /// </summary>
    private ChatPanelViewModel? _attachedViewModel;
    /// <summary>
    /// Roots with a theme refresh still queued on the dispatcher. Membership stops the same root
    /// from being queued twice, and removing a root stops its pending retries.
    /// </summary>
    private readonly HashSet<Control> _pendingMarkdownThemeRoots = [];

    public ChatPanelView()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += OnDataContextChanged;
        // Removing the handler before adding it keeps a single GotFocus subscription however often
        // the control is attached, or the template is applied, against the same focus manager.
        AttachedToVisualTree += (_, _) =>
        {
            var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
            focusManager?.GotFocus -= OnFocusManagerGotFocus;
            focusManager?.GotFocus += OnFocusManagerGotFocus;
            if (DataContext != _attachedViewModel)
            {
                AttachViewModel(DataContext);
            }
        };
        // Leaving the visual tree drops the focus hook and every view model subscription.
        // Re-attaching restores them through AttachViewModel when DataContext differs from the
        // cleared field.
        DetachedFromVisualTree += (_, _) =>
        {
            var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
            focusManager?.GotFocus -= OnFocusManagerGotFocus;
            DetachViewModel();
        };
        // Item template for quick action buttons: a bold Title line over a smaller Subtitle line,
        // both trimmed with an ellipsis inside 250 pixels. The subtitle colour is a dynamic
        // resource, so it follows theme switches.
        ActionButtonTemplate =
            new FuncDataTemplate<ChatQuickActionDefinition>((item, _) =>
                new StackPanel
                {
                    MaxWidth = 250,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Children =
                    {
                        new TextBlock
                        {
                            FontSize = 12,
                            FontWeight = Avalonia.Media.FontWeight.DemiBold,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title")
                        },
                        new TextBlock
                        {
                            FontSize = 10,
                            [!TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SecondaryText"),
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Subtitle")
                        }
                    }
                });

        // Help chip variant of the quick action template, limited to 190 pixels. It shows Name and
        // Description, and a tooltip repeats Name for text the ellipsis has cut off.
        ActionHelpChipTemplate =
            new FuncDataTemplate<ChatQuickActionDefinition>((item, _) =>
                new StackPanel
                {
                    MaxWidth = 190,
                    [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Name"),
                    Children =
                    {
                        new TextBlock
                        {
                            FontSize = 12,
                            FontWeight = Avalonia.Media.FontWeight.DemiBold,
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name")
                        },
                        new TextBlock
                        {
                            FontSize = 10,
                            [!TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SecondaryText"),
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Description")
                        }
                    }
                });
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        _responsesViewer = e.NameScope.Find<MarkdownScrollViewer>("ResponsesViewer");
        _chatInput = e.NameScope.Find<TextBox>("ChatInput");

        // The top level may only be reachable once the template is applied, so the focus hook is
        // (re)installed here as well as on attach.
        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        if (focusManager is not null)
        {
            focusManager.GotFocus -= OnFocusManagerGotFocus;
            focusManager.GotFocus += OnFocusManagerGotFocus;
        }

        // Pushes the current markdown now because ResponsesMarkdown may have changed before the
        // viewer existed.
        if (PublishResponsesPropertyChanges && _attachedViewModel is not null)
        {
            _responsesViewer?.SetCurrentValue(MarkdownScrollViewer.MarkdownProperty, _attachedViewModel.ResponsesMarkdown);
        }
    }

    internal static ControlTheme? SharedColorPickerTheme { get; set; }

    /// <summary>
    /// Walks logical descendants, not visual ones, so pickers whose visuals are not yet built are
    /// still reached. A null theme is written like any other value.
    /// </summary>
    internal void ApplyColorPickerTheme(ControlTheme? theme)
    {
        var pickers = this.GetLogicalDescendants()
            .OfType<ColorPicker>();
        foreach (var picker in pickers)
        {
            // Pickers already holding this exact theme instance are skipped, so no relayout is
            // triggered for them.
            if (ReferenceEquals(picker.Theme, theme))
            {
                continue;
            }

            // SetCurrentValue keeps any binding on Theme in place. The measure and arrange
            // invalidations make the picker lay out again with the new theme.
            picker.SetCurrentValue(StyledElement.ThemeProperty, theme);
            picker.InvalidateMeasure();
            picker.InvalidateArrange();
        }
    }

    /// <summary>
    /// Writes the background under one resource key on each root, so markdown content below a root
    /// that looks up that key picks up the new value.
    /// </summary>
    internal void ApplyMarkdownVisualTheme(MarkdownTheme theme)
    {
        foreach (var root in GetMarkdownHeadingVisualRoots())
        {
            root.Resources[MarkdownResources.DocumentTheme] = theme.Background;
        }
    }

    /// <summary>
    /// Returns false only for a null root. A root that is not yet attached has no TopLevel, so a
    /// null theme variant goes to LoadFromTelsarenTheme.
    /// </summary>
    internal bool ApplyMarkdownVisualTheme(Control? root)
    {
        if (root is null)
        {
            return false;
        }

        // Reads the theme variant from the root's own top level, so the value matches the window
        // the root is shown in.
        var theme = MarkdownTheme.LoadFromTelsarenTheme(TopLevel.GetTopLevel(root)?.ActualThemeVariant);
        root.Resources[MarkdownResources.DocumentTheme] = theme.Background;
        return true;
    }

    /// <summary>
    /// Queues one Background-priority apply per root. Roots already pending are skipped rather than
    /// queued again.
    /// </summary>
    internal void ScheduleMarkdownHeadingThemeRefresh(ThemeVariant? variant)
    {
        foreach (var root in GetMarkdownHeadingVisualRoots())
        {
            if (!_pendingMarkdownThemeRoots.Add(root))
            {
                continue;
            }

            // Captured by ApplyAndRetry, so the count belongs to this root. Because the test is
            // attempts++ < 8, a failed apply re-posts at most 8 times: up to 9 tries in all before
            // the root is dropped from the pending set.
            int attempts = 0;
            void ApplyAndRetry()
            {
                // A root taken out of the pending set by other code cancels any retries still
                // posted for it.
                if (!_pendingMarkdownThemeRoots.Contains(root))
                {
                    return;
                }

                var applied = ApplyMarkdownVisualTheme(root);
                if (!applied && attempts++ < 8)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        ApplyAndRetry,
                        Avalonia.Threading.DispatcherPriority.Background);
                    return;
                }

                _pendingMarkdownThemeRoots.Remove(root);
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(
                ApplyAndRetry,
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Yields the responses viewer first. It then yields at most one surface marked
    /// "chat-responses" that sits directly in a ScrollViewer and contains markdown. The search
    /// looks below this panel first and only then among the viewer's ancestors, and the first match
    /// ends the sequence.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Control> GetMarkdownHeadingVisualRoots()
    {
        if (_responsesViewer is not null)
        {
            yield return _responsesViewer;
        }

        var responsesSurface = this.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(c =>
                c.Classes.Contains("chat-responses") &&
                c.Parent is ScrollViewer);
        // A match that is itself a ScrollViewer, or that holds no MarkdownScrollViewer, is passed
        // over so the ancestor search still runs.
        if (responsesSurface is not null && responsesSurface is not ScrollViewer &&
            HasMarkdownDescendant(responsesSurface))
        {
            yield return responsesSurface;
            yield break;
        }

        var ancestorSurface = _responsesViewer?
            .GetVisualAncestors()
            .OfType<Control>()
            .FirstOrDefault(c =>
                c.Classes.Contains("chat-responses") &&
                c.Parent is ScrollViewer);
        if (ancestorSurface is not null && HasMarkdownDescendant(ancestorSurface))
        {
            yield return ancestorSurface;
            yield break;
        }
    }

    private static bool HasMarkdownDescendant(Control root)
    {
        return root.GetVisualDescendants().OfType<MarkdownScrollViewer>().Any();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachViewModel(DataContext);
    }

    /// <summary>
    /// Sets IsPanelFocused to true whenever focus lands inside this panel. When focus moves
    /// outside, the flag is cleared, except when the panel is open and already marked focused: then
    /// it stays true.
    /// </summary>
    private void OnFocusManagerGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        // Focus moving to something that is not a Visual, or to nothing, leaves the flag
        // unchanged.
        if (e.NewFocusedElement is not Visual focusedElement)
        {
            return;
        }

        bool focusInsidePanel = this.IsVisualAncestorOf(focusedElement);
        if (focusInsidePanel)
        {
            chatPanel.IsPanelFocused = true;
            return;
        }

        if (chatPanel.IsOpen && chatPanel.IsPanelFocused)
        {
            return;
        }

        chatPanel.IsPanelFocused = false;
    }

    /// <summary>
    /// Like the other static handlers, this finds the view model through the sender's DataContext
    /// rather than through this view. A sender without one returns with the event left unhandled.
    /// </summary>
    public static void HandleNewChatClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        chatPanel.ClearChat();
        e.Handled = true;
    }

    public static void HandleHistoryClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        chatPanel.SetSessionListVisible(!chatPanel.IsSessionListVisible);
        e.Handled = true;
    }

    public static void HandleRefreshModelsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        // Runs the command only when CanExecute allows it, but marks the click handled either way.
        if (chatPanel.RefreshModelsCommand.CanExecute(null))
        {
            chatPanel.RefreshModelsCommand.Execute(null);
        }

        e.Handled = true;
    }

    public static void HandlePickStudioPythonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        chatPanel.PickStudioPythonCommand.Execute(null);
        e.Handled = true;
    }

    public static void HandleInstallStudioPackagesClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        if (chatPanel.InstallStudioPackagesCommand.CanExecute(null))
        {
            chatPanel.InstallStudioPackagesCommand.Execute(null);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Hover only opens quick actions while they can be shown, or keeps them open if the popup is
    /// already up.
    /// </summary>
    public static void HandleQuickActionsButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        if (!chatPanel.CanShowQuickActions && !chatPanel.IsQuickActionsPopupOpen)
        {
            return;
        }

        chatPanel.SetQuickActionsHoverOpen(true);
    }

    public static void HandleQuickActionsButtonPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Control { DataContext: ChatPanelViewModel chatPanel })
        {
            return;
        }

        chatPanel.SetQuickActionsHoverOpen(false);
    }

    /// <summary>
    /// Gaining keyboard focus cancels hover mode, the same as the pointer leaving.
    /// </summary>
    public static void HandleQuickActionsButtonGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatPanelViewModel chatPanel })
        {
            return;
        }

        chatPanel.SetQuickActionsHoverOpen(false);
    }

    /// <summary>
    /// Clears hover mode before toggling, so a click turns a hover preview into a pinned state and
    /// does not leave both active.
    /// </summary>
    public static void HandleQuickActionsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        chatPanel.SetQuickActionsHoverOpen(false);
        chatPanel.SetQuickActionsVisible(!chatPanel.IsQuickActionsVisible);
        e.Handled = true;
    }

    /// <summary>
    /// Acts as a light dismiss. A press outside the messages strip hides the carousel, and a press
    /// outside the session list hides a visible list. The carousel check runs first, so it applies
    /// even when SessionListBox is null.
    /// </summary>
    private void OnSessionListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        // The position is taken relative to this panel, which is the coordinate space
        // IsPointInsideControl translates from.
        var point = e.GetCurrentPoint(this);
        if (chatPanel.IsMessageCarouselVisible &&
            ChatMessagesStrip is not null &&
            !IsPointInsideControl(ChatMessagesStrip, point.Position))
        {
            chatPanel.SetMessageCarouselVisible(false);
        }

        if (SessionListBox is null)
        {
            return;
        }

        if (IsPointInsideControl(SessionListBox, point.Position))
        {
            return;
        }

        if (!chatPanel.IsSessionListVisible)
        {
            return;
        }

        chatPanel.SetSessionListVisible(false);
    }

    /// <summary>
    /// Only touch presses close the quick actions popup and consume the event. Mouse and pen
    /// presses pass through untouched.
    /// </summary>
    private void OnQuickActionsPopupPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel chatPanel)
        {
            return;
        }

        if (e.Pointer.Type != PointerType.Touch)
        {
            return;
        }

        chatPanel.SetQuickActionsVisible(false);
        e.Handled = true;
    }

    /// <summary>
    /// Treats the control together with any ancestor marked "chat-utility-surface" as one hit area.
    /// A point that lands on an enclosing utility surface therefore counts as inside.
    /// </summary>
    private bool IsPointInsideControl(Control control, Point point)
    {
        var surfaces = control
            .GetVisualAncestors()
            .OfType<Control>()
            .Where(static c => c.Classes.Contains("chat-utility-surface"))
            .Prepend(control)
            .Distinct();

        foreach (var surface in surfaces)
        {
            // TranslatePoint gives null when the two visuals share no root, and that surface then
            // counts as a miss. Bounds.Size is used because the translated point is already in the
            // surface's own coordinates, with its origin at 0,0.
            if (this.TranslatePoint(point, surface) is { } local && new Rect(surface.Bounds.Size).Contains(local))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Does nothing when the same instance is attached again. Otherwise it unsubscribes the old
    /// view model before subscribing to the new one, so handlers are never doubled. A
    /// non-ChatPanelViewModel source simply leaves nothing attached.
    /// </summary>
    private void AttachViewModel(object? source)
    {
        if (ReferenceEquals(source, _attachedViewModel))
        {
            return;
        }

        DetachViewModel();
        _attachedViewModel = source as ChatPanelViewModel;

        if (_attachedViewModel is not null)
        {
            _attachedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _attachedViewModel.SessionMessages.CollectionChanged += OnSessionMessagesChanged;
            foreach (var message in _attachedViewModel.SessionMessages)
            {
                message.PropertyChanged += OnMessagePropertyChanged;
            }

        }

        // Runs even when nothing is attached. It then exits early because DataContext holds no
        // view model.
        UpdateSessionMessageStrip();

        if (PublishResponsesPropertyChanges && _attachedViewModel is not null)
        {
            _responsesViewer?.SetCurrentValue(MarkdownScrollViewer.MarkdownProperty, _attachedViewModel.ResponsesMarkdown);
        }

        // Starts loading the session catalog without awaiting it, only for the developer session.
        if (ReferenceEquals(_attachedViewModel?.ActiveSession, ChatSessionManager.DeveloperSession))
        {
            _ = _attachedViewModel.EnsureSessionCatalogLoadedAsync();
        }

        // Focus is posted at Input priority so it runs after layout. The post repeats the checks
        // because DataContext or IsOpen may change before it runs.
        if (ReferenceEquals(_attachedViewModel, DataContext) && _attachedViewModel?.IsOpen == true)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_attachedViewModel, DataContext) ||
                    _attachedViewModel?.IsOpen != true)
                {
                    return;
                }

                _chatInput?.Focus();
                // Puts the caret after the last character. An empty or null text gives position 0.
                _chatInput?.CaretIndex = _chatInput.Text?.Length ?? 0;
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    private void DetachViewModel()
    {
        if (_attachedViewModel is null)
        {
            return;
        }

        _attachedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _attachedViewModel.SessionMessages.CollectionChanged -= OnSessionMessagesChanged;
        // Unhooks only the messages the collection holds now. Items already removed were unhooked
        // in OnSessionMessagesChanged.
        foreach (var message in _attachedViewModel.SessionMessages)
        {
            message.PropertyChanged -= OnMessagePropertyChanged;
        }

        _attachedViewModel = null;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ChatPanelViewModel viewModel)
        {
            return;
        }

        // Any open or close hides the message carousel. Opening also posts a focus move, so focus
        // goes to the panel itself while a send is in progress and to the input otherwise.
        if (e.PropertyName == nameof(ChatPanelViewModel.IsOpen))
        {
            viewModel.SetMessageCarouselVisible(false);
            if (viewModel.IsOpen)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Ignores the posted work if a different view model was attached before it
                    // ran.
                    if (!ReferenceEquals(_attachedViewModel, viewModel))
                    {
                        return;
                    }

                    if (viewModel.IsSending)
                    {
                        Focus();
                    }
                    else
                    {
                        _chatInput?.Focus();
                    }
                }, Avalonia.Threading.DispatcherPriority.Input);
            }
        }

        // SetCurrentValue is used so a binding on the viewer's Markdown property is not replaced.
        if (PublishResponsesPropertyChanges &&
            e.PropertyName == nameof(ChatPanelViewModel.ResponsesMarkdown) &&
            _responsesViewer is not null)
        {
            _responsesViewer.SetCurrentValue(MarkdownScrollViewer.MarkdownProperty, viewModel.ResponsesMarkdown);
        }

        // A new state selection, or a replaced SessionMessages property, means the filtered strip
        // must be rebuilt.
        if (e.PropertyName == nameof(ChatPanelViewModel.MessageSessionState) ||
            e.PropertyName == nameof(ChatPanelViewModel.SessionMessages))
        {
            UpdateSessionMessageStrip();
        }
    }

    private void OnSessionMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel viewModel)
        {
            return;
        }

        // Moves per-message subscriptions along with the collection change, so each message in the
        // collection is hooked once before the strip is rebuilt.
        if (e.OldItems != null)
        {
            foreach (ChatMessageEntry item in e.OldItems)
            {
                item.PropertyChanged -= OnMessagePropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (ChatMessageEntry item in e.NewItems)
            {
                item.PropertyChanged += OnMessagePropertyChanged;
            }
        }

        UpdateSessionMessageStrip();
    }

    /// <summary>
    /// Only IsSender and NewToViewer changes trigger a rebuild of the strip. Other message
    /// properties are ignored.
    /// </summary>
    private void OnMessagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ((e.PropertyName == nameof(ChatMessageEntry.IsSender) ||
             e.PropertyName == nameof(ChatMessageEntry.NewToViewer)) &&
            DataContext is ChatPanelViewModel viewModel)
        {
            UpdateSessionMessageStrip();
        }
    }

    /// <summary>
    /// Rebuilds ActiveSessionMessages from scratch as the messages whose MessageSessionState equals
    /// the view model's, kept in SessionMessages order. For example, with states 1,2,1 and a
    /// selection of 1, it holds the first and third messages.
    /// </summary>
    private void UpdateSessionMessageStrip()
    {
        if (DataContext is not ChatPanelViewModel viewModel)
        {
            return;
        }

        viewModel.ActiveSessionMessages.Clear();
        var sessionMessages = viewModel.SessionMessages.Where(m => m.MessageSessionState == viewModel.MessageSessionState);
        foreach (var message in sessionMessages)
        {
            viewModel.ActiveSessionMessages.Add(message);
        }
    }

    public ObservableCollection<ChatMessageEntry> ActiveSessionMessages
    {
        get
        {
            if (DataContext is ChatPanelViewModel viewModel)
            {
                return viewModel.ActiveSessionMessages;
            }

            // Without a view model, each read returns a new empty collection that is never
            // updated.
            return [];
        }
    }

    /// <summary>
    /// Scrolls 36 pixels per wheel unit, clamped to the scrollable range. For example, with
    /// Offset.X 100 and Delta.X 1, X becomes 64. With an extent of 500 and a viewport of 300, X can
    /// never exceed 200.
    /// </summary>
    public static void HandleChatMessagesStripWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        var positionX = viewer.Offset.X - (e.Delta.X * 36);
        var positionY = viewer.Offset.Y - (e.Delta.Y * 36);
        // Math.Max keeps the upper bound at 0 when the content fits the viewport, so Math.Clamp
        // never gets a max below its min.
        var maxX = Math.Max(0, viewer.Extent.Width - viewer.Viewport.Width);
        var maxY = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);

        viewer.Offset = new Avalonia.Vector(
            Math.Clamp(positionX, 0, maxX),
            Math.Clamp(positionY, 0, maxY));
        e.Handled = true;
    }

    /// <summary>
    /// Steps the selected message state up by one. The strip is rebuilt only if the view model
    /// raises PropertyChanged for MessageSessionState.
    /// </summary>
    public static void HandleChatMessagesStripPlus(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatPanelViewModel chatPanel })
        {
            return;
        }

        // After the step, focus moves to the hosting window, away from the button.
        chatPanel.MessageSessionState += 1;
        ((Window?)TopLevel.GetTopLevel(sender as Control))?.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Mirror of the plus handler: it steps the state down by one and then focuses the window.
    /// </summary>
    public static void HandleChatMessagesStripMinus(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatPanelViewModel chatPanel })
        {
            return;
        }

        chatPanel.MessageSessionState -= 1;
        ((Window?)TopLevel.GetTopLevel(sender as Control))?.Focus();
        e.Handled = true;
    }
}
