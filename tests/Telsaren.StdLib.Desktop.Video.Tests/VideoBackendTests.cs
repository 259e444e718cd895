using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Telsaren.StdLib.Desktop.Video.Tests;

public sealed class VideoBackendTests
{
    /// <summary>
    /// The desktop player loads this assembly and creates its backend through the factory; with
    /// no native video runtime bundled beside the application, opening media reports the backend
    /// as unavailable instead of failing inside the native loader.
    /// </summary>
    [AvaloniaFact]
    public async Task BackendWithoutBundledRuntimeReportsItselfUnavailable()
    {
        IVideoPlayerBackendFactory factory = new VideoBackendFactory();
        using var backend = factory.Create();
        var reports = new List<VideoBackendReport>();
        backend.Report += reports.Add;

        var error = await Assert.ThrowsAsync<VideoBackendUnavailableException>(() =>
            backend.OpenAsync(new VideoMediaSource("clip.mp4", false), 1, TestContext.Current.CancellationToken));

        Assert.IsAssignableFrom<NativeControlHost>(backend.View);
        Assert.Contains("runtime is missing", error.InnerException!.Message);
        Assert.Empty(reports);
    }
}
