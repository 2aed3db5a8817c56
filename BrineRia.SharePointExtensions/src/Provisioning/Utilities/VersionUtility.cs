/*
 * Decides whether a component's version requirement string fits a server version, and compares
 * dotted version strings. IsVersion checks a requirement against ServerVersion, which becomes 16
 * on its first read. VersionsAreCompatible(int, string) reads the requirement as a plain number,
 * an operator expression or a semicolon list, and passes operator cases to the three-argument
 * overload. CompareVersions stands apart from the other members.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class VersionUtility
    {
        /// <summary>
        /// Zero means not yet set; the ServerVersion getter replaces it with 16 on first read.
        /// </summary>
        private static int serverVersion;
        /// <summary>
        /// Matches an operator followed by digits, so "&gt;= 15" gives operator "&gt;=" and
        /// opversion "15"; the pattern is not anchored and can match inside a longer string.
        /// </summary>
        private static Regex s_UIVersionRegexOp = new Regex("(?<operator>=|<|>|<=|>=)\\s*(?<opversion>\\d+)", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

        internal static int ServerVersion
        {
            get
            {
                if (VersionUtility.serverVersion == 0)
                {
                    VersionUtility.serverVersion = 16;
                }
                return VersionUtility.serverVersion;
            }
        }

        internal static bool IsVersion(string componentVersionStr)
        {
            return VersionUtility.VersionsAreCompatible(VersionUtility.ServerVersion, componentVersionStr);
        }

        internal static bool VersionsAreCompatible(int currentVersion, string componentVersionStr)
        {
            if (componentVersionStr == null)
                return true;
            componentVersionStr = componentVersionStr.Trim();
            if (string.IsNullOrEmpty(componentVersionStr))
                return true;
            // A current version of -1 accepts every requirement.
            if (currentVersion == -1)
                return true;
            int version;
            // A bare number means an exact match: "16" against 16 is true and "15" is false.
            if (int.TryParse(componentVersionStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
                return VersionUtility.VersionsAreCompatible("=", version, currentVersion);
            // In operator form, "<16" against 15 compares 15 < 16 and gives true.
            Match match = VersionUtility.s_UIVersionRegexOp.Match(componentVersionStr);
            if (match.Success)
                return VersionUtility.VersionsAreCompatible(match.Result("${operator}"), Convert.ToInt32(match.Result("${opversion}"), CultureInfo.InvariantCulture), currentVersion);
            // Otherwise the string is read as a list like "14;15;16". Empty entries are skipped,
            // an entry that is not an integer throws SPException, and the result is true as soon
            // as one entry equals currentVersion.
            foreach (string s in componentVersionStr.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int num;
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                    throw new SPException(SPResource.GetString("InvalidUIVersionString"));
                if (num == currentVersion)
                    return true;
            }
            return false;
        }

        internal static bool VersionsAreCompatible(string op, int version, int currentVersion)
        {
            // Any operator other than the five listed, including null, gives false.
            if (op != null)
            {
                if (op == "=")
                    return currentVersion == version;
                if (op == "<")
                    return currentVersion < version;
                if (op == ">")
                    return currentVersion > version;
                if (op == "<=")
                    return currentVersion <= version;
                if (op == ">=")
                    return currentVersion >= version;
            }
            return false;
        }

        /// <summary>
        /// Compares two versions such as "1.2" and "1.10.3" part by part; a missing part counts as 0.
        /// </summary>
        internal static int CompareVersions(string version1, string version2)
        {
            string[] parts1 = version1.Split('.');
            string[] parts2 = version2.Split('.');
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                // Each part must parse as an integer or int.Parse throws. For "1.2" against
                // "1.10.3" the second parts compare 2 with 10, so the result is negative.
                int part1 = i < parts1.Length ? int.Parse(parts1[i], CultureInfo.InvariantCulture) : 0;
                int part2 = i < parts2.Length ? int.Parse(parts2[i], CultureInfo.InvariantCulture) : 0;
                if (part1 != part2)
                    return part1.CompareTo(part2);
            }
            return 0;
        }
    }
}
