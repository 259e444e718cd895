using System.Collections.Generic;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

/// <summary>Result of a double-click on the designer surface.</summary>
public record DesignerDoubleClickResult(
    DesignerDoubleClickAction Action,
    List<EventDefinitionItem>? AvailableEvents = null);
