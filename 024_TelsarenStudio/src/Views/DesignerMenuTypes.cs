/*
 * Names the two designer menu surfaces and declares a host that exposes the owning window.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

internal enum DesignerMenuSurface
{
    Canvas,
    Hierarchy
}

internal interface IDesignerMenuHost
{
    Window MenuOwner { get; }
}
