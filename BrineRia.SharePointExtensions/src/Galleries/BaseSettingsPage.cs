/*
 * Base for layouts pages that edit settings stored on a SharePoint web application. On init it
 * hooks its own Load handler, which on the first request captures a return URL into view state and
 * then registers a script function exposing the current web application ID. WebApp resolves that
 * application from the selector control or the WebApplicationId request value and caches it for
 * the rest of the request. ReturnToParent later sends the user back to the captured URL.
 */
using System.Web.UI;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Text;
using System.Xml.Serialization;
using System.Web;
using System.Security.Permissions;
using Security = Microsoft.SharePoint.Security;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Galleries
{
	/// <summary>
	/// Base class for settings pages that store their settings on a web application.
	/// This class provides simple access to the web application and functions for doing
	/// some default tasks in a settings maintenance page.
	/// </summary>
	public class BaseSettingsPage : LayoutsPageBase
	{
        const string WebapplicationIdParameter = "WebApplicationId";

		/// <summary>
		/// Optional control; when it has a current ID, that ID takes priority over the request
		/// value in WebApp.
		/// </summary>
		protected WebApplicationSelector Selector;
		SPWebApplication m_app;

		/// <summary>
		/// Exceptions from either step are caught and discarded so the page still renders; a
		/// failure in InitParameters also skips script registration, and because
		/// RegisterClientScript reads WebApp, a missing or malformed ID ends here without any
		/// message.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				InitParameters();
				RegisterClientScript();
			}
			catch (Exception)
			{
			}
		}

		void InitParameters()
		{

			// Only the first request sets ReturnUrl; postbacks keep the value carried in view
			// state.
			if (!Page.IsPostBack)
			{
				ReturnUrl = LoadQueryStringParameter("ReturnUrl");
				if (string.IsNullOrEmpty(ReturnUrl) && Page.Request.UrlReferrer != null)
				{
					// The referrer is stored URL-encoded; ReturnToParent decodes it before
					// redirecting.
					ReturnUrl = HttpUtility.UrlEncode(Page.Request.UrlReferrer.ToString());
				}
			}
		}
			
		protected void ReturnToParent()
		{
            // Does nothing when no return URL was captured. DoNotEndResponse lets the rest of the
            // request run after the redirect is issued, and CheckUrl has SharePoint check the
            // target URL.
            if (!string.IsNullOrEmpty(ReturnUrl))
			{
                SPUtility.Redirect(SPHttpUtility.UrlPathDecode(ReturnUrl, false), SPRedirectFlags.CheckUrl | SPRedirectFlags.DoNotEndResponse, Context);
			}
		}

		protected string ReturnUrl
		{
			get { return (string)ViewState["ReturnUrl"]; }
			set { ViewState["ReturnUrl"] = value; }
		}

		/// <summary>
		/// Returns an empty string, never null, when the key is absent.
		/// </summary>
		protected string LoadQueryStringParameter(string queryStringKey)
		{
			if (Page.Request.QueryString[queryStringKey] != null)
			{
				return Page.Request.QueryString[queryStringKey];
			}

			return string.Empty;
		}

		public string VersionInfo
		{
			get
			{
				// Passes the runtime type, so for a derived page the derived type is what gets
				// looked up.
				return AppUtils.GetVersion(GetType());
			}
		}
        /// <summary>
        /// Resolved once per page instance and cached in m_app. Selector's CurrentId wins;
        /// otherwise the WebApplicationId request value is used. A missing or malformed ID makes
        /// the Guid constructor throw, which is rethrown as ApplicationException naming the ID
        /// tried, shown as the empty Guid when parsing failed.
        /// </summary>
        protected SPWebApplication WebApp
        {
            get
            {
                if (m_app != null)
                    return m_app;

                Guid webappid = Guid.Empty;

                try
                {
                    // First check in selector control
                    if (Selector != null && !string.IsNullOrEmpty(Selector.CurrentId))
                    {
                        webappid = new Guid(Selector.CurrentId);
                    }
                    else
                    {
                        // Finaly try in the request query
                        string value = Page.Request[WebapplicationIdParameter];
                        webappid = new Guid(value);
                    }

                    m_app = SPWebService.ContentService.WebApplications[webappid];
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(String.Format("Could not an web application {0}", webappid), ex);
                }

                return m_app;
            }
        }
		/// <summary>
		/// Registers a client function that returns the web application ID; the check on type and
		/// key keeps it from being registered twice on one page. Reading WebApp here can throw, and
		/// Page_Load swallows that.
		/// </summary>
		internal void RegisterClientScript()
		{
			ClientScriptManager clientScript = Page.ClientScript;

			string id = "bbBaseSettingsPageInfos";
			if (!clientScript.IsClientScriptBlockRegistered(GetType(), id))
			{
                if (WebApp != null)
                {
                    StringBuilder scriptBuilder = new StringBuilder();
                    scriptBuilder.AppendLine("function bbBaseSettingsPageInfos_GetCurrentWebAppId(){");
                    scriptBuilder.AppendLine(String.Format(" return '{0}'", WebApp.Id.ToString()));
                    scriptBuilder.AppendLine(" }");
                    clientScript.RegisterClientScriptBlock(GetType(), id, scriptBuilder.ToString(), true);
                }
			}
		}

		static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(BrineRia.SharePointExtensions.Galleries.BaseSettingsPage));

		/// <summary>
		/// InitializeComponent runs before base.OnInit, so derived pages that do the same attach
		/// their Load handlers first, and their Page_Load therefore runs before this class's.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}
