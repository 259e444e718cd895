/*
 * Bundles a read-only list of designer control view models into one record.
 */
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views {
    internal sealed record MultiLabelVerticalTextAlignmentRowArguments(
        IReadOnlyList<DesignerControlViewModel> controls
    );
}
