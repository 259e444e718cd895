/*
 * Writes freedesktop integration files for a desktop host under a share tree rooted at a chosen
 * base directory. These are a .desktop launcher, PNG icons in every supported hicolor size, and a
 * shared-mime-info package when file associations supply both a MIME type and an extension. Names,
 * identifier and icon name come from the project identity resolver, so the launcher's Icon key,
 * the icon files and the MIME file all use the same names. Each written file is returned as a
 * publish artifact tagged with the target runtime identifier, and a non-desktop host gets no files
 * and an empty list.
 */
using System.Xml.Linq;

namespace Telsaren.Studio.Services;

internal static class LinuxDesktopEntryBuilder
{
	internal static IReadOnlyList<PublishArtifact> WriteMetadata(PublishTargetContext context)
	{
		// This default layout writes into the publish directory and launches the executable by its
		// bare file name.
		return WriteMetadata(context, context.PublishDirectory, Path.GetFileName(context.ExecutablePath));
	}

	/// <summary>
	/// The caller supplies the base directory and the command, so the same metadata can be laid out
	/// under any root.
	/// </summary>
	internal static IReadOnlyList<PublishArtifact> WriteMetadata(
		PublishTargetContext context,
		string baseDirectory,
		string executableCommand)
	{
		if (!IsDesktopHost(context.Request.HostProjectPath))
		{
			return [];
		}

		var artifacts = new List<PublishArtifact>();
		var displayName = ProjectIdentityMetadata.ResolveDisplayName(
			context.Request.BuildSettings,
			context.Request.Metadata,
			context.AssemblyName);
		var applicationIdentifier = ProjectIdentityMetadata.ResolveEffectiveApplicationIdentifier(
			context.Request.BuildSettings,
			context.Request.Metadata,
			context.AssemblyName);
		var desktopFileName = ProjectIdentityMetadata.ResolveLinuxDesktopEntryFileName(
			context.Request.BuildSettings,
			context.Request.Metadata,
			context.AssemblyName);
		var iconName = ProjectIdentityMetadata.ResolveLinuxIconName(
			context.Request.BuildSettings,
			context.Request.Metadata,
			context.AssemblyName);
		var desktopOutputPath = Path.Combine(baseDirectory, "share", "applications", desktopFileName);
		Directory.CreateDirectory(Path.GetDirectoryName(desktopOutputPath)!);
		File.WriteAllText(desktopOutputPath, CreateDesktopEntryContent(
			context,
			displayName,
			iconName,
			applicationIdentifier,
			executableCommand));
		artifacts.Add(new PublishArtifact(
			"desktop-entry",
			desktopOutputPath,
			context.Request.Rid,
			desktopFileName));

		// Icons are written only when the request carries icons, and each supported size gets its
		// own folder; for example, size 256 gives share/icons/hicolor/256x256/apps/<icon>.png.
		if (!context.Request.EffectiveAppIcons.IsEmpty)
		{
			foreach (var size in Models.ApplicationIconSet.SupportedSizes)
			{
				var iconOutputPath = Path.Combine(baseDirectory, "share", "icons", "hicolor", $"{size}x{size}", "apps", $"{iconName}.png");
				Directory.CreateDirectory(Path.GetDirectoryName(iconOutputPath)!);
				File.WriteAllBytes(iconOutputPath, ApplicationIconResolver.ResolvePng(context.Request.EffectiveAppIcons, size));
				artifacts.Add(new PublishArtifact(
					"desktop-icon",
					iconOutputPath,
					context.Request.Rid,
					Path.GetFileName(iconOutputPath)));
			}
		}

		// Null means that no association qualified, so no mime-info artifact is added.
		var mimeInfoOutputPath = TryWriteMimeInfo(context, applicationIdentifier, iconName, baseDirectory);
		if (mimeInfoOutputPath is not null)
		{
			artifacts.Add(new PublishArtifact(
				"mime-info",
				mimeInfoOutputPath,
				context.Request.Rid,
				Path.GetFileName(mimeInfoOutputPath)));
		}

		return artifacts;
	}

	private static string CreateDesktopEntryContent(
		PublishTargetContext context,
		string displayName,
		string iconName,
		string applicationIdentifier,
		string executableCommand)
	{
		// File MIME types and URL schemes share one MimeType list; for example scheme "telsaren"
		// becomes "x-scheme-handler/telsaren". Duplicates are removed case-sensitively.
		var mimeTypes = context.Request.Metadata.FileAssociations
			.Where(association => !string.IsNullOrWhiteSpace(association.MimeType))
			.Select(association => association.MimeType.Trim())
			.Concat(context.Request.Metadata.UrlSchemes
				.SelectMany(scheme => scheme.Schemes)
				.Where(scheme => !string.IsNullOrWhiteSpace(scheme))
				.Select(scheme => $"x-scheme-handler/{scheme.Trim()}"))
			.Distinct(StringComparer.Ordinal)
			.ToList();
		// %U is added when some URL scheme is non-empty, so the launcher receives the opened URLs
		// (files come as file: URLs); otherwise %F is added only when some association is
		// non-empty, so the launcher then receives the opened file paths.
		var exec = executableCommand
			+ (context.Request.Metadata.UrlSchemes.Any(scheme => !scheme.IsEmpty()) ? " %U"
				: context.Request.Metadata.FileAssociations.Any(association => !association.IsEmpty()) ? " %F" : "");

		// Every free-text value passes through EscapeDesktopEntryValue so that it stays on its own
		// Key=value line.
		var builder = new List<string>
		{
			"[Desktop Entry]",
			"Version=1.0",
			"Type=Application",
			$"Name={EscapeDesktopEntryValue(displayName)}",
			$"Exec={EscapeDesktopEntryValue(exec)}",
			$"Icon={EscapeDesktopEntryValue(iconName)}",
			$"Categories={EscapeDesktopEntryValue(ResolveCategories(context.Request.Metadata))}",
			"Terminal=false",
			"StartupNotify=true",
			$"StartupWMClass={EscapeDesktopEntryValue(applicationIdentifier)}",
			$"X-Telsaren-ApplicationId={EscapeDesktopEntryValue(applicationIdentifier)}"
		};

		var publisherName = ProjectIdentityMetadata.ResolvePublisherName(context.Request.Metadata);
		if (!string.IsNullOrWhiteSpace(publisherName))
		{
			builder.Add($"X-Telsaren-Publisher={EscapeDesktopEntryValue(publisherName)}");
		}

		if (mimeTypes.Count > 0)
		{
			// The list ends with a semicolon, for example "text/plain;x-scheme-handler/telsaren;".
			builder.Add("MimeType=" + string.Join(';', mimeTypes) + ";");
		}

		// Lines are joined with the host's newline, and the file ends with one.
		return string.Join(Environment.NewLine, builder) + Environment.NewLine;
	}

	private static string? TryWriteMimeInfo(
		PublishTargetContext context,
		string applicationIdentifier,
		string iconName,
		string baseDirectory)
	{
		// An association qualifies only when it has a non-blank MIME type and at least one
		// non-blank extension; other associations are skipped here but can still add to MimeType
		// in the launcher.
		var associations = context.Request.Metadata.FileAssociations
			.Where(association => !string.IsNullOrWhiteSpace(association.MimeType)
				&& association.Extensions.Any(extension => !string.IsNullOrWhiteSpace(extension)))
			.ToList();

		if (associations.Count == 0)
		{
			return null;
		}

		var outputPath = Path.Combine(
			baseDirectory,
			"share",
			"mime",
			"packages",
			SanitizeMimeInfoFileName(applicationIdentifier) + ".xml");
		Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

		XNamespace ns = "http://www.freedesktop.org/standards/shared-mime-info";
		// Each association becomes one mime-type element with an optional comment taken from its
		// name, the shared icon and one glob per extension. XElement ignores a null child, so a
		// blank name adds nothing.
		var document = new XDocument(
			new XDeclaration("1.0", "UTF-8", null),
			new XElement(ns + "mime-info",
				associations.Select(association => new XElement(ns + "mime-type",
					new XAttribute("type", association.MimeType.Trim()),
					string.IsNullOrWhiteSpace(association.Name) ? null : new XElement(ns + "comment", association.Name.Trim()),
					new XElement(ns + "icon", new XAttribute("name", iconName)),
					association.Extensions
						.Select(NormalizeExtension)
						.Where(extension => !string.IsNullOrWhiteSpace(extension))
						.Select(extension => new XElement(ns + "glob", new XAttribute("pattern", $"*.{extension}")))))));

		File.WriteAllText(outputPath, document.ToString());
		return outputPath;
	}

	private static bool IsDesktopHost(string hostProjectPath)
	{
		return BundledHostLocator.IsDesktopHostPath(hostProjectPath);
	}

	/// <summary>
	/// Trims whitespace and then leading dots, so " .txt" becomes "txt", while a bare "." becomes
	/// empty and is then filtered out.
	/// </summary>
	private static string NormalizeExtension(string extension)
	{
		var normalized = extension.Trim();
		return normalized.TrimStart('.');
	}

	/// <summary>
	/// Carriage returns and line feeds become spaces and the ends are trimmed, so "My\nApp "
	/// becomes "My App".
	/// </summary>
	private static string EscapeDesktopEntryValue(string value)
	{
		return value.Replace("\r", " ").Replace("\n", " ").Trim();
	}

	/// <summary>
	/// Blank categories fall back to "Utility;". Otherwise a missing trailing semicolon is added,
	/// so "Development" becomes "Development;".
	/// </summary>
	private static string ResolveCategories(Models.ProjectMetadata metadata)
	{
		var categories = metadata.Installer.LinuxCategories.Trim();
		if (string.IsNullOrWhiteSpace(categories))
		{
			return "Utility;";
		}

		return categories.EndsWith(';') ? categories : categories + ";";
	}

	/// <summary>
	/// Lower-cases the identifier, replaces every character other than letters, digits, '.', '-'
	/// and '_' with '-', and then trims those three characters from the ends. For example,
	/// "Com.Example App!" becomes "com.example-app-" and then "com.example-app". An empty result
	/// falls back to "telsaren-app".
	/// </summary>
	private static string SanitizeMimeInfoFileName(string value)
	{
		var buffer = value.ToLowerInvariant().ToCharArray();
		for (var index = 0; index < buffer.Length; index++)
		{
			if (!char.IsLetterOrDigit(buffer[index]) && buffer[index] != '.' && buffer[index] != '-' && buffer[index] != '_')
			{
				buffer[index] = '-';
			}
		}

		var sanitized = new string(buffer).Trim('-', '.', '_');
		return string.IsNullOrWhiteSpace(sanitized) ? "telsaren-app" : sanitized;
	}
}
