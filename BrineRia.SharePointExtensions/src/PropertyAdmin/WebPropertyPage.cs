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
	public class WebPropertyPage : PropertyPage
	{
		/// <summary>
		/// Only users with ManageWeb on the current web may use this page.
		/// </summary>
		protected override SPBasePermissions RightsRequired
		{
			get { return SPBasePermissions.ManageWeb; }
		}

		/// <summary>
		/// Always edits the web of the current request context.
		/// </summary>
		protected override object GetProperties()
		{
			// get current web
			SPWeb web = SPContext.Current.Web;
			// return property bag
			return web.Properties;
		}

		protected override void SetProperties(object props)
		{
			// Changes are committed through SPPropertyBag.Update, so any other type is rejected.
			if (! (props is SPPropertyBag))
			{
				throw new ArgumentException("Must be SPPropertyBag", "props");
			}
			((SPPropertyBag)props).Update();
		}

		#region ASP.Net

		private void Page_Load(object sender, EventArgs e)
		{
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
