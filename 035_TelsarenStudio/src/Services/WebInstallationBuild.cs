/*
 * Holds a web installation deployment together with its icon deploy resources.
 */
using System.Text.Json;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.Services;

internal sealed record WebInstallationBuild(WebInstallationDeployment Deployment, IReadOnlyList<DeployResource> IconResources);
