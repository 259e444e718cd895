/*
 * Lists trashed AI conversations and records the user's choice in Result, which stays null if the
 * window closes without a choice. Restore needs a selection and carries the selected trash entry
 * ids. Emptying the trash first asks for confirmation in a second modal dialog. Result is set just
 * before Close.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Services.AI.ConversationPersistence;

namespace Telsaren.Studio.Views;

public partial class DeletedAiConversationsDialog : Window
{
    private readonly IReadOnlyList<AiDeletedConversationSummary> _deletedConversations;

    public AiConversationTrashRequest? Result { get; private set; }

    /// <summary>
    /// An empty list shows the empty-trash text and disables Empty Trash.
    /// </summary>
    public DeletedAiConversationsDialog()
        : this([])
    {
    }

    public DeletedAiConversationsDialog(IReadOnlyList<AiDeletedConversationSummary> deletedConversations)
    {
        _deletedConversations = deletedConversations;
        InitializeComponent();

        // The ! assumes these names exist in the markup loaded by InitializeComponent, so that
        // call must come first.
        var list = this.FindControl<ListBox>("DeletedConversationList")!;
        var restoreButton = this.FindControl<Button>("RestoreButton")!;
        var emptyTrashButton = this.FindControl<Button>("EmptyTrashButton")!;
        var emptyTrashText = this.FindControl<TextBlock>("EmptyTrashText")!;

        list.ItemsSource = _deletedConversations;
        list.IsVisible = _deletedConversations.Count > 0;
        emptyTrashText.IsVisible = _deletedConversations.Count == 0;
        emptyTrashButton.IsEnabled = _deletedConversations.Count > 0;
        restoreButton.IsEnabled = false;
        // A null SelectedItems compares as false, which keeps Restore disabled.
        list.SelectionChanged += (_, _) => restoreButton.IsEnabled = list.SelectedItems?.Count > 0;
        restoreButton.Click += (_, _) =>
        {
            // Items of any other type are skipped, and a null selection gives an empty list, so
            // the click does nothing.
            var ids = list.SelectedItems?
                .OfType<AiDeletedConversationSummary>()
                .Select(item => item.TrashEntryId)
                .ToList() ?? [];
            if (ids.Count == 0)
            {
                return;
            }

            Result = new AiConversationTrashRequest(
                AiConversationTrashAction.Restore,
                ids);
            Close();
        };
        emptyTrashButton.Click += OnEmptyTrashClick;
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
    }

    private async void OnEmptyTrashClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var confirmation = new EmptyAiConversationTrashDialog(_deletedConversations.Count);
        // This window stays open until the confirmation dialog closes.
        await confirmation.ShowDialog(this);
        if (!confirmation.Confirmed)
        {
            return;
        }

        // Empty sends no ids because it covers the whole trash.
        Result = new AiConversationTrashRequest(AiConversationTrashAction.Empty, []);
        Close();
    }
}
