/*
 * Holds an optional lower and an optional upper bound on a script module version, read from and
 * written as text such as "1.8", "1.8-2.0", "1.8-" or "-2.0". ScriptExtensionsManager intersects
 * the ranges of repeated registrations of one module. It then loads the range's upper bound, or
 * its lower bound when the range is open above.
 */
using System;

namespace BrineRia.SharePointExtensions.WebControls
{
    /// <summary>
    /// The versions of a script module that are accepted: "1.8" (just this one),
    /// "1.8-2.0", "1.8-" (at least) or "-2.0" (at most).
    /// </summary>
    [Serializable]
    public sealed class VersionRange
    {
        #region -- Members ----------------------------------------------------
        /// <summary>
        /// Either bound may be null, which leaves the range open on that side; the parameterless
        /// constructor leaves both null.
        /// </summary>
        private Version m_minVersion;
        private Version m_maxVersion;
        #endregion


        #region -- ctor -------------------------------------------------------
        public VersionRange()
        {
        }


        public VersionRange(Version minVersion, Version maxVersion)
        {
            m_minVersion = minVersion;
            m_maxVersion = maxVersion;
        }
        #endregion


        #region -- Public Properties ------------------------------------------
        public Version MinVersion
        {
            get { return m_minVersion; }
            set { m_minVersion = value; }
        }


        public Version MaxVersion
        {
            get { return m_maxVersion; }
            set { m_maxVersion = value; }
        }
        #endregion


        #region -- Public methods ---------------------------------------------
        /// <summary>
        /// The version to load: the highest accepted one.
        /// </summary>
        public Version GetVersion()
        {
            // An open upper end falls back to the lower bound, so "1.8-" loads 1.8 and "-2.0"
            // loads 2.0. A range with no bounds gives null, which the manager turns into a file
            // name without a version.
            return m_maxVersion ?? m_minVersion;
        }


        /// <summary>
        /// The versions accepted by this range and by <paramref name="other"/>.
        /// </summary>
        public VersionRange Intersect(VersionRange other)
        {
            // A null other leaves this range as it is, so a registration without a version does
            // not narrow earlier ones. Otherwise a new range takes the larger minimum and the
            // smaller maximum, and a null bound on one side takes the other's: 1.8-2.0 with 1.9-
            // gives 1.9-2.0.
            if (other == null)
                return this;

            var min = m_minVersion;
            if (min == null || (other.MinVersion != null && other.MinVersion > min))
                min = other.MinVersion;

            var max = m_maxVersion;
            if (max == null || (other.MaxVersion != null && other.MaxVersion < max))
                max = other.MaxVersion;

            return new VersionRange(min, max);
        }


        public override string ToString()
        {
            // Version overloads ==, so equal bounds compare by value and 1.8-1.8 prints as "1.8".
            // A null bound prints empty, so "1.8-" and "-2.0" come back in the form Parse reads.
            if (m_minVersion != null && m_minVersion == m_maxVersion)
                return m_minVersion.ToString();

            return string.Format("{0}-{1}", m_minVersion, m_maxVersion);
        }
        #endregion


        #region -- Public static methods --------------------------------------
        /// <summary>
        /// Reads a range written by <see cref="ToString"/>; null for an empty text.
        /// </summary>
        public static VersionRange Parse(string range)
        {
            if (string.IsNullOrEmpty(range) || range.Trim().Length == 0)
                return null;

            // A single part sets both bounds to that version. With a dash, parts past the second
            // are ignored and an empty side becomes a null bound.
            var parts = range.Split('-');
            if (parts.Length == 1)
            {
                var version = ParseVersion(parts[0]);
                return new VersionRange(version, version);
            }
            return new VersionRange(ParseVersion(parts[0]), ParseVersion(parts[1]));
        }


        private static Version ParseVersion(string version)
        {
            version = version.Trim();
            if (version.Length == 0)
                return null;
            // System.Version needs at least a major and a minor part, so "2" is read as 2.0.
            if (version.IndexOf('.') < 0)
                version += ".0";
            return new Version(version);
        }
        #endregion
    }
}
