using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

/// <summary>One client control of a page in a canvas client image: a Canvas or a ListBox.</summary>
public sealed record WebCanvasClientControlEntry(Guid Id, string Name, string Type);

/// <summary>One page of a canvas client image: its source id, its page class and its client controls.</summary>
public sealed record WebCanvasClientPageEntry(
    Guid SourceId,
    string EntryPoint,
    IReadOnlyList<WebCanvasClientControlEntry> Canvases);

/// <summary>A canvas client image that passed <see cref="WebCanvasClientImage.Verify"/>.</summary>
public sealed record VerifiedWebCanvasClientImage(
    TelsarenFunction Function,
    IReadOnlyList<WebCanvasClientPageEntry> Pages,
    bool HasDebugInfo,
    string Sha256,
    int Length)
{
    public WebCanvasClientPageEntry ResolvePage(Guid sourceId)
        => Pages.FirstOrDefault(page => page.SourceId == sourceId)
            ?? throw new InvalidDataException($"The Web Canvas client image has no page '{sourceId:D}'.");
}
