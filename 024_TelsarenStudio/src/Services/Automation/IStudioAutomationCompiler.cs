/*
 * Compiles a set of sources for a given target kind and returns the multi-file compiler's result
 * asynchronously.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

internal interface IStudioAutomationCompiler
{
    Task<MultiFileCompiler.CompileResult> CompileAsync(CompilationSources sources, CompilationTargetKind targetKind,
        CancellationToken cancellationToken);
}
