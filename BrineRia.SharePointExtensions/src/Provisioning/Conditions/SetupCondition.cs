namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text.RegularExpressions;
    using System.Web;
    using BrineRia.Common.Logging;
    using BrineRia.Common.Utils;
    using BrineRia.SharePointExtensions.Provisioning.Engine;
    using BrineRia.SharePointExtensions.Provisioning.Utilities;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Description: Sets a condition against a file where the file name is the same as an expected file name.
    /// Syntax: &lt;IsFileName FileName="Default.aspx" /&gt;
    /// </summary>
    [SetupCondition("IsFileName")]
    public sealed class IsFileNameCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFileNameCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        /// <summary>
        /// Resolved against the setup context on every check through SetupProperty.GetValue, so the
        /// expected name can differ from one context to the next.
        /// </summary>
        private SetupProperty fileName;
        private string pattern;

        private Regex patternRegex;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsFileNameCondition"/> class.
        /// </summary>
        public IsFileNameCondition()
            : base("IsFileName")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        [Browsable(true)]
        public SetupProperty FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }

        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        [Browsable(true)]
        public string Pattern
        {
            get { return this.pattern; }
            set { this.pattern = value; }
        }

        /// <summary>
        /// Gets the pattern regex.
        /// </summary>
        /// <value>The pattern regex.</value>
        private Regex PatternRegex
        {
            get
            {
                // Compiled once, ignoring case, on the first check that uses Pattern. Later
                // changes to Pattern are not picked up.
                if (this.patternRegex == null)
                {
                    this.patternRegex = new Regex(this.Pattern, RegexOptions.IgnoreCase);
                }

                return this.patternRegex;
            }
        }
        #endregion Properties

        /// <summary>
        /// Checks this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // The file comes from the setup context. Without one, the condition fails.
            SPFile file = (SPFile)ctx.GetSubobjectOfType(typeof(SPFile));
            if (file == null)
            {
                return false;
            }

            bool result = false;
            // With neither FileName nor Pattern set, the result stays false. FileName is compared
            // ignoring case, so "default.aspx" matches "Default.aspx".
            if (this.FileName != null)
            {
                result = file.Name.Equals(SetupProperty.GetValue<string>(this.FileName, ctx), StringComparison.OrdinalIgnoreCase);
            }

            // Pattern is evaluated after FileName and overwrites its result, so when both are set
            // only Pattern decides.
            if (this.Pattern != null)
            {
                result = this.PatternRegex.IsMatch(file.Name);
            }

            return result;
        }
    }

    /// <summary>
    /// Description: Sets a condition against a file where the file folder is the same as an expected file folder.
    /// Syntax: &lt;IsFileFolder Pattern="ltr" /&gt;
    /// </summary>
    [SetupCondition("IsFileFolder")]
    public sealed class IsFileFolderCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsFileFolderCondition));
        private static readonly char[] Separators = new char[] { ',', ';' };

        private string pattern;

        private Regex patternRegex;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsFileFolderCondition"/> class.
        /// </summary>
        public IsFileFolderCondition()
            : base("IsFileFolder")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        [Browsable(true)]
        public string Pattern
        {
            get { return this.pattern; }
            set { this.pattern = value; }
        }

        /// <summary>
        /// Gets the pattern regex.
        /// </summary>
        /// <value>The pattern regex.</value>
        private Regex PatternRegex
        {
            get
            {
                // Compiled once on first use. Pattern is required here, because a null pattern
                // makes the Regex constructor throw on the first check.
                if (this.patternRegex == null)
                {
                    this.patternRegex = new Regex(this.Pattern, RegexOptions.IgnoreCase);
                }

                return this.patternRegex;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPFile file = (SPFile)ctx.GetSubobjectOfType(typeof(SPFile));
            if (file == null)
            {
                return false;
            }

            bool result = false;

            // The folder path from FileUtilityEx.GetFileFolder is matched anywhere in the string
            // unless the pattern is anchored with ^ or $.
            string folderPath = FileUtilityEx.GetFileFolder(file);
            result = PatternRegex.IsMatch(folderPath);

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a file where the file is from form server library.
    /// Syntax: &lt;IsFormsFile/&gt;
    /// </summary>
    [SetupCondition("IsFormsFile")]
    public sealed class IsFormsFileCondition : BaseCondition
    {
        #region Declarations
        private static readonly char[] Separators = new char[] { ',', ';' };
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsFormsFileCondition"/> class.
        /// </summary>
        public IsFormsFileCondition()
            : base("IsFormsFile")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // Fails when the context holds no file.
            SPFile file = (SPFile)ctx.GetSubobjectOfType(typeof(SPFile));
            if (file == null)
            {
                return false;
            }

            // Files outside document libraries never pass.
            if (!file.InDocumentLibrary)
            {
                return false;
            }

            // Passes only for a library file that has no list item attached.
            bool result = file.Item == null;
            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a list where the list template is the same as an expected list template.
    /// Syntax: &lt;IsListTemplate Template="DocumentLibrary" /&gt;
    /// </summary>
    [SetupCondition("IsListTemplate")]
    public sealed class IsListTemplateCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsListTemplateCondition));
        private string template;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsListTemplateCondition"/> class.
        /// </summary>
        public IsListTemplateCondition()
            : base("IsListTemplate")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>The template.</value>
        [Browsable(true)]
        public string Template
        {
            get { return this.template; }
            set { this.template = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = (SPList)ctx.GetSubobjectOfType(typeof(SPList));
            if (list == null)
            {
                return false;
            }

            bool result = false;
            int templateId;
            // A numeric Template is compared with the integer value of BaseTemplate, so "101" and
            // "DocumentLibrary" select the same lists. Any other text is compared with the enum
            // name, ignoring case, and a null Template never matches.
            if (int.TryParse(this.Template, out templateId))
            {
                if ((int)list.BaseTemplate == templateId)
                {
                    result = true;
                }
            }
            else
            {
                string templateName = list.BaseTemplate.ToString();
                if (templateName.Equals(this.Template, StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                }
            }

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a list where the list is a Document Library.
    /// Syntax: &lt;IsDocumentLibrary/&gt;
    /// </summary>
    [SetupCondition("IsDocumentLibrary")]
    public sealed class IsDocumentLibraryCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsDocumentLibraryCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsDocumentLibraryCondition"/> class.
        /// </summary>
        public IsDocumentLibraryCondition()
            : base("IsDocumentLibrary")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = (SPList)ctx.GetSubobjectOfType(typeof(SPList));
            if (list == null)
            {
                return false;
            }

            // Only lists whose base template is exactly DocumentLibrary pass. Libraries reporting
            // another template, such as PictureLibrary, fail.
            return list.BaseTemplate == SPListTemplateType.DocumentLibrary;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a list where the list is an infopath library.
    /// Syntax: &lt;IsInfopathLibrary/&gt;
    /// </summary>
    [SetupCondition("IsInfopathLibrary")]
    public sealed class IsInfopathLibraryCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsInfopathLibraryCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsInfopathLibraryCondition"/> class.
        /// </summary>
        public IsInfopathLibraryCondition()
            : base("IsInfopathLibrary")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = (SPList)ctx.GetSubobjectOfType(typeof(SPList));
            if (list == null)
            {
                return false;
            }

            // Fails without a list in the context. The library test itself is
            // ListUtilityEx.IsInfopathLibrary.
            return ListUtilityEx.IsInfopathLibrary(list);
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition agains a list where the lis is an infopath templates library.
    /// Syntax: &lt;IsInfopathTemplatesLibrary/&gt;
    /// </summary>
    [SetupCondition("IsInfopathTemplatesLibrary")]
    public sealed class IsInfopathTemplateLibraryCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsInfopathTemplateLibraryCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsInfopathTemplateLibraryCondition"/> class.
        /// </summary>
        public IsInfopathTemplateLibraryCondition()
            : base("IsInfopathTemplatesLibrary")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = (SPList)ctx.GetSubobjectOfType(typeof(SPList));
            if (list == null)
            {
                return false;
            }

            // Fails without a list in the context. The template library test itself is
            // ListUtilityEx.IsFormServerTemplate.
            return ListUtilityEx.IsFormServerTemplate(list);
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a list where the list type is the same as an expected list type.
    /// Syntax: &lt;IsListType Type="NoListTemplate" /&gt;
    /// </summary>
    [SetupCondition("IsListType")]
    public sealed class IsListTypeCondition : BaseCondition
    {
        #region Declarations
        private string type;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsListTypeCondition"/> class.
        /// </summary>
        public IsListTypeCondition()
            : base("IsListType")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [Browsable(true)]
        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            if (list == null)
            {
                return false;
            }

            // BaseType is compared by enum name ignoring case, e.g. "DocumentLibrary" or
            // "GenericList". A numeric value or a null Type never matches.
            string baseType = list.BaseType.ToString();
            bool result = false;
            if (baseType.Equals(this.Type, StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a list where the list visibility is the same to an expected list visibility value.
    /// Syntax: &lt;IsListVisible Type="true" /&gt;
    /// </summary>
    [SetupCondition("IsListVisible")]
    public sealed class IsListVisibleCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsListVisibleCondition));
        private string type;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsListVisibleCondition"/> class.
        /// </summary>
        public IsListVisibleCondition()
            : base("IsListVisible")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [Browsable(true)]
        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            SPList list = (SPList)ctx.GetSubobjectOfType(typeof(SPList));
            if (list == null)
            {
                return false;
            }

            // Type holds "true" or "false". A missing or unparseable value counts as true, so by
            // default the check is that the list is not hidden; "false" selects hidden lists.
            bool expected;
            if (!bool.TryParse(this.Type, out expected))
            {
                expected = true;
            }

            bool result = !list.Hidden == expected;
            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web is a root web.
    /// Syntax: &lt;IsRootWeb/&gt;
    /// </summary>
    [SetupCondition("IsRootWeb")]
    public sealed class IsRootWebCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsRootWebCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsRootWebCondition"/> class.
        /// </summary>
        public IsRootWebCondition()
            : base("IsRootWeb")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // Depends only on the context web. Any list, file or item in the context plays no
            // part.
            return ctx.Web.IsRootWeb;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web is not a root web.
    /// Syntax: &lt;IsSubWeb/&gt;
    /// </summary>
    [SetupCondition("IsSubWeb")]
    public sealed class IsSubWebCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsSubWebCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsSubWebCondition"/> class.
        /// </summary>
        public IsSubWebCondition()
            : base("IsSubWeb")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // The exact complement of IsRootWeb for the same web.
            return !ctx.Web.IsRootWeb;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web is a standard web.
    /// Syntax: &lt;IsStandardWeb/&gt;
    /// </summary>
    [SetupCondition("IsStandardWeb")]
    public sealed class IsStandardWebCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsStandardWebCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsStandardWebCondition"/> class.
        /// </summary>
        public IsStandardWebCondition()
            : base("IsStandardWeb")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // The complement of IsAppWeb: any web that is not an app web passes, whether root or
            // sub web.
            return !ctx.Web.IsAppWeb;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web is an app web.
    /// Syntax: &lt;IsAppWeb/&gt;
    /// </summary>
    [SetupCondition("IsAppWeb")]
    public sealed class IsAppWebCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsAppWebCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsAppWebCondition"/> class.
        /// </summary>
        public IsAppWebCondition()
            : base("IsAppWeb")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            return ctx.Web.IsAppWeb;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a site where the site features contains an expected feature.
    /// Syntax: &lt;HasSiteFeature Feature="0806D127-06E6-447a-980E-2E90B03101B8"/&gt;
    /// </summary>
    [SetupCondition("HasSiteFeature")]
    [Obsolete]
    public sealed class HasSiteFeatureCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasSiteFeatureCondition));
        private string feature;
        /// <summary>
        /// Set only when Feature parses as a GUID. Otherwise it stays Guid.Empty, and Check
        /// resolves the feature through FeatureUtility on every call.
        /// </summary>
        private Guid featureId;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="HasSiteFeatureCondition"/> class.
        /// </summary>
        public HasSiteFeatureCondition()
            : base("HasSiteFeature")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the feature.
        /// </summary>
        /// <value>The feature.</value>
        [Browsable(true)]
        public string Feature
        {
            get { return this.feature; }
            set
            {
                this.feature = value;
                // A GUID-valued Feature is converted once here rather than on every check.
                if (StringUtility.IsGuid(this.feature, false))
                {
                    this.featureId = new Guid(this.feature);
                }
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // An empty Feature throws outside the try block, so it surfaces as a SetupException
            // instead of being turned into false.
            if (string.IsNullOrEmpty(this.Feature))
            {
                throw new SetupException("Missing feature ID for compare");
            }

            bool result = false;
            try
            {
                Guid theFeatureId = this.featureId;
                // A Feature that is not a GUID and that TryGetFeatureId cannot resolve makes the
                // condition fail without logging.
                if (theFeatureId == Guid.Empty && !FeatureUtility.TryGetFeatureId(this.Feature, ref theFeatureId))
                {
                    return false;
                }

                // The site collection's feature collection yields null for a feature that is not
                // activated, so a non-null entry means it is active at that scope.
                result = ctx.Site.Features[theFeatureId] != null;
            }
            catch (Exception ex)
            {
                // Any failure during the lookup is logged as a warning, and the condition reports
                // false.
                ctx.Log.Warn(string.Format("Failed to check feature {0}", this.Feature), ex);
            }

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an object where the object's url is the same as an expected expression url value or the url start with an expected pattern value.
    /// Syntax: &lt;IsUrl Relative="true" Pattern="^FranceWeb/.*$" UseRegex = "true" /&gt;
    /// </summary>
    [SetupCondition("IsUrl")]
    public sealed class IsUrlCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUrlCondition));
        /// <summary>
        /// When true, folder, file and list URLs are taken relative to the web; when false,
        /// relative to the server.
        /// </summary>
        private bool webRelative;
        private string pattern;
        private bool useRegex;

        private Regex patternRegex;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsUrlCondition"/> class.
        /// </summary>
        public IsUrlCondition()
            : base("IsUrl")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether [web relative].
        /// </summary>
        /// <value><c>true</c> if [web relative]; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool WebRelative
        {
            get { return this.webRelative; }
            set { this.webRelative = value; }
        }

        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        [Browsable(true)]
        public string Pattern
        {
            get { return this.pattern; }
            set { this.pattern = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use regex].
        /// </summary>
        /// <value><c>true</c> if [use regex]; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool UseRegex
        {
            get { return this.useRegex; }
            set { this.useRegex = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            string url = null;
            bool result = false;
            // The URL comes from the first object in the context, tried as folder, then file, then
            // list. Anything else falls back to the web's server-relative URL.
            object current = ctx.GetFirstSubobject();
            if (current is SPFolder)
            {
                url = this.WebRelative ? ((SPFolder)current).Url : ((SPFolder)current).ServerRelativeUrl;
            }
            else if (current is SPFile)
            {
                url = this.WebRelative ? ((SPFile)current).Url : ((SPFile)current).ServerRelativeUrl;
            }
            else if (current is SPList)
            {
                url = this.WebRelative ? ((SPList)current).RootFolder.Url : ((SPList)current).RootFolder.ServerRelativeUrl;
            }
            else
            {
                url = this.WebRelative ? ctx.Web.ServerRelativeUrl : ctx.Web.ServerRelativeUrl;
            }

            // Regex mode matches anywhere in the URL unless the pattern is anchored; prefix mode
            // compares only the start. Pattern must be set in either mode.
            if (this.UseRegex)
            {
                result = this.PatternRegex.IsMatch(url);
            }
            else
            {
                // Prefix match ignoring case with no separator required. "/sites/hr" matches
                // "/sites/HR/Pages" and also "/sites/hrarchive".
                result = url.StartsWith(this.Pattern, StringComparison.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Gets the pattern regex.
        /// </summary>
        /// <value>The pattern regex.</value>
        private Regex PatternRegex
        {
            get
            {
                // Compiled once on first use. Later changes to Pattern are not picked up.
                if (this.patternRegex == null)
                {
                    this.patternRegex = new Regex(this.Pattern, RegexOptions.IgnoreCase);
                }

                return this.patternRegex;
            }
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an object where the web url is the same as an expected expression url value or the url start with an expected pattern value.
    /// Syntax: &lt;IsWebUrl Relative="true" Pattern="^FranceWeb/.*$" UseRegex = "true" /&gt;
    /// </summary>
    [SetupCondition("IsWebUrl")]
    public sealed class IsWebUrlCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsWebUrlCondition));
        private bool webRelative;
        private string pattern;
        private bool useRegex;

        private Regex patternRegex;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsWebUrlCondition"/> class.
        /// </summary>
        public IsWebUrlCondition()
            : base("IsWebUrl")
        {
        }

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IsWebUrlCondition"/> is relative.
        /// </summary>
        /// <value><c>true</c> if relative; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool Relative
        {
            get { return this.webRelative; }
            set { this.webRelative = value; }
        }

        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        [Browsable(true)]
        public string Pattern
        {
            get { return this.pattern; }
            set { this.pattern = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use regex].
        /// </summary>
        /// <value><c>true</c> if [use regex]; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool UseRegex
        {
            get { return this.useRegex; }
            set { this.useRegex = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // Relative selects the server-relative URL, e.g. "/sites/hr". Otherwise the absolute
            // URL including scheme and host is used, and a prefix Pattern must begin with those
            // too.
            string url = this.Relative ? ctx.Web.ServerRelativeUrl : ctx.Web.Url; 
            bool result = false;
            if (this.UseRegex)
            {
                result = this.PatternRegex.IsMatch(url);
            }
            else
            {
                result = url.StartsWith(this.Pattern, StringComparison.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Gets the pattern regex.
        /// </summary>
        /// <value>The pattern regex.</value>
        private Regex PatternRegex
        {
            get
            {
                // Compiled once, ignoring case, on the first regex check.
                if (this.patternRegex == null)
                {
                    this.patternRegex = new Regex(this.Pattern, RegexOptions.IgnoreCase);
                }

                return this.patternRegex;
            }
        }
        #endregion Methods
        #endregion Constructors
    }

    /// <summary>
    /// Description: Sets a condition against an object where the site url is the same as an expected expression url value or the url start with an expected pattern value.
    /// Syntax: &lt;IsSiteUrl Relative="true" Pattern="^FranceWeb/.*$" UseRegex = "true" /&gt;
    /// </summary>
    [SetupCondition("IsSiteUrl")]
    public sealed class IsSiteUrlCondition : BaseCondition
    {
        #region Declarations
        private bool webRelative;
        private string pattern;
        private bool useRegex;

        private Regex patternRegex;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsSiteUrlCondition"/> class.
        /// </summary>
        public IsSiteUrlCondition()
            : base("IsSiteUrl")
        {
        }

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IsSiteUrlCondition"/> is relative.
        /// </summary>
        /// <value><c>true</c> if relative; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool Relative
        {
            get { return this.webRelative; }
            set { this.webRelative = value; }
        }

        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        [Browsable(true)]
        public string Pattern
        {
            get { return this.pattern; }
            set { this.pattern = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use regex].
        /// </summary>
        /// <value><c>true</c> if [use regex]; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool UseRegex
        {
            get { return this.useRegex; }
            set { this.useRegex = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // Uses the site collection URL rather than the current web, so every web in one site
            // collection gives the same result.
            string url = this.Relative ? ctx.Site.ServerRelativeUrl : ctx.Site.Url;
            bool result = false;
            if (this.UseRegex)
            {
                result = this.PatternRegex.IsMatch(url);
            }
            else
            {
                result = url.StartsWith(this.Pattern, StringComparison.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Gets the pattern regex.
        /// </summary>
        /// <value>The pattern regex.</value>
        private Regex PatternRegex
        {
            get
            {
                // Compiled once, ignoring case, on the first regex check.
                if (this.patternRegex == null)
                {
                    this.patternRegex = new Regex(this.Pattern, RegexOptions.IgnoreCase);
                }

                return this.patternRegex;
            }
        }
        #endregion Methods
        #endregion Constructors
    }

    /// <summary>
    /// Description: Sets a condition against an object where the url is in a known file.
    /// Syntax: &lt;IsKnownUrl Scope="LIST" UrlKind="RELATIVE" Path="./NavigationPolicies.txt" UseRegex="false"/&gt;
    /// </summary>
    [SetupCondition("IsKnownUrl")]
    public sealed class IsUrlInFileCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUrlInFileCondition));
        /// <summary>
        /// "LIST", "WEB" or "SITE", ignoring case. Empty means the first object in the context; any
        /// other value leaves the URL unset.
        /// </summary>
        private string scope;
        /// <summary>
        /// Only "RELATIVE", ignoring case, gives web-relative URLs. Any other value, including
        /// null, gives server-relative ones.
        /// </summary>
        private string urlKind;
        private string path;
        private bool useRegex;

        /// <summary>
        /// Set before the file is read, so the file is read at most once per instance, even when it
        /// is missing.
        /// </summary>
        private bool initialized;
        private IList<string> urls;
        private IList<Regex> regexs;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsUrlInFileCondition"/> class.
        /// </summary>
        public IsUrlInFileCondition()
            : base("IsKnownUrl")
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the scope.
        /// </summary>
        /// <value>The scope.</value>
        [Browsable(true)]
        public string Scope
        {
            get { return this.scope; }
            set { this.scope = value; }
        }

        /// <summary>
        /// Gets or sets the type of the URL.
        /// </summary>
        /// <value>The type of the URL.</value>
        [Browsable(true)]
        public string UrlKind
        {
            get { return this.urlKind; }
            set { this.urlKind = value; }
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        [Browsable(true)]
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use regex].
        /// </summary>
        /// <value><c>true</c> if [use regex]; otherwise, <c>false</c>.</value>
        [Browsable(true)]
        public bool UseRegex
        {
            get { return this.useRegex; }
            set { this.useRegex = value; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            string url = null;
            bool webRelative = "RELATIVE".Equals(this.UrlKind, StringComparison.OrdinalIgnoreCase);
            bool result = false;

            // Determine the URL
            if (string.IsNullOrEmpty(this.Scope))
            {
                // Same order as IsUrl, but views are tried before lists, so a view in context is
                // matched by its own URL.
                object current = ctx.GetFirstSubobject();
                if (current is SPFolder)
                {
                    url = webRelative ? ((SPFolder)current).Url : ((SPFolder)current).ServerRelativeUrl;
                }
                else if (current is SPFile)
                {
                    url = webRelative ? ((SPFile)current).Url : ((SPFile)current).ServerRelativeUrl;
                }
                else if (current is SPView)
                {
                    url = webRelative ? ((SPView)current).Url : ((SPView)current).ServerRelativeUrl;
                }
                else if (current is SPList)
                {
                    url = webRelative ? ((SPList)current).RootFolder.Url : ((SPList)current).RootFolder.ServerRelativeUrl;
                }
                else
                {
                    url = webRelative ? ctx.Web.ServerRelativeUrl : ctx.Web.ServerRelativeUrl;
                }
            }
            else if ("LIST".Equals(this.Scope, StringComparison.OrdinalIgnoreCase))
            {
                // An explicit LIST scope without a list in the context throws, whereas an empty
                // scope falls back to the web.
                SPList list = ctx.GetSubobject<SPList>();
                if (list == null)
                {
                    throw new SetupException("Missing list in scope context");
                }

                url = webRelative ? list.RootFolder.Url : list.RootFolder.ServerRelativeUrl;
            }
            else if ("WEB".Equals(this.Scope, StringComparison.OrdinalIgnoreCase))
            {
                // WEB and SITE scopes always use server-relative URLs, whatever UrlKind says.
                url = ctx.Web.ServerRelativeUrl;
            }
            else if ("SITE".Equals(this.Scope, StringComparison.OrdinalIgnoreCase))
            {
                url = ctx.Site.ServerRelativeUrl;
            }

            // Read policies the first time
            if (!this.initialized)
            {
                // The entries are loaded on the first check, using the Path and UseRegex values in
                // effect then. Later changes to either are not picked up.
                this.Read(ctx);
            }

            // The first matching entry ends the search. With a missing or empty file nothing
            // matches, and the result is false.
            if (this.useRegex)
            {
                foreach (Regex regex in this.regexs)
                {
                    if (regex.IsMatch(url))
                    {
                        result = true;
                        break;
                    }
                }

                ctx.Log.Info(string.Format("Match Url {0} in File: {1}", url, result));
            }
            else
            {
                foreach (string item in this.urls)
                {
                    // Entries are stored upper-case, but the comparison ignores case, so
                    // "/sites/hr" in the file matches "/Sites/HR/Pages".
                    if (url.StartsWith(item, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                        break;
                    }
                }

                ctx.Log.Info(string.Format("Is Url {0} in File: {1}", url, result));
            }

            return result;
        }

        /// <summary>
        /// Reads the specified The path of the file.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        private void Read(SetupContext ctx)
        {
            // Do not re-init
            this.initialized = true;

            // Only the list for the current UseRegex mode is created.
            if (this.useRegex)
            {
                this.regexs = new List<Regex>();
            }
            else
            {
                this.urls = new List<string>();
            }

            string fileName = ctx.ResolvePath(this.Path);

            // A missing file is logged and leaves the list empty, so every later check returns
            // false instead of throwing.
            if (!System.IO.File.Exists(fileName))
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(
                        string.Format(
                        "Failed to read policies from '{0}'",
                        fileName));
                }

                return;
            }

            int count = 0;
            string[] lines = System.IO.File.ReadAllLines(fileName);
            foreach (string line in lines)
            {
                // Blank and whitespace-only lines are skipped.
                if (line == null || line.Trim().Length == 0)
                {
                    continue;
                }

                string value = null;
                // Lines starting with '#' are comments. Only trailing whitespace is trimmed, so
                // leading spaces stay part of the value, and an indented '#' line becomes an
                // entry.
                if (!line.StartsWith("#"))
                {
                    value = line.TrimEnd();
                }

                if (!string.IsNullOrEmpty(value))
                {
                    if (this.useRegex)
                    {
                        Regex regex = null;
                        try
                        {
                            // A line that is not a valid regular expression is dropped without
                            // logging.
                            regex = new Regex(value, RegexOptions.IgnoreCase);
                        }
                        catch 
                        {
                            // NOP
                        }

                        if (regex != null)
                        {
                            this.regexs.Add(regex);
                        }
                    }
                    else
                    {
                        this.urls.Add(value.ToUpper());
                    }

                    // The count includes dropped invalid expressions, so the logged figure can
                    // exceed the number of entries kept.
                    count++;
                }
            }

            if (s_log.IsInfoEnabled)
            {
                s_log.Info(
                    string.Format(
                    "Read {1} urls from {0}",
                    fileName,
                    count));
            }
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web features contains an expected feature.
    /// Syntax: &lt;HasWebFeature Feature="0806D127-06E6-447a-980E-2E90B03101B8"/&gt;
    /// </summary>
    [SetupCondition("HasWebFeature")]
    [Obsolete]
    public sealed class IsWebFeatureCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsWebFeatureCondition));
        private string feature;
        private Guid featureId;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsWebFeatureCondition"/> class.
        /// </summary>
        public IsWebFeatureCondition()
            : base("HasWebFeature")
        {
        }

        #region Properties
        /// <summary>
        /// Gets or sets the feature.
        /// </summary>
        /// <value>The feature.</value>
        [Browsable(true)]
        public string Feature
        {
            get { return this.feature; }
            set
            {
                this.feature = value;
                if (StringUtility.IsGuid(this.feature, false))
                {
                    this.featureId = new Guid(this.feature);
                }
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            // An empty Feature throws outside the try block, as in HasSiteFeature.
            if (string.IsNullOrEmpty(this.Feature))
            {
                throw new SetupException("Missing feature ID for compare");
            }

            bool result = false;
            try
            {
                Guid theFeatureId = this.featureId;
                if (theFeatureId == Guid.Empty && !FeatureUtility.TryGetFeatureId(this.Feature, ref theFeatureId))
                {
                    return false;
                }

                // The lookup is against the web's features, so a feature activated only at site
                // collection scope does not count.
                result = ctx.Web.Features[theFeatureId] != null;
            }
            catch (Exception ex)
            {
                ctx.Log.Warn(string.Format("Failed to check feature {0}", this.Feature), ex);
            }

            return result;
        }
        #endregion Methods

        #endregion Constructors
    }

    /// <summary>
    /// Description: Sets a condition against a web where the web template is the same as an expected web template.
    /// Syntax: &lt;IsWebTemplate Template="WEB#0" /&gt;
    /// </summary>
    [SetupCondition("IsWebTemplate")]
    public sealed class HasWebTemplateCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasWebTemplateCondition));
        /// <summary>
        /// Used only when Template is null and this value is positive.
        /// </summary>
        private int templateId;
        private string template;
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="HasWebTemplateCondition"/> class.
        /// </summary>
        public HasWebTemplateCondition()
            : base("IsWebTemplate")
        {
        }

        #region Properties
        /// <summary>
        /// Gets or sets the template id.
        /// </summary>
        /// <value>The template id.</value>
        [Browsable(true)]
        public int TemplateId
        {
            get { return this.templateId; }
            set { this.templateId = value; }
        }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>The template.</value>
        [Browsable(true)]
        public string Template
        {
            get { return this.template; }
            set { this.template = value; }
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            bool result = false;
            // Template takes precedence over TemplateId. "STS" matches any configuration of that
            // template, while "STS#1" requires configuration 1; both comparisons ignore case.
            if (this.Template != null)
            {
                if (ctx.Web.WebTemplate.Equals(this.Template, StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                }
                else
                {
                    // Builds the name#configuration form, e.g. WebTemplate "STS" with
                    // Configuration 0 gives "STS#0".
                    string templateId = ctx.Web.WebTemplate + "#" + ctx.Web.Configuration;
                    if (templateId.Equals(this.Template, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                    }
                }
            }
            else if (this.TemplateId > 0)
            {
                // Compared as a number with WebTemplateId. With no Template and TemplateId of zero
                // or less, the result stays false.
                result = ctx.Web.WebTemplateId == this.TemplateId;
            }

            return result;
        }
        #endregion Methods

        #endregion Constructors
    }

    /// <summary>
    /// Description: Sets a condition agains a value.
    /// </summary>
    public abstract class ItemCondition : BaseCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ItemCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemCondition"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        protected ItemCondition(string name)
            : base(name)
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the specified SetupContext.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <returns></returns>
        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            // Fails when the context holds no list item, so CheckListItem never receives null.
            SPListItem item = ctx.GetSubobject<SPListItem>();
            if (item == null)
            {
                return false;
            }

            result = this.CheckListItem(ctx, item);
            return result;
        }

        /// <summary>
        /// Checks the list item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected abstract bool CheckListItem(SetupContext ctx, SPListItem item);
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an item where the item is in approved status.
    /// Syntax: &lt;IsApproved/&gt;
    /// </summary>
    [SetupCondition("IsApproved")]
    public sealed class IsApprovedItemCondition : ItemCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsApprovedItemCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsApprovedItemCondition"/> class.
        /// </summary>
        public IsApprovedItemCondition()
            : base("IsApproved")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the list item.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected override bool CheckListItem(SetupContext ctx, SPListItem item)
        {
            // An item without moderation information is not treated as approved.
            SPModerationInformation moderationInformation = item.ModerationInformation;
            if (moderationInformation == null)
            {
                return false;
            }

            bool result = false;
            result = moderationInformation.Status == SPModerationStatusType.Approved;

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an item where the item is in Draft status.
    /// Syntax: &lt;IsDraft/&gt;
    /// </summary>
    [SetupCondition("IsDraft")]
    public sealed class IsDraftItemCondition : ItemCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsDraftItemCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsDraftItemCondition"/> class.
        /// </summary>
        public IsDraftItemCondition()
            : base("IsDraft")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the list item.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected override bool CheckListItem(SetupContext ctx, SPListItem item)
        {
            // An item without moderation information is not treated as a draft.
            SPModerationInformation moderationInformation = item.ModerationInformation;
            if (moderationInformation == null)
            {
                return false;
            }

            bool result = false;
            result = moderationInformation.Status == SPModerationStatusType.Draft;

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an item where the item is in Rejected status.
    /// Syntax: &lt;IsRejected/&gt;
    /// </summary>
    [SetupCondition("IsRejected")]
    public sealed class IsRejectedItemCondition : ItemCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsRejectedItemCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsRejectedItemCondition"/> class.
        /// </summary>
        public IsRejectedItemCondition()
            : base("IsRejected")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the list item.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected override bool CheckListItem(SetupContext ctx, SPListItem item)
        {
            // An item without moderation information is not treated as rejected.
            SPModerationInformation moderationInformation = item.ModerationInformation;
            if (moderationInformation == null)
            {
                return false;
            }

            bool result = false;
            // SharePoint names the rejected state Denied, and that is the status tested here.
            result = moderationInformation.Status == SPModerationStatusType.Denied;

            return result;
        }
        #endregion Methods
    }

    /// <summary>
    /// Description: Sets a condition against an item where the item is New.
    /// Syntax: &lt;IsNewItem/&gt;
    /// </summary>
    [SetupCondition("IsNewItem")]
    public sealed class IsNewItemCondition : ItemCondition
    {
        #region Declarations
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsNewItemCondition));
        #endregion Declarations

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="IsNewItemCondition"/> class.
        /// </summary>
        public IsNewItemCondition()
            : base("IsNewItem")
        {
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Checks the list item.
        /// </summary>
        /// <param name="ctx">The SetupContext.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected override bool CheckListItem(SetupContext ctx, SPListItem item)
        {
            // A list item that has not been saved yet has ID 0, so this passes only before its
            // first update.
            bool result = item.ID == 0;
            return result;
        }
        #endregion Methods
    }
}
