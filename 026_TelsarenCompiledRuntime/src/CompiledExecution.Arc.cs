/*
 * Manages reference-counted ownership around throwing exceptions, pushing and popping call frames
 * and invoking compiled source methods, and registers the built-in runtime classes. Throw builds
 * or reuses a RuntimeError, fills the exception object's StackFrames array from the error's call
 * stack, ties the exception to the error's root entry, then throws. The invoke methods check call
 * depth, push a frame (pooled where possible), run either a stored-property shortcut or the
 * compiled body, and in their finally blocks pop the frame, release any receiver or arguments the
 * method does not own, and drain. The registration methods build TelsarenClass descriptors with
 * default fields, events and enum members and register each one as active.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IArcLifetimeHost
{
    /// <summary>
    /// Retains the new value before storing it and releases the old one only afterwards, so
    /// assigning the value a field already holds never drops its count to zero in between.
    /// </summary>
    private void SetExceptionField(Value receiver, string name, Value borrowed)
    {
        var instance = receiver.AsObject;
        Value previous;
        instance.TryGetField(name, out previous);
        RetainValue(borrowed);
        instance.SetField(name, borrowed);
        ReleaseValue(previous);
    }

    private void PopulateStack(Value exception, RuntimeError error)
    {
        // Fills StackFrames only when the exception is an object whose StackFrames field exists
        // and is still Nothing, so an array already built by an earlier throw is never replaced.
        if (!exception.IsObject || !exception.AsObject.TryGetField("StackFrames", out var frames) || !frames.IsNothing) return;
        // The array is owned here and released in the finally block; SetExceptionField takes its
        // own reference, so the exception keeps the array alive after this release.
        var array = CreateArrayOwned(default);
        try
        {
            // A null OriginCallStack yields an empty StackFrames array rather than leaving the
            // field Nothing.
            foreach (var frame in error.OriginCallStack ?? [])
            {
                var item = ConstructOwned(RequireClass("StackFrame"));
                try
                {
                    SetField(item, "Name", Value.Str(frame.Name));
                    SetField(item, "FileName", Value.Str(frame.Location.File));
                    SetField(item, "LineNumber", Value.Int(frame.Location.Line));
                    array.AsArray.Add(item);
                    // After Add the array holds the frame object, so item is cleared and the
                    // finally block releases nothing; if a SetField throws first, the finally
                    // block releases the half-built frame object.
                    item = Value.NothingValue;
                }
                finally { ReleaseValue(item); }
            }
            SetExceptionField(exception, "StackFrames", array);
        }
        finally { ReleaseValue(array); }
    }

    /// <summary>
    /// The caller keeps ownership of the exception value. A non-object value still throws, but with
    /// no message, provenance or stored exception.
    /// </summary>
    public void Throw(Value borrowed, bool synthetic = false)
    {
        Check();
        var instance = borrowed.IsObject ? borrowed.AsObject : null;
        RuntimeError error;
        // A synthetic throw of an instance that already has provenance reuses that recorded error,
        // so the original location and stack survive a rethrow.
        if (synthetic && instance?.ExceptionProvenance is { } provenance)
            error = CaptureError(provenance);
        else
        {
            // The message falls back to "Exception" when the instance is missing, has no Message
            // field, or Message is not a non-empty string.
            var message = instance is not null && instance.TryGetField("Message", out var rawMessage) &&
                rawMessage.IsString && rawMessage.AsString.Length > 0 ? rawMessage.AsString : "Exception";
            error = CaptureError(new RuntimeError(message, CurrentLocation, ErrorCategory.General,
                instance?.Class.Name ?? RuntimeError.GetExceptionTypeName(ErrorCategory.General)));
            // Recording the error on the instance lets a later synthetic throw of the same object
            // reuse it.
            if (instance is not null) instance.ExceptionProvenance = error;
        }
        PopulateStack(borrowed, error);
        // Looks up the root entry for the captured error; storing the exception there keeps it
        // referenced while the error propagates.
        var roots = _errors[error];
        if (instance is not null) ReplaceOwned(ref roots.Exception, borrowed);
        throw error;
    }

    private void EnterFrame(CompiledMethod method, Value receiver, CompiledCallable? callable,
        TelsarenClass[]? typeArguments, Value? eventSource, Value? sharedSource)
    {
        // An event source overrides everything; otherwise shared methods get sharedSource or the
        // declaring class as a value, closures with a callable get the callable's lexical Me, and
        // all other methods use the receiver.
        var me = eventSource ?? method.Kind switch
        {
            CompiledMethodKind.Shared => sharedSource ?? Value.Class(RequireClass(method.DeclaringType)),
            CompiledMethodKind.Closure when callable is not null => callable.LexicalMe,
            _ => receiver,
        };
        // Frames are recycled from a pool and cleared when they come back, which avoids allocating
        // one for every call.
        var frame = _spareFrames.Count == 0 ? new Frame() : _spareFrames.Pop();
        frame.Method = method;
        frame.Callable = callable;
        // The type arguments are copied so later changes to the caller's array do not alter this
        // frame.
        frame.TypeArguments = typeArguments?.ToArray();
        frame.Me = me;
        frame.Location = method.Source;
        frame.Receiver = receiver;
        frame.Parent = _frames.Count == 0 ? null : _frames[^1];
        _frames.Add(frame);
    }
    private void LeaveFrame()
    {
        var frame = _frames[^1];
        _frames.RemoveAt(_frames.Count - 1);
        // A frame marked Escaped is neither cleared nor pooled, so its contents are not reset and
        // handed to a later call.
        if (frame.Escaped) return;
        frame.Clear();
        _spareFrames.Push(frame);
    }
    /// <summary>
    /// The receiver is passed in owned and the result is returned owned; the receiver is released
    /// on exit unless the method owns its receiver slot.
    /// </summary>
    private Value InvokeSourceZeroArgumentOwned(
        CompiledMethod method, Value receiver, Value? sharedSource = null)
    {
        var entered = false;
        var retainedReceiver = false;
        try
        {
            // The logical depth check counts active and parked frames against MaximumDepth, and
            // TryEnsureSufficientExecutionStack also stops recursion before the host thread's
            // stack runs out.
            if (ActiveLogicalDepth() + _parkedDepth >= MaximumDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw Error("Call depth exceeded.", ErrorCategory.General);
            EnterFrame(method, receiver, null, null, null, sharedSource);
            entered = true;
            // Set only after the frame is entered, so a failed depth check still leaves the
            // receiver to be released in the finally block.
            retainedReceiver = method.OwnsReceiverSlot;
            var result = TryInvokeStoredPropertyBody(method, receiver, out var fast) ?
                fast : method.Body(this, receiver, default);
            // If the post-call Check throws, the already owned result is released so it does not
            // leak.
            try { Check(); return result; }
            catch { ReleaseValue(result); throw; }
        }
        catch (RuntimeError ex) { throw CaptureError(ex); }
        catch (InvalidCastException ex)
        { throw CaptureError(new RuntimeError(ex.Message, CurrentLocation, ErrorCategory.TypeMismatch)); }
        catch (Exception ex) when (ex is not IExecutionControlSignal) { CaptureBackendFailure(ex); throw; }
        finally
        {
            // Leave the frame, release the receiver if unowned, and only then drain, so anything
            // queued by those releases is handled before returning.
            if (entered) LeaveFrame();
            if (!retainedReceiver) ReleaseValue(receiver);
            Drain();
        }
    }
    /// <summary>
    /// Shortcut for a property body that either returns a stored field or flips a Boolean field and
    /// returns the receiver. It returns false, with the receiver untouched, whenever the full body
    /// must run instead.
    /// </summary>
    private bool TryInvokeStoredPropertyBody(
        CompiledMethod method, Value receiver, out Value result)
    {
        result = default;
        var body = method.StoredPropertyBody;
        // The shortcut is skipped while a debugger is attached, ARC needs attention, destructions
        // are pending, or the receiver is not an object.
        if (body is null || Debugger is not null || _arcAttention ||
            _arc.HasPendingDestructions || !receiver.IsObject) return false;
        var instance = receiver.AsObject;
        var type = instance.Class;
        // A finalized instance, a class that is not active, or a field slot that is missing or
        // unreadable also falls back to the full body.
        if (instance.IsFinalized || !_activeClassTypes.Contains(type) ||
            !type.FieldSlots.TryGetValue(body.Name, out var slot) ||
            !instance.TryGetFieldByIndex(slot, out var current)) return false;
        if (body.Toggle)
        {
            // Toggling needs a current Boolean value and a property that is not readonly.
            if (!current.IsBool || type.ReadonlyPropertyNames?.Contains(body.Name) == true) return false;
            // If any class in the superclass chain registers a native one-argument setter for this
            // property, the full body runs so that setter is not bypassed.
            if (_nativeSetterNames.Contains(body.Name))
                for (var ancestor = type; ancestor is not null; ancestor = ancestor.Superclass)
                    if (_natives.ContainsKey(NativeKey(ancestor.Name, body.Name, 1, NativeMemberKind.InstancePropertySetter)))
                        return false;
        }
        try
        {
            var frame = _frames[^1];
            // The frame location moves to the operation and then to the return point, so errors
            // and stack captures report the same positions the full body would.
            frame.Location = body.Operation;
            if (body.Toggle)
                instance.SetFieldByIndex(slot, Value.Bool(!current.AsBool));
            // With a toggle, a field holding true is set to false and a copy of the receiver is
            // returned; without one, a copy of the current field value is returned.
            result = CopyOwned(body.Toggle ? receiver : current);
            frame.Location = body.Return;
            return true;
        }
        finally { ReleaseValue(receiver); Drain(); }
    }
    /// <summary>
    /// Same flow as the zero-argument path, but it also passes a callable and arguments, and
    /// releases the arguments on exit unless the method owns its argument slots.
    /// </summary>
    private Value InvokeSourceExactOwned(
        CompiledMethod method, Value receiver, ReadOnlySpan<Value> arguments,
        CompiledCallable? callable = null, Value? sharedSource = null)
    {
        var entered = false; var retainedReceiver = false; var retainedArguments = false;
        try
        {
            // Check runs before the depth test, so a pending condition is raised before a frame is
            // pushed.
            Check();
            if (ActiveLogicalDepth() + _parkedDepth >= MaximumDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw Error("Call depth exceeded.", ErrorCategory.General);
            EnterFrame(method, receiver, callable, null, null, sharedSource);
            entered = true; retainedReceiver = method.OwnsReceiverSlot;
            retainedArguments = method.OwnsArgumentSlots;
            var result = method.Body(this, receiver, arguments);
            try { Check(); return result; }
            catch { ReleaseValue(result); throw; }
        }
        catch (RuntimeError ex) { throw CaptureError(ex); }
        catch (InvalidCastException ex)
        { throw CaptureError(new RuntimeError(ex.Message, CurrentLocation, ErrorCategory.TypeMismatch)); }
        catch (Exception ex) when (ex is not IExecutionControlSignal) { CaptureBackendFailure(ex); throw; }
        finally
        {
            if (entered) LeaveFrame();
            if (!retainedReceiver) ReleaseValue(receiver);
            // Arguments are released even when the call failed before the body ran, because
            // retainedArguments is still false then.
            if (!retainedArguments) ReleaseArguments(arguments);
            Drain();
        }
    }
    /// <summary>
    /// Classes are registered in order, and later entries use RequireClass on earlier ones, so the
    /// sequence matters.
    /// </summary>
    private void RegisterRuntimeTypeClasses()
    {
        foreach (var name in new[] { "Maths", "Encoding", "EndOfLine", "Key" })
            RegisterClass(new TelsarenClass(name) { IsAbstract = true, IsModule = true }, active: true);
        RegisterClass(new TelsarenClass("URL") { IsAbstract = true, IsImmutableNativeValue = true },
            active: true);
        RegisterClass(new TelsarenClass("Random"), active: true);
        var parserClass = new TelsarenClass("CommandLineParser");
        parserClass.AddDeclaredField("AppVersion", Value.Str(""));
        RegisterClass(parserClass, active: true);
        RegisterClass(new TelsarenClass("Compression") { IsAbstract = true, IsModule = true }, active: true);
        foreach (var name in new[] { "Locale", "TimeZone" })
        {
            var value = new TelsarenClass(name) { IsAbstract = true };
            value.AddDeclaredField("$identifier", Value.Str(""));
            RegisterClass(value, active: true);
        }
        var vector = new TelsarenClass("Vector2");
        vector.AddDeclaredField("X", Value.Dbl(0)); vector.AddDeclaredField("Y", Value.Dbl(0));
        RegisterClass(vector, active: true);
        var matrix = new TelsarenClass("Matrix");
        foreach (var name in new[] { "M00", "M01", "M10", "M11" })
            matrix.AddDeclaredField(name, Value.Dbl(0));
        RegisterClass(matrix, active: true);
        var memoryBlock = new TelsarenClass("MemoryBlock");
        memoryBlock.AddDeclaredField("LittleEndian", Value.Bool(true));
        RegisterClass(memoryBlock, active: true);
        RegisterClass(new TelsarenClass("PathGrid"), active: true);
        {
            var shell = new TelsarenClass("Shell");
            shell.AddDeclaredField("Timeout", Value.Duration(long.MaxValue));
            shell.AddDeclaredField("WorkingDirectory", Value.Str(""));
            foreach (var name in new[] { "DataAvailable", "ErrorAvailable", "Completed" })
                shell.DeclareEvent(name);
            RegisterClass(shell, active: true);
        }
        {
            var tcpClient = new TelsarenClass("TCPClient");
            tcpClient.AddDeclaredField("UseTLS", Value.Bool(false));
            tcpClient.AddDeclaredField("ValidateCertificate", Value.Bool(true));
            tcpClient.AddDeclaredField("Timeout", Value.Duration(300_000_000));
            tcpClient.DeclareEvent("Closed");
            RegisterClass(tcpClient, active: true);
        }
        {
            var tcpServer = new TelsarenClass("TCPServer");
            tcpServer.AddDeclaredField("Port", Value.Int(0));
            tcpServer.AddDeclaredField("MaxConnections", Value.Int(100));
            tcpServer.DeclareEvent("Error");
            RegisterClass(tcpServer, active: true);
        }
        {
            // Enum members come from BuiltInEnumRegistry; a missing entry is treated as a fatal
            // setup error rather than producing an empty enum.
            var socketError = new TelsarenClass("SocketError") { IsAbstract = true, IsEnum = true };
            if (!BuiltInEnumRegistry.TryGetMembers("SocketError", out var members))
                throw new InvalidOperationException("Missing native SocketError enum.");
            foreach (var member in members) socketError.AddDeclaredField(member.Name, Value.Int(member.Value));
            RegisterClass(socketError, active: true);
        }
        {
            var udp = new TelsarenClass("UDPSocket");
            udp.AddDeclaredField("Port", Value.Int(0));
            udp.AddDeclaredField("BroadcastEnabled", Value.Bool(false));
            udp.AddDeclaredField("Timeout", Value.Duration(300_000_000));
            RegisterClass(udp, active: true);
        }
        RegisterClass(new TelsarenClass("Datagram"), active: true);
        RegisterClass(new TelsarenClass("SerialDevice") { IsAbstract = true }, active: true);
        {
            var transport = new TelsarenClass("SerialTransport") { IsAbstract = true, IsEnum = true };
            if (!BuiltInEnumRegistry.TryGetMembers("SerialTransport", out var members))
                throw new InvalidOperationException("Missing native SerialTransport enum.");
            foreach (var member in members) transport.AddDeclaredField(member.Name, Value.Int(member.Value));
            RegisterClass(transport, active: true);
        }
        foreach (var enumName in new[]
        {
            "SerialError", "SerialParity", "SerialStopBits", "SerialFlowControl", "SerialLineState"
        })
        {
            var value = new TelsarenClass(enumName) { IsAbstract = true, IsEnum = true };
            if (!BuiltInEnumRegistry.TryGetMembers(enumName, out var members))
                throw new InvalidOperationException($"Missing native {enumName} enum.");
            foreach (var member in members) value.AddDeclaredField(member.Name, Value.Int(member.Value));
            RegisterClass(value, active: true);
        }
        {
            var serial = new TelsarenClass("SerialConnection");
            serial.AddDeclaredField("BaudRate", Value.Int(9600));
            serial.AddDeclaredField("DataBits", Value.Int(8));
            serial.AddDeclaredField("InputBufferSize", Value.Int(65536));
            foreach (var name in new[] { "Parity", "StopBits", "FlowControl", "Encoding" })
                serial.AddDeclaredField(name, Value.Int(0));
            serial.AddDeclaredField("NewLine", Value.Str("\n"));
            foreach (var name in new[] { "ReadTimeout", "WriteTimeout" })
                serial.AddDeclaredField(name, Value.Duration(long.MaxValue));
            foreach (var name in new[] { "DataAvailable", "LineStateChanged", "Error", "Closed" })
                serial.DeclareEvent(name);
            RegisterClass(serial, active: true);
        }
        {
            var webSocket = new TelsarenClass("WebSocket");
            webSocket.AddDeclaredField("ValidateCertificate", Value.Bool(true));
            webSocket.AddDeclaredField("Timeout", Value.Duration(300_000_000));
            webSocket.DeclareEvent("Closed");
            RegisterClass(webSocket, active: true);
        }
        foreach (var name in new[] { "JSONItem", "XMLNode", "HTMLDocument", "HTMLElement", "RegEx", "RegExMatch", "RegExGroup" })
            RegisterClass(new TelsarenClass(name), active: true);
        foreach (var name in new[] { "RegExOptions", "Crypto", "QRCode", "Barcode" })
            RegisterClass(new TelsarenClass(name) { IsAbstract = true, IsModule = true }, active: true);
        {
            // The Crypto.Hash algorithm constants, numbered as CryptoMethods reads them.
            var hashAlgorithm = new TelsarenClass("HashAlgorithm") { IsAbstract = true, IsEnum = true };
            foreach (var (name, value) in new[] { ("MD5", 0), ("SHA1", 1), ("SHA256", 2), ("SHA512", 3) })
                hashAlgorithm.AddDeclaredField(name, Value.Int(value));
            RegisterClass(hashAlgorithm, active: true);
        }
        var fileItem = new TelsarenClass("FileSystemItem");
        fileItem.AddDeclaredField("$path", Value.Str(""));
        RegisterClass(fileItem, active: true);
        var timer = new TelsarenClass("Timer");
        timer.AddDeclaredField("Interval", Value.Duration(10_000_000)); timer.DeclareEvent("Tick");
        RegisterClass(timer, active: true);
        {
            // NetworkError values are the array positions: ConnectionFailed is 0, Timeout is 1,
            // and so on up to ResponseRejected at 9, so reordering the names changes their values.
            var networkError = new TelsarenClass("NetworkError") { IsAbstract = true, IsEnum = true };
            var names = new[]
            {
                "ConnectionFailed", "Timeout", "DNSResolutionFailed", "SSLError", "RequestAborted",
                "InvalidURL", "TooManyRedirects", "RequestInProgress", "ResponseTooLarge", "ResponseRejected"
            };
            for (var index = 0; index < names.Length; index++)
                networkError.AddDeclaredField(names[index], Value.Int(index));
            RegisterClass(networkError, active: true);
        }
        {
            var connection = new TelsarenClass("URLConnection");
            connection.AddDeclaredField("AllowCertificateValidation", Value.Bool(true));
            connection.AddDeclaredField("FollowRedirects", Value.Bool(true));
            connection.AddDeclaredField("MaxRedirects", Value.Int(10));
            connection.AddDeclaredField("MaximumDownloadBytes", Value.Int(0));
            connection.AddDeclaredField("$responseFilter", Value.NothingValue);
            connection.AddDeclaredField("Timeout", Value.Duration(300_000_000));
            foreach (var name in new[] { "ContentReceived", "HeadersReceived", "ReceivingProgressed", "SendingProgressed", "Error" })
                connection.DeclareEvent(name);
            RegisterClass(connection, active: true);
        }
        foreach (var name in new[] { "HTTPResponse", "HTTPResponseHeaders", "MultipartFormData" })
            RegisterClass(new TelsarenClass(name), active: true);
        // The file and database library classes are registered between the network classes and the
        // core value-type classes.
        RegisterFileLibraryClasses();
        RegisterDatabaseLibraryClasses();
        {
            var comparable = new TelsarenClass("Comparable") { IsAbstract = true, IsInterface = true };
            comparable.AbstractMethods.Add("CompareTo/Object"); RegisterClass(comparable, active: true);
            // Number derives from Object, which has to be registered before this point for
            // RequireClass to succeed.
            var number = new TelsarenClass("Number", RequireClass("Object")) { IsAbstract = true };
            RegisterClass(number, true);
            foreach (var name in new[]
            {
                "Integer", "Integer32", "UInteger32", "Double", "String", "Boolean",
                "Currency", "Decimal", "Duration", "DateTime", "Colour", "Dictionary",
                "Task", "Ref", "TypeInfo", "MethodInfo", "ParameterInfo", "PropertyInfo", "FieldInfo"
            })
            {
                // Every name except Task and Ref becomes abstract. Currency, Decimal and Duration
                // are value-type sentinels that also implement Comparable. Integer32 and
                // UInteger32 derive from Number and implement Comparable, while Integer, for
                // example, gets neither.
                var value = new TelsarenClass(name)
                {
                    IsAbstract = name is not "Task" and not "Ref",
                    IsValueTypeSentinel = name is "Currency" or "Decimal" or "Duration",
                };
                if (value.IsValueTypeSentinel) value.Interfaces.Add(comparable);
                if (name is "Integer32" or "UInteger32")
                { value.LinkSuperclass(number); value.Interfaces.Add(comparable); }
                RegisterClass(value, active: true);
            }
        }
    }
    /// <summary>
    /// Registers the LLM module, abstract result and data classes, concrete message, conversation
    /// and options classes, an exception class and enums loaded from BuiltInEnumRegistry.
    /// </summary>
    private void RegisterLlmLibraryClasses()
    {
        RegisterClass(new TelsarenClass("LLM") { IsAbstract = true, IsModule = true }, active: true);
        foreach (var name in new[]
        {
            "LLMClient", "LLMContentPart", "LLMResponse", "LLMStreamEvent", "LLMToolCall",
            "LLMToolResult", "LLMUsage", "LLMCapabilities", "LLMCapability", "LLMTool"
        }) RegisterClass(new TelsarenClass(name) { IsAbstract = true }, active: true);
        RegisterClass(new TelsarenClass("LLMMessage"), active: true);
        RegisterClass(new TelsarenClass("LLMToolDefinition"), active: true);
        var conversation = new TelsarenClass("LLMConversation");
        conversation.DeclareEvent("Streamed");
        // The $client and $tools fields start as the default value.
        conversation.AddDeclaredField("$client", default);
        conversation.AddDeclaredField("$tools", default);
        RegisterClass(conversation, active: true);
        var options = new TelsarenClass("LLMRequestOptions");
        options.AddDeclaredField("MaximumOutputTokens", Value.Int(8192));
        options.AddDeclaredField("MaximumToolRounds", Value.Int(8));
        foreach (var name in new[] { "ReasoningMode", "ReasoningEffort", "ToolChoice" })
            options.AddDeclaredField(name, Value.Int(0));
        options.AddDeclaredField("ExposeReasoningSummary", Value.Bool(false));
        options.AddDeclaredField("ProviderOptions", default);
        RegisterClass(options, active: true);
        var exception = new TelsarenClass("LLMException");
        // RuntimeException has to be registered already, because RequireClass is used to inherit
        // from it here.
        exception.InheritFrom(RequireClass("RuntimeException"));
        foreach (var name in new[] { "Kind", "StatusCode" }) exception.AddDeclaredField(name, Value.Int(0));
        foreach (var name in new[] { "Provider", "ProviderCode", "RequestID" })
            exception.AddDeclaredField(name, Value.Str(""));
        exception.AddDeclaredField("RetryAfter", Value.DurationDefault);
        RegisterClass(exception, active: true);
        foreach (var name in new[]
        {
            "LLMMessageRole", "LLMContentKind", "LLMSupport", "LLMFinishReason",
            "LLMReasoningMode", "LLMReasoningEffort", "LLMToolChoice", "LLMErrorKind", "LLMStreamEventKind"
        })
        {
            // As with the serial enums, a name missing from BuiltInEnumRegistry stops registration
            // with InvalidOperationException.
            var value = new TelsarenClass(name) { IsAbstract = true, IsEnum = true };
            if (!BuiltInEnumRegistry.TryGetMembers(name, out var members))
                throw new InvalidOperationException($"Missing native enum {name}.");
            foreach (var member in members) value.AddDeclaredField(member.Name, Value.Int(member.Value));
            RegisterClass(value, active: true);
        }
    }
}
