/*
 * Declares two conversation-store enums: the trash actions (restore or empty) and the transcript
 * part kinds (text, thinking, tool call).
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.AI.ConversationPersistence;

public enum AiConversationTrashAction
{
    Restore,
    Empty
}

internal enum AiTranscriptPartKind
{
    Text,
    Thinking,
    ToolCall
}
