/*
 * Starts the remote debugger's Avalonia application and works out which command launches a program
 * host for a deployment. App loads the XAML and reads an optional PNG icon from beside the
 * executable or from a Resources folder one level up. It applies that icon to every Window through
 * an app-wide style, then opens MainWindow with the static Options under a desktop lifetime.
 * EmbeddedHostResolver maps a deploy type and image path to a RemoteHostCommand. Where possible it
 * reuses the running executable with a host flag, adding the app DLL when running under dotnet.
 * Otherwise it searches parent directories for a host project to start with dotnet run, and
 * returns null when nothing is found.
 */
using System;
using System.IO;
using Avalonia;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Telsaren.DebugProtocol;
using Telsaren.RemoteDebugging;

namespace Telsaren.RemoteDebugger;

public class App : Application
{
    /// <summary>
    /// Static so it can be set before Avalonia constructs App; it is read when the main window is
    /// created.
    /// </summary>
    internal static RemoteServerArguments Options { get; set; } = new();
    private static WindowIcon? s_windowIcon;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Must run before ApplyWindowIconStyle, which does nothing while s_windowIcon is null.
        LoadWindowIcon();
        ApplyWindowIconStyle();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(Options, null);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void LoadWindowIcon()
    {
        try
        {
            var iconPath = GetWindowIconPath();
            // A missing file leaves s_windowIcon null, so windows keep their default icon.
            if (!File.Exists(iconPath)) return;

            using var stream = File.OpenRead(iconPath);
            s_windowIcon = new WindowIcon(stream);
        }
        catch
        {
            // Any read or decode failure is swallowed because the icon is optional.
            s_windowIcon = null;
        }
    }

    private static string GetWindowIconPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var packagedPath = Path.Combine(baseDir, "AppIcon.png");
        if (File.Exists(packagedPath)) return packagedPath;
        // This fallback path is returned even when it does not exist; LoadWindowIcon checks for
        // it.
        var appBundlePath = Path.GetFullPath(Path.Combine(baseDir, "..", "Resources", "AppIcon.png"));
        return appBundlePath;
    }

    private static void ApplyWindowIconStyle()
    {
        if (Current is not App app || s_windowIcon == null) return;

        // A style targeting Window sets the icon on every window, including ones created later.
        var windowIconStyle = new Style(x => x.OfType<Window>());
        windowIconStyle.Setters.Add(new Setter(Window.IconProperty, s_windowIcon));
        app.Styles.Add(windowIconStyle);
    }
}

internal static class EmbeddedHostResolver
{
    public static RemoteHostCommand? Resolve(DeployAppType type, string image, bool compiled)
    {
        if (type == DeployAppType.Web)
        {
            // Compiled images have no web host here, so the caller gets null.
            if (compiled) return null;

            // Use the application that is actually executing as the web host.
            var processPath = Environment.ProcessPath;
            if (processPath == null || !File.Exists(processPath)) return null;

            var arguments = new List<string>();
            // Under the dotnet launcher, the process path is dotnet itself, so the app DLL must
            // come first in the arguments.
            if (Path.GetFileNameWithoutExtension(processPath)
                .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                arguments.Add(Path.Combine(
                    AppContext.BaseDirectory,
                    "Telsaren.RemoteDebugger.dll"));
            }

            arguments.AddRange(new[] { "--host-web", "--bytecode", image });
            return new RemoteHostCommand(
                processPath,
                "",
                false,
                arguments);
        }

        // Any type other than Web or Desktop uses the CLI host.
        var hostName = type == DeployAppType.Desktop ? "Telsaren.Host.Desktop" : "Telsaren.Host.CLI";

        var (command, args) = ResolveHost(hostName, image, compiled);
        if (command is not null)
            return new RemoteHostCommand(command, args, false, null);

        return null;
    }

    /// <summary>
    /// Builds one argument string with quoted paths, unlike the argument list used for web hosting.
    /// </summary>
    private static (string? command, string args) ResolveHost(string hostName, string bytecodePath, bool compiled = false)
    {
        var fileFlag = compiled ? "--compiled-image" : "--bytecode";
        var hostFlag = hostName == "Telsaren.Host.Desktop" ? "--host-desktop" : "--host-cli";

        // 1. Host through the running application
        var processPath = Environment.ProcessPath;
        if (processPath != null && File.Exists(processPath))
        {
            var name = Path.GetFileNameWithoutExtension(processPath);
            if (name.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                var appDll = Path.Combine(AppContext.BaseDirectory, "Telsaren.RemoteDebugger.dll");
                // If the DLL is missing under dotnet, the search falls through to the project
                // lookup; any other executable is used directly.
                if (File.Exists(appDll))
                    return (processPath, $"\"{appDll}\" {hostFlag} {fileFlag} \"{bytecodePath}\"");
            }
            else
            {
                // For example, a Desktop request with image a.bin gives: --host-desktop --bytecode
                // "a.bin".
                return (processPath, $"{hostFlag} {fileFlag} \"{bytecodePath}\"");
            }
        }

        // 2. Dev: walk up from output dir to find repo root with host project
        var dir = AppContext.BaseDirectory;
        // Checks the base directory and up to nine parents, stopping early at the filesystem root,
        // where GetParent returns null.
        for (int i = 0; i < 10 && dir is not null; i++)
        {
            // Check if this directory contains a host project
            var hostDll = Path.Combine(dir, hostName, hostName + ".csproj");
            if (File.Exists(hostDll))
                return ("dotnet", $"run --project \"{hostDll}\" -- {fileFlag} \"{bytecodePath}\"");

            // Also check src/hostName/hostName.csproj relative to repo root
            var srcHost = Path.Combine(dir, "src", hostName, hostName + ".csproj");
            if (File.Exists(srcHost))
                return ("dotnet", $"run --project \"{srcHost}\" -- {fileFlag} \"{bytecodePath}\"");

            dir = Directory.GetParent(dir)?.FullName;
        }

        // 3. No host found
        return (null, "");
    }
}
