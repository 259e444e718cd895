/*
 * Launch path and query parameter name for starting from the IDE.
 */
namespace Telsaren.StdLib.Web;

public static class WebIdeLaunchContract
{
    public const string LaunchPath = "/__telsaren/launch";
    public const string CredentialQueryName = "credential";
}
