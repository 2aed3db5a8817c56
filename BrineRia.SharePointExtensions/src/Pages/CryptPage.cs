/*
 * Application page hosting a CryptControl: OnInit subscribes crypt_Encrypted, whose body is empty,
 * to the control's Encrypted event, and OnLoad data-binds the page only on the first request.
 */
using System;
using BrineRia.Common.Security;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// Page for the encrypt control
    /// </summary>
    public class CryptPage : LayoutsPageBase
    {
        #region Controls
        protected CryptControl crypt;
        #endregion

        #region Overriden methods
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponents();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack)
                DataBind();
        }
        #endregion

        private void InitializeComponents()
        {
            // With no control assigned to crypt there is nothing to subscribe to.
            if (crypt == null)
                return;

            crypt.Encrypted += crypt_Encrypted;
        }

        private void crypt_Encrypted(object sender, EventArgs e)
        {
        }
    }
}
