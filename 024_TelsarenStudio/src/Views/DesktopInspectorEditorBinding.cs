/*
 * Pairs an editor id with typed arguments; rendering passes both, with the view, to
 * DesktopInspectorEditors.
 */
using Avalonia.Controls;
using Telsaren.Studio.Services.Inspectors;

namespace Telsaren.Studio.Views;

internal sealed record DesktopInspectorEditorBinding<T>(string EditorId, T Arguments)
    : IDesktopInspectorEditorBinding
{
    public Type ArgumentType => typeof(T);

    public void Render(ControlInspectorView view)
        => DesktopInspectorEditors.Render(EditorId, view, Arguments);
}
