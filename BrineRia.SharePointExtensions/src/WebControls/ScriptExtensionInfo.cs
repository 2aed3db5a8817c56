namespace BrineRia.SharePointExtensions.WebControls
{
    /// <summary>
    /// One entry of the feature property <c>BrineRia.Scripts</c> (<c>key#version;…</c>):
    /// a script module and the versions of it to load.
    /// </summary>
    public struct ScriptExtensionInfo
    {
        #region -- Members ----------------------------------------------------
        /// <summary>
        /// Because this is a struct, List.Find returns default when no entry matches, with Key and
        /// Version both null.
        /// </summary>
        private string m_key;
        /// <summary>
        /// Null when the entry has no "#version" part. It then adds no version constraint, and the
        /// script file name carries no version.
        /// </summary>
        private VersionRange m_version;
        #endregion


        #region -- ctor -------------------------------------------------------
        public ScriptExtensionInfo(string key, VersionRange version)
        {
            m_key = key;
            m_version = version;
        }
        #endregion


        #region -- Public Properties ------------------------------------------
        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }


        public VersionRange Version
        {
            get { return m_version; }
            set { m_version = value; }
        }
        #endregion
    }
}
