using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>Members the control inspector's inherited-aware rows call on the tab.</summary>
public partial class ItemTabViewModel
{
    /// <summary>
    /// The value a placed project container inherits from the defaults saved in the container's own
    /// layout (its background colour and clipping, as the designer preview draws them), while the
    /// property is not set explicitly on the instance. False for any other control or property, or
    /// when the container has no saved layout.
    /// </summary>
    internal bool TryGetInheritedDesignerPropertyValue<T>(DesignerControlViewModel control, string propertyName, out T value)
    {
        value = default!;
        var source = FindContainerSourceFile(control.ControlType);
        if (source is null || string.IsNullOrWhiteSpace(source.Layout))
            return false;
        var layout = LayoutSerializer.Deserialize(source.Layout);
        object? inherited = propertyName switch
        {
            nameof(DesignerControlViewModel.BackgroundColour) => layout.BackgroundColour,
            nameof(DesignerControlViewModel.ClipContents) => layout.ClipContents,
            _ => null,
        };
        if (inherited is not T typed)
            return false;
        value = typed;
        return true;
    }
}
