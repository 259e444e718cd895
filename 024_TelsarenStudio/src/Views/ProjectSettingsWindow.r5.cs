using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow
{
    /// <summary>
    /// Hands the window's compiled templates (XamlClosure_33, the selectable worker list) to the
    /// lists of ProjectSettingsWindow.axaml that show them.
    /// </summary>
    private void ApplyItemTemplates()
    {
        var services = new WindowServices(this);
        this.FindControl<ItemsControl>("FileAssociationList")!.ItemTemplate =
            new FuncDataTemplate<EditableFileAssociationViewModel>((_, _) => (Control)XamlClosure_33.Build_3(services));
        foreach (var picker in new[] { "LocalisationLocalePicker", "BuiltInTextLocalePicker" })
            this.FindControl<ComboBox>(picker)!.ItemTemplate =
                new FuncDataTemplate<LocalisationLocaleViewModel>((_, _) => (Control)XamlClosure_33.Build_12(services));
        this.FindControl<ItemsControl>("BuiltInTextGroupList")!.ItemTemplate =
            new FuncDataTemplate<BuiltInTextGroupViewModel>((_, _) => (Control)XamlClosure_33.Build_13(services));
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

    private partial class XamlClosure_33
    {
        // One row of the button table and of the slider table: the row builder of
        // ProjectSettingsWindow.xaml.cs, whose translation box edits the row's Translation.
        public static object Build_14(IServiceProvider serviceProvider) => BuildTranslationRow();

        public static object Build_15(IServiceProvider serviceProvider) => BuildTranslationRow();
    }
}
