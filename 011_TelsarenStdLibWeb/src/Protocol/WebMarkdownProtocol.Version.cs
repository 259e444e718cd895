/*
 * Version and failure category strings for the markdown protocol.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebMarkdownProtocol
{
    public const int DataVersion = 1;

    public static class RenderFailureCategories
    {
        public const string Invalid = "invalid";
        public const string Overflow = "overflow";
        public const string Failed = "failed";

        /// <summary>
        /// Matching is exact and case-sensitive. A null category returns false.
        /// </summary>
        public static bool IsValid(string category) =>
            category is Invalid or Overflow or Failed;
    }
}
