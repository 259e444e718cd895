using Avalonia.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class NavigatorTabView
{
    /// <summary>
    /// Fills a source's "Add to" submenu: a method for every kind that has code members, an event
    /// for classes, windows, pages and interfaces, and event handlers where the source's class has
    /// events to handle. Each opens the source first and adds the member to it.
    /// </summary>
    private static void AddMemberMenuItems(MenuItem addMenu, MainWindowViewModel mainVm, NavigatorNodeViewModel node, SourceKind kind)
    {
        if (node.SourceFile is not { } sourceFile || kind == SourceKind.Enum)
            return;

        void AddMember(string header, MemberKind memberKind)
        {
            var item = new MenuItem { Header = header, IsEnabled = !mainVm.IsSolutionReadOnly };
            item.Click += (_, _) =>
            {
                mainVm.OpenFile(sourceFile);
                if (mainVm.ActiveTab is ItemTabViewModel tab && tab.SourceFile == sourceFile)
                    tab.AddNewMember(memberKind);
            };
            addMenu.Items.Add(item);
        }

        AddMember("Method", MemberKind.Sub);
        if (kind != SourceKind.Module)
            AddMember("Event", MemberKind.Event);
        if (kind is SourceKind.Window or SourceKind.WebPage)
        {
            var handler = new MenuItem { Header = "Event Handler…", IsEnabled = !mainVm.IsSolutionReadOnly };
            handler.Click += (_, _) =>
            {
                mainVm.OpenFile(sourceFile);
                mainVm.AddEventHandlerCommand.Execute(null);
            };
            addMenu.Items.Add(handler);
        }
    }
}
