/*
 * Enumerations for settings choices: the web search engine, keyword casing, where the designer
 * hierarchy pane sits, the AI provider, and how cumulative AI input is limited. None of these
 * enums sets explicit numbers, so each member's value comes from its position in the list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

public enum WebSearchEngine
{
    Kagi,
    Brave,
    Tavily,
    Exa,
    ExaFree
}

public enum KeywordCasing
{
    Canonical,
    Lowercase,
    PreserveAsTyped
}

public enum DesignerHierarchyPanePlacement
{
    Focus,
    Left,
    Right
}

public enum AiProvider
{
    Ollama,
    LmStudio,
    OpenAi,
    Anthropic,
    Gemini,
    OpenAiCompatible
}

public enum AiCumulativeInputLimitMode
{
    Automatic,
    Fixed,
    NoLimit
}
