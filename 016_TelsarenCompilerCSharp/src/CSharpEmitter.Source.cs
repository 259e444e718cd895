using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.CodeAnalysis.Text;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

/// <summary>Maps one emitted C# line back to its source offset for diagnostics and debugger frames.</summary>
/// <param name="Line">The one-based physical line in the emitted C# text.</param>
/// <param name="Source">The original Telsaren source point for failures on that line.</param>
public sealed record GeneratedLineSource(int Line, BoundSourcePoint Source);
