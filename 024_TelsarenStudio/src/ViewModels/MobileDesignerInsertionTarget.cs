using System;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Where a control dropped, pasted or moved on a mobile page goes: the group, and within it the
/// row, column or expander that takes it, before (or after) the named sibling. No sibling
/// appends it.
/// </summary>
public sealed record MobileDesignerInsertionTarget(
    MobileLayoutGroupSlot Group,
    Guid? BeforeControlId,
    Guid? AfterControlId = null,
    Guid? RowId = null,
    Guid? ColumnId = null,
    Guid? ExpanderId = null);
