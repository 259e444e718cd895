/*
 * Backs the script CancellationTokenSource and CancellationToken classes with .NET
 * CancellationTokenSource objects, held in two weak tables keyed by script instance. Each source
 * instance owns its entry in CtsTable. Each token instance maps, in TokenSourceTable, to the .NET
 * source it reads. For tokens from the Token property, that is the same object stored in CtsTable,
 * so Cancel on the source shows through all of its tokens. GetDotNetToken and CreateInstance
 * convert between script tokens and .NET tokens and are handed to the execution adapter.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static partial class CancellationTokenMethods
{
    /// <summary>
    /// Maps a script CancellationTokenSource instance to the .NET source it controls.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, CancellationTokenSource> CtsTable = new();
    /// <summary>
    /// Maps a script CancellationToken instance to the .NET source whose state it reports. One
    /// source may back many token instances.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, CancellationTokenSource> TokenSourceTable = new();

    /// <summary>
    /// Gives the adapter the two converters below; the factory is bound to this VM.
    /// </summary>
    public static void Register(VM.VM vm)
    {
        ((VmExecutionAdapter)vm.NativeExecution).ConfigureCancellationProvider(GetDotNetToken);
        ((VmExecutionAdapter)vm.NativeExecution).ConfigureCancellationFactory(token => CreateInstance(vm, token));

        vm.RegisterNativeMethod("CancellationTokenSource", "Constructor", 0,
            (vm, args) =>
            {
                // The source is attached to the instance under construction.
                CtsTable.AddOrUpdate(args[0].AsObject, new CancellationTokenSource());
                return Value.NothingValue;
            });

        // Linking means that cancelling the given token also cancels this source, while Cancel
        // here leaves the given token alone. A Nothing or unregistered token links to
        // CancellationToken.None, so only Cancel can trigger this source.
        vm.RegisterNativeMethod("CancellationTokenSource", "Constructor", 1,
            (vm, args) =>
            {
                var instance = args[0].AsObject;
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(GetDotNetToken(args[1]));
                CtsTable.AddOrUpdate(instance, linkedCts);
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod("CancellationTokenSource", "Cancel", 0,
            (vm, args) => { GetCts(args).Cancel(); return Value.NothingValue; });

        vm.RegisterNativeProperty("CancellationTokenSource", "IsCancellationRequested",
            (vm, args) => Value.Bool(GetCts(args).IsCancellationRequested));

        // Each read creates a new token instance, but all of them share this source, so every one
        // sees a cancellation.
        vm.RegisterNativeProperty("CancellationTokenSource", "Token",
            (vm, args) =>
            {
                var cts = GetCts(args);
                if (!vm.TryGetGlobal("CancellationToken", out var tokenClass) || !tokenClass.IsClass)
                    throw new RuntimeError("CancellationToken class not found.", SourceLocation.None);
                var inst = new TelsarenInstance(tokenClass.AsClass);
                vm.TrackInstance(inst);
                TokenSourceTable.AddOrUpdate(inst, cts);
                return Value.Obj(inst);
            });

        vm.RegisterNativeProperty("CancellationToken", "IsCancellationRequested",
            (vm, args) => Value.Bool(GetTokenSource(args).IsCancellationRequested));

        vm.RegisterNativeMethod("CancellationToken", "ThrowIfCancellationRequested", 0,
            (vm, args) =>
            {
                if (GetTokenSource(args).IsCancellationRequested)
                    throw new RuntimeError("The operation was cancelled.", SourceLocation.None, ErrorCategory.TaskCancelled);
                return Value.NothingValue;
            });

        // Each read builds a fresh token backed by its own new source. That source is reachable
        // only through this token, which has no Cancel method.
        vm.RegisterNativeSharedProperty("CancellationToken", "None",
            (vm, _) =>
            {
                if (!vm.TryGetGlobal("CancellationToken", out var tokenClass) || !tokenClass.IsClass)
                    throw new RuntimeError("CancellationToken class not found.", SourceLocation.None);
                var inst = new TelsarenInstance(tokenClass.AsClass);
                vm.TrackInstance(inst);
                TokenSourceTable.AddOrUpdate(inst, new CancellationTokenSource());
                return Value.Obj(inst);
            });
    }

    /// <summary>
    /// Nothing, or an instance with no TokenSourceTable entry (such as a source instance itself),
    /// yields CancellationToken.None, so the operation runs without cancellation.
    /// </summary>
    internal static CancellationToken GetDotNetToken(Value tokenVal)
    {
        if (tokenVal.IsNothing) return CancellationToken.None;
        var inst = tokenVal.AsObject;
        if (TokenSourceTable.TryGetValue(inst, out var cts)) return cts.Token;
        return CancellationToken.None;
    }

    /// <summary>
    /// Wraps a .NET token in a linked source, so the script token reports cancellation once the
    /// original token is cancelled. The finalizer disposes that linked source when the VM finalizes
    /// the instance.
    /// </summary>
    internal static Value CreateInstance(VM.VM vm, CancellationToken token)
    {
        if (!vm.TryGetGlobal("CancellationToken", out var tokenClass) || !tokenClass.IsClass)
            throw new RuntimeError("CancellationToken class not found.", SourceLocation.None);

        var instance = new TelsarenInstance(tokenClass.AsClass);
        vm.TrackInstance(instance);
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        TokenSourceTable.AddOrUpdate(instance, linkedCts);
        vm.RegisterNativeFinalizer(instance, static (_, finalizerInstance) =>
        {
            if (TokenSourceTable.TryGetValue(finalizerInstance, out var cts))
                cts.Dispose();
        });
        return Value.Obj(instance);
    }

    /// <summary>
    /// Fails with a NothingReference error when the instance never ran a constructor.
    /// </summary>
    private static CancellationTokenSource GetCts(ReadOnlySpan<Value> args)
        => CtsTable.TryGetValue(args[0].AsObject, out var cts)
            ? cts
            : throw new RuntimeError("CancellationTokenSource has not been constructed.", SourceLocation.None, ErrorCategory.NothingReference);

    /// <summary>
    /// A token instance created by script code directly, rather than through Token, None or
    /// CreateInstance, has no entry and fails here.
    /// </summary>
    private static CancellationTokenSource GetTokenSource(ReadOnlySpan<Value> args)
        => TokenSourceTable.TryGetValue(args[0].AsObject, out var cts)
            ? cts
            : throw new RuntimeError("CancellationToken was not given by a CancellationTokenSource.", SourceLocation.None, ErrorCategory.NothingReference);
}
