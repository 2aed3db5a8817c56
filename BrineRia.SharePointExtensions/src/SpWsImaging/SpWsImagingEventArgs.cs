//------------------------------------------------------------------------------
// Generated web-service proxy code for the SharePoint Imaging web service
// (_vti_bin/Imaging.asmx), lost from the commit and re-written for what is
// used: the event args that the delegates in SpWsImaging.cs name (no
// asynchronous call is made, so they carry no result).
//------------------------------------------------------------------------------
namespace BrineRia.SharePointExtensions.SpWsImaging {
    
    /// <remarks/>
    public partial class CheckSubwebAndListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Carries only the error, the cancel flag and the caller's state of a finished
        /// asynchronous call, through AsyncCompletedEventArgs; there is no result property.
        /// </summary>
        internal CheckSubwebAndListCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class GetListItemsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Internal, so only this assembly can raise it. RaiseExceptionIfNecessary on the base
        /// class throws if the call failed or was cancelled.
        /// </summary>
        internal GetListItemsCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class GetItemsXMLDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Like the other completion args here, a handler reads Error, Cancelled and UserState.
        /// </summary>
        internal GetItemsXMLDataCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class UploadCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// A null exception together with cancelled set to false marks a successful upload
        /// completion.
        /// </summary>
        internal UploadCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class GetItemsByIdsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// The userState object lets a handler tell apart concurrent calls made on the same proxy.
        /// </summary>
        internal GetItemsByIdsCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class DeleteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// No deleted data travels back through these args.
        /// </summary>
        internal DeleteCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class ListPictureLibraryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// A listing's content is not carried here; only the completion status is.
        /// </summary>
        internal ListPictureLibraryCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class DownloadCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// No downloaded content is exposed through these args.
        /// </summary>
        internal DownloadCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class EditCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Only the completion status of an edit call is reported.
        /// </summary>
        internal EditCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class CreateNewFolderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Carries no created folder information; handlers learn only success, failure or
        /// cancellation.
        /// </summary>
        internal CreateNewFolderCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    public partial class RenameCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// Reports the end of a rename call, with the same three values as the other completion
        /// args.
        /// </summary>
        internal RenameCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        }
    }
}
