/*
 * Intercepts a TextDocument's change events while an instance lives by replacing each event's
 * private backing delegate, found by reflection, with a wrapper that calls the saved handlers one
 * at a time. A handler that throws no longer stops the handlers after it. Its exception, unwrapped
 * from the reflection wrapper, is added to Errors instead. Dispose puts the saved handlers back
 * and keeps any handlers subscribed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Temporarily forwards an exact document's notifications in the
/// original invocation-list order, collecting handler exceptions. This
/// inspects the managed field representation used by the current
/// AvaloniaEdit version.
/// </summary>
internal sealed class EditorDocumentNotifications : IDisposable
{
    private readonly TextDocument _document;
    private readonly List<(FieldInfo Field, Delegate Original, Delegate Wrapper)> _events = [];
    internal List<Exception> Errors { get; } = [];

    internal EditorDocumentNotifications(TextDocument document)
    {
        _document = document;
        // Construction is all or nothing: if any field is missing or mistyped, the catch restores
        // the events already wrapped before rethrowing.
        try
        {
            Wrap<DocumentChangeEventArgs>("Changing");
            Wrap<DocumentChangeEventArgs>("Changed");
            Wrap<TextChangeEventArgs>("TextChangingInternal");
            Wrap<TextChangeEventArgs>("TextChangedInternal");
            foreach (string name in new[]
            {
                "UpdateStarted", "UpdateFinished",
                "TextChanged", "TextLengthChanged",
                "LineCountChanged",
            })
            {
                Install(name, original => new EventHandler((sender, args) => Notify(original, sender, args)));
            }

            Install(
                "PropertyChanged",
                original => new PropertyChangedEventHandler((sender, args) => Notify(original, sender, args)));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Wrap<T>(string name)
    {
        Install(name, original => new EventHandler<T>((sender, args) => Notify(original, sender, args)));
    }

    private void Install(string name, Func<Delegate?, Delegate> wrap)
    {
        FieldInfo field = typeof(TextDocument).GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new NotSupportedException("This editor version does not support transactional rename notifications.");
        Delegate? original = (Delegate?)field.GetValue(_document);
        Delegate wrapper = wrap(original);
        // A field whose type differs from the wrapper's delegate type throws NotSupportedException
        // before anything is stored.
        if (field.FieldType != wrapper.GetType())
        {
            throw new NotSupportedException("This editor version does not support transactional rename notifications.");
        }
        _events.Add((field, original!, wrapper));
        field.SetValue(_document, wrapper);
    }

    private void Notify(Delegate? original, object? sender, object? args)
    {
        // Walks the invocation list captured at Install time, so handlers added later are not part
        // of it.
        foreach (Delegate handler in original?.GetInvocationList()
                 ?? Array.Empty<Delegate>())
        {
            try
            {
                // DynamicInvoke wraps a handler's exception in TargetInvocationException, which is
                // why the inner exception is recorded.
                handler.DynamicInvoke(sender, args);
            }
            catch (Exception ex)
            {
                Errors.Add(ex is TargetInvocationException tie
                    && tie.InnerException is { } inner
                    ? inner
                    : ex);
            }
        }
    }

    public void Dispose()
    {
        foreach ((FieldInfo field, Delegate original, Delegate wrapper) in _events)
        {
            // Removing only the wrapper from the current value keeps handlers added while wrapped.
            // The saved handlers are then put back in front of them.
            Delegate current = (Delegate)field.GetValue(_document)!;
            Delegate replacement = Delegate.Remove(current, wrapper);
            field.SetValue(_document, Delegate.Combine(original, replacement));
        }
        _events.Clear();
    }
}
