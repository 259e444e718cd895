using System.Collections.Generic;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>What the Web page designer copied: controls or components, with their handler methods.</summary>
internal sealed class WebDesignerClipboardPayload
{
    public IReadOnlyList<WebControlModel> Controls { get; init; } = [];
    public IReadOnlyList<WebComponentModel> Components { get; init; } = [];
    public IReadOnlyList<ExtractedHandlerBlock> Handlers { get; init; } = [];

    public bool IsEmpty => Controls.Count == 0 && Components.Count == 0;
}
