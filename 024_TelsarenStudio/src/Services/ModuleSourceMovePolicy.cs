/*
 * Rules for moving a source file into a module: which files may be nested at all, and whether
 * moving an enum would clash with a name already present in the target module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class ModuleSourceMovePolicy
{
    public static bool CanNest(SourceFile source) => CanNest(source.Kind, source.Name);

    /// <summary>
    /// &amp;&amp; binds tighter than or inside the pattern test, so the name check applies to every
    /// listed kind; only the class named "App" (any case) is excluded.
    /// </summary>
    internal static bool CanNest(SourceKind kind, string name) =>
        kind is SourceKind.Class or SourceKind.Enum && !(kind is SourceKind.Class && name.Equals("App", StringComparison.OrdinalIgnoreCase));

    public static bool HasEnumerationCollision(
        SourceFile source,
        SourceFile targetModule,
        IEnumerable<SourceFile> destinationSources)
    {
        if (source.Kind != SourceKind.Enum)
            return false;
        // A member of the target module's parsed code with the enum's name, compared ignoring
        // case, is a collision; when parsing yields null this check is skipped.
        if (new SourceMemberParser().Parse(targetModule.Code) is { } parsed &&
            parsed.Members.Any(member => member.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Otherwise another file of the same name collides if it belongs to the target, matched by
        // ParentModuleId when that is set and by ParentModule against the module's name when it is
        // not.
        return destinationSources.Any(candidate =>
            candidate != source &&
            candidate.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(candidate.ParentModuleId)
                ? candidate.ParentModule.Equals(targetModule.Name, StringComparison.OrdinalIgnoreCase)
                : candidate.ParentModuleId.Equals(targetModule.Id, StringComparison.OrdinalIgnoreCase)));
    }
}
