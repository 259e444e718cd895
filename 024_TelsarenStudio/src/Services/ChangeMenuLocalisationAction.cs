using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undoes and redoes giving a toolbar menu node a new localisation key: the toolbar's layout and the
/// project's string tables change together.
/// </summary>
internal sealed class ChangeMenuLocalisationAction : IUndoAction
{
    private readonly MainWindowViewModel? _vm;
    private readonly TelsarenProject _project;
    private readonly SourceFile _file;
    private readonly string _beforeLayout;
    private readonly string _afterLayout;
    private readonly IReadOnlyList<LocalisedStringTable> _beforeTables;
    private readonly IReadOnlyList<LocalisedStringTable> _afterTables;

    internal ChangeMenuLocalisationAction(MainWindowViewModel? vm, TelsarenProject project, SourceFile file,
        string beforeLayout, string afterLayout,
        IReadOnlyList<LocalisedStringTable> beforeTables, IReadOnlyList<LocalisedStringTable> afterTables)
    {
        _vm = vm;
        _project = project;
        _file = file;
        _beforeLayout = beforeLayout;
        _afterLayout = afterLayout;
        _beforeTables = beforeTables;
        _afterTables = afterTables;
    }

    /// <summary>
    /// Copies of the project's tables in which the default locale's table holds the key, with the
    /// caption as its text when the key is new; the table is added when the project has none.
    /// </summary>
    internal static List<LocalisedStringTable> WithCaptionKey(TelsarenProject project, string key, string caption)
    {
        var tables = project.LocalisedStrings.Select(table => table.DeepClone()).ToList();
        var locale = project.Metadata.DefaultLocale;
        var table = tables.FirstOrDefault(candidate => string.Equals(candidate.Locale, locale, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            table = new LocalisedStringTable { Locale = locale };
            tables.Add(table);
        }
        table.Entries.TryAdd(key, caption);
        return tables;
    }

    public void Undo() => Apply(_beforeLayout, _beforeTables);

    public void Redo() => Apply(_afterLayout, _afterTables);

    private void Apply(string layout, IReadOnlyList<LocalisedStringTable> tables)
    {
        var snapshot = new ProjectLocalisationSnapshot(
            _project.Metadata.DefaultLocale,
            _project.Metadata.SupportedLocales.ToArray(),
            tables);
        if (_vm is not null)
            _vm.ApplyLocalisation(_project, snapshot);
        else
            snapshot.Apply(_project);
        _file.Layout = layout;
        _file.IsDirty = true;
    }
}
