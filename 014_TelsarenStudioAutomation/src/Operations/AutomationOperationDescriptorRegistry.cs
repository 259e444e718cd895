/*
 * Resolves an automation operation ID string to its descriptor by matching it against the ID
 * constants of the studio, build plan, document, data model and source operation groups. The
 * caller gets back the descriptor property paired with that constant, or an
 * InvalidOperationException naming the ID. To add an operation, it needs both its ID constant and
 * its own arm here, or lookups for it throw.
 */
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Kernel.ScriptHost;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public static class AutomationOperationDescriptorRegistry
{
    /// <summary>
    /// Matching is an exact, case-sensitive string comparison: "Studio.Get-Info" misses
    /// "studio.get-info" and throws. A null ID also falls through to the discard arm. Because each
    /// arm is a constant pattern, two groups that share one ID value would stop this switch from
    /// compiling.
    /// </summary>
    public static AutomationOperationDescriptor GetDescriptor(string operationId)
    {
        return operationId switch
        {
            StudioOperations.GetInfoId => StudioOperations.GetInfo,
            StudioOperations.AppendOutputId => StudioOperations.AppendOutput,
            StudioOperations.ClearOutputId => StudioOperations.ClearOutput,
            StudioOperations.ShowNotificationId => StudioOperations.ShowNotification,
            BuildPlanOperations.ReadId => BuildPlanOperations.Read,
            DocumentOperations.GetId => DocumentOperations.Get,
            DocumentOperations.CreateTopLevelId => DocumentOperations.CreateTopLevel,
            DocumentOperations.CreateChildId => DocumentOperations.CreateChild,
            DocumentOperations.MoveId => DocumentOperations.Move,
            DocumentOperations.RenameId => DocumentOperations.Rename,
            DocumentOperations.DeleteId => DocumentOperations.Delete,
            DataModelOperations.CreateClassId => DataModelOperations.CreateClass,
            DataModelOperations.UpdateClassId => DataModelOperations.UpdateClass,
            DataModelOperations.SetClassBaseClassId =>
                DataModelOperations.SetClassBaseClass,
            DataModelOperations.CreatePropertyId => DataModelOperations.CreateProperty,
            DataModelOperations.UpdatePropertyId => DataModelOperations.UpdateProperty,
            DataModelOperations.SetPropertyTypeId => DataModelOperations.SetPropertyType,
            DataModelOperations.ReorderPropertiesId =>
                DataModelOperations.ReorderProperties,
            DataModelOperations.DeletePropertyId => DataModelOperations.DeleteProperty,
            SourceOperations.GetMetadataId => SourceOperations.GetMetadata,
            SourceOperations.RenameId => SourceOperations.Rename,
            SourceOperations.MoveId => SourceOperations.Move,
            SourceOperations.DeleteId => SourceOperations.Delete,
            _ => throw new InvalidOperationException(
                $"Unknown automation operation ID: {operationId}")
        };
    }
}
