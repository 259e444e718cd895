/*
 * Whether a designer item is a control or a component.
 */
namespace Telsaren.Studio.ViewModels;

public enum DesignerItemKind
{
    Control = 0,
    Component = 1,
}
