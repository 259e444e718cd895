/*
 * Maps legacy members whose plain numbers stood for time values to replacements typed as Duration.
 * Each entry records the unit the old number used, its numeric type, where the value sits, and
 * whether the member was renamed. Small factory helpers build a fixed list. Find searches that
 * list by type name, member name, member kind, access direction and optional argument position,
 * and the first match wins. The unit helpers turn a DurationMigrationUnit into lowercase text or
 * into member names built from the unit's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

/// <summary>
/// One catalog row holds the old member and its new name, the unit and numeric type of the old
/// value, and the old and new signature text. ParameterOrdinal is the zero-based argument position
/// for inputs and is null for properties and returned values.
/// </summary>
internal sealed record DurationMigrationEntry(
	string DeclaringType,
	string LegacyMemberName,
	string NewMemberName,
	DurationMigrationMemberKind MemberKind,
	DurationMigrationAccess Access,
	DurationMigrationUnit Unit,
	TypeSymbol LegacyNumericType,
	int? ParameterOrdinal,
	bool ZeroMeansInfinite,
	bool IsRemovedOrRenamed,
	string LegacySignature,
	string NewSignature)
{
	/// <summary>
	/// Joins type, legacy name, kind, access and ordinal, and uses "-" when the ordinal is null;
	/// for the Sleep row the key starts "System.Sleep:Method:" and ends ":0".
	/// </summary>
	public string StableKey => $"{DeclaringType}.{LegacyMemberName}:{MemberKind}:{Access}:{ParameterOrdinal?.ToString() ?? "-"}";
}

internal static class DurationMigrationCatalog
{
	/// <summary>
	/// Read-only view of the fixed catalog, in declaration order.
	/// </summary>
	public static IReadOnlyList<DurationMigrationEntry> Entries => CatalogEntries;

	/// <summary>
	/// Returns the first entry whose type, name, kind and access all match, or null. Access matches
	/// when the entry's flags include the requested ones, so a read/write property answers both
	/// Input and Output requests. A null parameterOrdinal skips the position check. A given one
	/// never matches rows with a null ordinal. Example: Find("DateTime", "addhours", Method, Input,
	/// 0) returns the AddHours row with unit Hours.
	/// </summary>
	public static DurationMigrationEntry? Find(string declaringType, string memberName, DurationMigrationMemberKind kind, DurationMigrationAccess requiredAccess, int? parameterOrdinal = null)
	{
		// FirstOrDefault scans in list order, so if two rows ever fit the same query, the earlier
		// one is returned.
		return CatalogEntries.FirstOrDefault(entry =>
			TypeNamesMatch(entry.DeclaringType, declaringType) &&
			entry.LegacyMemberName.Equals(memberName, StringComparison.OrdinalIgnoreCase) &&
			entry.MemberKind == kind &&
			entry.Access.HasFlag(requiredAccess) &&
			(!parameterOrdinal.HasValue || entry.ParameterOrdinal == parameterOrdinal));
	}

	/// <summary>
	/// Milliseconds becomes "milliseconds".
	/// </summary>
	public static string UnitName(DurationMigrationUnit unit) => unit.ToString().ToLowerInvariant();

	/// <summary>
	/// Returns the enum name unchanged, e.g. "Seconds".
	/// </summary>
	public static string UnitMethod(DurationMigrationUnit unit) => unit.ToString();

	/// <summary>
	/// Prefixes "From", so Minutes gives "FromMinutes".
	/// </summary>
	public static string FactoryMethod(DurationMigrationUnit unit) => $"From{unit}";

	/// <summary>
	/// Prefixes "Total", so Days gives "TotalDays".
	/// </summary>
	public static string TotalProperty(DurationMigrationUnit unit) => $"Total{unit}";

	/// <summary>
	/// Accepts the catalog name exactly, ignoring case, or as the last dotted segment of a
	/// qualified name. "Net.TCPClient" matches "TCPClient", but "SQLiteDatabase" does not match the
	/// "Database" row because the dot is required.
	/// </summary>
	private static bool TypeNamesMatch(string expected, string actual)
	{
		return expected.Equals(actual, StringComparison.OrdinalIgnoreCase) ||
			actual.EndsWith("." + expected, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Input argument whose name stays the same; ordinal is the zero-based position of the argument
	/// that held the old number, e.g. 3 for the fourth AddAnimation argument.
	/// </summary>
	private static DurationMigrationEntry InputMethod(string type, string member, DurationMigrationUnit unit, TypeSymbol oldType, int ordinal, string oldSignature, string newSignature) =>
		new(type, member, member, DurationMigrationMemberKind.Method, DurationMigrationAccess.Input, unit, oldType, ordinal, false, false, oldSignature, newSignature);

	/// <summary>
	/// Constructors use the fixed member name "Constructor", so Find has to be called with that
	/// name and the Constructor kind.
	/// </summary>
	private static DurationMigrationEntry InputConstructor(string type, DurationMigrationUnit unit, TypeSymbol oldType, int ordinal, string oldSignature, string newSignature) =>
		new(type, "Constructor", "Constructor", DurationMigrationMemberKind.Constructor, DurationMigrationAccess.Input, unit, oldType, ordinal, false, false, oldSignature, newSignature);

	/// <summary>
	/// Property that is both read and written, so Access carries Input and Output; it has no
	/// ordinal, and ZeroMeansInfinite stays false unless passed.
	/// </summary>
	private static DurationMigrationEntry ReadWriteProperty(string type, string member, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature, bool zeroMeansInfinite = false) =>
		new(type, member, member, DurationMigrationMemberKind.Property, DurationMigrationAccess.Input | DurationMigrationAccess.Output, unit, oldType, null, zeroMeansInfinite, false, oldSignature, newSignature);

	/// <summary>
	/// Read-only property with only Output access, no ordinal and its name kept.
	/// </summary>
	private static DurationMigrationEntry OutputProperty(string type, string member, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature) =>
		new(type, member, member, DurationMigrationMemberKind.Property, DurationMigrationAccess.Output, unit, oldType, null, false, false, oldSignature, newSignature);

	/// <summary>
	/// Method whose return value held the number; old and new names are separate, but the renamed
	/// flag stays false.
	/// </summary>
	private static DurationMigrationEntry OutputMethod(string type, string oldMember, string newMember, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature) =>
		new(type, oldMember, newMember, DurationMigrationMemberKind.Method, DurationMigrationAccess.Output, unit, oldType, null, false, false, oldSignature, newSignature);

	/// <summary>
	/// Sets IsRemovedOrRenamed and fixes the ordinal at 0, the first argument.
	/// </summary>
	private static DurationMigrationEntry RenamedInputMethod(string type, string oldMember, string newMember, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature) =>
		new(type, oldMember, newMember, DurationMigrationMemberKind.Method, DurationMigrationAccess.Input, unit, oldType, 0, false, true, oldSignature, newSignature);

	/// <summary>
	/// Renamed read-only property with Output access, no ordinal and the renamed flag set.
	/// </summary>
	private static DurationMigrationEntry RenamedOutputProperty(string type, string oldMember, string newMember, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature) =>
		new(type, oldMember, newMember, DurationMigrationMemberKind.Property, DurationMigrationAccess.Output, unit, oldType, null, false, true, oldSignature, newSignature);

	/// <summary>
	/// Renamed method whose return value held the number, with Output access, no ordinal and the
	/// renamed flag set.
	/// </summary>
	private static DurationMigrationEntry RenamedOutputMethod(string type, string oldMember, string newMember, DurationMigrationUnit unit, TypeSymbol oldType, string oldSignature, string newSignature) =>
		new(type, oldMember, newMember, DurationMigrationMemberKind.Method, DurationMigrationAccess.Output, unit, oldType, null, false, true, oldSignature, newSignature);

	/// <summary>
	/// Find checks rows in this order. Rows sharing a member name, such as the Timeout properties,
	/// differ by declaring type. Timer appears twice, told apart by kind (Constructor vs Property).
	/// Units vary by type: Shell and database timeouts are milliseconds, while URLConnection,
	/// TCPClient, UDPSocket and WebSocket use seconds. Only Shell.Timeout and the two
	/// SerialConnection timeouts set ZeroMeansInfinite.
	/// </summary>
	private static readonly IReadOnlyList<DurationMigrationEntry> CatalogEntries =
	[
		InputMethod("System", "Sleep", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, 0, "Sleep(milliseconds As Integer)", "Sleep(duration As Duration)"),
		InputMethod("Task", "Delay", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, 0, "Delay(milliseconds As Integer[, token])", "Delay(duration As Duration[, token])"),
		InputConstructor("CancellationTokenSource", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, 0, "Constructor(timeoutMs As Integer)", "Constructor(delay As Duration)"),
		InputConstructor("Timer", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, 0, "Constructor(interval As Integer)", "Constructor(interval As Duration)"),
		InputMethod("Sprite", "AddAnimation", DurationMigrationUnit.Seconds, TypeSymbol.Double, 3, "AddAnimation(name, startFrame, endFrame, secondsPerFrame As Double)", "AddAnimation(name, startFrame, endFrame, frameDuration As Duration)"),

		ReadWriteProperty("Timer", "Interval", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Interval As Integer", "Interval As Duration"),
		ReadWriteProperty("Shell", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration", zeroMeansInfinite: true),
		ReadWriteProperty("SQLiteDatabase", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("MySQLDatabase", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("PostgreSQLDatabase", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("SQLServerDatabase", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("ODBCDatabase", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("Database", "Timeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("SerialConnection", "ReadTimeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "ReadTimeout As Integer", "ReadTimeout As Duration", zeroMeansInfinite: true),
		ReadWriteProperty("SerialConnection", "WriteTimeout", DurationMigrationUnit.Milliseconds, TypeSymbol.Integer, "WriteTimeout As Integer", "WriteTimeout As Duration", zeroMeansInfinite: true),
		ReadWriteProperty("URLConnection", "Timeout", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("TCPClient", "Timeout", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("UDPSocket", "Timeout", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("WebSocket", "Timeout", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "Timeout As Integer", "Timeout As Duration"),
		ReadWriteProperty("AudioPlayer", "Position", DurationMigrationUnit.Seconds, TypeSymbol.Double, "Position As Double", "Position As Duration"),
		OutputProperty("AudioPlayer", "Duration", DurationMigrationUnit.Seconds, TypeSymbol.Double, "Duration As Double", "Duration As Duration"),
		OutputMethod("DateTime", "Subtract", "Subtract", DurationMigrationUnit.Seconds, TypeSymbol.Double, "Subtract(other As DateTime) As Double", "Subtract(other As DateTime) As Duration"),
		RenamedInputMethod("DateTime", "AddDays", "Add", DurationMigrationUnit.Days, TypeSymbol.Double, "AddDays(value As Double)", "Add(duration As Duration)"),
		RenamedInputMethod("DateTime", "AddHours", "Add", DurationMigrationUnit.Hours, TypeSymbol.Double, "AddHours(value As Double)", "Add(duration As Duration)"),
		RenamedInputMethod("DateTime", "AddMinutes", "Add", DurationMigrationUnit.Minutes, TypeSymbol.Double, "AddMinutes(value As Double)", "Add(duration As Duration)"),
		RenamedInputMethod("DateTime", "AddSeconds", "Add", DurationMigrationUnit.Seconds, TypeSymbol.Double, "AddSeconds(value As Double)", "Add(duration As Duration)"),
		RenamedOutputProperty("TimeZone", "BaseOffsetSeconds", "BaseOffset", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "BaseOffsetSeconds As Integer", "BaseOffset As Duration"),
		RenamedOutputMethod("TimeZone", "OffsetSecondsAt", "OffsetAt", DurationMigrationUnit.Seconds, TypeSymbol.Integer, "OffsetSecondsAt(date As DateTime) As Integer", "OffsetAt(date As DateTime) As Duration"),
	];
}
