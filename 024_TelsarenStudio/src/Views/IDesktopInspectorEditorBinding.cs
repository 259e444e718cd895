/*
 * Binds a desktop inspector editor, identified by an id and an argument type, to rendering into a
 * ControlInspectorView.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.AppThemes;

namespace Telsaren.Studio.Views;

internal interface IDesktopInspectorEditorBinding
{
    string EditorId { get; }
    Type ArgumentType { get; }
    void Render(ControlInspectorView view);
}
