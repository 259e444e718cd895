/*
 * Sends macOS desktop notifications by calling the UserNotifications framework through the
 * Objective-C runtime. Native calls run on the Avalonia UI thread, either through OnMain or
 * through Dispatcher.UIThread directly. The first settings read or submit runs Connect. Connect
 * makes this instance the notification center's delegate and records it in the static _owner, so
 * only one instance per process can be connected at a time. MacNotificationBlock turns
 * asynchronous native completion handlers into Tasks by wrapping a managed callback in a
 * stack-built Objective-C block whose context is a GCHandle. Clicks come back through the
 * delegate's Respond callback as the Clicked event, and DisposeAsync detaches the delegate and
 * frees the owner slot.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace Telsaren.StdLib.Desktop;

internal sealed partial class MacNotificationBackend : IDesktopNotificationBackend, IAsyncDisposable
{
    /// <summary>
    /// Authorization option bits, passed together to
    /// requestAuthorizationWithOptions:completionHandler: as 4 | 2 = 6.
    /// </summary>
    const nuint AlertAuthorization = 1 << 2;
    const nuint SoundAuthorization = 1 << 1;
    /// <summary>
    /// Options handed to the completion handler in WillPresent: 2 | 8 | 16 = 26.
    /// </summary>
    const nuint ForegroundPresentation = (1 << 1) | (1 << 3) | (1 << 4);
    const string Framework = "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";
    /// <summary>
    /// Loading is tried once per process; a false result makes every Connect fail, so every
    /// operation reports Unsupported.
    /// </summary>
    static readonly Lazy<bool> FrameworkLoaded = new(() => NativeLibrary.TryLoad(Framework, out _));
    /// <summary>
    /// The single connected instance. Respond reads it from native callbacks to decide whose
    /// Clicked to raise, hence the Volatile reads and writes.
    /// </summary>
    static MacNotificationBackend? _owner;
    /// <summary>
    /// Created once per process and reused by instances connected after earlier ones are disposed.
    /// </summary>
    static nint _delegateClass;
    nint _center;
    nint _delegate;
    /// <summary>
    /// Set from the authorization request's outcome, so a status still reported as 0 maps to Denied
    /// instead of Prompt.
    /// </summary>
    volatile bool _authorizationRejected;
    bool _disposed;

    /// <summary>
    /// objc_msgSend bound with an unsigned options word and a block pointer, for
    /// requestAuthorizationWithOptions:completionHandler:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern void SendVoidWithOptions(nint receiver, nint selector, nuint options, nint callback);

    /// <summary>
    /// objc_msgSend bound with three object arguments that returns an object, for
    /// requestWithIdentifier:content:trigger:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern nint CreateRequest(nint receiver, nint selector, nint id, nint content, nint trigger);

    /// <summary>
    /// Called in Connect with update false; any nonzero return stops the connection attempt.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices", EntryPoint = "LSRegisterURL")]
    static extern int LSRegisterURL(nint url, [MarshalAs(UnmanagedType.I1)] bool update);

    public event Action<string>? Clicked;
    /// <summary>
    /// The accessors discard handlers, so subscribing has no effect and this event is never raised.
    /// </summary>
    public event Action<string>? Retired { add { } remove { } }

    /// <summary>
    /// The system is asked only when request is true and the first read maps to Prompt; otherwise
    /// that first read is returned as is. Settings are read again afterwards because the
    /// authorization callback only reports whether the request ended in the not-allowed error.
    /// </summary>
    public async Task<DesktopNotificationPermission> GetPermissionAsync(bool request, CancellationToken cancellation)
    {
        var permission = await OnMain(ReadSettings, cancellation).ConfigureAwait(false);
        if (!request || permission != DesktopNotificationPermission.Prompt)
            return permission;
        // allowPrompt drops the five-second limit, since this waits on the user answering a system
        // prompt.
        var denied = await OnMain(RequestAuthorization, cancellation, allowPrompt: true).ConfigureAwait(false);
        _authorizationRejected = denied;
        return await OnMain(ReadSettings, cancellation).ConfigureAwait(false);
    }

    public async Task<DesktopNotificationResult> ShowAsync(string identifier, DesktopNotificationContent content,
        string? replaces, CancellationToken cancellation)
    {
        // With finishSubmission, once Submit has run on the UI thread, the wait for the add
        // completion handler has no timeout and ignores cancellation.
        var result = await OnMain(() => Submit(identifier, content), cancellation, finishSubmission: true)
            .ConfigureAwait(false);
        // The old notification is removed only after the new one is accepted, so a failed submit
        // leaves it in place; a failed removal is traced and does not change the result.
        if (result == DesktopNotificationResult.Accepted && replaces != null)
        {
            try { await DismissAsync(replaces, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) { Trace.WriteLine(exception); }
        }
        return result;
    }

    public async Task<bool> DismissAsync(string identifier, CancellationToken cancellation) =>
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Never connected or already disposed, so there is nothing to remove.
            if (_center == MacObjectiveC.Nil) return false;
            var value = MacObjectiveC.CreateNSString(identifier);
            try
            {
                var identifiers = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSArray"), "arrayWithObject:", value);
                // Both pending and already-delivered entries are removed, so this works whether or
                // not the notification has been shown yet.
                MacObjectiveC.SendVoid(_center, "removePendingNotificationRequestsWithIdentifiers:", identifiers);
                MacObjectiveC.SendVoid(_center, "removeDeliveredNotificationsWithIdentifiers:", identifiers);
                return true;
            }
            finally { MacObjectiveC.SendVoid(value, "release"); }
        }, DispatcherPriority.Normal, cancellation);

    public async ValueTask DisposeAsync() =>
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Set first so any later Connect returns false and this instance cannot attach again.
            _disposed = true;
            // Nothing was attached, so the static owner slot is left untouched.
            if (_delegate == MacObjectiveC.Nil) return;
            // The delegate is cleared only if the center still points at ours, which keeps a
            // delegate set by other code.
            if (MacObjectiveC.SendIntPtr(_center, "delegate") == _delegate)
                MacObjectiveC.SendVoid(_center, "setDelegate:", MacObjectiveC.Nil);
            // Cleared before the release so Respond stops treating this instance as the owner.
            Volatile.Write(ref _owner, null);
            MacObjectiveC.SendVoid(_delegate, "release");
            _delegate = MacObjectiveC.Nil;
            _center = MacObjectiveC.Nil;
        });

    /// <summary>
    /// Runs action on the UI thread, where it starts a native call and returns a Task completed by
    /// the completion handler. That Task is then awaited under one of three policies: with
    /// finishSubmission, no limit and no cancellation; with allowPrompt, cancellation only;
    /// otherwise a five-second limit plus cancellation, which throws TimeoutException when
    /// exceeded.
    /// </summary>
    async Task<T> OnMain<T>(Func<Task<T>> action, CancellationToken cancellation,
        bool allowPrompt = false, bool finishSubmission = false)
    {
        var pending = await Dispatcher.UIThread.InvokeAsync<Task<T>>(action, DispatcherPriority.Normal, cancellation);
        if (finishSubmission) return await pending.ConfigureAwait(false);
        return await (allowPrompt ? pending.WaitAsync(cancellation)
            : pending.WaitAsync(TimeSpan.FromSeconds(5), cancellation)).ConfigureAwait(false);
    }

    /// <summary>
    /// Attaches lazily and returns true at once when already connected. Checks run in order: not
    /// disposed, framework loaded, a nonblank bundle identifier, a bundle path ending in .app,
    /// Launch Services registration, a center with no delegate, and no other owner.
    /// </summary>
    bool Connect()
    {
        if (_disposed || !FrameworkLoaded.Value) return false;
        if (_center != MacObjectiveC.Nil) return true;
        var bundle = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("NSBundle"), "mainBundle");
        var url = MacObjectiveC.SendIntPtr(bundle, "bundleURL");
        // A bare executable outside a .app bundle fails here and leaves the backend Unsupported.
        if (string.IsNullOrWhiteSpace(MacObjectiveC.SendString(bundle, "bundleIdentifier")) ||
            !string.Equals(MacObjectiveC.SendString(url, "pathExtension"), "app", StringComparison.OrdinalIgnoreCase))
            return false;
        if (LSRegisterURL(url, false) != 0) return false;
        var center = MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("UNUserNotificationCenter"), "currentNotificationCenter");
        // A delegate that is already installed, including a second instance's, blocks connecting
        // instead of being replaced.
        if (center == MacObjectiveC.Nil || MacObjectiveC.SendIntPtr(center, "delegate") != MacObjectiveC.Nil ||
            _owner != null)
            return false;
        _delegateClass = _delegateClass == MacObjectiveC.Nil ? CreateDelegateClass() : _delegateClass;
        _delegate = MacObjectiveC.SendIntPtr(MacObjectiveC.SendIntPtr(_delegateClass, "alloc"), "init");
        if (_delegate == MacObjectiveC.Nil) return false;
        // _center is set only after the delegate exists, so a failed attempt leaves the instance
        // unconnected and a later call retries.
        _center = center;
        Volatile.Write(ref _owner, this);
        MacObjectiveC.SendVoid(center, "setDelegate:", _delegate);
        return true;
    }

    Task<DesktopNotificationPermission> ReadSettings()
    {
        if (!Connect()) return Task.FromResult(DesktopNotificationPermission.Unsupported);
        // The settings object passed to the completion handler is turned into a permission by
        // MapSettings.
        return MacNotificationBlock.WithObject(MapSettings, callback =>
            MacObjectiveC.SendVoid(_center, "getNotificationSettingsWithCompletionHandler:", callback));
    }

    DesktopNotificationPermission MapSettings(nint settings)
    {
        if (settings == MacObjectiveC.Nil) return DesktopNotificationPermission.Unknown;
        // For example, status 0 after a rejected request gives Denied, 3 gives Granted, and 7
        // gives Unknown.
        return MacObjectiveC.SendNInt(settings, "authorizationStatus") switch
        {
            0 => _authorizationRejected ? DesktopNotificationPermission.Denied : DesktopNotificationPermission.Prompt,
            1 => DesktopNotificationPermission.Denied,
            2 or 3 or 4 => DesktopNotificationPermission.Granted,
            _ => DesktopNotificationPermission.Unknown
        };
    }

    /// <summary>
    /// Completes with true only when the error is the not-allowed error. The allowed flag is
    /// ignored, so a refusal reported without that error yields false.
    /// </summary>
    Task<bool> RequestAuthorization() =>
        MacNotificationBlock.WithAuthorization((_, error) => IsNotificationsNotAllowed(error),
            callback => SendVoidWithOptions(_center,
                MacObjectiveC.GetSelector("requestAuthorizationWithOptions:completionHandler:"),
                AlertAuthorization | SoundAuthorization, callback));

    Task<DesktopNotificationResult> Submit(string identifier, DesktopNotificationContent content)
    {
        if (!Connect()) return Task.FromResult(DesktopNotificationResult.Unsupported);
        // The content, title, body and identifier objects are owned here and are released in the
        // finally after the add call, even if building the request throws.
        var native = MacObjectiveC.AllocInit("UNMutableNotificationContent");
        var title = MacObjectiveC.CreateNSString(content.Title);
        var body = MacObjectiveC.CreateNSString(content.Message);
        var id = MacObjectiveC.CreateNSString(identifier);
        try
        {
            MacObjectiveC.SendVoid(native, "setTitle:", title);
            MacObjectiveC.SendVoid(native, "setBody:", body);
            MacObjectiveC.SendVoid(native, "setSound:",
                MacObjectiveC.SendIntPtr(MacObjectiveC.GetClass("UNNotificationSound"), "defaultSound"));
            // The nil trigger asks for immediate delivery.
            var request = CreateRequest(MacObjectiveC.GetClass("UNNotificationRequest"),
                MacObjectiveC.GetSelector("requestWithIdentifier:content:trigger:"), id, native, MacObjectiveC.Nil);
            return MacNotificationBlock.WithObject(MapSubmission, callback =>
                MacObjectiveC.SendVoid(_center, "addNotificationRequest:withCompletionHandler:", request, callback));
        }
        finally
        {
            MacObjectiveC.SendVoid(id, "release");
            MacObjectiveC.SendVoid(body, "release");
            MacObjectiveC.SendVoid(title, "release");
            MacObjectiveC.SendVoid(native, "release");
        }
    }

    /// <summary>
    /// A nil error gives Accepted, the not-allowed error gives PermissionDenied, and any other
    /// error gives Failed.
    /// </summary>
    static DesktopNotificationResult MapSubmission(nint error) =>
        error == MacObjectiveC.Nil ? DesktopNotificationResult.Accepted
            : (IsNotificationsNotAllowed(error) ? DesktopNotificationResult.PermissionDenied
                : DesktopNotificationResult.Failed);

    /// <summary>
    /// Matches only errors whose domain is UNErrorDomain and whose code is 1.
    /// </summary>
    static bool IsNotificationsNotAllowed(nint error) => error != MacObjectiveC.Nil &&
        MacObjectiveC.SendString(error, "domain") == "UNErrorDomain" && MacObjectiveC.SendNInt(error, "code") == 1;

    /// <summary>
    /// Delegate method for a notification arriving while the app is frontmost. It answers every
    /// such notification with the ForegroundPresentation options.
    /// </summary>
    [UnmanagedCallersOnly]
    static void WillPresent(nint _, nint __, nint ___, nint ____, nint completion) =>
        MacNotificationBlock.InvokeOptions(completion, ForegroundPresentation);

    /// <summary>
    /// Delegate response callback. Exceptions are caught so none cross back into native code from
    /// this UnmanagedCallersOnly method, and the finally runs the completion handler on every path,
    /// early returns included.
    /// </summary>
    [UnmanagedCallersOnly]
    static void Respond(nint self, nint _, nint __, nint response, nint completion)
    {
        try
        {
            var owner = Volatile.Read(ref _owner);
            // Ignored when no instance is connected, when the calling delegate is not the current
            // owner's, or when the action is not the default one.
            if (owner == null || owner._delegate != self ||
                MacObjectiveC.SendString(response, "actionIdentifier") != "com.apple.UNNotificationDefaultActionIdentifier")
                return;
            var request = MacObjectiveC.SendIntPtr(MacObjectiveC.SendIntPtr(response, "notification"), "request");
            // A nil identifier raises nothing.
            if (MacObjectiveC.SendString(request, "identifier") is { } identifier)
                owner.Clicked?.Invoke(identifier);
        }
        catch (Exception exception) { Trace.WriteLine(exception); }
        finally { MacNotificationBlock.InvokeCompletion(completion); }
    }
}

internal static unsafe partial class MacNotificationBlock
{
    /// <summary>
    /// Blocks ABI flag, 1 &lt;&lt; 25 = 33554432, that tells the runtime the descriptor carries
    /// copy and dispose helpers.
    /// </summary>
    const int HasCopyDispose = 1 << 25;
    /// <summary>
    /// Class pointer that marks the block as stack-allocated, which matches the Block value living
    /// on Submit's stack.
    /// </summary>
    static readonly nint StackBlock = NativeLibrary.GetExport(
        NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteStackBlock");

    /// <summary>
    /// Bridges one native completion handler to a Task. makeCallback gets an action that runs a
    /// mapping function and completes the task with its value or exception, and returns the
    /// delegate the block calls. submit gets the block's address and must start the native call.
    /// </summary>
    static Task<T> Submit<T>(Func<Action<Func<T>>, Delegate> makeCallback, nint invoke, Action<nint> submit)
    {
        // Continuations run asynchronously so awaiting code never runs inline on the native
        // callback's thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var callback = makeCallback(map =>
        {
            try { completion.TrySetResult(map()); }
            catch (Exception exception) { completion.TrySetException(exception); }
        });
        // The handle keeps the delegate alive while the stack block exists and is freed once
        // submit returns. A native API that keeps the block must copy it, and CopyContext gives
        // that copy its own handle.
        var handle = GCHandle.Alloc(callback);
        var block = new Block
        {
            Isa = StackBlock,
            Flags = HasCopyDispose,
            Invoke = invoke,
            Descriptor = BlockDescriptor,
            Context = GCHandle.ToIntPtr(handle)
        };
        try { submit((nint)(&block)); }
        finally { handle.Free(); }
        return completion.Task;
    }

    /// <summary>
    /// Copy helper: the copied block gets a fresh handle to the same delegate, so it outlives the
    /// original handle freed in Submit.
    /// </summary>
    [UnmanagedCallersOnly]
    static void CopyContext(Block* destination, Block* source) =>
        destination->Context = GCHandle.ToIntPtr(GCHandle.Alloc(GCHandle.FromIntPtr(source->Context).Target));

    /// <summary>
    /// Dispose helper: frees the handle that CopyContext made for a copied block.
    /// </summary>
    [UnmanagedCallersOnly]
    static void ReleaseContext(Block* block) => GCHandle.FromIntPtr(block->Context).Free();

    /// <summary>
    /// Invoke entry for handlers that pass one object pointer, such as settings or an error.
    /// </summary>
    [UnmanagedCallersOnly]
    static void InvokeObject(Block* block, nint value) =>
        ((Action<nint>)GCHandle.FromIntPtr(block->Context).Target!)(value);

    /// <summary>
    /// Invoke entry for the authorization handler. The native boolean arrives as a byte, and any
    /// nonzero value counts as allowed.
    /// </summary>
    [UnmanagedCallersOnly]
    static void InvokeAuthorization(Block* block, byte allowed, nint error) =>
        ((Action<bool, nint>)GCHandle.FromIntPtr(block->Context).Target!)(allowed != 0, error);
}
