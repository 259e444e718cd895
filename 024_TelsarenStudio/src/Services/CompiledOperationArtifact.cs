using System.Collections.Generic;
using System.Linq;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// What a compiled (C#) run captures before it compiles: the build settings, project metadata
/// and files to deploy. Bind ties them to the compiled image and the runtime it was built for.
/// </summary>
internal sealed record CompiledOperationInputs(
    BuildSettings? BuildSettings,
    ProjectMetadata? Metadata,
    IReadOnlyList<DeployResource>? Resources)
{
    public CompiledOperationArtifact Bind(CompiledImage image, string? rid)
    {
        var appName = string.IsNullOrWhiteSpace(BuildSettings?.AppName) ? "TelsarenApp" : BuildSettings!.AppName;
        var resources = Resources?.ToList() ?? [];
        var targetRid = rid ?? BuildTargetInfo.GetCurrentPlatformRid();
        var envelope = new DeploymentEnvelope
        {
            AppType = DeployAppType.CommandLine,
            AppName = appName,
            Resources = resources,
            CommandLineArgs = BuildSettings?.CommandLineArgs,
            Compiled = new CompiledDeploymentPayload
            {
                Image = image.Serialize(),
                Metadata = new CompiledApplicationMetadata(appName,
                    BuildSettings?.MajorVersion ?? 0, BuildSettings?.MinorVersion ?? 0, BuildSettings?.PatchVersion ?? 0,
                    Metadata is null ? appName : ProjectIdentityMetadata.ResolveBundleIdentifier(Metadata, appName),
                    Metadata?.SupportedLocales.ToArray() ?? []),
                RuntimeAbi = CompiledImage.RuntimeAbi,
                ImageSchema = CompiledImage.SchemaVersion,
                TargetRid = targetRid
            }
        };
        return new CompiledOperationArtifact(image, targetRid, resources, BuildSettings?.CommandLineArgs, envelope);
    }
}

/// <summary>A compiled image bound to its runtime, with the envelope that deploys it.</summary>
internal sealed record CompiledOperationArtifact(
    CompiledImage Image,
    string Rid,
    IReadOnlyList<DeployResource> Resources,
    string? CommandLineArguments,
    DeploymentEnvelope Envelope);
