/*
 * Registers the client-side view of the ListBox type with the compiler's built-in type registry,
 * taking its members from the ListBox entry in WebControlApiDescriptors. A member is registered
 * only if it is a client-executed event, a property on the fixed viewport list, or a method on the
 * fixed method list; every other member stays unregistered. It then adds three helper types: a
 * cell hit result with integer and double properties, and two value sets for cell types and sort
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.WorkerProtocol;

namespace Telsaren.StdLib;

internal static class WebListBoxClientApi
{
    public static void Register(BuiltInTypeRegistry registry)
    {
        registry.SetTypeBaseName("ListBox", "Control");
        // Name lookups ignore case, so a descriptor member spelled "rowcount" still matches
        // "RowCount".
        var viewportProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RowCount", "ColumnCount", "RowHeight", "HeaderHeight", "FrozenColumnCount",
            "SelectedRowCount", "SelectedRowIndex", "SelectedRowText", "SortedColumnIndex", "SortAscending",
            "SortDirection", "TopVisibleRowIndex", "Width", "Height", "IsVirtual", "IsLoading", "LoadError",
            "ScrollX", "ScrollY"
        };
        var viewportMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Constructor", "CellTextAt", "CellChecked", "CellTypeAt",
            "ColumnType", "HeaderText", "ColumnTextAlignment", "ColumnVisible", "PaintValue", "RowAtPoint", "CellAtPoint", "RowTextAt", "Refresh", "RefreshRow",
            "RefreshRows"
        };
        foreach (WebApiMemberDescriptor member in WebControlApiDescriptors.Find("ListBox").Members)
        {
            if (member.Kind == WebApiMemberKind.Event && member.ExecutionSide == WebApiExecutionSide.Client)
            {
                // A Void event type is passed as null, so only events that return a value register
                // a result type.
                registry.RegisterEvent("ListBox", member.Name, member.Parameters.ToList(), member.Type == TypeSymbol.Void ? null : member.Type, member.Description);
            }
            else if (member.Kind == WebApiMemberKind.Property && viewportProperties.Contains(member.Name))
            {
                registry.RegisterProperty("ListBox", member.Name, member.Type, true, false, "Reads the current immutable ListBox viewport snapshot.");
            }
            else if (member.Kind == WebApiMemberKind.Method
                && viewportMethods.Contains(member.Name)
                && !member.Parameters.Any(parameter => parameter.IsAssigns))
            {
                // A listed method is still skipped when any of its parameters has IsAssigns set,
                // so such overloads never reach the client registry.
                registry.RegisterMethod("ListBox", member.Name, member.Parameters.ToList(), member.Type, description: "Reads or refreshes the current ListBox viewport. Server tags and data changes are unavailable; use PaintValue for drawing data.");
            }
        }
        registry.SetTypeBaseName("ListBoxCellHit", "Object");
        foreach (string property in new[] { "Row", "Column" })
        {
            registry.RegisterProperty("ListBoxCellHit", property, TypeSymbol.Integer, true, false);
        }
        foreach (string property in new[] { "X", "Y", "Width", "Height" })
        {
            registry.RegisterProperty("ListBoxCellHit", property, TypeSymbol.Double, true, false);
        }

        registry.SetTypeBaseName("ListBoxCellType", "Object");
        // Each value is registered as a property of its own type, ListBoxCellType, with the final
        // flag true, unlike the cell hit properties above.
        foreach (string property in new[] { "Normal", "CheckBox", "Editable" })
        {
            registry.RegisterProperty("ListBoxCellType", property, TypeSymbol.ListBoxCellType, true, true);
        }

        registry.SetTypeBaseName("ListBoxSortDirection", "Object");
        foreach (string property in new[] { "None", "Ascending", "Descending" })
        {
            registry.RegisterProperty("ListBoxSortDirection", property, TypeSymbol.ListBoxSortDirection, true, true);
        }
    }
}
