/*
 * Bundles solution, revision, node and snapshot with an owner held by weak reference, so the
 * record doesn't keep it alive.
 */
using System;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

internal sealed record NavigatorDragContext(
    WeakReference<MainWindowViewModel> Owner,
    TelsarenSolution Solution,
    long Revision,
    NavigatorNodeViewModel Node,
    NavigatorTransferSnapshot Snapshot);
