//------------------------------------------------------------------------------
// Generated web-service proxy code for the SharePoint Lists web service
// (_vti_bin/Lists.asmx), lost from the commit and re-written for the calls
// that are made: the Lists client with GetListItems, and the event args that
// the delegates in SpWsLists.cs name (no asynchronous call is made, so they
// carry no result).
//------------------------------------------------------------------------------
namespace BrineRia.SharePointExtensions.SpWsLists {
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="ListsSoap", Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
	public partial class Lists : System.Web.Services.Protocols.SoapHttpClientProtocol {
		
		/// <remarks/>
		public Lists() {
		}
		
		/// <remarks/>
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/soap/GetListItems", RequestNamespace="http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/soap/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public System.Xml.XmlNode GetListItems(string listName, string viewName, System.Xml.XmlNode query, System.Xml.XmlNode viewFields, string rowLimit, System.Xml.XmlNode queryOptions, string webID) {
			object[] results = this.Invoke("GetListItems", new object[] {
						listName,
						viewName,
						query,
						viewFields,
						rowLimit,
						queryOptions,
						webID});
			return ((System.Xml.XmlNode)(results[0]));
		}
	}
	
	/// <remarks/>
	public partial class AddListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal AddListCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class AddListFromFeatureCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal AddListFromFeatureCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class AddDiscussionBoardItemCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal AddDiscussionBoardItemCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class AddAttachmentCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal AddAttachmentCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class GetAttachmentCollectionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal GetAttachmentCollectionCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class CheckOutFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal CheckOutFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class CheckInFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal CheckInFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class CreateContentTypeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal CreateContentTypeCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class DeleteContentTypeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal DeleteContentTypeCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class ApplyContentTypeToListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal ApplyContentTypeToListCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
	
	/// <remarks/>
	public partial class DeleteContentTypeXmlDocumentCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		internal DeleteContentTypeXmlDocumentCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
		}
	}
}
