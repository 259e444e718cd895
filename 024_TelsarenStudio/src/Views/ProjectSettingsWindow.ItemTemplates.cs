using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow
{
    /// <summary>
    /// Hands the window's compiled templates (TemplateBuilders, the selectable worker list) to the
    /// lists of ProjectSettingsWindow.axaml that show them.
    /// </summary>
    private void ApplyItemTemplates()
    {
        var services = new WindowServices(this);
        this.FindControl<ItemsControl>("FileAssociationList")!.ItemTemplate =
            new FuncDataTemplate<EditableFileAssociationViewModel>((_, _) => (Control)TemplateBuilders.BuildFileAssociation(services));
        foreach (var picker in new[] { "LocalisationLocalePicker", "BuiltInTextLocalePicker" })
            this.FindControl<ComboBox>(picker)!.ItemTemplate =
                new FuncDataTemplate<LocalisationLocaleViewModel>((_, _) => (Control)TemplateBuilders.BuildLocaleItem(services));
        this.FindControl<ItemsControl>("BuiltInTextGroupList")!.ItemTemplate =
            new FuncDataTemplate<BuiltInTextGroupViewModel>((_, _) => (Control)TemplateBuilders.BuildBuiltInTextGroup(services));
        var workers = this.FindControl<ItemsControl>("WorkerProjectList")!;
        workers.ItemsPanel = SelectableItemsPanel;
        workers.ItemTemplate = SelectableItemTemplate;
    }

    /// <summary>The services the closures ask for: the window as the root object.</summary>
    private sealed class WindowServices(ProjectSettingsWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private partial class TemplateBuilders
    {
        // One row of the button table and of the slider table: the row builder of
        // ProjectSettingsWindow.xaml.cs, whose translation box edits the row's Translation.
        public static object BuildButtonRow(IServiceProvider serviceProvider) => BuildTranslationRow();

        public static object BuildSliderRow(IServiceProvider serviceProvider) => BuildTranslationRow();
    }
}
