/*
 * Drives two parts of the settings window: the external agent setup area and the searchable
 * category list, plus small colour and brush helpers. For agent setup, a pairing is stored first;
 * configuration text is then generated from it for the client chosen in the combo box and cached,
 * and the copy action copies that cached text. The documentation window is kept in a field so only
 * one copy is open at a time. Category search hides list items whose keywords do not contain the
 * query, moves the selection off a hidden item, and then shows the one settings panel that matches
 * the selected item's name.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.ExternalAgents;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The pairing must be stored before the refresh, because the refresh returns without doing
    /// anything while no pairing is set.
    /// </summary>
    void ShowOneTimeConfiguration(ExternalAgentPairing pairing)
    {
        _oneTimeExternalAgentPairing = pairing;
        RefreshOneTimeExternalAgentConfiguration();
        this.FindControl<StackPanel>("ExternalAgentOneTimeConfigurationPanel")!.IsVisible = true;
    }

    /// <summary>
    /// Rebuilds the configuration text and the destination hint for whichever client the combo box
    /// currently selects, using the stored pairing.
    /// </summary>
    void RefreshOneTimeExternalAgentConfiguration()
    {
        if (_oneTimeExternalAgentPairing == null)
            return;

        // A missing combo, index 0, no selection (-1) or any unexpected index all fall through to
        // Codex. For example, index 2 gives VisualStudioCode.
        var clientKind = (this.FindControl<ComboBox>("ExternalAgentConfigurationClientCombo")?.SelectedIndex ?? 0) switch
        {
            1 => ExternalAgentClientKind.ClaudeCode,
            2 => ExternalAgentClientKind.VisualStudioCode,
            3 => ExternalAgentClientKind.OtherMcpClient,
            _ => ExternalAgentClientKind.Codex
        };
        // The generated text is cached in a field so the copy action copies exactly what is shown
        // in the box.
        _oneTimeExternalAgentConfiguration = _externalAgentConfigurationGenerator.Generate(
            clientKind,
            _oneTimeExternalAgentPairing);
        this.FindControl<TextBox>("ExternalAgentOneTimeConfigurationBox")!.Text = _oneTimeExternalAgentConfiguration;
        // The hint is chosen from the same client kind as the generated text, so the two always
        // refer to the same client.
        this.FindControl<TextBlock>("ExternalAgentConfigurationDestinationText")!.Text = clientKind switch
        {
            ExternalAgentClientKind.ClaudeCode => "Merge this into the top-level mcpServers object in your private user configuration at ~/.claude.json.",
            ExternalAgentClientKind.VisualStudioCode => "Run MCP: Open User Configuration in Visual Studio Code, then merge this into its top-level servers object.",
            ExternalAgentClientKind.OtherMcpClient => "Use these values to configure a private local stdio server named telsaren-studio. Adapt them to your MCP client's configuration format.",
            _ => "Merge these tables into your private user configuration at ~/.codex/config.toml."
        };
    }

    /// <summary>
    /// Nothing happens if no configuration has been generated yet. The status message is set only
    /// after the clipboard write succeeds, so it is not shown when no clipboard is available.
    /// </summary>
    async Task CopyOneTimeExternalAgentConfigurationAsync()
    {
        if (string.IsNullOrEmpty(_oneTimeExternalAgentConfiguration))
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard is IClipboard clipboard)
        {
            await clipboard.SetTextAsync(_oneTimeExternalAgentConfiguration);
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = "Copied the one-time configuration. It contains a secret; do not post it publicly.";
        }
    }

    /// <summary>
    /// Copies only the resolved executable path, not the configuration. If the window has no
    /// clipboard, the method returns without updating the status text.
    /// </summary>
    async Task CopyExternalAgentCommandAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard is not IClipboard clipboard)
            return;

        await clipboard.SetTextAsync(_externalAgentConfigurationGenerator.ResolveExecutablePath());
        this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = "Copied the bundled MCP command path.";
    }

    /// <summary>
    /// Keeps a single documentation window: if one is already open, it is brought to the front
    /// instead of a second one being created.
    /// </summary>
    void OpenExternalAgentDocumentation()
    {
        if (_externalAgentDocumentationWindow != null)
        {
            _externalAgentDocumentationWindow.Activate();
            return;
        }

        var library = DocumentationLibrary.TryLoadDefault();
        if (library == null)
        {
            // The window is not created when the documentation library cannot load, and the status
            // line reports the problem instead.
            this.FindControl<TextBlock>("ExternalAgentPairingStatusText")!.Text = "The bundled documentation is unavailable. Reinstall this version of Telsaren Studio.";
            return;
        }

        _externalAgentDocumentationWindow = new DocumentationWindow(library);
        _externalAgentDocumentationWindow.NavigateToPage("external-agents.md");
        // Clearing the field when the window closes lets the next call create a fresh window
        // instead of activating one that has already closed.
        _externalAgentDocumentationWindow.Closed += (_, _) => _externalAgentDocumentationWindow = null;
        // This window is passed as the owner when the documentation window is shown.
        _externalAgentDocumentationWindow.Show(this);
        _externalAgentDocumentationWindow.Activate();
    }

    /// <summary>
    /// For example, 3 gives "3 active connections". Negative counts also fall to the plural branch.
    /// </summary>
    static string ConnectionSummary(int connectionCount) => connectionCount switch
    {
        0 => "disconnected",
        1 => "1 active connection",
        _ => $"{connectionCount} active connections"
    };

    /// <summary>
    /// Permission names without an entry here are returned unchanged, so new permissions still
    /// display, just in their raw form.
    /// </summary>
    static string PermissionDisplayName(string permission) => permission switch
    {
        "ReadWorkspace" => "Read workspace",
        "EditDocuments" => "Edit documents",
        "ChangeStructure" => "Change structure",
        "ControlEditor" => "Control editor",
        "SaveSolution" => "Save solution",
        _ => permission
    };

    /// <summary>
    /// Each panel is visible only when the selected item's Name equals its category name. If
    /// nothing is selected, or the selected item is not a ListBoxItem, every panel is hidden.
    /// </summary>
    void UpdateVisiblePanel()
    {
        var categoryList = this.FindControl<ListBox>("CategoryList")!;
        var appearancePanel = this.FindControl<StackPanel>("AppearancePanel")!;
        var analyserPanel = this.FindControl<StackPanel>("AnalyserPanel")!;
        var editorPanel = this.FindControl<StackPanel>("EditorPanel")!;
        var designerPanel = this.FindControl<StackPanel>("DesignerPanel")!;
        var generalPanel = this.FindControl<StackPanel>("GeneralPanel")!;
        var gitPanel = this.FindControl<StackPanel>("GitPanel")!;
        var licensePanel = this.FindControl<StackPanel>("LicensePanel")!;
        var privacyPanel = this.FindControl<StackPanel>("PrivacyPanel")!;
        var aiAssistantPanel = this.FindControl<StackPanel>("AiAssistantPanel")!;
        var remoteTargetsPanel = this.FindControl<StackPanel>("RemoteTargetsPanel")!;
        var externalAgentsPanel = this.FindControl<StackPanel>("ExternalAgentsPanel")!;
        var webPanel = this.FindControl<StackPanel>("WebPanel")!;

        var selectedName = (categoryList.SelectedItem as ListBoxItem)?.Name;
        aiAssistantPanel.IsVisible = selectedName == "CategoryAiAssistant";
        analyserPanel.IsVisible = selectedName == "CategoryAnalyser";
        appearancePanel.IsVisible = selectedName == "CategoryAppearance";
        designerPanel.IsVisible = selectedName == "CategoryDesigner";
        editorPanel.IsVisible = selectedName == "CategoryEditor";
        externalAgentsPanel.IsVisible = selectedName == "CategoryExternalAgents";
        generalPanel.IsVisible = selectedName == "CategoryGeneral";
        gitPanel.IsVisible = selectedName == "CategoryGit";
        licensePanel.IsVisible = selectedName == "CategoryLicense";
        privacyPanel.IsVisible = selectedName == "CategoryPrivacy";
        remoteTargetsPanel.IsVisible = selectedName == "CategoryRemoteTargets";
        webPanel.IsVisible = selectedName == "CategoryWeb";
    }

    /// <summary>
    /// Shows or hides each category item by testing the query against that category's keyword
    /// array, then keeps the selection and the visible panel consistent with the result.
    /// </summary>
    void FilterCategories(string query)
    {
        var categoryAiAssistant = this.FindControl<ListBoxItem>("CategoryAiAssistant")!;
        var categoryAnalyser = this.FindControl<ListBoxItem>("CategoryAnalyser")!;
        var categoryAppearance = this.FindControl<ListBoxItem>("CategoryAppearance")!;
        var categoryDesigner = this.FindControl<ListBoxItem>("CategoryDesigner")!;
        var categoryEditor = this.FindControl<ListBoxItem>("CategoryEditor")!;
        var categoryExternalAgents = this.FindControl<ListBoxItem>("CategoryExternalAgents")!;
        var categoryGeneral = this.FindControl<ListBoxItem>("CategoryGeneral")!;
        var categoryGit = this.FindControl<ListBoxItem>("CategoryGit")!;
        var categoryLicense = this.FindControl<ListBoxItem>("CategoryLicense")!;
        var categoryPrivacy = this.FindControl<ListBoxItem>("CategoryPrivacy")!;
        var categoryRemoteTargets = this.FindControl<ListBoxItem>("CategoryRemoteTargets")!;
        var categoryWeb = this.FindControl<ListBoxItem>("CategoryWeb")!;
        var categoryList = this.FindControl<ListBox>("CategoryList")!;

        // A blank or whitespace-only query shows every category and returns early. The selection
        // and panel are left as they are, which is fine because nothing was hidden.
        if (string.IsNullOrWhiteSpace(query))
        {
            categoryAiAssistant.IsVisible = true;
            categoryAnalyser.IsVisible = true;
            categoryAppearance.IsVisible = true;
            categoryDesigner.IsVisible = true;
            categoryEditor.IsVisible = true;
            categoryExternalAgents.IsVisible = true;
            categoryGeneral.IsVisible = true;
            categoryGit.IsVisible = true;
            categoryLicense.IsVisible = true;
            categoryPrivacy.IsVisible = true;
            categoryRemoteTargets.IsVisible = true;
            categoryWeb.IsVisible = true;
            return;
        }

        // The query is lowercased before matching. A category stays visible when any of its
        // keywords contains the query, so "gi" keeps a category whose keywords include "git".
        var q = query.ToLowerInvariant();
        categoryAiAssistant.IsVisible = MatchesKeywords(q, AiAssistantKeywords);
        categoryAnalyser.IsVisible = MatchesKeywords(q, AnalyserKeywords);
        categoryAppearance.IsVisible = MatchesKeywords(q, AppearanceKeywords);
        categoryDesigner.IsVisible = MatchesKeywords(q, DesignerKeywords);
        categoryEditor.IsVisible = MatchesKeywords(q, EditorKeywords);
        categoryExternalAgents.IsVisible = MatchesKeywords(q, ExternalAgentsKeywords);
        categoryGeneral.IsVisible = MatchesKeywords(q, GeneralKeywords);
        categoryGit.IsVisible = MatchesKeywords(q, GitKeywords);
        categoryLicense.IsVisible = MatchesKeywords(q, LicenseKeywords);
        categoryPrivacy.IsVisible = MatchesKeywords(q, PrivacyKeywords);
        categoryRemoteTargets.IsVisible = MatchesKeywords(q, RemoteTargetsKeywords);
        categoryWeb.IsVisible = MatchesKeywords(q, WebKeywords);

        // select the first visible category if current selection is hidden
        if (categoryList.SelectedItem is ListBoxItem selected && !selected.IsVisible)
        {
            // The order of these checks sets the fallback: the first visible item in this order
            // becomes selected. If no category matches, none of the branches runs and the
            // selection stays where it was.
            if (categoryAiAssistant.IsVisible) categoryList.SelectedItem = categoryAiAssistant;
            else if (categoryAnalyser.IsVisible) categoryList.SelectedItem = categoryAnalyser;
            else if (categoryAppearance.IsVisible) categoryList.SelectedItem = categoryAppearance;
            else if (categoryDesigner.IsVisible) categoryList.SelectedItem = categoryDesigner;
            else if (categoryEditor.IsVisible) categoryList.SelectedItem = categoryEditor;
            else if (categoryExternalAgents.IsVisible) categoryList.SelectedItem = categoryExternalAgents;
            else if (categoryGeneral.IsVisible) categoryList.SelectedItem = categoryGeneral;
            else if (categoryGit.IsVisible) categoryList.SelectedItem = categoryGit;
            else if (categoryLicense.IsVisible) categoryList.SelectedItem = categoryLicense;
            else if (categoryPrivacy.IsVisible) categoryList.SelectedItem = categoryPrivacy;
            else if (categoryRemoteTargets.IsVisible) categoryList.SelectedItem = categoryRemoteTargets;
            else if (categoryWeb.IsVisible) categoryList.SelectedItem = categoryWeb;
        }

        // This runs after any reselection so that the displayed panel follows the new selection.
        UpdateVisiblePanel();
    }

    /// <summary>
    /// Tests whether the query is part of a keyword, not the reverse: "git" matches the keyword
    /// "git", but "git settings" does not. The comparison ignores case, and an empty keyword array
    /// never matches.
    /// </summary>
    static bool MatchesKeywords(string query, string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (keyword.Contains(query, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any hex string that cannot be parsed, including null or blank input, gives a gray brush
    /// instead of an error.
    /// </summary>
    static SolidColorBrush ParseBrush(string hex)
    {
        var color = ParseColour(hex);
        return color.HasValue ? new SolidColorBrush(color.Value) : new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// Looks up the resource under the window's current theme variant. The fallback is returned
    /// when the key is missing or its value is not a brush.
    /// </summary>
    IBrush GetBrush(string key, IBrush fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;
    }

    /// <summary>
    /// Null or blank input, and any exception thrown by Color.Parse, both turn into null, so
    /// callers only have to handle a missing value and never an exception.
    /// </summary>
    static Color? ParseColour(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        try
        {
            return Color.Parse(hex);
        }
        catch
        {
            return null;
        }
    }
}
