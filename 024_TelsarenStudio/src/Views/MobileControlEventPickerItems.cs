/*
 * Turns a control type name into picker entries for that type's events, read from the mobile
 * standard-library catalog and sorted by name, ignoring case.
 */
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;
using Telsaren.StdLib;

namespace Telsaren.Studio.Views;

internal static class MobileControlEventPickerItems
{
    internal static List<EventDefinitionItem> Create(string controlType)
    {
        // Unknown names give an empty list. IsDefined also rejects numeric strings such as "42",
        // which TryParse accepts.
        if (!Enum.TryParse<MobileLayoutControlType>(
                controlType,
                ignoreCase: true,
                out var type) ||
            !Enum.IsDefined(type))
        {
            return [];
        }

        return StdLibMetadata.MobileCatalog
            .GetAllMembers(TypeSymbol.FromBuiltInName(type.ToString()))
            .Where(member => member.Kind == MemberDescriptorKind.Event)
            .OrderBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
            .Select(member =>
            {
                // Each parameter shows as "name As Type", using the declared type name when there
                // is one. The parameters are joined with ", " and wrapped in the event name to
                // form Signature.
                var parameters = string.Join(
                    ", ",
                    member.Parameters.Select(parameter =>
                        $"{parameter.Name} As {parameter.DeclaredTypeName ?? parameter.Type.ToString()}"));
                return new EventDefinitionItem
                {
                    Name = member.Name,
                    Parameters = parameters,
                    Signature = $"{member.Name}({parameters})",
                    Source = type.ToString(),
                    Description = member.Description
                };
            })
            .ToList();
    }
}
