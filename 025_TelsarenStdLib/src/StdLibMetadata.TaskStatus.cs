/*
 * Registers four status values on the built-in TaskStatus type, each as a read-only shared
 * property typed as TaskStatus itself, so they act like named constants.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{

    private static void RegisterTaskStatusMembers(BuiltInTypeRegistry r)
    {
        // The member's type matches its owner, so each status yields another TaskStatus value.
        r.RegisterProperty("TaskStatus", "Running", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task is running.");
        r.RegisterProperty("TaskStatus", "Completed", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task completed successfully.");
        r.RegisterProperty("TaskStatus", "Faulted", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task completed with an error.");
        r.RegisterProperty("TaskStatus", "Cancelled", TypeSymbol.TaskStatus,
            isReadOnly: true, isShared: true, description: "Task was cancelled.");
    }
}
