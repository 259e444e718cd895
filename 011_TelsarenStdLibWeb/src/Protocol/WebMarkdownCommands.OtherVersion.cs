/*
 * Names the Markdown viewer's command operations; IsValid accepts exactly these five strings,
 * compared case-sensitively.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebMarkdownCommands { public const string SelectAll="selectAll", ClearSelection="clearSelection", Scroll="scroll", ScrollToTop="scrollToTop", Copy="copy"; public static bool IsValid(string operation)=>operation is SelectAll or ClearSelection or Scroll or ScrollToTop or Copy;}
