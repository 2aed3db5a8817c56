/*
 * Base for layouts pages that bind a PropertyMapper's settings to form controls and to a property
 * store supplied by the subclass through GetProperties and SetProperties. On the first request,
 * Page_Load data-binds the page. OnLoadComplete then copies each stored value into its control
 * through ControlWrapper, decrypting it when the mapping names an encryption. A Save click reads
 * each changed control back, encrypts the value, adds, replaces or removes the stored entry, and
 * calls SetProperties to persist. It then redirects unless saving failed or OnPropertiesSaved
 * returns false. Errors go to lblError when the page has one, and otherwise to error.aspx.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

using BrineRia.SharePointExtensions.Galleries;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
    public abstract class PropertyPage : LayoutsPageBase
    {
        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <returns></returns>
        protected abstract object GetProperties();

        /// <summary>
        /// Sets the properties.
        /// </summary>
        /// <param name="props">The props.</param>
        protected abstract void SetProperties(object props);

        /// <summary>
        /// Gets the data util object
        /// </summary>
        public DataUtility DataUtil
        {
            get
            {
                // Created on first use and reused for the rest of this page instance.
                if (m_dataUtil == null)
                {
                    m_dataUtil = new DataUtility();
                }
                return m_dataUtil;
            }
        }

        private DataUtility m_dataUtil;

        /// <summary>
        /// Set by SaveProperties when a mapping fails, and checked by Save_Click to suppress the
        /// redirect.
        /// </summary>
        private bool m_saveFailed;

        private void Page_Load(object sender, System.EventArgs e)
        {
            SPWeb web = SPControl.GetContextWeb(Context);
            if (this.LabelWebTitle != null)
            {
                // HTML-encoded so that markup in the web title is shown as text.
                this.LabelWebTitle.Text = Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(web.Title);
            }
            if (!Page.IsPostBack)
            {
                // Binding runs only on the first request and before OnLoadComplete, so list
                // controls already hold their items when LoadProperties selects values in them.
                Page.DataBind();
            }
        }

        protected override void OnLoadComplete(System.EventArgs e)
        {
            // Only the first request loads stored values; on a postback, the controls keep the
            // values the user posted.
            if (!Page.IsPostBack)
            {
                LoadProperties();
            }
        }

        private void Page_Error(object sender, System.EventArgs e)
        {
            Exception exc = Server.GetLastError();
            DisplayError(exc.Message);
        }

        public override void DataBind()
        {
            try
            {
                // Binding errors, such as a failing data source call, are shown as a message
                // instead of propagating.
                base.DataBind();
            }
            catch (Exception exc)
            {
                DisplayError(exc.Message);
            }
        }

        /// <summary>
        /// Loads the properties into the form
        /// </summary>
        protected void LoadProperties()
        {
            // A page without a PropertyMapper control loads nothing.
            if (propertyMapping == null)
            {
                return;
            }

            object props = GetProperties();
            string propValue;
            SPFeatureProperty property;

            foreach (PropertyMapping mapping in propertyMapping.Settings)
            {
                try
                {
                    // Reset for each mapping, so a value found for the previous mapping is never
                    // pushed into this mapping's control.
                    propValue = null;
                    //Get Hastable containing values
                    if (props is SPPropertyBag)
                    {
                        // The store types are tested in order. A null store, or one of another
                        // type, matches none of them, which leaves propValue null and the control
                        // as bound.
                        propValue = ((SPPropertyBag)props)[mapping.Property];
                    }
                    else if (props is SPFeaturePropertyCollection)
                    {
                        //Find Property
                        property = ((SPFeaturePropertyCollection)props)[mapping.Property];
                        if (property != null)
                        {
                            propValue = property.Value;
                        }
                    }
                    else if (props is IDictionary)
                    {
                        //Find Property
                        propValue = ((IDictionary)props)[mapping.Property] as string;
                    }

                    // A missing stored value leaves the control at its bound or markup default.
                    if (propValue != null)
                    {
                        //Decrypt
                        if (!string.IsNullOrEmpty(mapping.Encryption))
                        {
                            // Decrypt2 takes only the stored text, while saving also passes the
                            // mapping's Encryption value to Encrypt2.
                            propValue = ConfigurationSupport.Decrypt2(propValue);
                        }
                        Control c = propertyMapping.FindControl(mapping);
                        ControlWrapper.SetControlValue(c, propValue);
                    }
                }
                catch (Exception exc)
                {
                    // A failing mapping is reported and the loop continues with the next one,
                    // whereas SaveProperties stops at the first failure.
                    DisplayError(exc.Message);
                }
            }
        }

        protected void SaveProperties()
        {
            m_saveFailed = false;
            // Makes sure the mapped controls exist before FindControl looks them up.
            this.EnsureChildControls();
            if (propertyMapping == null)
            {
                return;
            }

            object props = GetProperties();

            //Read all controls and set property
            Control c;
            string propValue;
            SPFeatureProperty property;

            foreach (PropertyMapping mapping in propertyMapping.Settings)
            {
                try
                {
                    // Mappings with no control on the page are skipped.
                    c = propertyMapping.FindControl(mapping);
                    if (c == null)
                        continue;
                    // With WssControlWrapper, only an AccessConfigurationUserControl can report no
                    // change, so other controls are written on each save.
                    if (!ControlWrapper.IsControlChanged(c))
                        continue;

                    // With IsRemoveEmpty set, an empty value becomes null, which removes the entry
                    // below. For example, a cleared text box then stores nothing instead of "".
                    // Without IsRemoveEmpty, "" is stored as it is.
                    propValue = ControlWrapper.GetControlValue(c);
                    //Remove empty property
                    if (mapping.IsRemoveEmpty && propValue != null && propValue.Length == 0)
                        propValue = null;

                    // Null and empty values are never encrypted, so an empty value is stored as
                    // plain text.
                    if (!string.IsNullOrEmpty(propValue) && !string.IsNullOrEmpty(mapping.Encryption))
                    {
                        propValue = ConfigurationSupport.Encrypt2(mapping.Encryption, propValue);
                    }

                    //Get Hastable containing values
                    if (props is SPPropertyBag)
                    {
                        // An existing key is overwritten, with null when the value was removed. A
                        // missing key is added only for a non-null value.
                        if (((SPPropertyBag)props)[mapping.Property] != null)
                        {
                            if (propValue != null)
                            {
                                ((SPPropertyBag)props)[mapping.Property] = propValue;
                            }
                            else
                            {
                                ((SPPropertyBag)props)[mapping.Property] = propValue; // to null
                            }
                        }
                        else
                        {
                            if (propValue != null)
                                ((SPPropertyBag)props).Add(mapping.Property, propValue);
                        }
                    }
                    else if (props is SPFeaturePropertyCollection)
                    {
                        //Find Property
                        property = ((SPFeaturePropertyCollection)props)[mapping.Property];
                        // A null value removes an existing feature property and adds nothing for a
                        // missing one. A non-null value updates an existing property or adds a new
                        // one.
                        if (property != null)
                        {
                            if (propValue != null)
                            {
                                property.Value = propValue;
                            }
                            else
                            {
                                ((SPFeaturePropertyCollection)props).Remove(mapping.Property);
                            }
                        }
                        else
                        {
                            if (propValue != null)
                            {
                                property = new SPFeatureProperty(mapping.Property, propValue);
                                ((SPFeaturePropertyCollection)props).Add(property);
                            }
                        }
                    }
                    else if (props is IDictionary)
                    {
                        // An existing entry is removed when the new value is null and overwritten
                        // otherwise. A missing key is added only for a non-null value.
                        if (((IDictionary)props)[mapping.Property] != null)
                        {
                            if (propValue != null)
                                ((IDictionary)props)[mapping.Property] = propValue;
                            else
                            {
                                ((IDictionary)props)[mapping.Property] = propValue;
                                ((IDictionary)props).Remove(mapping.Property);
                            }
                        }
                        else
                        {
                            if (propValue != null)
                                ((IDictionary)props).Add(mapping.Property, propValue);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The first failing mapping stops the save: SetProperties is not called, and
                    // Save_Click does not redirect.
                    m_saveFailed = true;
                    DisplayError(exc.Message);
                    return;
                }
            }
            // Persists through the subclass; props is the object GetProperties returned, edited in
            // place above.
            SetProperties(props);
        }


        /// <summary>
        /// Called when [properties saved]. If returns FALSE no redirect will be done.
        /// </summary>
        /// <returns></returns>
        protected virtual bool OnPropertiesSaved()
        {
            // The default allows the redirect. Override it to keep the user on the page or to act
            // after a successful save.
            return true;
        }

        #region Web Form Designer generated code

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // Save is hooked up only when the markup declares a control for that field, while Load
            // and Error are always attached.
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            if (this.Save != null)
            {
                this.Save.Click += new EventHandler(this.Save_Click);
            }
            this.Load += new EventHandler(this.Page_Load);
            this.Error += new EventHandler(this.Page_Error);
        }
        #endregion


        protected void Save_Click(object sender, System.EventArgs e)
        {
            //Read properties from forms and save property

            SaveProperties();

            // No redirect happens when the save failed, so the error message stays visible.
            if (!m_saveFailed && OnPropertiesSaved())
            {
                ForwardPage();
            }
        }

        private void ForwardPage()
        {
            SPWeb web = SPControl.GetContextWeb(this.Context);
            // A posted NextUsing field overrides the subclass's DefaultRedirectPage. Only a
            // missing field falls back to the default; an empty posted value is passed on
            // unchanged.
            string redir = Request.Form["NextUsing"];
            if (redir == null)
            {
                redir = DefaultRedirectPage;
            }

            // Targets starting with "/", such as the feature page's /_admin pages, use the Static
            // flag. Other targets, such as settings.aspx, use CheckUrl together with UseSource.
            if (!string.IsNullOrEmpty(redir) && redir.StartsWith("/"))
            {
                // No use the root site one
                SPUtility.Redirect(redir, SPRedirectFlags.Static, Context);
            }
            else
            {
                SPUtility.Redirect(redir, SPRedirectFlags.CheckUrl | SPRedirectFlags.UseSource, Context);
            }

        }

        /// <summary>
        /// Gets the default redirect page.
        /// </summary>
        /// <value>The default redirect page.</value>
        protected virtual string DefaultRedirectPage
        {
            // Used when the post carries no NextUsing field.
            get { return "settings.aspx"; }
        }

        private void DisplayError(string msg)
        {
            // A page that declares lblError shows the message inline and stays put. Other pages
            // redirect to error.aspx with the message URL-encoded in ErrorText.
            if (this.lblError != null)
            {
                this.lblError.Visible = true;
                this.lblError.Text = msg;
            }
            else
            {
                SPWeb web = SPControl.GetContextWeb(Context);
                SPUtility.Redirect("error.aspx", SPRedirectFlags.Default, Context, "ErrorText=" + SPEncode.UrlEncode(msg));
            }
        }

        #region Control Declarations
        /// <summary>
        /// Fields bound to the markup's controls by ID. Any of them may be null when the markup
        /// omits that control, which the code checks before using Save, LabelWebTitle and lblError.
        /// </summary>
        protected System.Web.UI.WebControls.Button Save;
        /// <summary>
        /// Supplies the Settings to bind, plus FindControl to map each setting to a control. When
        /// it is absent, loading and saving do nothing.
        /// </summary>
        protected PropertyMapper propertyMapping;
        protected System.Web.UI.WebControls.Label LabelWebTitle;
        protected System.Web.UI.WebControls.Label lblError;
        protected System.Web.UI.WebControls.Label lblStackTrace;
        #endregion

    }
}
