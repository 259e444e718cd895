/*
 * Builds picker items from the mobile standard-library catalog: the type name selects a control
 * kind, and that kind's events become items sorted case-insensitively by name.
 */
using System.Linq;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class MobileControlEventPickerItems
{
    internal static List<EventDefinitionItem> Create(string controlType)
    {
        // Unknown names give an empty list; IsDefined also rejects numeric text such as "99",
        // which TryParse accepts.
        if (!Enum.TryParse(controlType, ignoreCase: true, out MobileLayoutControlType typeKind)
            || !Enum.IsDefined(typeKind))
        {
            return [];
        }

        return StdLibMetadata.MobileCatalog.GetAllMembers(
                TypeSymbol.FromBuiltInName(typeKind.ToString()))
            .Where(member => member.Kind == MemberDescriptorKind.Event)
            .OrderBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
            .Select(member =>
            {
                // Parameters read as "name As type", preferring the declared type name, joined
                // with commas, e.g. "x As Integer, y As Integer".
                string parameters = string.Join(", ", member.Parameters.Select(parameter =>
                    parameter.Name + " As " +
                    (parameter.DeclaredTypeName ?? parameter.Type.ToString())));
                return new EventDefinitionItem
                {
                    Name = member.Name,
                    Parameters = parameters,
                    Signature = member.Name + "(" + parameters + ")",
                    Source = typeKind.ToString(),
                    Description = member.Description
                };
            })
            .ToList();
    }
}
