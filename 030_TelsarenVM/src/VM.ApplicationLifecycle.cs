/*
 * Runs compiled scripts on the VM, drives the App lifecycle for each application kind, and answers
 * debugger queries about frames, locals, globals and classes. Interpret lexes, parses, type-checks
 * and compiles source, then hands the closure to Execute, which runs the top-level body and then
 * RunApplicationEntryPoint. The entry point creates the App instance, retains it in the VM's
 * shared state and selects a lifecycle. The Desktop path loops on WaitForDesktopExit. The Web path
 * pumps host events, async work and a locked queue of page activations until a shutdown flag is
 * set. Retain and release calls are paired through flags such as _applicationInstanceRetained and
 * _activeWebPageRetained, so a second release does nothing.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Lifecycle, execution and debug inspection for the virtual machine.
/// </summary>
public partial class VM : IDebugInspection, IDebugExecution
{
    // ── IDebugInspection ─────────────────────────────────────────────────

    /// <summary>
    /// Returns the current call stack as a list of frames, from top (most recent) to bottom.
    /// </summary>
    public IReadOnlyList<DebugFrame> GetCallStack()
    {
        // Frames live in _frames[0.._fp-1]. Walking down from _fp - 1 puts the most recent call
        // first in the list.
        var frames = new List<DebugFrame>(_fp);
        for (var i = _fp - 1; i >= 0; i--)
        {
            ref var frame = ref _frames[i];
            var function = frame.Closure.Function;
            var displayName = GetFunctionDisplayName(function);
            // IP points at the next instruction, so the instruction being executed is IP - 1; a
            // frame that has not started yet (IP 0) maps to instruction 0. A frame the debugger is
            // paused in shows the IP it recorded.
            var instrIndex = i == _debugLocalsFrameIndex && _debugLocalsIp >= 0 ? _debugLocalsIp
                : frame.IP > 0 ? frame.IP - 1 : 0;
            // An instruction index past the end of the source map yields SourceLocation.None. For
            // example, a frame with IP 5 looks up SourceMap[4].
            var sourceLoc = instrIndex < function.Chunk.SourceMap.Count
                ? function.Chunk.SourceMap[instrIndex]
                : SourceLocation.None;
            frames.Add(new DebugFrame(displayName, sourceLoc, i));
        }
        return frames;
    }

    private static string GetFunctionDisplayName(TelsarenFunction function)
    {
        var name = string.IsNullOrEmpty(function.DisplayName) ? function.Name : function.DisplayName;
        if (string.IsNullOrEmpty(name))
            name = "<script>";
        return RuntimeError.SanitiseInternalNames(name);
    }

    public IReadOnlyList<DebugLocal> GetLocals(int frameIndex)
    {
        // An index outside the live frames gives an empty list rather than an exception.
        if (frameIndex < 0 || frameIndex >= _fp)
            return [];

        ref var frame = ref _frames[frameIndex];
        var chunk = frame.Closure.Function.Chunk;
        // When the debugger is paused in this frame, its recorded IP decides which scopes count as
        // live; otherwise the frame's own IP is used.
        var currentIp = frameIndex == _debugLocalsFrameIndex && _debugLocalsIp >= 0 ? _debugLocalsIp : frame.IP;
        var bp = frame.BP;

        var locals = new List<DebugLocal>();
        foreach (var info in chunk.LocalSymbols)
        {
            // Only include locals whose scope covers the current IP
            if (currentIp < info.ScopeStart) continue;
            // ScopeEnd is exclusive, and -1 means the scope has no end. For example, with
            // ScopeStart 3 and ScopeEnd 10, the local shows for IPs 3 through 9 but not at IP 10.
            if (info.ScopeEnd != -1 && currentIp >= info.ScopeEnd) continue;

            // Slots are relative to the frame's base pointer. A slot at or above _sp has not been
            // pushed yet, so it shows as Nothing.
            var stackIndex = bp + info.Slot;
            var value = stackIndex < _sp ? _stack[stackIndex] : Value.NothingValue;
            locals.Add(new DebugLocal(info.Name, value, info.Slot));
        }

        // Also include Self if in a method or init frame
        if (_currentSelf.Type != TelsarenType.Nothing)
            locals.Add(new DebugLocal("Self", _currentSelf, -1));

        return locals;
    }

    public IReadOnlyList<DebugLocal> GetVisibleGlobals()
    {
        var result = new List<DebugLocal>();
        foreach (var entry in _globals)
        {
            // Skip classes, native functions and closures keyed by signature
            if (entry.Value.IsClass || entry.Value.IsNativeFunction || (entry.Value.IsClosure && entry.Key.Contains('/')))
                continue;
            result.Add(new DebugLocal(entry.Key, entry.Value, -1));
        }
        return result;
    }

    public IReadOnlyList<DebugClassInfo> GetClassesAndModules()
    {
        var result = new List<DebugClassInfo>();
        foreach (var entry in _globals)
        {
            if (!entry.Value.IsClass) continue;
            var klass = entry.Value.AsClass;
            // Only script-defined classes are listed.
            if (klass.IsPermanent) continue; // skip built-in runtime classes

            var locals = new List<DebugLocal>();
            foreach (var field in klass.SharedFields)
                locals.Add(new DebugLocal(field.Key, field.Value, -1));
            foreach (var methodKey in klass.SharedMethods.Keys)
            {
                // The prefix test is case-insensitive. Only keys ending in a single '/' right
                // after the name count, which are getters taking no arguments.
                if (!methodKey.StartsWith("$get_", StringComparison.OrdinalIgnoreCase))
                    continue;
                var sep = methodKey.IndexOf('/');
                if (sep < 0 || sep != methodKey.Length - 1)
                    continue;
                // Index 5 is the length of "$get_". For example, "$get_Count/" gives "Count".
                var propertyName = methodKey[5..sep];
                // A getter whose name is also a shared field is already listed. Otherwise it is
                // shown with slot -2 and a Nothing value, because its value is computed rather
                // than stored.
                if (!klass.SharedFields.ContainsKey(propertyName))
                    locals.Add(new DebugLocal(propertyName, Value.NothingValue, -2));
            }
            // Classes with no shared fields and no parameterless getters are left out here.
            // GetAllUserTypes includes them.
            if (locals.Count > 0)
                result.Add(new DebugClassInfo(klass.Name, klass.GetDebugTypeKind(), locals));
        }
        return result;
    }

    /// <summary>Returns the running App instance, or null if none.</summary>
    public TelsarenInstance? GetApplicationInstance() => _applicationInstance;

    /// <summary>
    /// True for the global class named App (any letter case) that is concrete and derives from the
    /// application base class.
    /// </summary>
    private bool IsAppSingletonClass(TelsarenClass klass)
        => string.Equals(klass.Name, "App", StringComparison.OrdinalIgnoreCase) &&
           !klass.IsAbstract && IsApplicationSubclass(klass);

    /// <summary>
    /// Checks, in order, a field slot, a script getter "$get_name/", a native getter anywhere up
    /// the superclass chain, then a method found by base name.
    /// </summary>
    private bool HasAppInstanceGetMember(TelsarenClass klass, string name)
    {
        if (klass.FieldSlots.ContainsKey(name)) return true;
        if (klass.TryGetMethod($"$get_{name}/", out _)) return true;
        if (HasNativeInstancePropertyGetter(klass, name)) return true;
        // The non-short-circuiting '|' evaluates both operands, so either the call's return value
        // or its out flag being set counts as a member.
        if (klass.TryGetMethodByBaseName(name, out _, out var baseNameMatched) | baseNameMatched) return true;
        return false;
    }

    private bool HasAppInstanceSetMember(TelsarenClass klass, string name)
    {
        if (klass.FieldSlots.ContainsKey(name)) return true;
        // A script setter is accepted if its arity range admits one argument. Otherwise a native
        // setter up the chain is required.
        if (klass.TryGetMethodByArityRange($"$set_{name}", 1, out _)) return true;
        return HasNativeInstancePropertySetter(klass, name);
    }

    /// <summary>
    /// With exactMethodName the name must match a method key as is. Otherwise the argument-type
    /// signature is appended, so "Show" with two arguments looks for "Show/" plus that signature.
    /// The lookup then falls back to type-based overloads, arity ranges, a parameterless getter of
    /// the same name and native methods.
    /// </summary>
    private bool HasAppInstanceInvokeMember(TelsarenClass klass, string exactName, string baseName, int argCount, bool exactMethodName)
    {
        if (exactMethodName && klass.TryGetMethod(exactName, out _)) return true;
        if (!exactMethodName)
        {
            var argTypeSig = BuildArgTypeSignature(argCount);
            if (klass.TryGetMethod(exactName + "/" + argTypeSig, out _)) return true;
        }
        if (klass.TryGetMethodByNameAndArgTypes(baseName, GetArgTypeNameFunc(argCount), argCount, out _)) return true;
        if (klass.TryGetMethodByArityRange(baseName, argCount, out _)) return true;
        if (klass.TryGetMethod($"$get_{baseName}/", out _)) return true;
        if (HasNativeInstanceMethod(klass, baseName, argCount)) return true;
        return false;
    }

    private bool HasNativeInstancePropertyGetter(TelsarenClass klass, string name)
    {
        // Native getters are keyed "ClassName.member". Walking Superclass until null lets an
        // inherited native getter satisfy a subclass.
        for (TelsarenClass? candidate = klass; candidate != null; candidate = candidate.Superclass)
            if (_nativePropertyGetters.ContainsKey(candidate.Name + "." + name)) return true;
        return false;
    }

    private bool HasNativeInstancePropertySetter(TelsarenClass klass, string name)
    {
        for (TelsarenClass? candidate = klass; candidate != null; candidate = candidate.Superclass)
            if (_nativePropertySetters.ContainsKey(candidate.Name + "." + name)) return true;
        return false;
    }

    private bool HasNativeInstanceMethod(TelsarenClass klass, string baseName, int argCount)
    {
        // For a class Window, name Show and two arguments, this checks "Window.Show/2" and
        // "Window.Show/-1", then repeats both checks for each superclass.
        for (TelsarenClass? candidate = klass; candidate != null; candidate = candidate.Superclass)
            if (_nativeMethods.ContainsKey($"{candidate.Name}.{baseName}/{argCount}") ||
                _nativeMethods.ContainsKey(candidate.Name + "." + baseName + "/-1")) return true;
        return false;
    }

    private void ReplaceStackReceiverWithAppInstance(int distanceFromTop, Chunk chunk, int errorOffset)
    {
        var app = _applicationInstance;
        if (app == null)
        {
            ThrowRuntimeError(chunk, errorOffset,
                "The App instance is not available yet. Use Self inside App constructors or access App after application startup.");
            return;
        }

        // distanceFromTop 0 is the top slot at _sp - 1, 1 is the slot below it, and so on.
        var stackIndex = _sp - 1 - distanceFromTop;
        var appValue = Value.Obj(app);
        // Retaining the App before releasing the old slot value keeps the App's count from passing
        // through zero when the slot already held it.
        RetainValue(appValue);
        ReleaseValue(_stack[stackIndex]);
        _stack[stackIndex] = appValue;
    }

    /// <summary>Returns the retained Desktop windows currently known to the runtime, or an empty list.</summary>
    public IReadOnlyList<TelsarenInstance> GetOpenWindows()
    {
        if (_retainedOpenWindows.Count == 0) return [];
        // Returns a new collection, so later changes to the retained window set do not show
        // through to the caller.
        return [.. _retainedOpenWindows];
    }

    /// <summary>Returns all non-permanent classes with their shared state.</summary>
    public IReadOnlyList<DebugClassInfo> GetAllUserTypes()
    {
        // Matches GetClassesAndModules, except that every non-permanent class is returned even
        // when it has no entries.
        var result = new List<DebugClassInfo>();
        foreach (var entry in _globals)
        {
            if (!entry.Value.IsClass) continue;
            var klass = entry.Value.AsClass;
            if (klass.IsPermanent) continue;
            var locals = new List<DebugLocal>();
            foreach (var field in klass.SharedFields)
                locals.Add(new DebugLocal(field.Key, field.Value, -1));
            foreach (var methodKey in klass.SharedMethods.Keys)
            {
                if (!methodKey.StartsWith("$get_", StringComparison.OrdinalIgnoreCase))
                    continue;
                var sep = methodKey.IndexOf('/');
                if (sep < 0 || sep != methodKey.Length - 1)
                    continue;
                var propertyName = methodKey[5..sep];
                if (!klass.SharedFields.ContainsKey(propertyName))
                    locals.Add(new DebugLocal(propertyName, Value.NothingValue, -2));
            }
            result.Add(new DebugClassInfo(klass.Name, klass.GetDebugTypeKind(), locals));
        }
        return result;
    }

    /// <summary>
    /// Returns the names of all native properties registered for the given instance's type
    /// (walking up the superclass chain).
    /// </summary>
    public IReadOnlyList<string> GetNativePropertyNames(TelsarenInstance instance)
    {
        var result = new List<string>();
        // The set ignores case and the walk starts at the instance's own class. A name that
        // appears on several levels of the chain is therefore reported once, in the position where
        // it first appears.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var klass = instance.Class; klass != null; klass = klass.Superclass)
        {
            var prefix = klass.Name + ".";
            foreach (var key in _nativePropertyGetters.Keys)
            {
                // Every getter key is scanned once per class in the chain, and keys are matched by
                // a case-insensitive "ClassName." prefix.
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var name = key[prefix.Length..];
                if (seen.Add(name)) result.Add(name);
            }
        }
        return result;
    }

    /// <summary>Invokes the native getter for <paramref name="propertyName"/> on <paramref name="instance"/> and returns the result.</summary>
    public bool TryGetNativePropertyValue(TelsarenInstance instance, string propertyName, out Value value)
    {
        for (var klass = instance.Class; klass != null; klass = klass.Superclass)
        {
            // The nearest class in the chain that has a getter for this name wins, and the walk
            // stops there.
            if (_nativePropertyGetters.TryGetValue(klass.Name + "." + propertyName, out var getter))
            {
                var args = new[] { Value.Obj(instance) };
                try
                {
                    // When DebugPropertyInvoker is set, the getter call is routed through it
                    // instead of running directly on this thread.
                    value = DebugPropertyInvoker != null
                        ? DebugPropertyInvoker(() => getter(this, args))
                        : getter(this, args);
                }
                catch { value = Value.Str("<error>"); }
                return true;
            }
        }
        value = default;
        return false;
    }
    /// <summary>
    /// Each compile stage stops at its first failure. Before returning CompileError it drops queued
    /// initial host events, pending host events and page activations, so nothing queued for this
    /// run carries into a later one.
    /// </summary>
    public InterpretResult Interpret(string source, string file = "<source>")
    {
        var lexer  = new Lexer(source, file, builtInApiCatalog: SourceCompilationCatalog);
        var tokens = lexer.Tokenize();
        if (lexer.HasErrors)
        {
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            return InterpretResult.CompileError;
        }

        var parser     = new Parser(tokens);
        var statements = parser.Parse();
        if (parser.HasErrors)
        {
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            return InterpretResult.CompileError;
        }

        // The setup hook runs after parsing and before type checking, so whatever it prepares is
        // in place before the checker and emitter use SourceCompilationCatalog.
        SourceCompilationSetup?.Invoke();

        var checker         = new TypeChecker(SourceCompilationCatalog);
        var typeChecked     = checker.Check(statements);
        if (typeChecked.HasErrors)
        {
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            return InterpretResult.CompileError;
        }

        var compiler   = new BytecodeEmitter(typeChecked, CompilationInstrumentation.None, SourceCompilationCatalog);
        var function   = compiler.Compile(statements);
        if (compiler.HasErrors)
        {
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            return InterpretResult.CompileError;
        }

        var closure    = new TelsarenClosure(function);
        return Execute(closure);
    }

    /// <summary>
    /// Executes a compiled closure on this VM.
    /// </summary>
    public InterpretResult Execute(TelsarenClosure closure,
                                   VMExecutionEntryPoint entryPoint = VMExecutionEntryPoint.Application)
    {
        // Reset clears state from any earlier run. The current thread is recorded as owner until
        // the finally block sets it back to 0.
        Reset();
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _lastError = null;
        _lastErrorCallStack = [];

        // The function tree is frozen and the closure cached before it is pushed. Slot 0 holds the
        // closure and frame 0 starts at IP 0 with base 0, which is why _fp becomes 1.
        closure.Function.FreezeRecursive();
        closure.EnsureCached();
        _arc.Track(closure);
        Push(Value.Closure(closure));
        _frames[0] = new CallFrame(closure, 0, 0, null);
        _fp = 1;

        try
        {
            var bodyResult = Run();
            // If the top-level body fails, the App lifecycle is skipped, but queued destructions
            // and cycles are still collected first.
            if (bodyResult != InterpretResult.Ok)
            {
                if (_arc.HasPendingDestructions) _arc.DrainDestructionQueue();
                _arc.CollectCyclesAndDrain();
                return bodyResult;
            }

            // Only the Application entry point looks for an App class. Other entry points run the
            // body alone.
            if (entryPoint == VMExecutionEntryPoint.Application)
                bodyResult = RunApplicationEntryPoint();

            if (_arc.HasPendingDestructions) _arc.DrainDestructionQueue();
            _arc.CollectCyclesAndDrain();
            return bodyResult;
        }
        catch (QuitException qex)
        {
            ExitCode = qex.ExitCode;
            if (_arc.HasPendingDestructions) _arc.DrainDestructionQueue();
            _arc.CollectCyclesAndDrain();
            return InterpretResult.Ok;
        }
        catch (RuntimeError re)
        {
            ReportRuntimeError(re);
            return InterpretResult.RuntimeError;
        }
        catch (InvalidCastException icx)
        {
            // A cast failure inside the VM is turned into a runtime error and reported the same
            // way as script errors.
            var re = CreateInternalTypeMismatchError(icx);
            ReportRuntimeError(re);
            return InterpretResult.RuntimeError;
        }
        finally
        {
            // The cleanup runs on every path. The App retain is released before
            // _applicationInstance is cleared, because the release needs the reference.
            // ExecutionEnded is last, and any exception it throws is swallowed so it cannot
            // replace the run's result.
            ReleaseApplicationInstanceRetain();
            _applicationInstance = null;
            ReleaseActiveWebPage();
            ClearInitialHostEvents();
            ClearPendingHostEvents();
            ClearPendingWebPageActivations();
            _ownerThreadId = 0;
            CompletePendingSynchronousCallbackWaits();
            try { ExecutionEnded?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Looks up the global App class (the app entry point), instantiates it,
    /// and dispatches the correct lifecycle based on its application type.
    ///
    /// Desktop: fires Opening, blocks until quit.
    /// Web:     runs the web application lifecycle.
    /// Console: fires Run, waits for pending async work.
    /// No App subclass: returns Ok after pending async work completes.
    /// </summary>
    private InterpretResult RunApplicationEntryPoint()
    {
        // Scheduler work queued by the top-level body is drained before the App class is looked
        // up.
        DrainSchedulerWork();

        // Find the user's App subclass in the globals.
        TelsarenClass? userApp = null;
        // The class must be stored under the global name "App", be concrete and derive from the
        // application base class. Otherwise the run waits only for pending async work.
        if (_globals.TryGetValue("App", out var appVal) && appVal.Type == TelsarenType.Class)
        {
            var cls = appVal.AsClass;
            if (!cls.IsAbstract && IsApplicationSubclass(cls))
                userApp = cls;
        }

        if (userApp == null) { WaitForPendingAsyncOps(); return InterpretResult.Ok; }

        var isDesktop = IsDesktopApplicationSubclass(userApp);
        var isWeb = IsWebApplicationSubclass(userApp);

        // The App class is called with no arguments to build the instance. If the call does not
        // yield an object, no lifecycle event fires in any branch.
        var instVal = CallFromNative(Value.Class(userApp), []);
        var argsVal = CreateCommandLineArgsArray();
        // The arguments array is retained for the whole lifecycle and released by the inner
        // finally, even when a handler throws.
        RetainValue(argsVal);

        try
        {
            try
            {
                // Desktop is checked before Web, so a class that matches both runs the Desktop
                // lifecycle.
                if (isDesktop)
                {
                    if (instVal.Type == TelsarenType.Object)
                    {
                        var instance = instVal.AsObject;
                        SetApplicationInstance(instance);
                        RunDesktopApplicationLifecycle(instance, argsVal);
                    }
                }
                else if (isWeb)
                {
                    if (instVal.Type == TelsarenType.Object)
                    {
                        var instance = instVal.AsObject;
                        SetApplicationInstance(instance);
                        RunWebApplicationLifecycle(instance, argsVal);
                    }
                }
                else
                {
                    if (instVal.Type == TelsarenType.Object)
                    {
                        var instance = instVal.AsObject;
                        SetApplicationInstance(instance);
                        // For console apps, Run receives the arguments array and
                        // captureIntegerResult is set on its result.
                        FireApplicationEventHandlers(instance, "Run", [argsVal], captureIntegerResult: true, routeUnhandledExceptions: true);
                    }
                }
            }
            finally
            {
                ReleaseValue(argsVal);
            }

            // Only console apps wait for async work here. The Desktop and Web lifecycles run their
            // own wait loops.
            if (!isDesktop && !isWeb)
                WaitForPendingAsyncOps();

            return InterpretResult.Ok;
        }
        finally
        {
            // Execute's finally calls this release again. The retained flag makes that second call
            // do nothing.
            ReleaseApplicationInstanceRetain();
        }
    }

    // ── Desktop lifecycle ─────────────────────────────────────────────────

    private void RunDesktopApplicationLifecycle(TelsarenInstance instance, Value argsVal)
    {
        var firstOpening = true;
        try
        {
            // The loop repeats only when a Quit arrives and the host accepts a shutdown attempt.
            // firstOpening is already false by then, so Opening never fires twice and the loop
            // goes straight back to waiting.
            for (;;)
            {
                try
                {
                    if (firstOpening)
                    {
                        firstOpening = false;
                        // While Opening runs, host events are held back. Once the flag is cleared,
                        // queued events are processed only if Opening finished without throwing.
                        _deferPendingHostEventsUntilDesktopStartupCompletes = true;
                        var openingCompleted = false;
                        try
                        {
                            FireApplicationEventHandlers(instance, "Opening", [argsVal], captureIntegerResult: false, routeUnhandledExceptions: true);
                            openingCompleted = true;
                            // Initial host events go to the App after Opening succeeds and before
                            // any later pending events.
                            DispatchInitialHostEvents(instance);
                        }
                        finally
                        {
                            _deferPendingHostEventsUntilDesktopStartupCompletes = false;
                            if (openingCompleted && HasPendingHostEvents)
                                ProcessPendingHostEvents();
                        }
                    }

                    WaitForDesktopExit();
                    break;   // normal exit
                }
                catch (QuitException qex)
                {
                    ExitCode = qex.ExitCode;
                    // If the host callback returns true, shutdown has begun and the loop waits for
                    // exit again. Any other result ends the loop at once.
                    if (TryBeginDesktopApplicationShutdown?.Invoke() == true)
                        continue;
                    break;
                }
            }

            // A hard stop skips Closing. A normal exit or a Quit runs it.
            if (!_stopRequested)
                FireDesktopApplicationClosing(instance);
        }
        finally
        {
            // Let the host app windows disconnect from the current VM before the VM drops its
            // retained references. That lets script Closed methods finish on the normal path.
            try { DesktopApplicationLifecycleEnding?.Invoke(); } catch { }
            // The existing comment explains why the host callback must come first. After it, all
            // retained windows and Desktop resources are released, even when an exception is
            // leaving the method.
            ReleaseAllRetainedOpenWindows();
            ReleaseAllRetainedDesktopResources();
        }
    }

    private void FireDesktopApplicationClosing(TelsarenInstance instance)
    {
        // The flag makes Closing fire at most once per run.
        if (_desktopApplicationClosingFired) return;
        _desktopApplicationClosingFired = true;
        try
        {
            FireApplicationEventHandlers(instance, "Closing", [], captureIntegerResult: false, routeUnhandledExceptions: true);
        }
        catch (QuitException qex)
        {
            // A Quit raised inside Closing only updates the exit code, because the application is
            // already closing.
            ExitCode = qex.ExitCode;
        }
    }

    // ── Web lifecycle ─────────────────────────────────────────────────────

    private void RunWebApplicationLifecycle(TelsarenInstance instance, Value argsVal)
    {
        // While this flag is set, ShowWebPage accepts pages. It is cleared in the finally block.
        _webLifecycleRunning = true;
        try
        {
            try
            {
                // The App's Opening handlers are fired for the "WebApplication" event type.
                // Activations queued before or during Opening are processed before the wait loop
                // starts.
                FireInstanceEventHandlers(instance, "WebApplication", "Opening", [argsVal],
                    captureIntegerResult: false, routeUnhandledExceptions: true);
                ProcessPendingWebPageActivations();
                WaitForWebExit();
            }
            catch (QuitException qex)
            {
                ExitCode = qex.ExitCode;
            }

            if (!_stopRequested)
            {
                // Setting the shutdown flag first makes TryDequeueWebPageActivation drop any
                // queued pages. The active page then closes before the App's own Closing handlers
                // run.
                _webShutdownRequested = true;
                FireActiveWebPageClosing();
                try
                {
                    FireInstanceEventHandlers(instance, "WebApplication", "Closing", [],
                        captureIntegerResult: false, routeUnhandledExceptions: true);
                }
                catch (QuitException qex)
                {
                    ExitCode = qex.ExitCode;
                }
            }
        }
        finally
        {
            ReleaseActiveWebPage();
            ClearDeferredWebPageNavigation();
            _webLifecycleRunning = false;
            // Cycles are collected after the page is released, so objects reachable only from the
            // page can be freed before the host is told the lifecycle has ended.
            _arc.CollectCyclesAndDrain();
            try { WebApplicationLifecycleEnding?.Invoke(); } catch { }
        }
    }

    /// <summary>Blocks until shutdown is requested, continuing to drain async work and web-page activations.</summary>
    private void WaitForWebExit()
    {
        // The loop runs only while there is something to serve: an active page, a queued
        // activation, pending host events or outstanding async operations. With none of these
        // after Opening, the Web app ends at once.
        while ((_activeWebPage != null || HasQueuedWebPageActivation() || HasPendingHostEvents || _pendingAsyncOps > 0) &&
               !_stopRequested && !_gracefulShutdownRequested && !_webShutdownRequested)
        {
            if (CheckDebuggerIdle()) break;
            // The wait lasts at most 100 ms. Enqueue and shutdown calls release the signal so the
            // loop wakes early, and the stop flags are checked again right after waking.
            _asyncWakeSignal.Wait(100);
            if (_stopRequested || _gracefulShutdownRequested || _webShutdownRequested) break;
            if (CheckDebuggerIdle()) break;
            if (HasPendingCallbacks) ProcessPendingCallbacks();
            if (HasPendingHostEvents) ProcessPendingHostEvents();
            ProcessPendingWebPageActivations();
            if (HasReadyFibres) ProcessReadyFibres();
            if (_arc.HasPendingDestructions) _arc.DrainDestructionQueue();
            // Frames left on the stack after the other work are run to completion before the next
            // wait.
            if (_fp > 0) Run();
        }
        // A final pass runs after the loop ends. Queued page activations are discarded at this
        // point if web shutdown was requested.
        if (HasPendingCallbacks) ProcessPendingCallbacks();
        if (HasReadyFibres) ProcessReadyFibres();
        ProcessPendingWebPageActivations();
        if (_fp > 0) Run();
    }

    /// <summary>Signals the Web event loop to exit and wakes it immediately.</summary>
    public void RequestWebApplicationShutdown()
    {
        // The flag is set before the signal is released, so the woken loop sees it and exits.
        _webShutdownRequested = true;
        _asyncWakeSignal.Release();
        NotifyHostedWebWorkAvailable();
    }

    public void EnqueueWebPageActivation(string pageClassName)
    {
        ArgumentNullException.ThrowIfNull(pageClassName);
        lock (_webPageActivationLock)
        {
            // The class name is trimmed. A non-initial request is always honoured when dequeued,
            // unless shutdown has been requested.
            _webPageActivationQueue.Enqueue(new PendingWebPageActivation(pageClassName.Trim(), false));
        }
        _asyncWakeSignal.Release();
        NotifyHostedWebWorkAvailable();
    }

    /// <summary>
    /// An initial request is skipped when dequeued if the script has already shown a page itself
    /// through ShowWebPage.
    /// </summary>
    public void QueueInitialWebPageActivation(string pageClassName)
    {
        ArgumentNullException.ThrowIfNull(pageClassName);
        lock (_webPageActivationLock)
            _webPageActivationQueue.Enqueue(new PendingWebPageActivation(pageClassName.Trim(), true));
        _asyncWakeSignal.Release();
        NotifyHostedWebWorkAvailable();
    }

    public void ShowWebPage(TelsarenInstance page)
        => ShowWebPage(page, false);

    private void ShowWebPage(TelsarenInstance page, bool queuedActivation)
    {
        if (page == null)
            throw new RuntimeError("Cannot show a page that is Nothing.", SourceLocation.None, ErrorCategory.NothingReference);
        if (!IsWebPageInstance(page))
            throw new RuntimeError("Only WebPage instances can be shown in a Web application, not '" + page.Class.Name + "'.",
                                   SourceLocation.None, ErrorCategory.InvalidArgument);
        if (!_webLifecycleRunning)
            throw new RuntimeError("Cannot show a page because no Web application is running.",
                                   SourceLocation.None, ErrorCategory.InvalidArgument);
        // During shutdown, a queued activation is silently dropped, while a direct call from
        // script is an error.
        if (_stopRequested || _gracefulShutdownRequested || _webShutdownRequested)
        {
            if (queuedActivation)
                return;
            throw new RuntimeError("Cannot show a page because the Web application is shutting down.",
                                   SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        if (ReferenceEquals(_activeWebPage, page))
            throw new RuntimeError("WebPage '" + GetInstanceDisplayName(page) + "' is already the active page.",
                                   SourceLocation.None, ErrorCategory.InvalidArgument);
        // While another transition is running, a call made from the Opening scope that is
        // currently executing is deferred until that Opening finishes. Calls from anywhere else
        // fail.
        if (_webPageTransitionInProgress || _pendingOpeningWebPage.IsObject)
        {
            var scope = _executingWebPageOpening;
            if (scope != null && scope.Active && ReferenceEquals(scope, _webPageOpeningScope))
            {
                DeferWebPageNavigation(page);
                return;
            }
            throw new RuntimeError("Cannot show a page while another page transition is in progress.",
                                   SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        // Only a direct call marks the page as chosen by the script, which makes later initial
        // activations be skipped.
        if (!queuedActivation)
            _webApplicationSelectedPage = true;
        BeginWebPageNavigation(page);
        // Hosted execution hands the transition to the host. Otherwise the page is activated
        // inline on this thread.
        if (IsHostedWebExecution)
            BeginHostedWebPageTransition(page, false);
        else
            ActivateWebPageInternal(page);
    }

    private void ActivateWebPageInternal(TelsarenInstance page)
    {
        _webPageTransitionInProgress = true;
        var next = Value.Obj(page);
        // The target page is retained for the whole loop and released in the finally block,
        // whether the loop completes or throws.
        RetainValue(next);
        try
        {
            // Each pass closes the current page and opens next. If Opening asks for another page,
            // that page becomes next and the loop repeats.
            while (true)
            {
                if (WebNavigationEnding) break;
                var unloaded = FireActiveWebPageClosing();
                // If the old page's Closing did not complete while a redirect is counted, the
                // whole Web application is asked to shut down.
                if (!unloaded && _webPageRedirectCount > 0 && !WebNavigationEnding)
                    RequestWebApplicationShutdown();
                if (WebNavigationEnding) break;
                SetActiveWebPage(next.AsObject);
                try { WebPageActivating?.Invoke(next.AsObject); } catch { }
                FireWebControlOpenings(next.AsObject);
                var opening = BeginWebPageOpening();
                var openingCompleted = false;
                try
                {
                    openingCompleted = FireWebPageEventHandlers(next.AsObject, "Opening", opening);
                }
                finally
                {
                    // The opening scope is always completed, with its success flag, even when a
                    // handler throws.
                    CompleteWebPageOpening(opening, openingCompleted);
                }

                if (WebNavigationEnding) break;
                // No page was requested during Opening, so the transition ends here and the host
                // is told the page is active.
                if (!_pendingOpeningWebPage.IsObject)
                {
                    _webPageTransitionInProgress = false;
                    try { WebPageActivated?.Invoke(next.AsObject); } catch { }
                    break;
                }

                // The page that redirected away is released, and the page requested during Opening
                // becomes the new target.
                ReleaseValue(next);
                next = _pendingOpeningWebPage;
                _pendingOpeningWebPage = default;
            }
        }
        finally
        {
            _webPageTransitionInProgress = false;
            ClearDeferredWebPageNavigation();
            ReleaseValue(next);
        }
    }

    private void FireWebControlOpenings(TelsarenInstance page)
    {
        var dispatcher = WebControlOpeningsDispatcher;
        if (dispatcher == null) return;
        var completed = false;
        RuntimeError? failure = null;
        try
        {
            // The dispatcher must call the callback before it returns. Only the first call is
            // recorded, and the error it passes becomes failure.
            dispatcher(page, error =>
            {
                if (completed) return;
                completed = true;
                failure = error;
            });
        }
        catch
        {
            // An exception from the dispatcher itself is swallowed, and page activation continues
            // without control Opening events.
            return;
        }
        if (!completed)
            throw new RuntimeError("The Web control Opening dispatcher did not complete synchronously.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        if (failure != null) throw failure;
    }

    private void ActivateWebPageByClassName(string pageClassName)
    {
        if (!TryGetGlobal(pageClassName, out var classVal) || !classVal.IsClass)
        {
            throw new RuntimeError("Web page class '" + pageClassName + "' was not found.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        var pageClass = classVal.AsClass;
        if (!IsWebPageClass(pageClass))
        {
            throw new RuntimeError("Class '" + pageClassName + "' does not inherit WebPage, so it cannot be shown.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        // The page class is created with no constructor arguments and then shown as a queued
        // activation.
        var page = CreateInstanceFromNative(pageClass, []);
        if (!page.IsObject)
        {
            throw new RuntimeError("Web page class '" + pageClassName + "' could not be instantiated.",
                SourceLocation.None, ErrorCategory.InvalidArgument);
        }
        ShowWebPage(page.AsObject, true);
    }

    private void ProcessPendingWebPageActivations()
    {
        // Activations are dequeued one at a time, so the lock is not held while page code runs.
        while (TryDequeueWebPageActivation(out var pageClassName))
        {
            try
            {
                ActivateWebPageByClassName(pageClassName);
            }
            catch (RuntimeError re)
            {
                var app = _applicationInstance;
                // If the App's unhandled-exception handlers take the error, it is cleared and the
                // next queued page is tried. Otherwise the error propagates out of the lifecycle.
                if (app != null && TryFireUnhandledException(app, re))
                {
                    _lastError = null;
                    _lastErrorCallStack = [];
                    continue;
                }
                throw;
            }
        }
    }

    private bool TryDequeueWebPageActivation(out string pageClassName)
    {
        lock (_webPageActivationLock)
        {
            // After shutdown is requested, the rest of the queue is cleared in the same locked
            // step.
            if (_webShutdownRequested)
            {
                _webPageActivationQueue.Clear();
                // The empty name only satisfies the out parameter. Callers use the return value.
                pageClassName = "";
                return false;
            }
            while (_webPageActivationQueue.Count > 0)
            {
                var request = _webPageActivationQueue.Dequeue();
                // Initial requests are skipped once the script has chosen a page, and the loop
                // moves on to the next request.
                if (request.Initial && _webApplicationSelectedPage)
                    continue;
                pageClassName = request.ClassName;
                return true;
            }
        }
        pageClassName = "";
        return false;
    }

    private bool HasQueuedWebPageActivation()
    {
        lock (_webPageActivationLock)
            return _webPageActivationQueue.Count > 0;
    }

    private void ClearPendingWebPageActivations()
    {
        ClearDeferredWebPageNavigation();
        lock (_webPageActivationLock)
            _webPageActivationQueue.Clear();
    }

    private bool FireActiveWebPageClosing()
    {
        // With no active page there is nothing to close, and true is returned as a successful
        // unload.
        if (_activeWebPage == null) return true;
        var closing = _activeWebPage;
        NotifyWebPageDeactivating(closing);
        // The page is released and cleared before its Closing handlers run, so no page is active
        // while Closing executes. The local variable still holds the instance for the call.
        ReleaseActiveWebPage();
        return FireWebPageEventHandlers(closing, "Closing");
    }

    private void SetActiveWebPage(TelsarenInstance page)
    {
        // Releasing the previous page first keeps exactly one retain on the active page.
        ReleaseActiveWebPage();
        _activeWebPage = page;
        _activeWebPageRetained = true;
        RetainValue(Value.Obj(page));
    }

    private void ReleaseActiveWebPage()
    {
        // The flag prevents a second release when this method is called from several cleanup
        // paths.
        if (!_activeWebPageRetained || _activeWebPage == null) return;
        _activeWebPageRetained = false;
        ReleaseValue(Value.Obj(_activeWebPage));
        _activeWebPage = null;
    }

    private bool FireWebPageEventHandlers(TelsarenInstance page, string eventName,
        WebPageOpeningScope? openingScope = null)
    {
        try
        {
            var completed = FireInstanceEventHandlers(page, "WebPage", eventName, [], captureIntegerResult: false,
                routeUnhandledExceptions: true, openingScope: openingScope);
            // A handler run that does not complete shuts down the whole Web application unless a
            // stop is already under way.
            if (!completed && !_stopRequested)
                RequestWebApplicationShutdown();
            return completed;
        }
        catch (RuntimeError re)
        {
            var app = _applicationInstance;
            // An error handled by the App is cleared and counted as an incomplete run. An
            // unhandled error is rethrown.
            if (app != null && TryFireUnhandledException(app, re))
            {
                _lastError = null;
                _lastErrorCallStack = [];
                return false;
            }
            throw;
        }
    }

    private static string GetInstanceDisplayName(TelsarenInstance instance)
    {
        // A string field named Name is preferred for error messages. The class name is the
        // fallback.
        if (instance.TryGetField("Name", out var nameVal) && nameVal.IsString)
            return nameVal.AsString;
        return instance.Class.Name;
    }

    // ── Native-object lifetime retains ───────────────────────────────────

    private void SetApplicationInstance(TelsarenInstance instance)
    {
        // Any earlier App retain is released first, so only one retain is ever held for the App.
        ReleaseApplicationInstanceRetain();
        _applicationInstance = instance;
        RetainValue(Value.Obj(instance));
        _applicationInstanceRetained = true;
    }

    private void ReleaseApplicationInstanceRetain()
    {
        // Only the retain is dropped. _applicationInstance is cleared separately by Execute.
        if (!_applicationInstanceRetained || _applicationInstance == null) return;
        _applicationInstanceRetained = false;
        ReleaseValue(Value.Obj(_applicationInstance));
    }

    private Value CreateCommandLineArgsArray()
    {
        var arr = new TelsarenArray();
        // The array is tracked by ARC, and the caller retains it for as long as the lifecycle uses
        // it.
        _arc.Track(arr);
        foreach (var s in CommandLineArgs) arr.Add(Value.Str(s));
        return Value.Array(arr);
    }

    // ── Initial host events ───────────────────────────────────────────────

    private void DispatchInitialHostEvents(TelsarenInstance instance)
    {
        // Events are dequeued one by one and the lock is not held during dispatch, so handlers may
        // queue further initial events, which this loop then dispatches too.
        while (TryDequeueInitialHostEvent(out var hostEvent))
            DispatchApplicationHostEvent(instance, hostEvent);
    }

    private bool TryDequeueInitialHostEvent(out PendingApplicationHostEvent? hostEvent)
    {
        lock (_initialHostEventsLock)
        {
            if (_initialHostEvents.Count > 0)
            {
                hostEvent = _initialHostEvents.Dequeue();
                return true;
            }
        }
        hostEvent = null;
        return false;
    }

    private void DispatchApplicationHostEvent(TelsarenInstance instance, PendingApplicationHostEvent hostEvent)
    {
        var args = BuildApplicationHostEventArgs(hostEvent);
        // The event arguments are retained while the handlers run and released in the finally
        // block, even if a handler throws.
        foreach (var a in args) RetainValue(a);
        try
        {
            FireApplicationEventHandlers(instance, hostEvent.Name, args, captureIntegerResult: false, routeUnhandledExceptions: true);
        }
        finally
        {
            foreach (var a in args) ReleaseValue(a);
        }
        // After an AppearanceChanged event, the window dispatcher runs once the App handlers have
        // returned.
        if (hostEvent.Name.Equals("AppearanceChanged", StringComparison.OrdinalIgnoreCase))
            WindowAppearanceChangedDispatcher?.Invoke();
    }
}
