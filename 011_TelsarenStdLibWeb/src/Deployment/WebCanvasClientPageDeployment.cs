/*
 * Record for a client page: its source id, entry point and the canvas controls on it.
 */
namespace Telsaren.StdLib.Web.Deployment;

public sealed record WebCanvasClientPageDeployment(
	Guid SourceId,
	string EntryPoint,
	IReadOnlyList<WebCanvasClientControlDeployment> Canvases);
