using System;
using System.Runtime.Serialization;
using System.Resources;

using BrineRia.Common.Logging;

#pragma warning disable 1591

namespace BrineRia.SharePointExtensions
{
using C = BrineRia.Common.Utils.StringUtility;
#region RemoteException
/// <summary>
/// Serializable, with the protected constructor that deserialization needs, so it can cross
/// AppDomain and remoting boundaries.
/// </summary>
[Serializable]
public class RemoteException : Exception {

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    public RemoteException() {
    }
    
    public RemoteException(string msg)
    : base(msg) {
    }

    public RemoteException(String msg, String argName)
    : base(msg) {
    }

    public RemoteException(String msg, Exception ex)
    : base(msg, ex) {
    }

    protected RemoteException(SerializationInfo info, StreamingContext ctx)
    : base(info, ctx) {
    }
}
#endregion RemoteException

#region SignonException
/// <summary>
/// Base of RequiresSignonException, so catching SignonException also catches the case that requires
/// logon.
/// </summary>
[Serializable]
public class SignonException : Exception {

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    public SignonException() {
    }

    public SignonException(String msg)
    : base(msg) {
    }

    public SignonException(String msg,String argName)
    : base(msg) {
    }

    public SignonException(String msg,Exception ex)
    : base(msg,ex) {
    }

    protected SignonException(SerializationInfo info,StreamingContext ctx)
    : base(info,ctx) {
    }
}
#endregion SignonException

#region RequiresSignonException
/// <summary>
/// Carries the URL the caller should send the user to for logon, exposed as LogonUrl.
/// </summary>
[Serializable]
public class RequiresSignonException : SignonException {
    //
    // f i e l d s
    //
    private string url;

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    public RequiresSignonException(string url) {
        this.url = url;
    }

    public RequiresSignonException(string url,String msg)
    : base(msg) {
        this.url = url;
    }

    public RequiresSignonException(string url,String msg,Exception ex)
    : base(msg,ex) {
        this.url = url;
    }

    protected RequiresSignonException(SerializationInfo info,StreamingContext ctx)
    : base(info,ctx) {
    }

    //
    // p u b l i c   p r o p e r t i e s
    //

    public string LogonUrl { get { return url; }}

}
#endregion RequiresSignonException

}
#pragma warning restore 1591
