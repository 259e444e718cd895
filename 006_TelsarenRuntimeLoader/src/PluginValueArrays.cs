/*
 * Builds a VM array from a sequence by converting each item and retaining every value until the
 * array is created.
 */
using System;
using System.Collections.Generic;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

internal static class PluginValueArrays
{
    internal static Value Create<T>(ITelsarenExecution execution, IEnumerable<T> source, Func<T, Value> convert, int capacity = 0)
    {
        var created = new List<Value>(capacity);
        try
        {
            foreach (T item in source)
            {
                Value value = convert(item);
                execution.RetainValue(value);
                try
                {
                    created.Add(value);
                }
                catch
                {
                    // A failed Add leaves this value out of the list, so it is released here
                    // because the finally never sees it.
                    execution.ReleaseValue(value);
                    throw;
                }
            }

            return execution.CreateArray(created.ToArray());
        }
        finally
        {
            // Runs on success and on failure, balancing each retain; any reference the array keeps
            // is left to CreateArray.
            foreach (Value value in created)
            {
                execution.ReleaseValue(value);
            }
        }
    }
}
