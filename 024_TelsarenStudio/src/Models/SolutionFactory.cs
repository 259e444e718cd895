/*
 * Builds new solutions and their starter projects from fixed template text. CreateNew wraps a
 * single project from CreateProject. CreateProject picks the App class code by project type and
 * then adds type-specific sources: a menu bar and window for desktop, a web page for web, and a
 * mobile page with a navigation tree for mobile. CreateDefaultMenuBarLayout passes the built-in
 * menu XML through MenuBarSerializer so that the menu bar carries the requested name.
 */
using System;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

public static class SolutionFactory
{
    private const string CommandLineAppCode = "Class App Inherits CommandLineApplication\nEvent Run(args() As String) As Integer\nPrint(\"Hello, world!\")\nEnd Event\nEnd Class";
    private const string DesktopAppCode = "Class App Inherits DesktopApplication\n\nEnd Class";
    private const string WebAppCode = "Class App Inherits WebApplication\n\nEnd Class";
    private const string WorkerAppCode = "Class App Inherits WorkerApplication\nEvent Run(job As WorkerJobContext) As WorkerMessage\nReturn New WorkerMessage(job.Message.Data)\nEnd Event\nEnd Class";
    private const string DefaultMenuBarLayout = """
        <MenuBar name="MainMenuBar">
          <Menu name="fileMenu" text="File">
            <MenuItem name="newItem" text="New" shortcut="Ctrl+N" />
            <MenuItem name="openItem" text="Open" shortcut="Ctrl+O" />
            <MenuSeparator />
            <MenuItem name="saveItem" text="Save" shortcut="Ctrl+S" />
            <MenuItem name="saveAsItem" text="Save As" />
            <MenuSeparator />
            <MenuItem name="quitItem" text="Quit" shortcut="Cmd+Q" role="Quit" />
          </Menu>
          <StandardEditMenu />
          <Menu name="helpMenu" text="Help">
            <MenuItem name="aboutItem" text="About" role="About" />
          </Menu>
        </MenuBar>
        """;

    /// <summary>
    /// The template goes through a deserialize and serialize round trip. Name is assigned again
    /// after parsing so the output carries the given name instead of the MainMenuBar written in the
    /// template.
    /// </summary>
    internal static string CreateDefaultMenuBarLayout(string name)
    {
        var document = MenuBarSerializer.Deserialize(DefaultMenuBarLayout, name);
        document.Name = name;
        return MenuBarSerializer.Serialize(document);
    }

    public static TelsarenProject CreateProject(string name, ProjectType type)
    {
        // Any type without its own case, CommandLine included, gets the command-line App, whose
        // Run event prints a greeting.
        var appCode = type switch
        {
            ProjectType.Desktop => DesktopAppCode,
            ProjectType.Web => WebAppCode,
            ProjectType.Worker => WorkerAppCode,
            ProjectType.Mobile => "Class App Inherits MobileApplication\n\nEnd Class",
            _ => CommandLineAppCode
        };
        var project = new TelsarenProject
        {
            Name = name,
            Type = type
        };
        // Worker and Mobile projects get no target RID here; every other type starts by targeting
        // the platform the IDE is running on.
        if (type != ProjectType.Worker && type != ProjectType.Mobile)
            project.BuildSettings.TargetRids.Add(BuildTargetInfo.GetCurrentPlatformRid());
        project.Sources.Add(new SourceFile
        {
            Name = "App",
            Kind = SourceKind.Class,
            Code = appCode,
            IsDirty = false
        });
        // Desktop projects get a Window1 with its own source file
        if (type == ProjectType.Desktop)
        {
            // The menu bar is added before Window1, whose layout refers to it through
            // menuBar="MainMenuBar", so the two names must change together.
            project.Sources.Add(new SourceFile
            {
                Name = "MainMenuBar",
                Kind = SourceKind.MenuBar,
                Code = "",
                Layout = CreateDefaultMenuBarLayout("MainMenuBar"),
                IsDirty = false
            });
            project.Sources.Add(new SourceFile
            {
                Name = "Window1",
                Kind = SourceKind.Window,
                Code = "Class Window1 Inherits Window\n\nEnd Class",
                Layout = """<Window width="800" height="600" title="Window1" menuBar="MainMenuBar" />""",
                IsDirty = false
            });
            project.BuildSettings.DefaultWindow = "Window1";
        }

        if (type == ProjectType.Web)
        {
            project.Sources.Add(new SourceFile
            {
                Name = "Page1",
                Kind = SourceKind.WebPage,
                Code = "Class Page1 Inherits WebPage\n\nEnd Class",
                Layout = WebPageLayoutFactory.CreateEmpty("Page1"),
                IsDirty = false
            });
            project.BuildSettings.DefaultWebPage = "Page1";
        }

        if (type == ProjectType.Mobile)
        {
            var mobilePage = new SourceFile
            {
                Name = "Page1",
                Kind = SourceKind.MobilePage,
                Code = "Class Page1 Inherits MobilePage\n\nEnd Class"
            };
            // The layout is built from the page's own Id parsed as a Guid, so Id must hold a GUID
            // string once the object is created. IsDirty is set to false only after Layout is
            // assigned, which leaves the page clean like the other template sources.
            mobilePage.Layout = MobilePageLayoutFactory.CreateEmpty(Guid.Parse(mobilePage.Id));
            mobilePage.IsDirty = false;
            project.Sources.Add(mobilePage);
            // The navigation root is a stack with one page node. That node points back to Page1
            // through the same parsed Id, so it must stay in step with the source file's Id.
            project.Metadata.MobileNavigation = new MobileNavigationDocument
            {
                Root = new MobileNavigationNode
                {
                    Id = Guid.NewGuid(),
                    Kind = MobileNavigationNodeKind.Stack,
                    Children =
                    [
                        new MobileNavigationNode
                        {
                            Id = Guid.NewGuid(),
                            Kind = MobileNavigationNodeKind.Page,
                            SourceId = Guid.Parse(mobilePage.Id)
                        }
                    ]
                }
            };
        }

        return project;
    }

    public static TelsarenSolution CreateNew(string name, ProjectType type = ProjectType.CommandLine)
    {
        var solution = new TelsarenSolution { Name = name };
        var project = CreateProject(name, type);
        solution.Projects.Add(project);
        // The only project becomes the active one, matched by its name.
        solution.ActiveProjectName = project.Name;
        // Worker projects are never set as the solution's application project; every other type
        // is.
        if (project.Type != ProjectType.Worker)
            solution.ApplicationProjectId = project.Id;
        // This is called last, once the project is in place, so the revision baseline reflects the
        // finished template.
        solution.ResetRevisionBaseline();
        return solution;
    }
}
