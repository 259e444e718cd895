/*
 * Tells apart reviewing conversation memory before a send from editing memory that is already
 * saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.Services.AI.ConversationPersistence;

namespace Telsaren.Studio.Views;

internal enum AiConversationMemoryDialogMode
{
    ReviewForSend,
    EditSavedMemory
}
