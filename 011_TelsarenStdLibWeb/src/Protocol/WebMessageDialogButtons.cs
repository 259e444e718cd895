/*
 * Names the three message dialog buttons and checks a string against them.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebMessageDialogButtons
{
    public const string Action = "action";
    public const string Cancel = "cancel";
    public const string Alternate = "alternate";

    /// <summary>
    /// Matching is exact and case-sensitive, and null returns false.
    /// </summary>
    public static bool IsValid(string button) =>
        button == Action || button == Cancel || button == Alternate;
}
