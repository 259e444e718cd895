/*
 * Maps CLR types in plugin entry assemblies to the qualified names each plugin plan declares, and
 * rewrites declared constructor signatures into runtime form. A type's name is the assembly's
 * plugin namespace plus its export alias, or plus its own name when no alias is given. Only
 * public, non-nested, non-enum exported types are considered, and a name is kept only when the
 * plan lists it. Attributes are read as metadata through CustomAttributeData, so attribute
 * constructors never run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

internal static class PluginTypeMapping
{
    public static IReadOnlyDictionary<Type, string> CollectExportedTypeNames(IReadOnlyList<PluginPackagePlan> plans)
    {
        var result = new Dictionary<Type, string>();
        foreach (PluginPackagePlan plan in plans)
        {
            HashSet<string> plannedTypes = plan.Types.Select(t => t.QualifiedName).ToHashSet(StringComparer.Ordinal);
            string? pluginNamespace = ReadPluginNamespace(plan.EntryAssemblyInstance);
            if (pluginNamespace is null)
            {
                // An assembly lacking the plugin attribute or its Namespace argument contributes
                // no types.
                continue;
            }

            foreach (Type type in LoadableTypes(plan.EntryAssemblyInstance))
            {
                if (!type.IsPublic || type.IsNested || type.IsEnum)
                {
                    continue;
                }

                CustomAttributeData? attribute = CustomAttributeData.GetCustomAttributes(type).FirstOrDefault(data => data.AttributeType == typeof(TelsarenExportAttribute));
                if (attribute is null)
                {
                    continue;
                }

                string? aliasValue = attribute.NamedArguments.Where(a => string.Equals(a.MemberName, nameof(TelsarenExportAttribute.Name), StringComparison.Ordinal)).Select(a => a.TypedValue.Value as string).FirstOrDefault();
                string qualified = pluginNamespace + "." + (aliasValue ?? type.Name);
                if (plannedTypes.Contains(qualified))
                {
                    // TryAdd keeps the first name if one Type is seen under several plans.
                    result.TryAdd(type, qualified);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Example: "String,Color,Integer()" with Color in the enum set becomes "String,Integer,Array".
    /// Tokens are compared untrimmed, so spaces after commas stop matches.
    /// </summary>
    public static string RuntimeConstructorSignature(string declaredParameterTypeSignature, IReadOnlySet<string> enumQualifiedNames)
    {
        if (declaredParameterTypeSignature.Length == 0)
        {
            return "";
        }

        string[] tokens = declaredParameterTypeSignature.Split(',');
        for (int index = 0; index < tokens.Length; index++)
        {
            if (tokens[index].EndsWith("()", StringComparison.Ordinal))
            {
                tokens[index] = "Array";
                continue;
            }

            if (enumQualifiedNames.Contains(tokens[index]))
            {
                tokens[index] = "Integer";
            }
        }

        return string.Join(",", tokens);
    }

    private static string? ReadPluginNamespace(Assembly assembly)
    {
        CustomAttributeData? attribute = CustomAttributeData.GetCustomAttributes(assembly).FirstOrDefault(data => data.AttributeType == typeof(TelsarenPluginAttribute));
        return attribute?.NamedArguments.Where(a => string.Equals(a.MemberName, nameof(TelsarenPluginAttribute.Namespace), StringComparison.Ordinal)).Select(a => a.TypedValue.Value as string).FirstOrDefault();
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // When some types fail to load, the loaded ones are still scanned and the null entries
            // are dropped.
            return exception.Types.Where(t => t is not null)!;
        }
    }
}
