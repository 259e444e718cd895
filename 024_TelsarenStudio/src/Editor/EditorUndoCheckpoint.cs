/*
 * Captures the private undo and redo state of one AvalonEdit document by reflection so that
 * Restore can later write it back. The constructor throws unless the library assembly version is
 * 12.0.0, the stack accepts changes, no undo group is open, and both internal queues exist with an
 * array field. It records every writable, non-delegate instance field of each queue, then those of
 * the stack itself. UndoBoundary and RedoBoundary read the last item of a queue by the same field
 * names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.Editor;

/// <summary>Full snapshot of one document's native undo/redo state.</summary>
internal sealed class EditorUndoCheckpoint
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
    readonly List<(object Owner, FieldInfo Field, object? Value)> _fields = [];

    internal EditorUndoCheckpoint(TextDocument document)
    {
        var stack = document.UndoStack;
        var stackType = typeof(UndoStack);
        var version = stackType.Assembly.GetName().Version;
        // The version must be exactly 12.0.0; any other version throws before anything is read.
        if (version is not
            { Major: 12, Minor: 0, Build: 0 })
            throw new NotSupportedException(
                "This editor version has not been qualified for transactional rename.");
        // A missing group-depth field, or a non-zero depth, throws as well.
        if (!(stack.AcceptChanges
              && stackType.GetField("_undoGroupDepth", Fields)?.GetValue(stack)
                  is int depth && depth == 0))
            throw new InvalidOperationException(
                "Finish the current editor operation before renaming a symbol.");
        foreach (var queueName in new[] { "_undostack", "_redostack" })
        {
            var queue = stackType.GetField(queueName, Fields)?.GetValue(stack)
                ?? throw new NotSupportedException(
                    "This editor version does not support transactional rename.");
            var itemType = queue.GetType();
            if (itemType.GetField("_arr", Fields)?.FieldType.IsArray != true)
                throw new NotSupportedException(
                    "This editor version does not support transactional rename.");
            Capture(queue);
        }
        // The queue references are skipped on the stack, so the same queue objects stay in place
        // and their contents are restored from the entries captured above.
        Capture(stack, skipQueues: true);
    }

    void Capture(object owner, bool skipQueues = false)
    {
        foreach (var field in owner.GetType().GetFields(Fields))
        {
            // Readonly, static and delegate fields are never recorded, so Restore leaves them as
            // they are.
            if (field.IsInitOnly || field.IsStatic
                || typeof(Delegate).IsAssignableFrom(field.FieldType)
                || skipQueues
                    && field.Name is "_undostack" or "_redostack")
                continue;
            var value = field.GetValue(owner);
            // Arrays are cloned when captured and again on Restore, so later edits cannot change
            // the snapshot and it can be restored more than once. The clone is shallow, so array
            // elements are shared references.
            _fields.Add((owner, field, value is Array array
                ? array.Clone() : value));
        }
    }

    internal void Restore()
    {
        foreach (var entry in _fields)
            entry.Field.SetValue(entry.Owner, entry.Value is Array array
                ? array.Clone() : entry.Value);
    }

    internal static object? UndoBoundary(TextDocument document)
        => Boundary(document, "_undostack");

    internal static object? RedoBoundary(TextDocument document)
        => Boundary(document, "_redostack");

    static object? Boundary(TextDocument document, string name)
    {
        var stack = document.UndoStack;
        var queue = typeof(UndoStack)
            .GetField(name, Fields)!.GetValue(stack)!;
        var type = queue.GetType();
        // Returns null for an empty queue. Otherwise it returns the item at index Count - 1, using
        // the queue's Count property and indexer.
        var count = (int)type.GetProperty("Count")!.GetValue(queue)!;
        return count == 0
            ? null
            : type.GetProperty("Item")!.GetValue(queue, [count - 1]);
    }
}
