/*
 * Turns a validated package archive into a plain-text listing of its exported API, with one
 * indented line per type, member, enum and enum value. Describe writes the archive itself and then
 * each bundled dependency archive through AppendPackage, which hands each member to AppendMember.
 * Methods and events also go through AppendParameters. The builder is the only shared state, so
 * output order follows the archive's own type, member and dependency lists.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// Renders an archive's exported API as an Telsaren-shaped, line-oriented text document.
/// </summary>
public static class ApiSurfaceText
{
    /// <summary>
    /// Renders the package's own exported API, followed — when the archive bundles
    /// dependency archives — by each dependency's API, one paragraph per package.
    /// </summary>
    public static string Describe(ValidatedPackageArchive archive)
    {
        var builder = new StringBuilder();
        AppendPackage(builder, archive);
        foreach (var dependency in archive.DependencyArchives)
        {
            // The previous package's last line already ends with a newline, so these two calls
            // leave two empty lines before the next heading.
            builder.AppendLine();
            builder.AppendLine();
            AppendPackage(builder, dependency);
        }

        // Drops only the trailing newline left by the final AppendLine, so the result ends on its
        // last content line.
        return builder.ToString().TrimEnd('\r', '\n');
    }

    private static void AppendPackage(StringBuilder builder, ValidatedPackageArchive archive)
    {
        builder.Append("Exported API (Telsaren view) of ").AppendLine(archive.Identity);
        foreach (var type in archive.Api.Types)
        {
            builder.Append("  ").AppendLine(type.Name);
            foreach (var member in type.Members)
            {
                AppendMember(builder, member);
            }
        }

        foreach (var @enum in archive.Api.Enums)
        {
            builder.Append("  ").Append(@enum.Name).AppendLine(" (enum)");
            foreach (var value in @enum.Values)
            {
                builder.Append("    ").Append(value.Name).Append(" = ").AppendLine(value.Value.ToString());
            }
        }
    }

    private static void AppendMember(StringBuilder builder, ApiMember member)
    {
        builder.Append("    ");
        // Constants use their own one-line format and return early, so the Shared prefix,
        // parameter list and read-only marker are never written for them.
        if (member.Kind == "constant")
        {
            var value = member.GetConstantValue();
            // Strings are JSON-serialized so they appear quoted and escaped: a"b becomes "a\"b".
            // Other values use the invariant culture so that 1.5 never prints as 1,5.
            var literal = value is string text
                ? JsonSerializer.Serialize(text)
                : Convert.ToString(value, CultureInfo.InvariantCulture);

            builder.Append("Const ").Append(member.Name).Append(" As ").Append(member.ReturnTypeName).Append(" = ")
                .AppendLine(literal);
            return;
        }

        if (member.IsShared)
        {
            builder.Append("Shared ");
        }

        if (member.Kind == "event")
        {
            builder.Append("Event ").Append(member.Name);
            AppendParameters(builder, member);
            builder.AppendLine();
            return;
        }

        // A method named Constructor is shown as New, for example "New(x As Integer)".
        var displayName = member.Kind == "method" && member.Name == "Constructor"
            ? "New"
            : member.Name;

        builder.Append(displayName);
        if (member.Kind == "method")
        {
            AppendParameters(builder, member);
        }

        // An empty or "Nothing" return type is left off, so such members show no As clause.
        if (!string.IsNullOrEmpty(member.ReturnTypeName) && member.ReturnTypeName != "Nothing")
        {
            builder.Append(" As ").Append(member.ReturnTypeName);
        }

        if (member.Kind == "property" && member.IsReadonly)
        {
            builder.Append(" (read-only)");
        }

        builder.AppendLine();
    }

    private static void AppendParameters(StringBuilder builder, ApiMember member)
    {
        builder.Append('(');
        // Parameters are comma-separated, and an empty list still prints "()".
        for (var index = 0; index < member.Parameters.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            var parameter = member.Parameters[index];
            if (parameter.IsAssigns)
            {
                builder.Append("Assigns ");
            }

            builder.Append(parameter.Name).Append(" As ").Append(parameter.TypeName);
            if (parameter.IsOptional)
            {
                // The default value is appended as stored, without quoting or formatting.
                builder.Append(" = ").Append(parameter.DefaultValue);
            }
        }

        builder.Append(')');
    }
}
