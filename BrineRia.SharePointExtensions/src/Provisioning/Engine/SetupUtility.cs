/*
 * Maps a severity name taken from a setup definition to a SetupResultLevel. Accepted spellings
 * include short forms and synonyms, and an empty input falls back to a caller-chosen level.
 */
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal static class SetupUtility
    {
        internal static SetupResultLevel ParseLevel(string level)
        {
            // With this overload, a missing level means Ignored.
            return ParseLevel(level, SetupResultLevel.Ignored);
        }
        internal static SetupResultLevel ParseLevel(string levelStr, SetupResultLevel defaultLevel)
        {
            // The default level is used only for null or empty input. Any text that matches no
            // alias is handed to Enum.Parse below instead.
            if (string.IsNullOrEmpty(levelStr))
            {
                return defaultLevel;
            }

            SetupResultLevel retLevel = defaultLevel;
            // The comparison is case-insensitive through ToUpper, so "warn", "Warn" and "W" all
            // yield Warn. LOG is treated as Info, while THROW and ABORT are treated as Fatal.
            switch (levelStr.ToUpper())
            {
                case "I":
                case "INFO":
                case "INFORMATION":
                case "LOG":
                    retLevel = SetupResultLevel.Info;
                    break;

                case "W":
                case "WARN":
                case "WARNING":
                    retLevel = SetupResultLevel.Warn;
                    break;

                case "E":
                case "ERR":
                case "ERROR":
                    retLevel = SetupResultLevel.Error;
                    break;

                case "F":
                case "FATAL":
                case "THROW":
                case "ABORT":
                    retLevel = SetupResultLevel.Fatal;
                    break;

                case "IGN":
                case "IGNORE":
                    retLevel = SetupResultLevel.Ignored;
                    break;

                default:
                    // Enum.Parse is case-insensitive here and also accepts numeric strings, so "2"
                    // yields the member whose value is 2. An unknown name such as "xyz" throws
                    // ArgumentException rather than returning defaultLevel.
                    retLevel = (SetupResultLevel)Enum.Parse(typeof(SetupResultLevel), levelStr, true);
                    break;
            }

            return retLevel;
        }
    }
}
