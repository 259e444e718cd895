/*
 * Holds the diagnostic codes, access flags, member kinds and time units used for duration
 * migration diagnostics.
 */
namespace Telsaren.Compiler;

internal static class DurationDiagnosticCodes
{
    public const string LegacyNumericInput = "DUR001";
    public const string ChangedNumericOutput = "DUR002";
    public const string RemovedOrRenamedMember = "DUR003";
    public const string LegacyInfiniteSentinel = "DUR004";
    public const string GeneralMismatch = "DUR005";
}

/// <summary>
/// Input and Output are separate bits, so combining them gives Input | Output with value 3, and
/// None (0) means neither.
/// </summary>
[Flags]
internal enum DurationMigrationAccess
{
    None = 0,
    Input = 1,
    Output = 2
}

internal enum DurationMigrationMemberKind
{
    Constructor,
    Method,
    Property
}

internal enum DurationMigrationUnit
{
    Milliseconds,
    Seconds,
    Minutes,
    Hours,
    Days
}
