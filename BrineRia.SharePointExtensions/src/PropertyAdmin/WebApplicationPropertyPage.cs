using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	public class WebApplicationPropertyPage : PropertyPage
	{
		public WebApplicationSelector Selector;
		#region Properties

		private const string WebapplicationIdParameter = "WebApplicationId";
		private SPWebApplication m_app;
		/// <summary>
		/// Resolved once per page instance and cached. When a selector exists it takes precedence
		/// and the query string is ignored. A missing or empty id falls back to the current site's
		/// web application.
		/// </summary>
		protected SPWebApplication WebApp
		{
			get
			{
				if (m_app != null) return m_app;

				Guid idWebApp = Guid.Empty;
				try
				{
					// get web app id from selector or query string
					if (Selector != null)
					{
						if (! string.IsNullOrEmpty(Selector.CurrentId))
						{
							idWebApp = new Guid(Selector.CurrentId);
						}
					}
					else
					{
						string webAppId = Request[WebapplicationIdParameter];
						if (! string.IsNullOrEmpty(webAppId))
						{
							idWebApp = new Guid(webAppId);
						}
					}

					// load it if not default empty guid
					if (idWebApp != Guid.Empty)
					{
						m_app = SPWebService.ContentService.WebApplications[idWebApp];
					}
					else
					{
						m_app = SPContext.Current.Site.WebApplication;
					}
				}
				catch(Exception e)
				{
					// Every failure, including a malformed id, is wrapped with the id tried. The
					// id is empty if parsing failed.
					throw new ApplicationException(string.Format("Could not an web application {0}", idWebApp), e);
				}

				return m_app;
			}
		}

		#endregion

		protected override object GetProperties()
		{
			// get web app based on selector
			SPWebApplication webApp = WebApp;
			// return property bag
			return webApp.Properties;
		}

		/// <summary>
		/// props is not used. Updating the web application also persists its property bag.
		/// </summary>
		protected override void SetProperties(object props)
		{
			// commit changes
			WebApp.Update();
		}

		protected override string DefaultRedirectPage
		{
			get
			{
				return "/applications.aspx";
			}
		}

		#region ASP.Net

		private void Page_Load(object sender, EventArgs e)
		{
			if (Selector != null)
			{
				// Event handlers do not survive between requests, so the handler is attached on
				// every load.
				Selector.ContextChange += new EventHandler(Selector_ContextChange);
			}
		}

		private void Selector_ContextChange(object sender, EventArgs e)
		{
			LoadProperties();
		}

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);

		}

		#endregion
	}
}
