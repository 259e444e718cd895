/*
 * Checks Linux packaging outputs in a temporary folder that each test instance creates and deletes
 * on Dispose. Context builds a linux-x64 PublishTargetContext for an app named App, with its
 * staging and output folders inside that temporary folder. One test stages an AppDir and runs its
 * AppRun, and the other writes a desktop entry for an app that registers a URL scheme.
 */
using System.Diagnostics;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Tests;

public sealed class LinuxPackageLayoutTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telsaren-linux-package-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private PublishTargetContext Context(ProjectMetadata metadata)
    {
        var request = new PublishRequest([], new BuildSettings(), metadata, _directory, Path.Combine(_directory, "Telsaren.Host.Desktop"), "linux-x64");
        var staging = Directory.CreateDirectory(Path.Combine(_directory, "staging")).FullName;
        return new PublishTargetContext(request, "App", Path.Combine(_directory, "out"), staging, Path.Combine(staging, "App"));
    }

    // The AppRun script of a staged AppDir starts the app it carries, with the arguments it got.
    [Fact]
    public void AppRunStartsTheAppInItsAppDir()
    {
        var context = Context(new ProjectMetadata());
        // A shell script that echoes its arguments is written at the app's executable path, so
        // AppRun's forwarding shows up in the output.
        File.WriteAllText(context.ExecutablePath, "#!/bin/sh\necho \"$@\"\n");
        // Grants read, write and execute to the owner and read and execute to everyone else, so
        // AppRun can start the script.
        File.SetUnixFileMode(context.ExecutablePath, (UnixFileMode)0b111_101_101);
        var appDir = LinuxAppImageLayoutBuilder.StageReleaseArtifacts(context).Single(artifact => artifact.Kind == "appdir-layout").Path;

        // AppRun is started with the single argument hello, and standard output is captured.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(appDir, "AppRun"), "hello") { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // A zero exit code and the echoed "hello" show that AppRun started the carried app with
        // its arguments.
        Assert.Equal((0, "hello"), (process.ExitCode, output.Trim()));
    }

    // A launcher hands a registered URL to the app only through the %U field code.
    [Fact]
    public void TheDesktopEntryOfAnAppWithAUrlSchemePassesTheUrl()
    {
        var metadata = new ProjectMetadata { UrlSchemes = [new UrlSchemeMetadata { Schemes = ["telsaren-app"] }] };
        var entry = LinuxDesktopEntryBuilder.WriteMetadata(Context(metadata)).Single(artifact => artifact.Kind == "desktop-entry").Path;

        Assert.Contains("Exec=App %U", File.ReadAllLines(entry));
    }
}
