/*
 * Checks whether a solution was last saved by a newer Studio version than the one running, by
 * parsing and comparing both version strings. The public overload passes the build's own version;
 * the internal one takes the current version as an argument. A blank or unparseable version on
 * either side counts as compatible.
 */
using System;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services
{
    internal static class SolutionCompatibilityService
    {
        public static SolutionCompatibilityCheck Check(TelsarenSolution solution)
        {
            return Check(solution, StudioBuildInfo.Version);
        }

        internal static SolutionCompatibilityCheck Check(TelsarenSolution solution, string currentStudioVersion)
        {
            string savedStudioVersion = solution.LastSavedStudioVersion.Trim();
            string currentVersionText = currentStudioVersion.Trim();
            // If either version fails to parse, the result is Compatible, so a malformed saved
            // version never blocks opening; the trimmed texts are still returned for display.
            if (!TryParseStudioVersion(savedStudioVersion, out Version savedVersion) ||
                !TryParseStudioVersion(currentVersionText, out Version currentVersion))
            {
                return new SolutionCompatibilityCheck(
                    SolutionCompatibilityStatus.Compatible,
                    savedStudioVersion,
                    currentVersionText);
            }

            SolutionCompatibilityStatus status = savedVersion > currentVersion
                ? SolutionCompatibilityStatus.SavedByNewerStudioVersion
                : SolutionCompatibilityStatus.Compatible;
            return new SolutionCompatibilityCheck(status, savedStudioVersion, currentVersionText);
        }

        private static bool TryParseStudioVersion(string value, out Version version)
        {
            version = new Version(0, 0, 0, 0);
            if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value, out Version parsed))
                return false;

            version = new Version(
                Math.Max(parsed.Major, 0),
                Math.Max(parsed.Minor, 0),
                Math.Max(parsed.Build, 0),
                Math.Max(parsed.Revision, 0));
            return true;
        }
    }

    internal enum SolutionCompatibilityStatus
    {
        Compatible,
        SavedByNewerStudioVersion
    }
}
