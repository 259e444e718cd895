using System.Collections.Generic;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// A compile that <see cref="BackgroundCompilationService"/> runs in place of
/// <see cref="MultiFileCompiler.Compile"/>, given the same inputs except the built-in API catalog.
/// </summary>
internal delegate MultiFileCompiler.CompileResult BackgroundCompilationRunner(
    List<(string source, string name)> sources,
    IReadOnlyDictionary<string, string> analyserSources,
    IReadOnlyDictionary<string, List<NestedSourceSegment>> nestedSegments,
    IReadOnlyList<EventHandlerSourceInfo> eventHandlerSources,
    IReadOnlyList<CompilationError> preflightErrors,
    CompilationTargetKind targetKind,
    CompilationTargetOS targetOS,
    CancellationToken cancellationToken);
