/*
 * Immutable record naming one canvas control by id, name and type.
 */
namespace Telsaren.StdLib.Web.Deployment;

public sealed record WebCanvasClientControlDeployment(Guid Id, string Name, string Type);
