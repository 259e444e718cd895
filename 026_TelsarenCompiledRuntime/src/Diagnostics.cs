/*
 * Builds support reports for runtime failures. The identity record gathers backend and ABI
 * constants, fields from an optional image manifest, the .NET runtime and RID, and the provider's
 * version. Capture turns an exception into a report once and caches it on the exception, so later
 * captures reuse it. A report renders as user text and can be saved as JSON into a directory that
 * keeps a bounded number of such files.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed record CompiledRuntimeIdentity(string Backend, string RuntimeAbi, int ImageSchema,
    string? CompilerVersion, string? ReferenceVersion, string? ImageIdentity,
    string Runtime, string Rid, string ProviderVersion)
{
    /// <summary>
    /// With no manifest the three image fields are null; a missing informational version becomes
    /// "unknown".
    /// </summary>
    internal static CompiledRuntimeIdentity Current(CompiledImageManifest? image) =>
        new("CSharp", "telsaren-compiled-c09-37", 2,
            image?.CompilerVersion, image?.ReferenceVersion, image?.InputIdentity, RuntimeInformation.FrameworkDescription,
            RuntimeInformation.RuntimeIdentifier, typeof(CompiledExecution).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown");
}

public sealed record CompiledFailureReport(string SupportId, string Message, SourceLocation Source,
    IReadOnlyList<DebugFrame> Frames, CompiledRuntimeIdentity Identity, bool IsBackendDefect)
{
    /// <summary>
    /// A private object key means only Capture reads or writes the cached report in Exception.Data.
    /// </summary>
    private static readonly object DataKey = new();

    internal static CompiledFailureReport Capture(Exception error, CompiledRuntimeIdentity identity,
        SourceLocation source, IReadOnlyList<DebugFrame> frames)
    {
        // Capturing the same exception again returns the first report, so its support identifier
        // stays stable.
        if (error.Data[DataKey] is CompiledFailureReport existing) return existing;
        var runtime = error as RuntimeError;
        // Any exception other than RuntimeError gets a generic message, the caller's source and
        // frames, and is flagged as a backend defect; a RuntimeError keeps its own message (cut to
        // 8192 characters) and origin stack, and only the first 32 frames are kept.
        var report = new CompiledFailureReport(Guid.NewGuid().ToString("N"), runtime is null ? "The C# runtime could not complete this operation." : Limit(runtime.DiagnosticMessage),
            runtime?.Location ?? source, (runtime?.OriginCallStack ?? frames).Take(32).ToArray(), identity, runtime is null);
        error.Data[DataKey] = report;
        return report;
    }

    public static CompiledFailureReport ForHost(Exception error) =>
        Capture(error, CompiledRuntimeIdentity.Current(null), SourceLocation.None, Array.Empty<DebugFrame>());

    public string UserText => $"{Source}: {Message}\nSupport identifier: {SupportId}." +
        string.Concat(Frames.Select(frame => $"\n  at {frame.Name} ({frame.Location})"));

    public override string ToString() => UserText;

    public string? SavePrivate(string directory, Exception error)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "runtime-" + SupportId + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                Report = this, Exception = Limit(error.ToString())
            }));
            // Skipping the 31 newest other reports leaves at most 32 runtime-*.json files,
            // counting the one just written.
            foreach (var file in Directory
                .EnumerateFiles(directory, "runtime-*.json").Where(f => !string.Equals(f, path, StringComparison.Ordinal)).OrderByDescending(File.GetLastWriteTimeUtc).Skip(31))
                File.Delete(file);
            return path;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Keeps only the first 8192 characters of longer text.
    /// </summary>
    private static string Limit(string text) => text.Length <= 8192 ? text : text[..8192];
}
