/*
 * Mutable build settings for a project: app name, a three-part version that starts at 1.0.0,
 * command-line arguments, target rids, the ODBC and video flags, worker project ids, and the names
 * of the default window, web page, web request handler and mobile page.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Models;

public class BuildSettings
{
    public string AppName { get; set; } = "";
    public int MajorVersion { get; set; } = 1;
    public int MinorVersion { get; set; } = 0;
    public int PatchVersion { get; set; } = 0;
    public string CommandLineArgs { get; set; } = "";
    public List<string> TargetRids { get; set; } = new();
    public bool IncludeODBCSupport { get; set; } = false;
    public bool IncludeVideoSupport { get; set; } = false;
    public List<string> WorkerProjectIds { get; set; } = new();
    public string DefaultWindow { get; set; } = "";
    public string DefaultWebPage { get; set; } = "";
    public string WebRequestHandler { get; set; } = "";
    public string DefaultMobilePage { get; set; } = "";
}
