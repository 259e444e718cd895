/*
 * Turns a checked programme into a compiled image through the C# compiler, and turns build
 * failures into a CompiledOperationException that holds CompilationError entries. Compiler assets
 * are loaded lazily from a folder next to the executable, then cached and shared by every build
 * behind a lock. Test snapshots go through this build path for the C# backend and use the plain
 * snapshot for any other backend.
 */
using Telsaren.Compiler;
using Telsaren.Compiler.CSharp;
using Telsaren.CompiledRuntime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services;

internal static class CompiledOperationCompiler
{
    private static readonly object AssetLock = new();
    private static CompilerAssets? _assets;
    internal static CompilerAssets Assets
    {
        get
        {
            // The lock serialises the lazy load, and the field is set only when Load returns, so
            // after a failed load each later access tries again and throws again.
            lock (AssetLock)
            {
                try { return _assets ??= CompilerAssets.Load(ResolveAssetDirectory(System.AppContext.BaseDirectory)); }
                catch (System.Exception exception) when (exception is IOException or InvalidDataException or System.UnauthorizedAccessException)
                {
                    // Only IO, invalid-data and access failures become a compile error, and any
                    // other exception passes through unchanged; file, line and column stay empty
                    // and zero because no source position applies.
                    List<CompilationError> errors = [new("Compile Error", "C# compiler assets are missing or damaged. Repair the Studio installation and try again. " + exception.Message, "", 0, 0)];
                    throw new CompiledOperationException(errors);
                }
            }
        }
    }
    internal static string ResolveAssetDirectory(string baseDirectory)
    {
        DirectoryInfo current = new(baseDirectory);
        // Inside a macOS app bundle the executable sits in Contents/MacOS, so assets come from the
        // sibling Resources folder: /X.app/Contents/MacOS gives
        // /X.app/Contents/Resources/CompilerReferences, and any other base directory uses its own
        // CompilerReferences subfolder.
        return current.Name == "MacOS" && current.Parent?.Name == "Contents"
            ? Path.Combine(current.Parent.FullName, "Resources", "CompilerReferences")
            : Path.Combine(baseDirectory, "CompilerReferences");
    }

    internal static CompiledImage Build(CheckedProgramme programme,
        CompiledInstrumentation instrumentation, CancellationToken cancellation)
    {
        string cacheRoot = Path.Combine(StudioPaths.AppDataDirectory, "InternalCompiledOperations");
        // A new compiler is created on each call, while its cache and diagnostics folders under
        // the app data directory persist between calls.
        CSharpCompiler compiler = new(Assets, Path.Combine(cacheRoot, "cache"), Path.Combine(cacheRoot, "diagnostics"));
        CompiledBuildResult result = compiler.Build(programme, new CompiledBuildOptions(true, instrumentation), cancellation);
        // On failure, every diagnostic keeps its file, line and column in the error list.
        return result.Success
            ? result.Image
            : throw new CompiledOperationException(result.Diagnostics.Select(diagnostic =>
                new CompilationError("Compile Error", diagnostic.Message,
                    diagnostic.Source.File, diagnostic.Source.Line, diagnostic.Source.Column)).ToList());
    }

    internal static async Task<TestSnapshotBundle> CreateTestSnapshotAsync(
        TestCompilationSnapshot compilation, OperationBackend backend,
        bool debug, CancellationToken cancellation)
    {
        if (backend == OperationBackend.CSharp)
        {
            // The C# path needs a Console manifest and a programme that passed checking, and a
            // null manifest also fails this test.
            if (compilation.Manifest?.ProjectType != Telsaren.Testing.TestProjectKind.Console
                || compilation.Programme is null)
                throw new InvalidOperationException(
                    "C# tests currently require a checked Command Line project.");
            CapturedTestSnapshotInputs captured =
                CapturedTestSnapshotInputs.Capture(compilation);
            // Inputs are captured before the build, which runs on the thread pool; debug chooses
            // debug instrumentation.
            CompiledImage image = await Task.Run(() => Build(compilation.Programme,
                debug ? CompiledInstrumentation.Debug
                    : CompiledInstrumentation.None, cancellation), cancellation);
            return await TestSnapshotBundle.CreateAsync(
                compilation, image.Serialize(), CompiledImage.RuntimeAbi,
                captured, cancellation);
        }
        // Other backends create the bundle without a serialized compiled image.
        return await TestSnapshotBundle.CreateAsync(compilation, cancellation);
    }
}
