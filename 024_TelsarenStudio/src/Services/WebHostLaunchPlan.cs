using System;
using System.Diagnostics;
using System.IO;

namespace Telsaren.Studio.Services;

/// <summary>How the Studio starts the Web host for one run: the process to start, with its arguments.</summary>
internal sealed record WebHostLaunchPlan(ProcessStartInfo StartInfo);

/// <summary>
/// Builds the Web host's command line for a Studio run (IDE mode): the compiled app, its
/// deployment and resources, the launch credential and readiness nonce the Studio checks, the
/// debugger connection and the address to listen on. The development host runs from the Web host's
/// project; otherwise the host assembly shipped beside the Studio runs.
/// </summary>
internal static class WebHostLaunchPlanFactory
{
    internal const string HostAssemblyName = "Telsaren.Host.Web";

    internal static WebHostLaunchPlan Create(
        string bytecodePath,
        string deploymentPath,
        string resourceRoot,
        string launchCredential,
        string readinessNonce,
        string? debugConnection,
        bool useDevelopmentHost,
        string listenUrl)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (useDevelopmentHost && HostProjectLocator.FindWebHostProjectPath() is { } project)
        {
            startInfo.ArgumentList.Add("run");
            startInfo.ArgumentList.Add("--project");
            startInfo.ArgumentList.Add(project);
            startInfo.ArgumentList.Add("--");
        }
        else
        {
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, HostAssemblyName + ".dll"));
        }
        foreach (var argument in new[]
        {
            "--mode", "ide",
            "--bytecode", bytecodePath,
            "--deployment", deploymentPath,
            "--resources", resourceRoot,
            "--launch-credential", launchCredential,
            "--readiness-nonce", readinessNonce,
            "--urls", listenUrl,
            "--no-open-browser"
        })
            startInfo.ArgumentList.Add(argument);
        // The Studio's debugger listens on TCP (RemoteDebugSession); a run without one passes none.
        if (!string.IsNullOrEmpty(debugConnection))
        {
            startInfo.ArgumentList.Add("--debug-tcp");
            startInfo.ArgumentList.Add(debugConnection);
        }
        return new WebHostLaunchPlan(startInfo);
    }
}
