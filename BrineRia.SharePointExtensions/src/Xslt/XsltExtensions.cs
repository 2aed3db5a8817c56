/*
 * XSLT extension object registered under the urn:PageContentManager namespace, so stylesheets can
 * add script includes, startup scripts and CSS registrations to the SharePoint page being
 * rendered. The static Add overloads build an instance bound to a control's page, or to a page
 * directly, and attach it to an XsltArgumentList; script registrations then go through
 * SPPageContentManager with a key made distinct by a shared counter.
 */
using System.Web.UI;
using System.Security.Permissions;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;

namespace BrineRia.SharePointExtensions.Xslt{
	[SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
	internal sealed class PageContentManagerXsltExtension { 
	
		internal const string Namespace = "urn:PageContentManager";
		private Control control;
		private Page page;
		private System.Text.StringBuilder _script;
		/// <summary>
		/// Shared by all instances and incremented atomically, so two registrations in the process
		/// never get the same key.
		/// </summary>
		private static int counter;
		
		public static void Add(System.Xml.Xsl.XsltArgumentList args, Control control) {
			args.AddExtensionObject(Namespace, new PageContentManagerXsltExtension(control));
		}
		
		public static void Add(System.Xml.Xsl.XsltArgumentList args, Page page) {
			args.AddExtensionObject(Namespace, new PageContentManagerXsltExtension(page));
		}
		
		internal PageContentManagerXsltExtension(Control control){
			this.control = control;
			this.page = control.Page;
		}

		/// <summary>
		/// Only the page is needed by the registration methods.
		/// </summary>
		internal PageContentManagerXsltExtension(Page page) {
			this.page = page;
		}

		internal void Flush(string Id) {
			_script = new System.Text.StringBuilder();
		}
		
		public void RegisterScriptLink(string script) {
			SPPageContentManager.RegisterClientScriptInclude(page, typeof(PageContentManagerXsltExtension), GetUniqueKey(), script);
		}
		
		/// <summary>
		/// Turns a layouts-relative path into a browser-cache-safe layouts URL, then registers it
		/// as a script include.
		/// </summary>
		public void RegisterLayoutsScriptLink(string script) {
			RegisterScriptLink(SPUtility.MakeBrowserCacheSafeLayoutsUrl(script, false));
		}
		
		public void RegisterStyleSheetLink(string styleSheetName) {
			CssRegistration.Register(styleSheetName);
		}
		
		public void RegisterScriptBlock(string javaScriptBlock) {
			SPPageContentManager.RegisterStartupScript(page, typeof(PageContentManagerXsltExtension), this.GetUniqueKey(), javaScriptBlock);
		}
		
		/// <summary>
		/// The counter starts at zero, so the first call yields
		/// "PageContentManagerXsltExtensionpcm1" and the next
		/// "PageContentManagerXsltExtensionpcm2".
		/// </summary>
		private string GetUniqueKey() {
			return string.Concat(typeof(PageContentManagerXsltExtension).Name, "pcm", System.Threading.Interlocked.Increment(ref counter));
		}
	
	}

}
