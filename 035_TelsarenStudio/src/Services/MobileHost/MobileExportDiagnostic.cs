namespace Telsaren.Studio.Services.MobileHost;

/// <summary>One problem that blocks a mobile export: a stable code (such as mob.export.icon.invalid) and the message shown.</summary>
internal sealed record MobileExportDiagnostic(string Code, string Message);
