/*
 * Builds a plain-text support report from the current licence state, the local storage probe and
 * recent licence events, and pairs it with a timestamped file name. Create writes fixed sections
 * in order, each as "label: value" lines through AppendValue, and returns the finished text as an
 * immutable record. Nullable values are rendered as placeholders such as "(none)" or "(unknown)"
 * rather than blank. Paths and free text pass through the sanitising helpers, which rewrite the
 * user's home directory as "~" and, in free text, the machine name as "(machine name)".
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Telsaren.Studio.Services.Licensing;

/// <summary>
/// Session-local support information. It is deliberately redacted and excludes keys,
/// project/source contents, customer identifiers, machine names, clipboard text, etc.
/// </summary>
public sealed record LicenseDiagnosticReport(string Text, string SuggestedFileName)
{
	/// <summary>
	/// Storage and recentEvents may be null and are replaced with defaults before use. State and
	/// configuration are dereferenced directly, so they must not be null.
	/// </summary>
	public static LicenseDiagnosticReport Create(LicenseState state, LicenseStorageState? storage,
		LicenseConfiguration configuration, IReadOnlyList<LicenseDiagnosticEvent>? recentEvents = null)
	{
		// The time is captured once, so the "Generated at" line and the suggested file name carry
		// the same instant.
		var generatedAt = DateTimeOffset.UtcNow;
		var b = new StringBuilder();
		storage ??= LicenseStorageState.NotAvailable();
		// An empty array lets the event section test Count without a null check.
		recentEvents ??= Array.Empty<LicenseDiagnosticEvent>();

		b.AppendLine("Telsaren Studio Licence Diagnostics");
		b.AppendLine("================================");
		b.AppendLine();
		b.AppendLine("Privacy");
		b.AppendLine("-------");
		b.AppendLine("This report does not include the licence key, customer email, project names, source code, machine name, or user name.");
		b.AppendLine("Paths under the current user's home directory are shortened to `~`.");
		b.AppendLine();

		b.AppendLine("Report");
		b.AppendLine("------");
		AppendValue(b, "Generated at", FormatDate(generatedAt));
		AppendValue(b, "Diagnostics schema", "1");
		AppendValue(b, "Related issue", "https://issues.example/studio/issues/1059");
		b.AppendLine();

		b.AppendLine("Studio");
		b.AppendLine("------");
		AppendValue(b, "Version", StudioBuildInfo.Version);
		AppendValue(b, "Release date", configuration.StudioReleaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		AppendValue(b, "Licensing configured", configuration.IsConfigured ? "yes" : "no");
		AppendValue(b, "Accepted variant count", configuration.VariantIds.Count.ToString(CultureInfo.InvariantCulture));
		b.AppendLine();

		b.AppendLine("Platform");
		b.AppendLine("--------");
		AppendValue(b, "OS", RuntimeInformation.OSDescription);
		AppendValue(b, "Framework", RuntimeInformation.FrameworkDescription);
		AppendValue(b, "Runtime identifier", RuntimeInformation.RuntimeIdentifier);
		AppendValue(b, "Process architecture", RuntimeInformation.ProcessArchitecture.ToString());
		AppendValue(b, "OS architecture", RuntimeInformation.OSArchitecture.ToString());
		AppendValue(b, "Is Linux", OperatingSystem.IsLinux() ? "yes" : "no");
		AppendValue(b, "Is macOS", OperatingSystem.IsMacOS() ? "yes" : "no");
		AppendValue(b, "Is Windows", OperatingSystem.IsWindows() ? "yes" : "no");
		b.AppendLine();

		b.AppendLine("Environment");
		b.AppendLine("-----------");
		// Only the presence of HOME is reported, never its value.
		AppendValue(b, "HOME set", string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HOME")) ? "no" : "yes");
		AppendValue(b, "XDG_CONFIG_HOME", SanitisePathOrUnset(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")));
		AppendValue(b, "TELSAREN_STUDIO_APPDATA", SanitisePathOrUnset(Environment.GetEnvironmentVariable("TELSAREN_STUDIO_APPDATA")));
		AppendValue(b, "ApplicationData", SanitisePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
		AppendValue(b, "LocalApplicationData", SanitisePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
		AppendValue(b, "AppContext base directory", SanitisePath(AppContext.BaseDirectory));
		b.AppendLine();

		b.AppendLine("Current Licence State");
		b.AppendLine("---------------------");
		AppendValue(b, "Configured", state.IsConfigured ? "yes" : "no");
		AppendValue(b, "Condition", state.Condition.ToString());
		AppendValue(b, "Activated", state.IsActivated ? "yes" : "no");
		AppendValue(b, "Can use licensed features", state.CanUseLicensedFeatures ? "yes" : "no");
		AppendValue(b, "Development build", state.IsDevelopmentBuild ? "yes" : "no");
		AppendValue(b, "Offline", state.IsOffline ? "yes" : "no");
		AppendValue(b, "Requires renewal", state.RequiresRenewal ? "yes" : "no");
		AppendValue(b, "Activation usage", state.HasConfirmedActivationUsage ? $"{state.ActivationUsage} of {state.ActivationLimit} confirmed" : "(not confirmed)");
		AppendValue(b, "Licence status", state.LicenseStatus ?? "(none)");
		AppendValue(b, "Expires at", FormatDate(state.ExpiresAt));
		AppendValue(b, "Last checked", FormatDate(state.LastValidatedAt));
		// An unset release date (the struct default) is shown as "(none)" instead of a meaningless
		// year-one date.
		AppendValue(b, "Studio release date", state.StudioReleaseDate == default ? "(none)" : state.StudioReleaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		// A null reason becomes "(none)" first; SanitiseText then returns that text unchanged
		// because it holds neither the home path nor the machine name.
		AppendValue(b, "Failure reason", SanitiseText(state.FailureReason ?? "(none)"));
		AppendValue(b, "Local storage status", storage.Status);
		AppendValue(b, "Local storage detail", storage.UserMessage);
		b.AppendLine();

		b.AppendLine("Local Storage");
		b.AppendLine("-------------");
		AppendValue(b, "Directory", SanitisePath(storage.DirectoryPath));
		AppendValue(b, "Directory exists", storage.DirectoryExists ? "yes" : "no");
		AppendValue(b, "Licence state path", SanitisePath(storage.LicenseStatePath));
		AppendValue(b, "Licence state exists", storage.LicenseStateExists ? "yes" : "no");
		AppendValue(b, "Licence state bytes", FormatNullableLong(storage.LicenseStateBytes));
		AppendValue(b, "Licence state modified", FormatDate(storage.LicenseStateModifiedAt));
		AppendValue(b, "Secret path", SanitisePath(storage.SecretPath));
		AppendValue(b, "Secret exists", storage.SecretExists ? "yes" : "no");
		AppendValue(b, "Secret bytes", FormatNullableLong(storage.SecretBytes));
		AppendValue(b, "Secret modified", FormatDate(storage.SecretModifiedAt));
		AppendValue(b, "Has protected key", FormatNullableBool(storage.HasProtectedLicenseKey));
		AppendValue(b, "Has instance id", FormatNullableBool(storage.HasInstanceId));
		AppendValue(b, "Has signature", FormatNullableBool(storage.HasSignature));
		// A null signature version is labelled "(legacy)".
		AppendValue(b, "Signature version", storage.SignatureVersion?.ToString() ?? "(legacy)");
		AppendValue(b, "Last load detail", SanitiseText(storage.Detail));
		b.AppendLine();

		b.AppendLine("Recent Licence Events");
		b.AppendLine("---------------------");
		if (recentEvents.Count == 0)
			b.AppendLine("(none recorded in this Studio session)");
		else
		{
			// Each event becomes one pipe-separated line: time, operation, status, detail. Only
			// the detail is passed through SanitiseText.
			foreach (var ev in recentEvents)
			{
				b.Append(FormatDate(ev.TimestampUtc));
				b.Append(" | ");
				b.Append(ev.Operation);
				b.Append(" | ");
				b.Append(ev.Status);
				b.Append(" | ");
				b.AppendLine(SanitiseText(ev.Detail));
			}
		}

		// Because generatedAt is UTC, the stamp is the UTC year, month, day, hour, minute and
		// second with no separators inside each group.
		var suggestedFileName = "Telsaren-Studio-License-Diagnostics-" +
			generatedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
		return new LicenseDiagnosticReport(b.ToString(), suggestedFileName);
	}

	private static void AppendValue(StringBuilder builder, string label, string value)
	{
		builder.Append(label).Append(": ").AppendLine(value);
	}

	/// <summary>
	/// Nullable overload: null becomes "(none)", anything else uses the non-null formatter.
	/// </summary>
	private static string FormatDate(DateTimeOffset? value)
	{
		if (value is null)
			return "(none)";
		return FormatDate(value.Value);
	}

	private static string FormatDate(DateTimeOffset value)
	{
		// Converting to UTC first means values with any offset print on one common clock. The
		// invariant culture keeps digits and separators stable across locales.
		return value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
	}

	private static string FormatNullableLong(long? value)
	{
		if (value is null)
			return "(unknown)";

		return value.Value.ToString(CultureInfo.InvariantCulture);
	}

	private static string FormatNullableBool(bool? value)
	{
		if (value is null)
			return "(unknown)";

		return value.Value ? "yes" : "no";
	}

	/// <summary>
	/// Unlike SanitisePath, an empty or whitespace variable reads "(not set)" rather than
	/// "(empty)".
	/// </summary>
	private static string SanitisePathOrUnset(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return "(not set)";

		return SanitisePath(path);
	}

	/// <summary>
	/// Only a leading home prefix is shortened. For example, with home "/home/u",
	/// "/home/u/.config/app" becomes "~/.config/app", while "/home/u" itself is returned unchanged
	/// because it lacks the trailing slash.
	/// </summary>
	private static string SanitisePath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return "(empty)";

		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// Backslashes become forward slashes so Windows paths compare against the home path in one
		// form. The output therefore always uses forward slashes.
		var normalisedPath = path.Replace('\\', '/');
		// Trimming a trailing slash and then appending "/" in the check stops "/home/u" from
		// matching "/home/user2".
		var normalisedHome = home.Replace('\\', '/').TrimEnd('/');

		// An empty home value skips shortening. Otherwise a bare "/" prefix would match almost
		// every path.
		if (!string.IsNullOrWhiteSpace(normalisedHome) &&
			normalisedPath.StartsWith(normalisedHome + "/", StringComparison.Ordinal))
		{
			return "~" + normalisedPath.Substring(normalisedHome.Length);
		}

		return normalisedPath;
	}

	private static string SanitiseText(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
			return "(empty)";

		var normalised = value.Replace('\\', '/');
		// Unlike SanitisePath, every occurrence of the home path anywhere in the text is replaced,
		// not only a leading one.
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('\\', '/').TrimEnd('/');
		if (!string.IsNullOrWhiteSpace(home))
			normalised = normalised.Replace(home, "~", StringComparison.Ordinal);

		// The machine name is matched case-insensitively, so upper- or lower-case renderings of it
		// are all hidden.
		var machine = Environment.MachineName;
		if (!string.IsNullOrWhiteSpace(machine))
			normalised = normalised.Replace(machine, "(machine name)", StringComparison.OrdinalIgnoreCase);

		return normalised;
	}
}
