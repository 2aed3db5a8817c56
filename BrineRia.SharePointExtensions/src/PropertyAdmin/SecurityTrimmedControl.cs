/*
 * Shows or hides its child content depending on whether the current user holds a set of SharePoint
 * permissions or is a site administrator. Settings live in ViewState. The decision is computed on
 * the first read of ShouldRender and cached until a setter that affects it clears
 * m_shouldRenderInitialized. Visible, Render and OnLoad all read that cached result: Render emits
 * children only when it is true, and OnLoad can instead answer the request with SharePoint's
 * access-denied handling. HideIfPermissions inverts the outcome, so the content is shown only to
 * users who lack the rights.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
  [ParseChildren(false)]
  [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
  [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)]
  [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
  [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
  public class SecurityTrimmedControl : WebControl
  {
    /// <summary>
    /// ViewState keys; each property reads and writes exactly one of these, and PermissionsString
    /// goes through Permissions.
    /// </summary>
    private static readonly string HideKeyName = "Hide";
    private static readonly string SendAccessDeniedKeyName = "SendAccessDenied";
    private static readonly string RequiresSiteAdministratorKeyName = "SiteAdmin";
    private static readonly string PermissionsKeyName = "Permissions";
    private static readonly string PermissionModeKeyName = "PermissionMode";
    private static readonly string PermissionContextKeyName = "PermissionContext";

    /// <summary>
    /// Context the checks run against. When null, the site-administrator check uses
    /// SPContext.Current and the rights helper receives null.
    /// </summary>
    private SPContext m_renderContext;


    #region Properties

    /// <summary>
    /// Whether to hide the control if the permissions are met (hide overrides the default)
    /// </summary>
    [Category("Behavior")]
    [DefaultValue(false)]
    public bool HideIfPermissions
    {
      get
      {
        return GetBool(ViewState, HideKeyName, false);
      }
      set
      {
        SetBool(ViewState, HideKeyName, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// Send an Access Denied if this control is trimmed and we are visible
    /// </summary>
    [DefaultValue(false)]
    [Category("Behavior")]
    public bool SendAccessDenied
    {
      get
      {
        return GetBool(ViewState, SendAccessDeniedKeyName, false);
      }
      // This setter leaves the cached decision alone because SendAccessDenied only changes what
      // OnLoad does with the result, not the result itself.
      set
      {
        SetBool(ViewState, SendAccessDeniedKeyName, value);
      }
    }

    /// <summary>
    /// Whether this control will only be visible to an administrator
    /// </summary>
    [DefaultValue(false)]
    [Category("Behavior")]
    public bool RequiresSiteAdministrator
    {
      get
      {
        return GetBool(ViewState, RequiresSiteAdministratorKeyName, false);
      }
      set
      {
        SetBool(ViewState, RequiresSiteAdministratorKeyName, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// The permissions you need in order to see this control
    /// </summary>
    [DefaultValue("SPBasePermissions.EmptyMask")]
    [Category("Behavior")]
    public Microsoft.SharePoint.SPBasePermissions Permissions
    {
      get
      {
        // With nothing stored, the zero value is returned, which for SPBasePermissions is
        // EmptyMask.
        return GetPermissions(ViewState, 0);
      }
      set
      {
        SetPermissions(ViewState, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// How the permissions are evaluated by the control
    /// </summary>
    [DefaultValue("PermissionMode.All")]
    [Category("Behavior")]
    public Microsoft.SharePoint.Utilities.PermissionMode PermissionMode
    {
      get
      {
        return GetPermissionMode(ViewState, 0);
      }
      set
      {
        SetPermissionMode(ViewState, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// The permissions you need in order to see this control (by string)
    /// </summary>
    [DefaultValue("")]
    [Category("Behavior")]
    public string PermissionsString
    {
      get
      {
        return Permissions.ToString();
      }
      // Accepts a comma-separated list of SPBasePermissions names, which ParsePermissions ORs
      // together.
      set
      {
        Permissions = SecurityTrimmedControl.ParsePermissions(value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// The permission context the permissions are in (SPWeb, SPList, etc)
    /// </summary>
    [DefaultValue("PermissionContext.CurrentSite")]
    [Category("Behavior")]
    public PermissionContext PermissionContext
    {
      get
      {
        return GetPermissionContext(ViewState, 0);
      }
      set
      {
        SetPermissionContext(ViewState, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// RenderContext to use
    /// </summary>
    [DefaultValue(null)]
    [Category("Behavior")]
    public virtual SPContext RenderContext
    {
      get { return m_renderContext; }
      set { m_renderContext = value; }
    }

    /// <summary>
    /// Reports false whenever the permission check fails, even if base.Visible is true, so parents
    /// and page code see a trimmed control as invisible; the setter only changes base.Visible.
    /// </summary>
    public override bool Visible
    {
      [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
      get { return base.Visible && ShouldRender; }
      [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
      set { base.Visible = value; }
    }

    #endregion

    #region Constructors and Renderers
    public SecurityTrimmedControl()
    {
    }

    [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
    protected override void OnLoad(EventArgs e)
    {
      // Access denied is raised only when SendAccessDenied is set, the control has no parent or a
      // visible parent, and the check fails; a hidden parent suppresses it.
      if (this.SendAccessDenied)
      {
        if ((this.Parent == null) || this.Parent.Visible)
        {
          if (!this.ShouldRender)
          {
            SPUtility.HandleAccessDenied(new UnauthorizedAccessException("No permissions"));
          }
        }
      }

      base.OnLoad(e);
    }

    [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
    protected override void Render(HtmlTextWriter output)
    {
      if (ShouldRender)
      {
        base.Render(output);  // Render child controls
      }
    }

    #endregion

    #region State Info

    /// <summary>
    /// The first read computes the result and sets the flag; later reads return the stored value
    /// until a property setter clears the flag. Example: the user has the permissions and
    /// HideIfPermissions is true, so ShouldBeVisible gives true and the cached result is false.
    /// </summary>
    internal bool ShouldRender
    {
      get
      {
        if (!this.m_shouldRenderInitialized)
        {
          this.m_shouldRenderInitialized = true;
          this.m_shouldRender = ShouldBeVisible(
            RenderContext,
            PermissionContext,
            Permissions,
            PermissionMode,
            RequiresSiteAdministrator
            );

          if (HideIfPermissions)
          {
            this.m_shouldRender = !this.m_shouldRender;
          }
        }

        return this.m_shouldRender;
      }
    }

    private bool m_shouldRenderInitialized = false;
    /// <summary>
    /// m_shouldRender holds a meaningful value only while m_shouldRenderInitialized is true.
    /// </summary>
    private bool m_shouldRender = false;

    #endregion

    #region ViewState storage implementation
    private static bool GetBool(StateBag viewState, string name, bool defValue)
    {
      object o = viewState[name];

      if (o != null)
      {
        return (bool)o;
      }

      return defValue;
    }

    private static void SetBool(StateBag viewState, string name, bool value)
    {
      viewState[name] = value;
    }

    private static string GetString(StateBag viewState, string name, string defaultValue)
    {
      object o = viewState[name];

      if (o != null)
      {
        return (string)o;
      }

      return defaultValue;
    }

    private static void SetString(StateBag viewState, string name, string value)
    {
      viewState[name] = value;
    }

    /// <summary>
    /// Each typed getter unboxes whatever is stored under its key and falls back to the given
    /// default when the key is absent.
    /// </summary>
    private static SPBasePermissions GetPermissions(StateBag viewState, SPBasePermissions defaultValue)
    {
      object o = viewState[PermissionsKeyName];

      if (o != null)
      {
        return (SPBasePermissions)o;
      }

      return defaultValue;
    }

    private static void SetPermissions(StateBag viewState, SPBasePermissions value)
    {
      viewState[PermissionsKeyName] = value;
    }

    private static PermissionMode GetPermissionMode(StateBag viewState, PermissionMode defaultValue)
    {
      object o = viewState[PermissionModeKeyName];

      if (o != null)
      {
        return (PermissionMode)o;
      }

      return defaultValue;
    }

    private static void SetPermissionMode(StateBag viewState, PermissionMode value)
    {
      viewState[PermissionModeKeyName] = value;
    }

    private static PermissionContext GetPermissionContext(StateBag viewState, PermissionContext defaultValue)
    {
      object o = viewState[PermissionContextKeyName];

      if (o != null)
      {
        return (PermissionContext)o;
      }

      return defaultValue;
    }

    private static void SetPermissionContext(StateBag viewState, PermissionContext value)
    {
      viewState[PermissionContextKeyName] = value;
    }
    #endregion

    /// <summary>
    /// Splits on commas and ORs each parsed name into the mask, so ViewListItems,AddListItems
    /// yields both flags. Names must match the enum's case. An empty string yields one empty name,
    /// which Enum.Parse rejects with ArgumentException.
    /// </summary>
    private static SPBasePermissions ParsePermissions(string strPerms)
    {
      SPBasePermissions perms = 0L;
      char[] p1 = new char[] { ',' };
      string[] strArray = strPerms.Split(p1);
      foreach (string str in strArray)
      {
        perms |= SecurityTrimmedControl.ParsePermission(str);
      }
      return perms;
    }

    private static SPBasePermissions ParsePermission(string strPerm)
    {
      return (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), strPerm);
    }

    // convenience helpers for computing visibility
    private static bool ShouldBeVisible(SPContext renderContext, PermissionContext permissionContext, SPBasePermissions permissions, PermissionMode permissionMode, bool requiresSiteAdministrator)
    {
      // The site-administrator requirement replaces the permission check entirely; Permissions,
      // PermissionMode and PermissionContext are ignored while it is set.
      if (requiresSiteAdministrator)
      {
        if (renderContext == null)
        {
          renderContext = SPContext.Current;
        }

        return renderContext.Web.UserIsSiteAdmin;
      }
      else
      {
        return RightsSensitiveVisibilityHelper.UserHasRights(
          permissionContext,
          permissions,
          permissionMode,
          renderContext,
          null,
          null);
      }
    }
  }
}
