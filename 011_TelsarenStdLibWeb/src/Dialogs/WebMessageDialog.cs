/*
 * Gives scripts a MessageDialog class for Web sessions. Each script instance keeps its settings in
 * a weak table filled by its constructor. Show validates those settings, copies them into a
 * pending dialog and adds it to a per-session queue of at most 8. Only the head of the queue is on
 * screen: ShowReady fires when a dialog becomes the head, and CompleteClientResult removes the
 * head when the client answers with its id, then announces the next one. The receiver object is
 * retained in VM native storage while queued, and ReleaseRetained, DropAllPending or Dispose
 * releases it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Telsaren.Compiler;
using Telsaren.MarkdownCore;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Dialogs;

/// <summary>
/// Turns Markdown into a JSON tree of arrays. A block list is an array of blocks; a plain block is
/// ["p", runs]; a run is [kind, text]; a list is ["ul"|"ol", items] plus a start number for ordered
/// lists, and each item is a nested block list. For example, "- a" gives
/// [["ul",[[["p",[["text","a"]]]]]]].
/// </summary>
internal sealed class WebMessageDialogMarkdown
{
    /// <summary>
    /// The limit counts list levels, because WriteList adds one per item. A list found at depth 12
    /// or more is not expanded and is written as a paragraph holding its raw source text.
    /// </summary>
    private const int MaximumListDepth = 12;
    /// <summary>
    /// The JSON is built once in Project, and WriteTo copies these bytes into each outgoing message
    /// without parsing the Markdown again.
    /// </summary>
    private readonly byte[] _json;

    private WebMessageDialogMarkdown(byte[] json)
    {
        _json = json;
    }

    public static WebMessageDialogMarkdown Project(string source)
    {
        MarkdownDocument document = MarkdownDocumentService.Parse(source, true);
        ArrayBufferWriter<byte> bytes = new();
        using Utf8JsonWriter writer = new(bytes);
        WriteBlocks(writer, document, source, 0);
        // Utf8JsonWriter buffers output, so it must be flushed before WrittenSpan is read, or the
        // bytes could be incomplete.
        writer.Flush();
        // ToArray copies the bytes, so the result does not depend on the buffer writer after this
        // method returns.
        return new WebMessageDialogMarkdown(bytes.WrittenSpan.ToArray());
    }

    public void WriteTo(Utf8JsonWriter writer) => writer.WriteRawValue(_json);

    private static void WriteBlocks(Utf8JsonWriter writer, ContainerBlock blocks, string source, int depth)
    {
        writer.WriteStartArray();
        foreach (Block block in blocks)
        {
            if (block is ListBlock list && depth < MaximumListDepth)
            {
                WriteList(writer, list, source, depth);
                continue;
            }

            writer.WriteStartArray();
            writer.WriteStringValue("p");
            writer.WriteStartArray();
            // Only paragraphs with inline content are split into runs. Headings, code blocks,
            // quotes and other blocks become one text run of their raw source, so markup
            // characters show up literally.
            if (block is ParagraphBlock { Inline: { } inline })
            {
                foreach (Inline child in inline)
                    WriteInline(writer, child, source);
            }
            else
            {
                WriteRun(writer, "text", SourceText(source, block.Span));
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }

    private static void WriteList(Utf8JsonWriter writer, ListBlock list, string source, int depth)
    {
        writer.WriteStartArray();
        writer.WriteStringValue(list.IsOrdered ? "ol" : "ul");
        writer.WriteStartArray();
        // Each list item writes its own nested block array at the next depth, so items can hold
        // paragraphs and sub-lists.
        foreach (ListItemBlock item in list.OfType<ListItemBlock>())
            WriteBlocks(writer, item, source, depth + 1);
        writer.WriteEndArray();
        if (list.IsOrdered)
            writer.WriteNumberValue(int.TryParse(list.OrderedStart, out int start) ? start : 1);
        writer.WriteEndArray();
    }

    private static void WriteInline(Utf8JsonWriter writer, Inline inline, string source)
    {
        switch (inline)
        {
            // Code and literal text become runs of their content, with null code content written
            // as empty. Entities use their decoded text, and line breaks become one space so lines
            // flow together. Anything else, such as emphasis or links, is written as its raw
            // source slice, markup included.
            case CodeInline code:
                WriteRun(writer, "code", (code.Content ?? "").AsSpan());
                break;
            case LiteralInline literal:
                WriteRun(writer, "text", literal.Content.AsSpan());
                break;
            case HtmlEntityInline entity:
                WriteRun(writer, "text", entity.Transcoded.AsSpan());
                break;
            case LineBreakInline:
                WriteRun(writer, "text", " ".AsSpan());
                break;
            default:
                WriteRun(writer, "text", SourceText(source, inline.Span));
                break;
        }
    }

    /// <summary>
    /// Markdig spans have an inclusive End, so Start 2 and End 4 gives Length 3. A span that is
    /// empty, negative or past the end of the source yields an empty run instead of throwing.
    /// </summary>
    private static ReadOnlySpan<char> SourceText(string source, Markdig.Syntax.SourceSpan span) =>
        span.Start >= 0 && span.End >= span.Start && span.End < source.Length
            ? source.AsSpan(span.Start, span.Length)
            : default;

    private static void WriteRun(Utf8JsonWriter writer, string kind, ReadOnlySpan<char> text)
    {
        writer.WriteStartArray();
        writer.WriteStringValue(kind);
        writer.WriteStringValue(text);
        writer.WriteEndArray();
    }
}

/// <summary>
/// Holds a copy of the configuration taken at Show time, so setting properties afterwards does not
/// change a dialog that is already queued.
/// </summary>
public sealed record WebMessageDialogPendingDialog(
    string DialogId,
    TelsarenInstance Instance,
    string Title,
    string Message,
    string Explanation,
    int Icon,
    string ActionCaption,
    string CancelCaption,
    string AlternateCaption)
{
    /// <summary>
    /// Holds the receiver while it is retained in native storage. ReleaseRetained sets it to null
    /// before releasing, so each receiver is released at most once.
    /// </summary>
    public Value? RetainedValue { get; set; }
    internal WebMessageDialogMarkdown? Markdown { get; init; }

    /// <summary>
    /// Says which result the Escape key maps to. Any Cancel caption gives "cancel". Action and
    /// Alternate together with no Cancel give null, meaning Escape has no result. Only Action gives
    /// "action"; otherwise it is "alternate". For example, the default "OK" Action with nothing
    /// else gives "action".
    /// </summary>
    public string? EscapeResult =>
        CancelCaption.Length > 0 ? "cancel" :
        ActionCaption.Length > 0 && AlternateCaption.Length > 0 ? null :
        ActionCaption.Length > 0 ? "action" :
        "alternate";

    /// <summary>
    /// Builds a new message object on each call, but every message shares the same Markdown
    /// projection.
    /// </summary>
    public WebMessageDialogShowMessage ToShowMessage()
        => new(DialogId, Title, Message, Explanation, Icon, ActionCaption, CancelCaption, AlternateCaption, EscapeResult)
        {
            Markdown = Markdown
        };
}

public sealed partial class WebMessageDialogRuntime : IDisposable
{
    /// <summary>
    /// The order of these names fixes the icon numbers 0 to 4, and SetIcon checks new values
    /// against this length.
    /// </summary>
    private static readonly string[] IconNames = ["None", "Note", "Caution", "Stop", "Question"];

    private readonly VM.VM _vm;
    private readonly WebRuntimeSession _session;
    /// <summary>
    /// The table is keyed by the script instance, so a configuration lives as long as its object
    /// without keeping that object alive.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, WebMessageDialogConfiguration> _configurations = new();
    /// <summary>
    /// Guards both _pending and _disposed. ShowReady and value releases run outside the lock.
    /// </summary>
    private readonly object _pendingSync = new();
    /// <summary>
    /// The head of the queue is the dialog currently shown to the client.
    /// </summary>
    private readonly Queue<WebMessageDialogPendingDialog> _pending = new();
    private bool _disposed;

    public event Action<WebMessageDialogShowMessage>? ShowReady;

    public WebMessageDialogRuntime(VM.VM vm, WebRuntimeSession session)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        Register(vm);
    }

    /// <summary>
    /// A second call does nothing. The queue is copied under the lock and the receivers are
    /// released after it, then the ShowReady subscribers are dropped.
    /// </summary>
    public void Dispose()
    {
        List<WebMessageDialogPendingDialog> pending;
        lock (_pendingSync)
        {
            if (_disposed) return;
            _disposed = true;
            pending = _pending.ToList();
            _pending.Clear();
        }
        foreach (WebMessageDialogPendingDialog dialog in pending)
            ReleaseRetained(dialog);
        ShowReady = null;
    }

    /// <summary>
    /// Gives the head dialog as a newly built message, or null once disposed or when nothing is
    /// queued.
    /// </summary>
    public WebMessageDialogShowMessage? CurrentShowMessage
    {
        get
        {
            lock (_pendingSync)
                return !_disposed && _pending.Count > 0 ? _pending.Peek().ToShowMessage() : null;
        }
    }

    /// <summary>
    /// Unlike Dispose, this leaves _disposed unset, so Show can queue again afterwards. No
    /// ShowReady is raised, because the queue ends empty.
    /// </summary>
    public void DropAllPending()
    {
        List<WebMessageDialogPendingDialog> pending;
        lock (_pendingSync)
        {
            pending = _pending.ToList();
            _pending.Clear();
        }
        foreach (WebMessageDialogPendingDialog dialog in pending)
            ReleaseRetained(dialog);
    }

    /// <summary>
    /// Only the head can be completed. An id for any other dialog, or any id once disposed, returns
    /// null and leaves the queue as it is. The button maps to MessageDialogButton order: "cancel"
    /// gives 1, "alternate" gives 2, and anything else gives 0. The retained receiver is not
    /// released here, and Dismissed is not raised; ReleaseRetained and DispatchDismissed do that
    /// for the returned dialog.
    /// </summary>
    public (WebMessageDialogPendingDialog Dialog, int Button)? CompleteClientResult(string dialogId, string button)
    {
        WebMessageDialogPendingDialog? dialog = null;
        WebMessageDialogShowMessage? nextShowMessage = null;
        lock (_pendingSync)
        {
            if (_disposed) return null;
            if (_pending.Count > 0 && string.Equals(_pending.Peek().DialogId, dialogId, StringComparison.Ordinal))
            {
                dialog = _pending.Dequeue();
                nextShowMessage = _pending.Count > 0 ? _pending.Peek().ToShowMessage() : null;
            }
        }
        if (dialog is null)
            return null;

        int buttonNumber = button switch
        {
            "cancel" => 1,
            "alternate" => 2,
            _ => 0,
        };
        // The next message was chosen under the lock, but the event is raised outside it so
        // handlers cannot block other callers.
        if (nextShowMessage is not null)
            ShowReady?.Invoke(nextShowMessage);
        return (dialog, buttonNumber);
    }

    public void ReleaseRetained(WebMessageDialogPendingDialog dialog)
    {
        if (dialog.RetainedValue is Value retained)
        {
            dialog.RetainedValue = null;
            _vm.ReleaseValueFromNativeStorage(retained);
        }
    }

    /// <summary>
    /// Raises the script's Dismissed event with the button number. In hosted Web execution the call
    /// is started asynchronously and its callback rethrows any error. Otherwise the event runs
    /// synchronously on the host.
    /// </summary>
    public void DispatchDismissed(WebMessageDialogPendingDialog dialog, int button)
    {
        Value instance = Value.Obj(dialog.Instance);
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null)
        {
            _vm.BeginInvokeEventForHostedWeb(
                instance,
                "MessageDialog",
                "Dismissed",
                [Value.Int(button)],
                static (_, error, _) => { if (error is not null) throw error; },
                default);
        }
        else
        {
            _vm.InvokeEventForHost(instance, "MessageDialog", "Dismissed", [Value.Int(button)]);
        }
    }

    private void Register(VM.VM vm)
    {
        RegisterEnum(vm, "MessageDialogIcon", IconNames);
        RegisterEnum(vm, "MessageDialogButton", ["Action", "Cancel", "Alternate"]);

        TelsarenClass dialog = new("MessageDialog", null);
        dialog.DeclareEvent("Dismissed");
        vm.RegisterBuiltInClass(dialog);
        // AddOrUpdate means running the constructor again on the same instance resets its settings
        // to the defaults.
        vm.RegisterNativeMethod("MessageDialog", "Constructor", 0, ConstructDialog);

        RegisterTextProperty(vm, "Title", 256, static state => state.Title, static (state, value) => state.Title = value);
        RegisterTextProperty(vm, "Message", 2048, static state => state.Message, static (state, value) => state.Message = value);
        // Only MarkdownMessage passes the markdown-whitespace allowance to the control-character
        // check.
        RegisterTextProperty(vm, "MarkdownMessage", 2048, static state => state.MarkdownMessage, static (state, value) => state.MarkdownMessage = value, allowMarkdownWhitespace: true);
        RegisterTextProperty(vm, "Explanation", 2048, static state => state.Explanation, static (state, value) => state.Explanation = value);
        RegisterTextProperty(vm, "ActionButtonCaption", 256, static state => state.ActionButtonCaption, static (state, value) => state.ActionButtonCaption = value);
        RegisterTextProperty(vm, "CancelButtonCaption", 256, static state => state.CancelButtonCaption, static (state, value) => state.CancelButtonCaption = value);
        RegisterTextProperty(vm, "AlternateActionButtonCaption", 256, static state => state.AlternateActionButtonCaption, static (state, value) => state.AlternateActionButtonCaption = value);

        vm.RegisterNativeProperty("MessageDialog", "Icon", (_, args) => Value.Int(Configuration(args[0]).Icon));
        vm.RegisterNativePropertySetter("MessageDialog", "Icon", SetIcon);
        vm.RegisterNativeMethod("MessageDialog", "Show", 0, (_, args) =>
        {
            Show(args[0]);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// The steps run in order: check the buttons, recheck the limits, require an active page, then
    /// build the dialog and its Markdown outside the lock. Queuing happens under the lock. The
    /// receiver is retained before ShowReady can fire.
    /// </summary>
    private void Show(Value receiver)
    {
        WebMessageDialogConfiguration config = Configuration(receiver);
        ValidateButtonConfiguration(config);
        // The limits and the strict control-character test are applied again here. MarkdownMessage
        // is left out, because its setter already bounds it.
        if (config.Title.Length > 256 || config.Message.Length > 2048 ||
            config.Explanation.Length > 2048 || config.ActionButtonCaption.Length > 256 ||
            config.CancelButtonCaption.Length > 256 ||
            config.AlternateActionButtonCaption.Length > 256 ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.Title) ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.Message) ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.Explanation) ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.ActionButtonCaption) ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.CancelButtonCaption) ||
            WebProtocolSerializer.HasDisplayControlCharacters(config.AlternateActionButtonCaption))
        {
            throw new RuntimeError("MessageDialog.Show requires bounded plain-text values without control characters.",
                SourceLocation.None, ErrorCategory.General);
        }
        if (!_session.HasActivePage)
        {
            throw new RuntimeError("MessageDialog.Show requires an active Web page.", SourceLocation.None, ErrorCategory.General);
        }

        // The "N" format gives 32 hex digits with no hyphens. The client sends this id back to
        // CompleteClientResult. An empty MarkdownMessage leaves Markdown null.
        WebMessageDialogPendingDialog dialog = new(
            Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
            receiver.AsObject,
            config.Title,
            config.Message,
            config.Explanation,
            config.Icon,
            config.ActionButtonCaption,
            config.CancelButtonCaption,
            config.AlternateActionButtonCaption)
        {
            Markdown = config.MarkdownMessage.Length == 0 ? null : WebMessageDialogMarkdown.Project(config.MarkdownMessage)
        };

        bool showNow;
        lock (_pendingSync)
        {
            if (_disposed)
            {
                throw new RuntimeError("MessageDialog.Show requires an active session; the session is ending.", SourceLocation.None, ErrorCategory.General);
            }
            // The count includes the dialog now on screen, so at most 7 can wait behind it.
            if (_pending.Count >= 8)
            {
                throw new RuntimeError(
                    "MessageDialog.Show cannot queue more than 8 dialogs in one session. " +
                    "Complete or drop the pending dialogs first.",
                    SourceLocation.None, ErrorCategory.General);
            }
            // Only a dialog that lands in an empty queue is announced now. Later ones are
            // announced by CompleteClientResult as each reaches the head.
            showNow = _pending.Count == 0;
            _pending.Enqueue(dialog);
        }
        _vm.RetainValueForNativeStorage(receiver);
        dialog.RetainedValue = receiver;
        if (showNow)
            ShowReady?.Invoke(dialog.ToShowMessage());
    }

    /// <summary>
    /// The default "OK" action caption means a new dialog passes unless the script has cleared all
    /// three captions.
    /// </summary>
    private static void ValidateButtonConfiguration(WebMessageDialogConfiguration configuration)
    {
        if (string.IsNullOrEmpty(configuration.ActionButtonCaption) &&
            string.IsNullOrEmpty(configuration.CancelButtonCaption) &&
            string.IsNullOrEmpty(configuration.AlternateActionButtonCaption))
        {
            throw new RuntimeError("MessageDialog.Show() requires at least one non-empty button caption.", SourceLocation.None, ErrorCategory.General);
        }
    }

    /// <summary>
    /// Throws for values that are not objects and for objects whose constructor never added a
    /// configuration.
    /// </summary>
    private WebMessageDialogConfiguration Configuration(Value receiver)
    {
        if (!receiver.IsObject || !_configurations.TryGetValue(receiver.AsObject, out WebMessageDialogConfiguration? configuration))
            throw new RuntimeError("The MessageDialog instance is not initialised.", SourceLocation.None, ErrorCategory.General);
        return configuration;
    }

    /// <summary>
    /// The setter checks type, length and control characters before storing the text, and returns
    /// the assigned value.
    /// </summary>
    private void RegisterTextProperty(VM.VM vm, string name, int maximumLength, Func<WebMessageDialogConfiguration, string> getter, Action<WebMessageDialogConfiguration, string> setter, bool allowMarkdownWhitespace = false)
    {
        vm.RegisterNativeProperty("MessageDialog", name, (_, args) => Value.Str(getter(Configuration(args[0]))));
        vm.RegisterNativePropertySetter("MessageDialog", name, (_, args) =>
        {
            string value = RequireDisplayText(args[1], $"MessageDialog.{name}", maximumLength, allowMarkdownWhitespace);
            setter(Configuration(args[0]), value);
            return args[1];
        });
    }

    private Value ConstructDialog(VM.VM vm, ReadOnlySpan<Value> args)
    {
        _configurations.AddOrUpdate(args[0].AsObject, new WebMessageDialogConfiguration());
        return Value.NothingValue;
    }

    private Value SetIcon(VM.VM vm, ReadOnlySpan<Value> args)
    {
        // Accepts only integers from 0 to 4. For example, 5 is rejected because IconNames.Length
        // is 5.
        if (!args[1].IsIntegral || args[1].AsIntegral is < 0 || args[1].AsIntegral >= IconNames.Length)
            throw new RuntimeError("MessageDialog.Icon requires a MessageDialogIcon value.", SourceLocation.None, ErrorCategory.TypeMismatch);
        Configuration(args[0]).Icon = (int)args[1].AsIntegral;
        return Value.NothingValue;
    }

    /// <summary>
    /// Checks the type first, then the length, then control characters, so each error message names
    /// the first failing rule.
    /// </summary>
    private static string RequireDisplayText(Value value, string member, int maximumLength, bool allowMarkdownWhitespace)
    {
        if (!value.IsString)
            throw new RuntimeError($"{member} requires a String value.", SourceLocation.None, ErrorCategory.TypeMismatch);
        string text = value.AsString;
        if (text.Length > maximumLength)
            throw new RuntimeError($"{member} requires at most {maximumLength} characters.", SourceLocation.None, ErrorCategory.General);
        if (WebProtocolSerializer.HasDisplayControlCharacters(text, allowMarkdownWhitespace))
            throw new RuntimeError($"{member} cannot contain control characters.", SourceLocation.None, ErrorCategory.General);
        return text;
    }

    /// <summary>
    /// Registers an abstract enum class whose members are shared properties that return their
    /// ordinals.
    /// </summary>
    private static void RegisterEnum(VM.VM vm, string name, IReadOnlyList<string> members)
    {
        TelsarenClass enumeration = new(name, null) { IsAbstract = true, IsEnum = true };
        vm.RegisterBuiltInClass(enumeration);
        for (int ordinal = 0; ordinal < members.Count; ordinal++)
        {
            // Copying the index into a local gives each lambda its own ordinal, since a for-loop
            // variable is shared by all iterations.
            int value = ordinal;
            vm.RegisterNativeSharedProperty(name, members[ordinal], (_, _) => Value.Int(value));
        }
    }
}

/// <summary>
/// By default a configuration has icon 0 ("None"), an "OK" action caption and empty values
/// elsewhere.
/// </summary>
internal sealed class WebMessageDialogConfiguration
{
    public int Icon { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string MarkdownMessage { get; set; } = "";
    public string Explanation { get; set; } = "";
    public string ActionButtonCaption { get; set; } = "OK";
    public string CancelButtonCaption { get; set; } = "";
    public string AlternateActionButtonCaption { get; set; } = "";
}
