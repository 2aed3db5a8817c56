using System;
using System.Net;
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Web;
using BrineRia.Common.Logging;

#pragma warning disable 1591

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// Turns low-level HTTP failures into RemoteException with a localized message that names the url.
/// Any other exception is returned unchanged, so callers must not assume the result is a
/// RemoteException.
/// </summary>
public sealed class ExceptionExplainer {

    private ResourceManager resourceManager;

    private static ILog s_log = LogFactory.GetLogger(typeof(ExceptionExplainer).FullName);
    /// <summary>
    /// Built once when the type initializes; every call shares this instance and its
    /// ResourceManager.
    /// </summary>
    private static readonly ExceptionExplainer s_error = new ExceptionExplainer();


    //
    // p u b l i c   p r o p e r t i e s
    //

    internal static ExceptionExplainer Instance { get { return s_error; }}

    //
    // p u b l i c   m e t h o d s
    //
    internal static Exception Explain(Exception e,string url) {
        return Instance.ExplainException(e,url);
    }

    //
    // p r i v a t e   c o n s t r u c t o r s
    //
    private ExceptionExplainer() {
        this.resourceManager = new ResourceManager(typeof(ExceptionExplainer));
    }

    //
    // p r i v a t e   m e t h o d s
    //

    internal Exception ExplainException(Exception e,string url) {
        
        // Only one level is unwrapped. The inner exception is what gets classified and wrapped,
        // and the outer one is dropped from the result.
        if(e.InnerException != null) {
            e = e.InnerException;
        }
        Exception result = null;
        //
        // HttpException
        //
        if(e is HttpException) {
            HttpException httpException = e as HttpException;
            
            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("HttpException, error code {0}, message {1} ",httpException.ErrorCode,httpException.Message));
            }
            
            // Only 404 and 401 are rewritten; any other HttpException is returned as is.
            if(httpException.GetHttpCode() == 404) {
                result = new RemoteException(String.Format(LoadResourceString("error.404"),url),e);
            }
            else if(httpException.GetHttpCode() == 401) {
                result = new RemoteException(String.Format(LoadResourceString("error.401"),url),e);
            }
            else {
                result = e;
            }
        }
        //
        // Code for fetching and iterating the Exceptions  status by examinig HttpWebresponse 
        //
        else if(e is WebException) {
            
            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("WebException,   message {0} ",e.Message));
            }

            WebException we = e as WebException;
            if (we.Status == WebExceptionStatus.ProtocolError) {
                // Unused stays in place when the response is not an HttpWebResponse, so that case
                // falls through to error.other.
                HttpStatusCode st = HttpStatusCode.Unused;
                if (we.Response is HttpWebResponse) {
                    st = ((HttpWebResponse)we.Response).StatusCode;
                }
                if (st == HttpStatusCode.Unauthorized) {
                    result = new RemoteException(String.Format(LoadResourceString("error.web.401"),url),e);
                }
                else if(st ==  HttpStatusCode.NotFound) {
                     result = new RemoteException(String.Format(LoadResourceString("error.web.404"),url),e);
                }
                else {
                    result = new RemoteException(String.Format(LoadResourceString("error.other"),url),e);
                }
            } 
            else {
                // Failures without a protocol status, such as timeouts or connection failures, all
                // map to the same generic message.
                result = new RemoteException(String.Format(LoadResourceString("error.other"),url),e);
            }
        }
        //
        // all other exceptions
        //
        else {
            if(s_log.IsDebugEnabled) {
                s_log.Debug(String.Format("Unknown Exception type '{0}'   message {1} ",e.GetType().FullName,e.Message));
            }
            result = e;
        }
        return result;
    }

    /// <summary>
    /// If the lookup throws, the key itself is returned, so the message still shows which string
    /// was wanted.
    /// </summary>
    private string LoadResourceString(string id) {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try {
            return resourceManager.GetString(id,culture);
        }
        catch(Exception) {
            return id;
        }
    }

}
}
#pragma warning restore 1591
