using Avalonia.Controls;

namespace Telsaren.Studio.Views;

// Keeps dynamic inspector content deterministic instead of appending whichever
// section happens to be built next. Specialist controls and third-party
// properties may introduce new section names; they still retain a meaningful
// lifecycle position without changing the ordering of the fixed sections.
internal sealed class InspectorMetadata : Avalonia.AvaloniaObject
{
    internal static readonly Avalonia.AttachedProperty<string?> IdentityProperty =
        Avalonia.AvaloniaProperty.RegisterAttached<
            InspectorMetadata,
            Control,
            string?>("Identity");
}

internal static class InspectorOrganisation
{
    internal static int SectionOrder(string section) =>
        Services.Inspectors.InspectorPresentation.SectionOrder(section);

    internal static void AddSection(
        StackPanel panel,
        List<InspectorVisualContract.Section> sections,
        InspectorVisualContract.Section section,
        int order)
    {
        // Order is stored on the section so later insertions can compare against it.
        section.Order = order;
        // Sections are kept sorted by Order; the new section goes before the first one with a
        // strictly greater order, so equal orders keep insertion order.
        int insertAt = sections.FindIndex(existing => existing.Order > order);
        if (insertAt < 0)
        {
            panel.Children.Add(section.Expander);
            sections.Add(section);
        }
        else
        {
            // The panel index is looked up from the neighbour's expander because the panel may
            // hold children other than section expanders, so list and panel indices can differ.
            panel.Children.Insert(panel.Children.IndexOf(sections[insertAt].Expander), section.Expander);
            sections.Insert(insertAt, section);
        }
    }

    internal static string WebSection(
        string type,
        StdLib.Web.Controls.WebControlPropertyDescriptor property) =>
        Services.Inspectors.InspectorPresentation.Section(
            type,
            property.Name,
            property.InspectorSection,
            property.EditorKind == StdLib.Web.Controls.WebControlPropertyEditorKind.Colour);

    /// <summary>
    /// The explicit InspectorSection is authoritative for placement even when
    /// it differs from the title that will be displayed. Name-based defaults
    /// remain the fallback for unclassified properties and third-party
    /// controls.
    /// </summary>
    internal static int WebPropertyOrder(
        string type,
        StdLib.Web.Controls.WebControlPropertyDescriptor property,
        string? inspectorSection = null) =>
        Services.Inspectors.InspectorPresentation.PropertyOrder(
            type,
            property.Name,
            inspectorSection ?? WebSection(type, property));
}
