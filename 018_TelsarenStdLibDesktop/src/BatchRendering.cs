/*
 * On macOS, when the environment variable is exactly "1", the app is switched to a render loop
 * driven by a 60 frames-per-second timer; otherwise the builder is returned unchanged. The switch
 * wraps the windowing subsystem initializer that was already configured. While that initializer
 * runs, a temporary resolver answers IRenderLoop with the new loop and sends every other lookup to
 * the previous locator. Afterwards the previous locator is restored and the loop is bound into it.
 */
using System;
using Avalonia;
using Avalonia.Rendering;

namespace Telsaren.StdLib.Desktop;

public static class BatchRendering
{
    public const string EnvironmentVariable = "TELSAREN_NATIVE_BATCH_RENDERING";

    public static AppBuilder UseTelsarenBatchRendering(this AppBuilder builder) =>
        Configure(
            builder,
            OperatingSystem.IsMacOS(),
            global::System.Environment.GetEnvironmentVariable(EnvironmentVariable) == "1");

    /// <summary>
    /// Takes the platform check and the switch as arguments; the builder passes through untouched
    /// unless both are true.
    /// </summary>
    internal static AppBuilder Configure(AppBuilder builder, bool isMacOS, bool enabled)
    {
        if (!isMacOS || !enabled)
            return builder;

        // A native platform call must already have set the initializer, so this extension has to
        // come after it in the builder chain.
        var initialise = builder.WindowingSubsystemInitializer
            ?? throw new InvalidOperationException("Configure the native platform before batch rendering.");
        return builder.UseWindowingSubsystem(() => {
            var platformResolver = AvaloniaLocator.Current;
            var renderLoop = RenderLoop.FromTimer(new DefaultRenderTimer(60));
            // Any IRenderLoop lookup made by the platform initializer gets this loop instead of
            // one the platform would register itself.
            AvaloniaLocator.Current = new RenderLoopResolver(platformResolver, renderLoop);
            try
            {
                initialise();
            }
            finally
            {
                // The finally block restores the original locator even when the platform
                // initializer throws.
                AvaloniaLocator.Current = platformResolver;
            }

            // After the restore, binding into the real locator lets later lookups get the same
            // loop instance the platform was given.
            AvaloniaLocator.CurrentMutable
                .Bind<IRenderLoop>()
                .ToConstant(renderLoop);
        }, builder.WindowingSubsystemName);
    }

    sealed class RenderLoopResolver : IAvaloniaDependencyResolver
    {
        readonly IAvaloniaDependencyResolver parent;
        readonly IRenderLoop renderLoop;

        public RenderLoopResolver(IAvaloniaDependencyResolver parent, IRenderLoop renderLoop)
        {
            this.parent = parent;
            this.renderLoop = renderLoop;
        }

        public object? GetService(Type type) =>
            type == typeof(IRenderLoop) ? renderLoop : parent.GetService(type);
    }
}
