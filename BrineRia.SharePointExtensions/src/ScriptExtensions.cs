/*
 * Defines the XML model of a script configuration document, which XmlSerializer reads and writes.
 * The root Scripts element has id and name attributes and holds repeated Script entries. Each
 * entry is a named script extension that carries wrapped lists of requirements, script references
 * and stylesheets, plus an optional startup script whose element text becomes its content. All
 * detail types inherit a showInEdit attribute. It defaults to true, except on startup blocks,
 * whose constructor sets it to false. Path and RelativePath are excluded from XML, so they hold
 * only what code assigns after deserializing.
 */
using System;
using System.Xml.Serialization;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// XmlSerializer only accepts a root Scripts element in the urn:bbcore:scripts namespace.
    /// </summary>
    [XmlRoot("Scripts", Namespace = "urn:bbcore:scripts")]
    public sealed class ScriptExtensions
    {
        #region "logging"
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensions));
        #endregion

        #region "Nested Classes"

        /// <summary>
        /// Shared base for every detail entry. Its internal constructor means only types in this
        /// assembly can derive from it.
        /// </summary>
        public abstract class ScriptDetail
        {
            /// <summary>
            /// XmlSerializer leaves a property untouched when its attribute is absent, so an
            /// omitted showInEdit keeps this initial true.
            /// </summary>
            private bool showInEdit = true;

            internal ScriptDetail()
            {
            }

            [XmlAttribute("showInEdit")]
            public bool ShowInEdit
            {
                get { return this.showInEdit; }
                set { this.showInEdit = value; }
            }
        }

        public sealed class ScriptExtension
        {
            private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensions));

            private string name;

            [XmlAttribute("name")]
            public string Name
            {
                get { return this.name; }
                set { name = value; }
            }

            /// <summary>
            /// Path and RelativePath are marked XmlIgnore, so they are neither read from nor
            /// written to XML.
            /// </summary>
            [XmlIgnore]
            public string Path
            {
                get { return this.path; }
                set { this.path = value; }
            }

            [XmlIgnore]
            public string RelativePath
            {
                get { return this.relativePath; }
                set { this.relativePath = value; }
            }

            private string path;
            private string relativePath;

            /// <summary>
            /// BaseUrl has no XML attribute, so XmlSerializer maps it to a child element named
            /// BaseUrl.
            /// </summary>
            public string BaseUrl
            {
                get { return this.baseUrl; }
                set { this.baseUrl = value; }
            }

            private string baseUrl;

            private ScriptExtensions.Requirement[] requirements;

            /// <summary>
            /// Items are serialized inside a wrapper element, for example
            /// &lt;Requirements&gt;&lt;Requires name="x" version="1.0"/&gt;&lt;/Requirements&gt;.
            /// </summary>
            [XmlArray("Requirements"), XmlArrayItem("Requires")]
            public ScriptExtensions.Requirement[] Requirements
            {
                get { return this.requirements; }
                set { this.requirements = value; }
            }

            private ScriptExtensions.ScriptReference[] scriptReferences;

            [XmlArray("ScriptReferences"), XmlArrayItem("ScriptReference")]
            public ScriptExtensions.ScriptReference[] ScriptReferences
            {
                get { return this.scriptReferences; }
                set { this.scriptReferences = value; }
            }

            private ScriptExtensions.Stylesheet[] stylesheets;

            [XmlArray("Styles"), XmlArrayItem("Stylesheet")]
            public ScriptExtensions.Stylesheet[] Stylesheets
            {
                get { return this.stylesheets; }
                set { this.stylesheets = value; }
            }

            private ScriptExtensions.StartupScriptBlock inlineScript;

            [XmlElement("StartupScript")]
            public ScriptExtensions.StartupScriptBlock StartupScript
            {
                get { return this.inlineScript; }
                set { this.inlineScript = value; }
            }
        }

        public sealed class Requirement : ScriptDetail
        {
            private string name;

            [XmlAttribute("name")]
            public string Name
            {
                get { return this.name; }
                set { this.name = value; }
            }

            private string version;

            [XmlAttribute("version")]
            public string Version
            {
                get { return this.version; }
                set { this.version = value; }
            }
        }

        public sealed class StartupScriptBlock : ScriptDetail
        {
            public StartupScriptBlock() : base()
            {
                // Startup blocks default to hidden in edit and only show when the XML gives
                // showInEdit="true".
                base.ShowInEdit = false;
            }

            private string content;

            /// <summary>
            /// The element's inner text, not an attribute, becomes Content.
            /// </summary>
            [XmlText]
            public string Content
            {
                get { return content; }
                set { content = value; }
            }
        }

        public sealed class ScriptReference : ScriptDetail
        {
            private string url;

            [XmlAttribute("url")]
            public string Url
            {
                get { return this.url; }
                set { this.url = value; }
            }
        }

        public sealed class Stylesheet : ScriptDetail
        {
            private string url;

            [XmlAttribute("url")]
            public string Url
            {
                get { return this.url; }
                set { this.url = value; }
            }
        }
        #endregion

        #region "Configuration Members"

        private System.Guid id;

        /// <summary>
        /// If the id attribute is absent, Id stays Guid.Empty.
        /// </summary>
        [XmlAttribute("id")]
        public System.Guid Id
        {
            get { return this.id; }
            set { id = value; }
        }

        private string name;

        [XmlAttribute("name")]
        public string Name
        {
            get { return this.name; }
            set { name = value; }
        }

        private ScriptExtensions.ScriptExtension[] stylesheets;

        /// <summary>
        /// Without a wrapper element, each Script is a direct child of the root. The field named
        /// stylesheets is the backing store for Scripts.
        /// </summary>
        [XmlElement("Script")]
        public ScriptExtensions.ScriptExtension[] Scripts
        {
            get { return this.stylesheets; }
            set { this.stylesheets = value; }
        }
        #endregion
    }
}
