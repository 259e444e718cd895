using Avalonia.Headless.XUnit;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Tests;

// An IDE script runs in the extension host program built beside the Studio and acts on the
// Studio through the main window's automation service.
public sealed class IdeScriptTests
{
    private static (MainWindowViewModel Window, IdeScriptExecutionService Scripts) CreateStudio()
    {
        var window = new MainWindowViewModel();
        return (window, new IdeScriptExecutionService(window.AutomationService, null));
    }

    [AvaloniaFact]
    public async Task AScriptAsksTheStudioForItsVersionAndWritesToItsOutput()
    {
        var (window, scripts) = CreateStudio();
        var output = new List<string>();
        window.WriteTerminalOutput += output.Add;

        var result = await scripts.ExecuteAsync(
            "Announce.tel", "Studio.AppendOutput(\"Running in Studio \" + Studio.ProductVersion)\n", "Announce", CancellationToken.None);

        Assert.Equal("success", result.HostResult.Status);
        Assert.Equal(["Running in Studio " + StudioBuildInfo.Version], output);
    }
}
