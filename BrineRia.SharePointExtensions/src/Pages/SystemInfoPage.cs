/*
 * A layouts page that, on first load, reads the default web proxy settings into view-state-backed
 * properties and then calls DataBind. Each property reads ViewState and returns false or an empty
 * string when no value is stored. Because the values are kept in view state, they survive
 * postbacks without being read again.
 */
using System;
using System.Text;
using Microsoft.SharePoint.WebControls;
using System.Net;

namespace BrineRia.SharePointExtensions.Pages {
    public class SystemInfoPage : LayoutsPageBase {

        private void Sha() {

        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (!Page.IsPostBack) {
                ShowProxyInfo();
                DataBind();
            }
        }

        /// <summary>
        /// Anything that is not a WebProxy, or no proxy at all, counts as disabled with the address
        /// "NO PROXY". In that case ProxyBypass is not set and keeps its stored or empty value.
        /// </summary>
        private void ShowProxyInfo() {

            IWebProxy proxy = WebProxy.GetDefaultProxy();

            if (proxy == null || !(proxy is WebProxy)) {
                ProxyEnabled = false;
                ProxyAddress = "NO PROXY";
                ProxyBypassLocal = false;
            } else {

                ProxyEnabled = true;

                WebProxy wp = (WebProxy)proxy;
                ProxyAddress = (wp.Address != null) ? wp.Address.AbsoluteUri : "NO PROXY";
                ProxyBypassLocal = wp.BypassProxyOnLocal;

                StringBuilder sbProxyBypass = new StringBuilder();

                if (wp.BypassList != null) {
                    foreach (string b in wp.BypassList) {
                        sbProxyBypass.Append(b);
                        sbProxyBypass.Append(";");
                    }
                }

                // Bypass entries are joined with a trailing separator, e.g. entries "a" and "b"
                // give "a;b;".
                ProxyBypass = sbProxyBypass.ToString();
            }
        }

        /// <summary>
        /// Proxy use is judged for one target URI: enabled means the URI is not bypassed, and the
        /// address is the proxy chosen for that URI.
        /// </summary>
        private void ShowProxy(Uri uri) {
         
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            
            if (proxy == null) {
                ProxyEnabled = false;
                return;
            } else {
                ProxyEnabled = !proxy.IsBypassed(uri);
            }

            Uri proxyuri = proxy.GetProxy(uri);
            ProxyAddress = proxyuri.AbsoluteUri;
        }

        public bool ProxyEnabled {
            get {
                // An unset key returns false rather than throwing on the cast.
                object value = ViewState["ProxyEnabled"];
                if (value == null) {
                    return false;
                } else {
                    return (bool)value;
                }
            }
            set {
                ViewState["ProxyEnabled"] = value;
            }
        }

        public string ProxyAddress {
            get {
                object value = ViewState["ProxyAddress"];
                if (value == null) {
                    return string.Empty;
                } else {
                    return (string)value;
                }
            }
            set {
                ViewState["ProxyAddress"] = value;
            }
        }

        public bool ProxyBypassLocal {
            get {
                object value = ViewState["ProxyBypassLocal"];
                if (value == null) {
                    return false;
                } else {
                    return (bool)value;
                }
            }
            set {
                ViewState["ProxyBypassLocal"] = value;
            }
        }

        public string ProxyBypass {
            get {
                object value = ViewState["ProxyBypass"];
                if (value == null) {
                    return string.Empty;
                } else {
                    return (string)value;
                }
            }
            set {
                ViewState["ProxyBypass"] = value;
            }
        }
    }
}
