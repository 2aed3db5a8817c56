/*
 * Edits an access setting (user, domain and password) through three text boxes and exchanges it as
 * a single Access XML string. Setting Value or Text parses the XML with
 * AccessConfiguration.CreateFromXml, fills the user and domain boxes and records a user;#domain
 * snapshot in view state. Reading either property rebuilds the XML, encrypting each field with
 * ConfigurationSupport.Encrypt2. HasChanges compares the boxes with that snapshot, so it reports a
 * change unless a setter has run.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using BrineRia.SharePointExtensions;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
  public class AccessConfigurationUserControl : UserControl, ITextControl
  {
    private const string UnchangedPasswordPrefix = "&UNCHANGEPWD**#";
    private const string OldViewstateKey = "original";

    protected TextBox TxtUser;
    protected TextBox TxtDomain;
    protected TextBox TxtPassword;

    private string cryptPassword;
    private string cryptAll;

    public string CryptPassword
    {
      get { return cryptPassword; }
      set { cryptPassword = value; }
    }
    public string CryptAll
    {
      get { return cryptAll; }
      set { cryptAll = value; }
    }

    protected override void OnLoad(EventArgs e)
    {
    }

    /// <summary>
    /// Returns true when there is no snapshot, when user or domain differ from it, or when any
    /// password was typed. For example, a snapshot of ana;#corp with TxtDomain absent is compared
    /// against ana;# and reports a change.
    /// </summary>
    internal bool HasChanges()
    {
      string original = this.ViewState[OldViewstateKey] as string;
      if (original == null)
        return true;

      string current = TxtUser.Text + ";#" + (TxtDomain != null ? TxtDomain.Text : null);
      if (!original.Equals(current))
        return true;

      if (TxtPassword != null && !string.IsNullOrEmpty(TxtPassword.Text))
        return true;

      return false;
    }

    internal string Value
    {
      get
      {
        return GetValueFromControls();
      }
      set
      {
        SetValueInControls(value);
      }
    }

    public string Text
    {
      get
      {
        return GetValueFromControls();
      }
      set
      {
        SetValueInControls(value);
      }
    }

    /// <summary>
    /// Returns null when the user box is empty. Otherwise it writes a user attribute, then domain
    /// and password attributes only when they are non-empty; each value is encrypted before it is
    /// XML-encoded.
    /// </summary>
    private string GetValueFromControls()
    {
      if (String.IsNullOrEmpty(TxtUser.Text))
      {
        return null;
      }

      System.Text.StringBuilder value = new System.Text.StringBuilder();
      value.Append("<Access");
      value.AppendFormat(" user=\"{0}\"", XmlUtility.Encode(EncryptValue(TxtUser.Text)));
      if (TxtDomain != null && !String.IsNullOrEmpty(TxtDomain.Text))
      {
        value.AppendFormat(" domain=\"{0}\"", XmlUtility.Encode(EncryptValue(TxtDomain.Text)));
      }

      if (TxtPassword != null && !String.IsNullOrEmpty(TxtPassword.Text))
      {
        value.AppendFormat(" password=\"{0}\"", XmlUtility.Encode(EncryptPassword(TxtPassword.Text)));
      }

      value.Append("/>");
      return value.ToString();
    }

    /// <summary>
    /// Input that cannot be parsed leaves the boxes and the snapshot untouched. The password box is
    /// never filled here, so it stays empty until the user types into it, and an unchanged password
    /// is left out of the rebuilt XML.
    /// </summary>
    private void SetValueInControls(string value)
    {
      AccessConfiguration config = AccessConfiguration.CreateFromXml(value);
      if (config == null)
      {
        return;
      }

      this.ViewState[OldViewstateKey] = config.User + ";#" + config.Domain;

      if (TxtUser != null)
      {
        TxtUser.Text = config.User;
      }
      if (TxtDomain != null)
      {
        TxtDomain.Text = config.Domain;
      }
    }

    private string EncryptValue(string text)
    {
      return ConfigurationSupport.Encrypt2(CryptAll, text);
    }

    private string EncryptPassword(string text)
    {
      // The password key falls back from CryptPassword to CryptAll and then to a fixed literal;
      // user and domain are encrypted with CryptAll alone.
      string crypt = CryptPassword ?? CryptAll ?? "crypt";

      return ConfigurationSupport.Encrypt2(crypt, text);
    }

    protected override void OnInit(EventArgs e)
    {
      InitializeComponent();
      base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
  }
}
