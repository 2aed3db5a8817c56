// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Base of SharePoint's controls; finds the site and web of a request.
    /// </summary>
    public partial class SPControl : Control
    {
        /// <summary>
        /// The site collection that holds the request's URL.
        /// </summary>
        public static SPSite GetContextSite(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (context == HttpContext.Current && SPContext.Current != null)
            {
                return SPContext.Current.Site;
            }
            return new SPSite(new Uri(context.Request.Url, context.Request.RawUrl).ToString());
        }

        /// <summary>
        /// The web that holds the request's URL.
        /// </summary>
        public static SPWeb GetContextWeb(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (context == HttpContext.Current && SPContext.Current != null)
            {
                return SPContext.Current.Web;
            }
            return new SPSite(new Uri(context.Request.Url, context.Request.RawUrl).ToString()).OpenWeb();
        }
    }

    /// <summary>
    /// How a form control shows its field.
    /// </summary>
    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3
    }

    /// <summary>
    /// A control that a delegate control hosts in a settings form: it is told when the form starts and when it saves.
    /// </summary>
    public partial interface IFormDelegateControlSource
    {
        void OnFormInit(object objOfInterest);

        void OnFormSave(object objOfInterest);
    }

    /// <summary>
    /// Marks a control as fit for the minimal download strategy.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed partial class MdsCompliantAttribute : Attribute
    {
        private readonly bool m_isCompliant;

        public MdsCompliantAttribute(bool isCompliant)
        {
            m_isCompliant = isCompliant;
        }

        public bool IsCompliant
        {
            get { return m_isCompliant; }
        }
    }

    /// <summary>
    /// A reference to a SharePoint script file: renders a script element for it.
    /// </summary>
    public partial class ScriptLink : Control
    {
        private string m_name;
        private bool m_localizable = true;
        private bool m_loadAfterUI;
        private bool m_onDemand;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public bool Localizable
        {
            get { return m_localizable; }
            set { m_localizable = value; }
        }

        public bool LoadAfterUI
        {
            get { return m_loadAfterUI; }
            set { m_loadAfterUI = value; }
        }

        public bool OnDemand
        {
            get { return m_onDemand; }
            set { m_onDemand = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(m_name) || m_onDemand)
            {
                return;
            }
            string src = m_name.StartsWith("/", StringComparison.Ordinal) || m_name.StartsWith("~", StringComparison.Ordinal)
                ? ResolveUrl(m_name)
                : "/_layouts/15/" + m_name;
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.AddAttribute(HtmlTextWriterAttribute.Src, src);
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            writer.RenderEndTag();
        }
    }

    /// <summary>
    /// The form digest of a page: a hidden field that a post must send back. The stand-in's digest is the
    /// web's id with the time it was made.
    /// </summary>
    public partial class FormDigest : Control
    {
        public const string FieldName = "__REQUESTDIGEST";

        protected override void Render(HtmlTextWriter writer)
        {
            SPWeb web = SPControl.GetContextWeb(Context);
            string digest = "0x" + web.ID.ToString("N").ToUpperInvariant() + "," + DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss -0000", System.Globalization.CultureInfo.InvariantCulture);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, FieldName);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, FieldName);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, digest);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
    }
}
