/*
 * Registers the IsCompatibilityLevel condition, which compares the context site collection's
 * compatibility level with an expression such as "15", ">=15" or "<14". Assigning Level parses it
 * at once into a number and a comparer code. Check later switches on that code.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsCompatibilityLevel")]
    public sealed class IsCompatibilityLevelCondition : BaseCondition
    {
        public IsCompatibilityLevelCondition() : base("IsCompatibilityLevel")
        {
        }

        private string level;

        /// <summary>
        /// Zero means no level has been parsed, and Check treats that as an error.
        /// </summary>
        private int levelNumber;

        /// <summary>
        /// Comparer code: -2 for &lt;, -1 for &lt;=, 0 for equality, 1 for &gt;= and 2 for &gt;.
        /// </summary>
        private int levelComparer;

        [Browsable(true)]
        public string Level
        {
            get { return level; }
            set
            {
                level = value;
                // Parsing happens in the setter, so an unparsable value throws when the property
                // is assigned, not when the condition is checked.
                ParseLevel();
            }
        }

        public override bool Check(SetupContext ctx)
        {
            // Thrown before the try block, so a missing level reaches the caller, while failures
            // reading the site are swallowed and yield false.
            if (levelNumber == 0)
                throw new SetupException("Missing level for compare");

            bool result = false;

            try
            {
                int lvl = ctx.Site.CompatibilityLevel;
                switch (levelComparer)
                {
                    case -2: result = lvl < levelNumber;
                        break;
                    case -1: result = lvl <= levelNumber;
                        break;
                    case 1: result = lvl >= levelNumber;
                        break;
                    case 2: result = lvl > levelNumber;
                        break;
                    default: result = lvl == levelNumber;
                        break;
                }

            }
            catch (Exception)
            {

            }

            return result;
        }

        private void ParseLevel()
        {
            // A null or empty value returns early and leaves the earlier number and comparer
            // unchanged.
            if (string.IsNullOrEmpty(level))
                return;

            // The two-character prefixes are tested before their one-character forms. Otherwise
            // "<=14" would be read as "<" followed by "=14", which int.Parse rejects. For example,
            // ">15" sets comparer 2 and number 15.
            if (level.StartsWith("<="))
            {
                levelComparer = -1;
                levelNumber = int.Parse(level.Substring(2));
            }
            else if (level.StartsWith("<"))
            {
                levelComparer = -2;
                levelNumber = int.Parse(level.Substring(1));
            }
            else if (level.StartsWith(">="))
            {
                levelComparer = 1;
                levelNumber = int.Parse(level.Substring(2));
            }
            else if (level.StartsWith(">"))
            {
                levelComparer = 2;
                levelNumber = int.Parse(level.Substring(1));
            }
            else
            {
                levelComparer = 0;
                levelNumber = int.Parse(level);
            }
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsCompatibilityLevelCondition));
    }
}
