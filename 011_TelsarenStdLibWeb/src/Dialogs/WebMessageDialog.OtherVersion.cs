/*
 * Adds a MessageDialog script class and the MessageDialogIcon and MessageDialogButton enums to one
 * VM, and keeps each dialog instance's settings in a weak table keyed by that instance. Show
 * checks the settings and queues a snapshot, holding at most eight per runtime. It also takes a VM
 * retain on the receiver. Only the head of the queue is announced through ShowReady. When the
 * browser answers, CompleteClientResult removes the head and announces the next dialog. The caller
 * then runs DispatchDismissed and ReleaseRetained. Dispose and DropAllPending empty the queue and
 * release the retains outside the lock.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Dialogs;

/// <summary>A message dialog queued for display in the browser.</summary>
public sealed record WebMessageDialogPendingDialog(
    string DialogId, TelsarenInstance Instance, string Title, string Message,
    string Explanation, int Icon, string ActionCaption, string CancelCaption,
    string AlternateCaption)
{
  /// <summary>
  /// Set to the receiver while the queue holds a VM retain on it; ReleaseRetained sets it back to
  /// null.
  /// </summary>
  public Value? RetainedValue { get; set; }
  /// <summary>
  /// Cancel takes precedence. With Action "OK" alone the result is "action", and with Alternate
  /// alone it is "alternate". With Action and Alternate but no Cancel it is null. Show rejects the
  /// case where all three captions are empty.
  /// </summary>
  public string? EscapeResult => this.CancelCaption.Length > 0 ? "cancel"
      : this.ActionCaption.Length > 0 && this.AlternateCaption.Length > 0 ? null
      : this.ActionCaption.Length > 0 ? "action" : "alternate";
  public WebMessageDialogShowMessage ToShowMessage() => new(
      this.DialogId, this.Title, this.Message, this.Explanation, this.Icon,
      this.ActionCaption, this.CancelCaption, this.AlternateCaption,
      this.EscapeResult);
}

/// <summary>Registers the shared MessageDialog type for one VM and session.</summary>
public sealed class WebMessageDialogRuntime : IDisposable
{
  /// <summary>
  /// The position of each name is its enum value, so None is 0 and Question is 4, and the Icon
  /// setter accepts only 0 to 4.
  /// </summary>
  private static readonly string[] IconNames =
      ["None", "Note", "Caution", "Stop", "Question"];
  private readonly VM.VM _vm;
  private readonly WebRuntimeSession _session;
  /// <summary>
  /// Each entry lives as long as its script instance does, so the table needs no explicit removal.
  /// </summary>
  private readonly ConditionalWeakTable<TelsarenInstance, WebMessageDialogConfiguration>
      _configurations = new();
  /// <summary>
  /// Guards both _pending and _disposed; ShowReady and VM releases always run after the lock is
  /// released.
  /// </summary>
  private readonly object _pendingSync = new();
  private readonly Queue<WebMessageDialogPendingDialog> _pending = new();
  private bool _disposed;
  public event Action<WebMessageDialogShowMessage>? ShowReady;

  public WebMessageDialogRuntime(VM.VM vm, WebRuntimeSession session)
  {
    this._vm = vm ?? throw new ArgumentNullException(nameof(vm));
    this._session = session ?? throw new ArgumentNullException(nameof(session));
    this.Register(vm);
  }

  /// <summary>
  /// Only the first call does any work. The queue is copied under the lock and the retains are
  /// released after it. No Dismissed event is raised for the dropped dialogs.
  /// </summary>
  public void Dispose()
  {
    List<WebMessageDialogPendingDialog> pending;
    lock (this._pendingSync)
    {
      if (this._disposed)
        return;
      this._disposed = true;
      pending = [.. this._pending];
      this._pending.Clear();
    }
    foreach (var dialog in pending)
      this.ReleaseRetained(dialog);
    this.ShowReady = null;
  }

  /// <summary>
  /// A new show message is built from the head dialog on every read; the result is null when the
  /// runtime is disposed or the queue is empty.
  /// </summary>
  public WebMessageDialogShowMessage? CurrentShowMessage
  {
    get
    {
      lock (this._pendingSync)
        return !this._disposed && this._pending.Count > 0
            ? this._pending.Peek().ToShowMessage()
            : null;
    }
  }

  /// <summary>
  /// Unlike Dispose, this does not mark the runtime disposed, so Show still works afterwards. No
  /// Dismissed events are raised.
  /// </summary>
  public void DropAllPending()
  {
    List<WebMessageDialogPendingDialog> pending;
    lock (this._pendingSync)
    {
      pending = [.. this._pending];
      this._pending.Clear();
    }
    foreach (var dialog in pending)
      this.ReleaseRetained(dialog);
  }

  /// <summary>
  /// Only the head dialog can be completed, so a stale or unknown id returns null and changes
  /// nothing. The button string maps to the MessageDialogButton order: "cancel" gives 1,
  /// "alternate" gives 2, and any other text gives 0. The retain is left in place for the caller to
  /// release.
  /// </summary>
  public (WebMessageDialogPendingDialog Dialog, int Button)? CompleteClientResult(
      string dialogId, string button)
  {
    WebMessageDialogPendingDialog? dialog = null;
    WebMessageDialogShowMessage? next = null;
    lock (this._pendingSync)
    {
      if (this._disposed)
        return null;
      if (this._pending.Count > 0
          && this._pending.Peek().DialogId.Equals(dialogId, StringComparison.Ordinal))
      {
        dialog = this._pending.Dequeue();
        next = this._pending.Count > 0 ? this._pending.Peek().ToShowMessage() : null;
      }
    }
    if (dialog is null)
      return null;
    var button1 = button switch
    {
      "cancel" => 1,
      "alternate" => 2,
      _ => 0,
    };
    // The next head is announced after the lock is released, using the snapshot taken under the
    // lock.
    if (next is not null)
      this.ShowReady?.Invoke(next);
    return (dialog, button1);
  }

  public void ReleaseRetained(WebMessageDialogPendingDialog dialog)
  {
    if (dialog.RetainedValue is { } retained)
    {
      // The field is cleared before the release, so a second call on the same dialog does nothing.
      dialog.RetainedValue = null;
      this._vm.ReleaseValue(retained);
    }
  }

  public void DispatchDismissed(
      WebMessageDialogPendingDialog dialog, int button)
  {
    var instance = Value.Obj(dialog.Instance);
    // On the hosted Web path the event is queued and runs later, and an error reported to the
    // callback is thrown again from it. Otherwise the handler runs synchronously through
    // InvokeEventForHost.
    if (this._vm.IsHostedWebExecution || this._vm.HostedWebWorkAvailable is not null)
    {
      this._vm.BeginInvokeEventForHostedWeb(
          instance, "MessageDialog", "Dismissed",
          new Value[] { Value.Int(button) },
          static (_, error, _) =>
          {
            if (error is not null)
              throw error;
          });
      return;
    }
    this._vm.InvokeEventForHost(instance, "MessageDialog", "Dismissed",
        [Value.Int(button)]);
  }

  private void Register(VM.VM vm)
  {
    RegisterEnum(vm, "MessageDialogIcon", IconNames);
    RegisterEnum(vm, "MessageDialogButton", ["Action", "Cancel", "Alternate"]);
    var klass = new TelsarenClass("MessageDialog");
    klass.DeclareEvent("Dismissed");
    vm.RegisterBuiltInClass(klass);
    // Each constructed instance gets a fresh configuration with the default "OK" action caption,
    // so Show works without further setup.
    vm.RegisterNativeMethod("MessageDialog", "Constructor", 0, (_, _) =>
    {
      var instance = new TelsarenInstance(klass);
      this._configurations.Add(instance, new WebMessageDialogConfiguration());
      return this._vm.AllocateSubtyped(instance);
    });

    this.RegisterTextProperty(vm, "Title", 256,
        state => state.Title, (state, value) => state.Title = value);
    this.RegisterTextProperty(vm, "Message", 2048,
        state => state.Message, (state, value) => state.Message = value);
    this.RegisterTextProperty(vm, "Explanation", 2048,
        state => state.Explanation, (state, value) => state.Explanation = value);
    this.RegisterTextProperty(vm, "ActionButtonCaption", 256,
        state => state.ActionButtonCaption, (state, value) => state.ActionButtonCaption = value);
    this.RegisterTextProperty(vm, "CancelButtonCaption", 256,
        state => state.CancelButtonCaption, (state, value) => state.CancelButtonCaption = value);
    this.RegisterTextProperty(vm, "AlternateActionButtonCaption", 256,
        state => state.AlternateActionButtonCaption,
        (state, value) => state.AlternateActionButtonCaption = value);
    vm.RegisterNativeProperty("MessageDialog", "Icon",
        (_, args) => Value.Int(this.Configuration(args[0]).Icon));
    vm.RegisterNativePropertySetter("MessageDialog", "Icon", (_, args) =>
    {
      // Only integers from 0 to 4 are accepted, which means a plain Int literal is also accepted.
      if (!args[1].IsInt
          || args[1].AsInt < 0 || args[1].AsInt >= IconNames.Length)
        throw new RuntimeError(
            "MessageDialog.Icon requires a MessageDialogIcon value.",
            SourceLocation.None, ErrorCategory.TypeMismatch);
      this.Configuration(args[0]).Icon = (int)args[1].AsInt;
      return args[1];
    });
    vm.RegisterNativeMethod("MessageDialog", "Show", 0, (_, args) =>
    {
      this.Show(args[0]);
      return Value.NothingValue;
    });
  }

  /// <summary>
  /// The settings are checked first, then the active page. The lock is taken only after both checks
  /// pass, so a rejected call queues nothing and retains nothing.
  /// </summary>
  private void Show(Value receiver)
  {
    var configuration = this.Configuration(receiver);
    ValidateButtonConfiguration(configuration);
    // The setters already enforce these limits, and Show checks them again against the stored
    // values.
    if (configuration.Title.Length > 256
        || configuration.Message.Length > 2048
        || configuration.Explanation.Length > 2048
        || configuration.ActionButtonCaption.Length > 256
        || configuration.CancelButtonCaption.Length > 256
        || configuration.AlternateActionButtonCaption.Length > 256
        || WebProtocolSerializer.HasDisplayControlCharacters(configuration.Title)
        || WebProtocolSerializer.HasDisplayControlCharacters(configuration.Message)
        || WebProtocolSerializer.HasDisplayControlCharacters(configuration.Explanation)
        || WebProtocolSerializer.HasDisplayControlCharacters(configuration.ActionButtonCaption)
        || WebProtocolSerializer.HasDisplayControlCharacters(configuration.CancelButtonCaption)
        || WebProtocolSerializer.HasDisplayControlCharacters(
            configuration.AlternateActionButtonCaption))
      throw new RuntimeError(
          "MessageDialog.Show requires bounded plain-text values without control characters.",
          SourceLocation.None, ErrorCategory.General);
    if (!this._session.HasActivePage)
      throw new RuntimeError(
          "MessageDialog.Show requires an active Web page.",
          SourceLocation.None, ErrorCategory.General);
    var dialog = new WebMessageDialogPendingDialog(
        Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
        receiver.AsObject, configuration.Title, configuration.Message,
        configuration.Explanation, configuration.Icon,
        configuration.ActionButtonCaption, configuration.CancelButtonCaption,
        configuration.AlternateActionButtonCaption);
    var showNow = false;
    lock (this._pendingSync)
    {
      if (this._disposed)
        throw new RuntimeError(
            "MessageDialog.Show requires an active session; the session is ending.",
            SourceLocation.None, ErrorCategory.General);
      // A ninth dialog is refused until earlier ones are completed or dropped.
      if (this._pending.Count >= 8)
        throw new RuntimeError(
            $"MessageDialog.Show cannot queue more than {8} dialogs in one session. " +
            "Complete or drop the pending dialogs first.",
            SourceLocation.None, ErrorCategory.General);
      // Only a dialog that enters an empty queue is announced now. Later dialogs are announced by
      // CompleteClientResult as each earlier one finishes.
      showNow = this._pending.Count == 0;
      this._pending.Enqueue(dialog);
    }
    // The queue owns a VM-level retain until the dialog is released.
    this._vm.RetainValueForNativeStorage(receiver);
    dialog.RetainedValue = receiver;
    if (showNow)
      this.ShowReady?.Invoke(dialog.ToShowMessage());
  }

  /// <summary>
  /// This fails only when the script has cleared the default "OK" action caption and set no other
  /// button caption.
  /// </summary>
  private static void ValidateButtonConfiguration(WebMessageDialogConfiguration configuration)
  {
    if (string.IsNullOrEmpty(configuration.ActionButtonCaption)
        && string.IsNullOrEmpty(configuration.CancelButtonCaption)
        && string.IsNullOrEmpty(configuration.AlternateActionButtonCaption))
    {
      throw new RuntimeError(
          "MessageDialog.Show() requires at least one non-empty button caption.",
          SourceLocation.None, ErrorCategory.General);
    }
  }

  private WebMessageDialogConfiguration Configuration(Value receiver)
  {
    if (!receiver.IsObject || !this._configurations.TryGetValue(
            receiver.AsObject, out var configuration))
    {
      throw new RuntimeError(
          "The MessageDialog instance is not initialised.",
          SourceLocation.None, ErrorCategory.General);
    }
    return configuration;
  }

  /// <summary>
  /// The setter validates the incoming value before it stores anything, and it returns the original
  /// argument as the result of the assignment.
  /// </summary>
  private void RegisterTextProperty(VM.VM vm, string name, int maximumLength,
      Func<WebMessageDialogConfiguration, string> getter,
      Action<WebMessageDialogConfiguration, string> setter)
  {
    vm.RegisterNativeProperty("MessageDialog", name,
        (_, args) => Value.Str(getter(this.Configuration(args[0]))));
    vm.RegisterNativePropertySetter("MessageDialog", name, (_, args) =>
    {
      var value = this.RequireDisplayText(args[1], $"MessageDialog.{name}", maximumLength);
      setter(this.Configuration(args[0]), value);
      return args[1];
    });
  }

  private string RequireDisplayText(Value value, string member, int maximumLength)
  {
    if (!value.IsString)
      throw new RuntimeError(
          $"{member} requires a String value.",
          SourceLocation.None, ErrorCategory.TypeMismatch);
    var text = value.AsString;
    if (text.Length > maximumLength)
      throw new RuntimeError(
          $"{member} requires at most {maximumLength} characters.",
          SourceLocation.None, ErrorCategory.General);
    if (WebProtocolSerializer.HasDisplayControlCharacters(text))
      throw new RuntimeError(
          $"{member} cannot contain control characters.",
          SourceLocation.None, ErrorCategory.General);
    return text;
  }

  /// <summary>
  /// The enum class is marked abstract and exposes one shared property per member. Each property
  /// returns that member's index.
  /// </summary>
  private static void RegisterEnum(VM.VM vm, string name,
      IReadOnlyList<string> members)
  {
    var klass = new TelsarenClass(name)
    {
      IsAbstract = true,
      IsEnum = true,
    };
    vm.RegisterBuiltInClass(klass);
    for (var index = 0; index < members.Count; index++)
    {
      // A copy is taken for each pass so that every getter captures its own index rather than the
      // final loop value.
      var value = index;
      vm.RegisterNativeSharedProperty(name, members[index],
          (_, _) => Value.Int(value));
    }
  }
}

/// <summary>
/// The defaults give one "OK" action button, an empty title, empty texts and icon 0 (None).
/// </summary>
internal sealed class WebMessageDialogConfiguration
{
  public string Title { get; set; } = "";
  public string Message { get; set; } = "";
  public string Explanation { get; set; } = "";
  public int Icon { get; set; }
  public string ActionButtonCaption { get; set; } = "OK";
  public string CancelButtonCaption { get; set; } = "";
  public string AlternateActionButtonCaption { get; set; } = "";
}
