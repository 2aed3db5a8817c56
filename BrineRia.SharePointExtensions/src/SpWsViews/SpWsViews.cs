//------------------------------------------------------------------------------
// Generated web-service proxy code for the SharePoint Views web service
// (_vti_bin/Views.asmx), lost from the commit and re-written for the calls
// that are made: the Views client with GetViewCollection.
//------------------------------------------------------------------------------
namespace BrineRia.SharePointExtensions.SpWsViews {
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="ViewsSoap", Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
	public partial class Views : System.Web.Services.Protocols.SoapHttpClientProtocol {
		
		/// <remarks/>
		public Views() {
		}
		
		/// <remarks/>
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/soap/GetViewCollection", RequestNamespace="http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/soap/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public System.Xml.XmlNode GetViewCollection(string listName) {
			object[] results = this.Invoke("GetViewCollection", new object[] {
						listName});
			return ((System.Xml.XmlNode)(results[0]));
		}
	}
}
