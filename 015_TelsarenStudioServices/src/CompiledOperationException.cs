/*
 * Exception for a failed C# build, carrying each compilation error so it can be shown.
 */
using System.Collections.Generic;
using System;

namespace Telsaren.Studio.Services;

internal sealed class CompiledOperationException(List<CompilationError> errors) : Exception("The C# build backend could not compile this project.")
{
    public List<CompilationError> Errors { get; } = errors;
}
