using System;
using System.Reflection;
using System.Web.UI.WebControls;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// Page to display version information for the loaded assemblies
    /// </summary>
    public class VersionInfoPage : LayoutsPageBase
    {
        #region Public properties

        /// <summary>
        /// Gets the file version information of the BrineRia.Logging assembly
        /// </summary>
        public string LoggingVersion
        {
            // The version comes from whichever assembly defines LogFactory, not from an assembly
            // name.
            get { return AppUtils.GetFullVersion(typeof (LogFactory)); }
        }

        /// <summary>
        /// Gets the file version information of the BrineRia.Utils assembly
        /// </summary>
        public string UtilsVersion
        {
            get { return AppUtils.GetFullVersion(typeof (AppUtils)); }
        }

        /// <summary>
        /// Gets the file version information of the SPExUtils assembly
        /// </summary>
        public string SpexUtilsVersion
        {
            // typeof this page gives the version of the assembly that contains this page.
            get { return AppUtils.GetFullVersion(typeof (VersionInfoPage)); }
        }

        #endregion

        #region Overriden methods

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Data binding expressions are evaluated only on the first request, not on postbacks.
            if (!Page.IsPostBack)
                DataBind();
        }

        private string GetVersionInfoForAssembly(string assemblyName)
        {
            // Loads into the reflection-only context, so none of the assembly's code can run.
            Assembly asm = Assembly.ReflectionOnlyLoad(assemblyName);
            if (asm == null)
                return string.Empty;

            return AppUtils.GetFullVersion(asm);
        }

        #endregion
    }
}
