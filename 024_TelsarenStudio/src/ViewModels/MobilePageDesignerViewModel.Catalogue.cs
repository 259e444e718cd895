using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>The controls a mobile page can hold: the built-in types and the project's own control classes.</summary>
public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>The project's mobile control classes, collected afresh from its sources on each read.</summary>
    internal IReadOnlyList<MobileProjectControlDefinition> ProjectControlClasses =>
        _projectControlClasses = _project is null
            ? Array.Empty<MobileProjectControlDefinition>()
            : MobileProjectControlCatalog.CollectForProject(_project, []);

    /// <summary>
    /// Resolves a palette or class name: a built-in type (any case) stands for itself; a project
    /// class stands for its base type with the class as the instance class.
    /// </summary>
    internal bool TryResolvePaletteControl(string name, out MobileLayoutControlType type, out string? instanceClass)
    {
        instanceClass = null;
        if (Enum.TryParse(name, true, out type) && Enum.IsDefined(type)) return true;
        var definition = ProjectControlClasses.FirstOrDefault(candidate =>
            candidate.ClassName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (definition is null) return false;
        type = definition.BaseType;
        instanceClass = definition.ClassName;
        return true;
    }

    /// <summary>The classes a control may be switched to: its built-in type and the project classes built on it.</summary>
    internal IEnumerable<string> CompatibleControlClasses(MobileLayoutControl control) =>
        ProjectControlClasses.Where(definition => definition.BaseType == control.Type)
            .Select(definition => definition.ClassName)
            .Prepend(control.Type.ToString());
}
