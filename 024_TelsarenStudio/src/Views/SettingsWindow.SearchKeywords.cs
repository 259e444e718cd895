/*
 * Holds the fixed data for the settings window: one static array of lowercase terms per settings
 * area, a parsed italic glyph outline, and a list of well-known monospaced font family names. It
 * also has two small predicates that check an AI connection against the one whose Id is stored in
 * _editedAiConnectionId. All the arrays and the geometry are static and read-only, so they are
 * built once per type and shared by every window instance. Nullable annotations are enabled, so
 * parameters without a question mark are declared non-null.
 */
#nullable enable

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls.Primitives;
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Data;
using System.Text.Json;
using Avalonia.Threading;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Terms may repeat across arrays ("warning" also sits in AnalyserKeywords and EditorKeywords,
    /// and "editor" also sits in EditorKeywords and GitKeywords), so one term can belong to several
    /// areas. Entries are kept lowercase, and British and American spellings such as "colours" and
    /// "colors" are both listed.
    /// </summary>
    private static readonly string[] AppearanceKeywords =
    {
        "appearance", "theme", "light", "dark", "system", "syntax", "colours", "colors", "token", "highlight",
        "comment", "string", "number", "keyword", "import", "export", "editor", "background", "foreground",
        "markdown", "preview", "note", "code block", "blockquote", "link", "bold", "italic", "underline",
        "heading", "error", "warning"
    };

    /// <summary>
    /// Both "analyser" and "analyzer" are listed, alongside singular and plural forms such as
    /// "warning" and "warnings", so either form appears as its own entry.
    /// </summary>
    private static readonly string[] AnalyserKeywords =
    {
        "analyser", "analyzer", "analysis", "warning", "warnings", "diagnostic", "diagnostics", "unused",
        "unreachable", "async", "await", "parameter", "parameters", "self", "assignment", "computed", "property",
        "condition", "empty", "block", "private", "method", "field", "shadowed", "cast", "integer", "division",
        "double", "description", "documentation", "constant", "event", "constructor", "destructor", "exception",
        "interface", "complexity", "quality", "deprecated", "deprecation", "api"
    };

    /// <summary>
    /// Multi-word entries such as "code folding" and "font family" are stored as single strings
    /// containing a space, next to their separate words.
    /// </summary>
    private static readonly string[] EditorKeywords =
    {
        "editor", "refactoring", "refactor", "rename", "automatic", "console", "output", "autocomplete",
        "completion", "comments", "hover", "information", "descriptions", "tooltips", "live", "error",
        "warning", "checking", "diagnostics", "line", "numbers", "gutter", "folding", "code folding", "font",
        "font family", "font size", "autoformatter", "auto-format", "format", "xojo", "comment", "convert",
        "parenthesis", "parentheses", "brackets", "matching", "pairs", "bold", "inspector", "members",
        "methods", "event handlers", "implemented"
    };

    private static readonly string[] DesignerKeywords =
    {
        "designer", "control", "hover", "instance", "layout", "name", "snap", "lines", "grid", "align", "drag",
        "resize", "tooltip", "tooltips", "type"
    };

    /// <summary>
    /// This is the largest list, because its terms span startup, projects, updates, crash recovery
    /// and debugger controls in one array.
    /// </summary>
    private static readonly string[] GeneralKeywords =
    {
        "general", "startup", "splash", "launch", "build", "reveal", "output", "file", "format", "telsaren",
        "objosln", "portable", "vcs", "explorer", "workspace", "project", "project state", "solution",
        "new solution", "solution state", "save", "default", "source", "code", "tabs", "tab order", "navigator",
        "designer", "code view", "examples", "copy", "folder", "directory", "path", "updates", "update",
        "release", "download", "version", "automatic", "manual", "check now", "safety", "crash", "recovery",
        "checkpoint", "restore", "snapshot", "autosave", "debug", "debugger", "controls", "buttons", "toolbar",
        "panel", "continue", "pause", "step", "stop"
    };

    private static readonly string[] GitKeywords =
    {
        "git", "source control", "version control", "indicator", "indicators", "change", "changes",
        "solution navigator", "editor", "gutter", "authentication", "credentials"
    };

    /// <summary>
    /// Both "license" and "licence" spellings are kept as separate entries.
    /// </summary>
    private static readonly string[] LicenseKeywords =
    {
        "license", "licence", "activate", "deactivate", "lemon", "squeezy", "publish", "build", "expiry",
        "renewal"
    };

    private static readonly string[] PrivacyKeywords =
    {
        "privacy", "analytics", "anonymous", "usage", "telemetry", "platform", "version", "os", "tracking",
        "device", "identifier"
    };

    /// <summary>
    /// Provider and search service names are listed in lowercase, with spaced and unspaced variants
    /// such as "lm studio" and "lmstudio".
    /// </summary>
    private static readonly string[] AiAssistantKeywords =
    {
        "ai", "assistant", "enable", "enabled", "disable", "disabled", "off", "llm", "ollama", "openai",
        "openai compatible", "anthropic", "gemini", "lm studio", "lmstudio", "model", "provider", "api", "key",
        "chat", "thinking", "reasoning", "instructions", "custom", "prompt", "context", "tokens", "cumulative",
        "input", "limit", "automatic", "fixed", "unlimited", "safety", "timeout", "inactivity", "unresponsive",
        "minutes", "tool", "calls", "expand", "web", "search", "kagi", "brave", "tavily", "exa"
    };

    private static readonly string[] RemoteTargetsKeywords =
    {
        "remote", "target", "debug", "agent", "host", "port", "network", "tcp", "cross-platform", "machine"
    };

    private static readonly string[] ExternalAgentsKeywords =
    {
        "external", "agent", "agents", "mcp", "model context protocol", "pair", "client", "permission", "token",
        "codex", "claude", "visual studio code"
    };

    private static readonly string[] WebKeywords =
    {
        "web", "browser", "run", "debug", "system default", "chrome", "chromium", "safari", "edge", "firefox",
        "brave", "opera", "orion", "vivaldi", "portable", "http", "https"
    };

    /// <summary>
    /// The path string is in Avalonia's path mini-language: M moves, L draws straight segments and
    /// Z closes the outline. Parse runs once, at static initialisation, and the resulting Geometry
    /// instance is then shared.
    /// </summary>
    private static Avalonia.Media.Geometry ItalicIconGeometry { get; } =
        Avalonia.Media.Geometry.Parse("M9,3 L17,3 L16.4,5 L13.8,5 L10.2,19 L13,19 L12.4,21 L4,21 L4.6,19 L7.2,19 L10.8,5 L8.4,5 Z");

    /// <summary>
    /// Unlike the keyword arrays, these are font family names in their normal casing, with spaces,
    /// rather than lowercase terms.
    /// </summary>
    private static readonly string[] KnownCodingFonts =
    {
        "Cascadia Code", "Cascadia Mono", "JetBrains Mono", "Fira Code", "Fira Mono", "Source Code Pro",
        "Hack", "Inconsolata", "IBM Plex Mono", "Roboto Mono", "Ubuntu Mono", "SF Mono", "Menlo", "Consolas",
        "Monaco", "DejaVu Sans Mono"
    };

    /// <summary>
    /// Returns true only when the connection's Id equals the value in _editedAiConnectionId. A null
    /// argument would throw on the Id access.
    /// </summary>
    private bool IsEditedAiConnection(Telsaren.Studio.Models.AiConnection connection)
    {
        return connection.Id == _editedAiConnectionId;
    }

    /// <summary>
    /// Uses the same comparison as IsEditedAiConnection, so the two return the same result for any
    /// connection.
    /// </summary>
    private bool MatchesEditedAiConnection(Telsaren.Studio.Models.AiConnection connection)
    {
        return connection.Id == _editedAiConnectionId;
    }
}
