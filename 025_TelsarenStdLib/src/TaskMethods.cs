/*
 * Registers the script-visible Task API on the VM: Run, Delay, Yield, ready-made tasks, the
 * WhenAll and WhenAny combinators, and state properties. Work that runs later goes through the
 * VM's callback queue. Run and Delay pair RegisterPendingAsyncOp with a CompletePendingAsyncOp
 * inside the queued callback. Values a task stores or hands out are retained with RetainValue.
 * Delay's .NET timer only enqueues a callback, so the script task settles when the VM runs that
 * callback. The combinators attach handlers to each input task and use an Interlocked flag so that
 * the first fault, cancellation or winner settles the composite.
 */
using System.Threading.Tasks;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class TaskMethods
{
    public static void Register(Telsaren.VM.VM vm)
    {
        // ── Task.Run (1-arg) ──
        vm.RegisterNativeSharedMethod("Task", "Run", 1, (v, args) =>
        {
            var action = args[0];
            var task = v.CreateTask();
            // The pending op is registered before enqueueing, and the finally block below ends it
            // whether the call returns or throws.
            v.RegisterPendingAsyncOp();
            // The action is retained because the callback runs after this method returns. The
            // finally block releases it.
            v.RetainValue(action);
            v.EnqueueCallback(vm =>
            {
                try
                {
                    var result = vm.CallFromNative(action, Array.Empty<Value>());
                    // The result is retained because the task keeps it as its value.
                    vm.RetainValue(result);
                    task.Complete(result);
                }
                catch (RuntimeError ex)
                {
                    // Only a RuntimeError faults the task. The finally block still runs for any
                    // exception.
                    vm.FaultTaskOwned(task, ex);
                }
                finally
                {
                    vm.ReleaseValue(action);
                    vm.CompletePendingAsyncOp();
                }
            });
            return Value.Task(task);
        });

        // ── Task.Run (2-arg) ──
        vm.RegisterNativeSharedMethod("Task", "Run", 2, (v, args) =>
        {
            var action = args[0];
            var dotNetToken = Telsaren.StdLib.CancellationTokenMethods.GetDotNetToken(args[1]);
            var task = v.CreateTask();
            // If the token is already cancelled, the task is cancelled at once. Nothing is
            // enqueued, no pending op is registered and the action is not retained, so nothing
            // needs releasing.
            if (dotNetToken.IsCancellationRequested)
            {
                task.Cancel();
                return Value.Task(task);
            }
            v.RegisterPendingAsyncOp();
            v.RetainValue(action);
            v.EnqueueCallback(vm =>
            {
                try
                {
                    // Cancellation is checked again when the callback runs. Returning here still
                    // passes through finally, which releases the action and ends the pending op.
                    // Once the action starts, this code no longer reads the token.
                    if (dotNetToken.IsCancellationRequested)
                    {
                        task.Cancel();
                        return;
                    }

                    var result = vm.CallFromNative(action, Array.Empty<Value>());
                    vm.RetainValue(result);
                    task.Complete(result);
                }
                catch (RuntimeError ex)
                {
                    vm.FaultTaskOwned(task, ex);
                }
                finally
                {
                    vm.ReleaseValue(action);
                    vm.CompletePendingAsyncOp();
                }
            });
            return Value.Task(task);
        });

        // ── Task.Delay (1-arg) ──
        vm.RegisterNativeSharedMethod("Task", "Delay", 1, (v, args) =>
        {
            // The script duration is converted to a TimeSpan, with a minimum of 1 millisecond
            // passed to the conversion.
            var delay = Telsaren.StdLib.DurationBackend.ToTimerTimeSpan(
                args[0],
                "Task.Delay",
                minimumMilliseconds: 1);
            var task = v.CreateTask();
            v.RegisterPendingAsyncOp();

            // The .NET continuation does not touch the script task itself. It enqueues a callback,
            // so the completion and the matching CompletePendingAsyncOp happen when the VM runs
            // its queue.
            _ = System.Threading.Tasks.Task.Delay(delay).ContinueWith((_) =>
            {
                v.EnqueueCallback(vmInner =>
                {
                    task.Complete(Value.NothingValue);
                    vmInner.CompletePendingAsyncOp();
                });
            });

            return Value.Task(task);
        });

        // ── Task.WhenAll ──
        vm.RegisterNativeSharedMethod("Task", "WhenAll", 1, static (v, args) =>
        {
            var tasks = args[0].AsArray;
            var taskCount = tasks.Count;
            var compositeTask = v.CreateTask();

            // An empty array gives a task that has already completed with Nothing.
            if (taskCount == 0)
            {
                compositeTask.Complete(Value.NothingValue);
                return Value.Task(compositeTask);
            }

            var remaining = taskCount;
            // A once-only flag shared by all handlers. The first fault or cancellation claims it
            // and settles the composite, and later outcomes only count down.
            var faulted = 0;

            for (var i = 0; i < taskCount; i++)
            {
                var tl = tasks[i];
                if (!tl.IsTask) continue;

                var t = tl.AsTask;

                var onComplete = new Action<TelsarenTask>(completedTask =>
                {
                    // The composite takes on the error of the first task that faulted. Faults from
                    // later tasks are not forwarded.
                    if (completedTask.State == TaskState.Faulted && System.Threading.Interlocked.CompareExchange(ref faulted, 1, 0) == 0)
                    {
                        v.ForwardTaskFault(compositeTask, completedTask);
                    }
                    else if (completedTask.State == TaskState.Cancelled && System.Threading.Interlocked.CompareExchange(ref faulted, 1, 0) == 0)
                    {
                        compositeTask.Cancel();
                    }

                    var left = System.Threading.Interlocked.Decrement(ref remaining);
                    // The composite completes only after every handler has counted down and none
                    // claimed the flag. For example, with three tasks where the second faults, the
                    // composite is faulted and the final countdown to 0 does not complete it.
                    if (left == 0 && System.Threading.Volatile.Read(in faulted) == 0)
                    {
                        compositeTask.Complete(Value.NothingValue);
                    }
                });

                // A task that has already finished runs its handler at once. Any other task gets
                // the handler through OnCompleted.
                if (t.IsCompleted)
                {
                    onComplete(t);
                }
                else
                {
                    t.OnCompleted(onComplete);
                }
            }

            return Value.Task(compositeTask);
        });

        // ── Task.WhenAny ──
        vm.RegisterNativeSharedMethod("Task", "WhenAny", 1, static (v, args) =>
        {
            var tasks = args[0].AsArray;
            var taskCount = tasks.Count;
            var compositeTask = v.CreateTask();

            if (taskCount == 0)
            {
                compositeTask.Complete(Value.NothingValue);
                return Value.Task(compositeTask);
            }

            // Only the first handler to swap this from 0 to 1 settles the composite. Later
            // finishers change nothing.
            var done = 0;

            for (var i = 0; i < taskCount; i++)
            {
                var tl = tasks[i];
                if (!tl.IsTask) continue;

                var t = tl.AsTask;

                var onComplete = new Action<TelsarenTask>(completedTask =>
                {
                    if (System.Threading.Interlocked.CompareExchange(ref done, 1, 0) == 0)
                    {
                        if (completedTask.State == TaskState.Completed)
                        {
                            // The winning result is retained because the composite task now holds
                            // it as well.
                            v.RetainValue(completedTask.Result);
                            compositeTask.Complete(completedTask.Result);
                        }
                        else if (completedTask.State == TaskState.Faulted)
                        {
                            v.ForwardTaskFault(compositeTask, completedTask);
                        }
                        else
                        {
                            // Any state other than Completed or Faulted settles the composite as
                            // cancelled.
                            compositeTask.Cancel();
                        }
                    }
                });

                // If a task has already finished, it settles the composite and the loop stops, so
                // later tasks get no handler. Handlers already attached to earlier tasks lose the
                // race on the done flag.
                if (t.IsCompleted)
                {
                    onComplete(t);
                    break;
                }

                t.OnCompleted(onComplete);
            }

            return Value.Task(compositeTask);
        });

        // ── Task.Yield ──
        vm.RegisterNativeSharedMethod("Task", "Yield", 0, (v, args) =>
        {
            var task = v.CreateTask();
            // The task completes only when the VM runs this queued callback, not during this call.
            // Unlike Run and Delay, no pending op is registered.
            v.EnqueueCallback(_ =>
            {
                task.Complete(Value.NothingValue);
            });
            return Value.Task(task);
        });

        // ── Task.CompletedTask (pre-completed task) ──
        vm.RegisterNativeSharedMethod("Task", "CompletedTask", 0, (v, args) =>
        {
            var task = v.CreateTask();
            task.Complete(Value.NothingValue);
            return Value.Task(task);
        });

        // ── Task.FromResult ──
        vm.RegisterNativeSharedMethod("Task", "FromResult", 1, (v, args) =>
        {
            var task = v.CreateTask();
            var result = args[0];
            // The argument is retained because the task keeps it as its result.
            v.RetainValue(result);
            task.Complete(result);
            return Value.Task(task);
        });

        // ── Task.FromException ──
        vm.RegisterNativeSharedMethod("Task", "FromException", 1, static (v, args) =>
        {
            // Any object is accepted. Only non-object values are rejected here.
            if (!args[0].IsObject)
                throw new RuntimeError("Task.FromException requires an Error argument", Telsaren.Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.TypeMismatch);
            var task = v.CreateTask();
            // The task owns a reference to the exception, and fails with the error the exception
            // was made from, or one named after its class and message.
            var exception = args[0].AsObject;
            v.RetainValue(args[0]);
            task.OwnedFailureException = args[0];
            // The Message field is used only if it is a non-empty string; otherwise the message is
            // "Exception". The exception's ClassName is passed along as well.
            task.Fault(exception.ExceptionProvenance ?? new RuntimeError(
                exception.TryGetField("Message", out var message) && message.IsString && message.AsString.Length > 0 ? message.AsString : "Exception",
                Telsaren.Compiler.SourceLocation.None, Telsaren.VM.ErrorCategory.General, exception.ClassName));
            return Value.Task(task);
        });

        // ── Task.FromCancellation ──
        vm.RegisterNativeSharedMethod("Task", "FromCancellation", 1, static (v, args) =>
        {
            // The token argument is not read; the returned task is cancelled whatever its state.
            var task = v.CreateTask();
            task.Cancel();
            return Value.Task(task);
        });

        // ── Task.Delay with cancellation token ──
        vm.RegisterNativeSharedMethod("Task", "Delay", 2, (v, args) =>
        {
            var delay = Telsaren.StdLib.DurationBackend.ToTimerTimeSpan(
                args[0],
                "Task.Delay",
                minimumMilliseconds: 1);
            var dotNetToken = Telsaren.StdLib.CancellationTokenMethods.GetDotNetToken(args[1]);

            // If already cancelled, return cancelled task immediately.
            if (dotNetToken.IsCancellationRequested)
            {
                var cancelledTask = v.CreateTask();
                cancelledTask.Cancel();
                return Value.Task(cancelledTask);
            }

            var task = v.CreateTask();
            v.RegisterPendingAsyncOp();

            // Passing the token to Task.Delay ends the wait early on cancellation. The
            // continuation's t.IsCanceled then chooses between cancelling and completing the task.
            _ = System.Threading.Tasks.Task.Delay(delay, dotNetToken).ContinueWith(t =>
            {
                v.EnqueueCallback(vmInner =>
                {
                    if (t.IsCanceled)
                    {
                        task.Cancel();
                    }
                    else
                    {
                        task.Complete(Value.NothingValue);
                    }
                    vmInner.CompletePendingAsyncOp();
                });
            });

            return Value.Task(task);
        });

        // ── Task properties ──
        vm.RegisterNativeProperty("Task", "IsCompleted", static (v, args) =>
            Value.Bool(args[0].AsTask.State is TaskState.Completed or TaskState.Faulted or TaskState.Cancelled));
        vm.RegisterNativeProperty("Task", "IsCompletedSuccessfully", static (v, args) =>
            Value.Bool(args[0].AsTask.State == TaskState.Completed));
        vm.RegisterNativeProperty("Task", "IsCancelled", static (v, args) =>
            Value.Bool(args[0].AsTask.State == TaskState.Cancelled));
        vm.RegisterNativeProperty("Task", "IsFaulted", static (v, args) =>
            Value.Bool(args[0].AsTask.State == TaskState.Faulted));
        // Status returns the name of the TaskState member as a string.
        vm.RegisterNativeProperty("Task", "Status", static (v, args) =>
            Value.Str(args[0].AsTask.State.ToString()));
        vm.RegisterNativeProperty("Task", "Result", static (v, args) =>
        {
            var t = args[0].AsTask;
            // Result throws unless the task completed successfully. Each successful read retains
            // the value again for the caller.
            if (t.State != TaskState.Completed)
                throw new RuntimeError("Task.Result is \"Nothing\" until the Task has completed successfully. Await the Task before reading Result.",
                    Telsaren.Compiler.SourceLocation.None,
                    Telsaren.VM.ErrorCategory.TypeMismatch);
            v.RetainValue(t.Result);
            return t.Result;
        });
        vm.RegisterNativeProperty("Task", "Exception", static (v, args) =>
        {
            var t = args[0].AsTask;
            // Exception gives Nothing for any state other than Faulted. Otherwise it retains and
            // returns the stored exception value.
            if (t.State != TaskState.Faulted) return Value.NothingValue;
            v.RetainValue(t.ExceptionValue);
            return t.ExceptionValue;
        });
    }
}
