using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

/// <summary>
/// Output of all provider Parse() calls, fed into the compile step.
/// </summary>
public record CompilationSources(
    List<(string FileName, string Source)> Sources,
    Dictionary<string, string> RawSourceByFile,
    Dictionary<string, List<NestedSourceSegment>> NestedSegments,
    /// <summary>
    /// Generated filename (or nested synthetic filename) → source origin metadata.
    /// Populated by host providers so downstream events can route content to the
    /// correct project directory.
    /// </summary>
    Dictionary<string, CompilationSourceInfo> SourceMap,
    /// <summary>
    /// C#-only event handler sources (e.g. Avalonia XAML <c>/// OnInitialized</c>).
    /// Each entry is an embedded <c>///</c> block that must NOT be fed to the
    /// Telsaren compiler; instead its body is appended to the matching event class
    /// source before <c>CSharpCodeGenerator.Generate()</c>.
    /// </summary>
    IReadOnlyList<EventHandlerSourceInfo> EventHandlerSources,
    IBuiltInApiCatalog BuiltInApiCatalog,
    IReadOnlyList<WebPageLayoutManifestEntry> WebLayoutManifest,
    IReadOnlyList<CompilationError> WebLayoutDiagnostics)
{
    /// <summary>
    /// Mobile Layout artifacts derived from <c>.objolayout</c> components and
    /// <c>.objopagebindings</c> plans. Downstream emitters consume it to
    /// generate per-target page stubs and the TelsarenLayout.Runtime project.
    /// Web emitter does NOT consume this.
    /// </summary>
    public MobileCompilationManifest MobileManifest { get; init; }
}
