namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// One finding about a package, lock, descriptor or API record: a stable OBP code, its severity and
/// a readable message.
/// </summary>
public sealed record PluginDiagnostic(string Code, PluginDiagnosticSeverity Severity, string Message)
{
    public override string ToString() => $"{Code}: {Message}";
}

/// <summary>
/// Thrown when a package contract is broken; carries every diagnostic that was found.
/// </summary>
public sealed class PluginContractException : Exception
{
    public PluginContractException(IReadOnlyList<PluginDiagnostic> diagnostics)
        : base(string.Join(Environment.NewLine, diagnostics))
    {
        Diagnostics = diagnostics;
    }

    public IReadOnlyList<PluginDiagnostic> Diagnostics { get; }
}

/// <summary>
/// Collects diagnostics while a record is read, so one pass reports every problem it finds.
/// </summary>
internal sealed class DiagnosticBuilder
{
    private readonly List<PluginDiagnostic> _diagnostics = new();

    public bool HasErrors => _diagnostics.Any(static d => d.Severity == PluginDiagnosticSeverity.Error);

    public void AddError(string code, string message) =>
        _diagnostics.Add(new PluginDiagnostic(code, PluginDiagnosticSeverity.Error, message));

    /// <summary>Throws every collected diagnostic together once any error was recorded.</summary>
    public void ThrowIfErrors()
    {
        if (HasErrors)
        {
            throw new PluginContractException(ToList());
        }
    }

    public IReadOnlyList<PluginDiagnostic> ToList() => _diagnostics.ToArray();
}
