using System;
using System.ComponentModel;
using System.Web;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
  /// <summary>
  /// Se presenta u oculta (dependiendo de la configuración) en función de si el 
  /// elemento padre que posea la propiedad con el valor indicado existe o no. Se
  /// puede pedir que se muestre si existe o que se muestre si no existe.
  /// </summary>
  [ParseChildren(false)]
  [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
  [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)]
  [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
  [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
  public class PropertyTrimmedControl : WebControl
  {
    private static readonly string HideKeyName = "Hide";
    private static readonly string PropertyKeyName = "Property";
    private static readonly string PropertyValueKeyName = "PropertyValue";
    private static readonly string PropertyScopeKeyName = "PropertyScope";

    private SPContext m_renderContext;


    #region Properties
    /// <summary>
    /// Si debe ocultarse el control cuando se cumpla la condición indicada.
    /// </summary>
    [DefaultValue(false)]
    [Category("Behavior")]
    public bool HideOnMatch
    {
      get
      {
        return GetBool(ViewState, HideKeyName, false);
      }
      set
      {
        SetBool(ViewState, HideKeyName, value);
        // Each setter clears the cached result so the next read of ShouldRender evaluates again
        // with the new setting.
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// Nombre de la propiedad a evaluar en la búsqueda.
    /// </summary>
    [DefaultValue(null)]
    [Category("Behavior")]
    public string PropertyName
    {
      get
      {
        return GetString(ViewState, PropertyValueKeyName, null);
      }
      set
      {
        SetString(ViewState, PropertyValueKeyName, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// Valor que que debe tener la propiedad para que el control se muestre.
    /// </summary>
    [DefaultValue(null)]
    [Category("Behavior")]
    public string PropertyValue
    {
      get
      {
        return GetString(ViewState, PropertyKeyName, null);
      }
      set
      {
        SetString(ViewState, PropertyKeyName, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// Alcance en que se buscará la propiedad indicada. Los valores valides son:
    /// <list type="bullet">
    /// <item><c>Farm</c>: Propiedad de la granja de servidores.</item>
    /// <item><c>WebApplication</c>: Propiedad de la aplicación Web.</item>
    /// <item><c>Site</c>: Propiedade de la colección de sitios.</item>
    /// <item><c>Web</c>: Propiedad del sitio actual.</item>
    /// </list>
    /// </summary>
    [DefaultValue("Site")]
    [Category("Behavior")]
    public string PropertyScope
    {
      get
      {
        return GetString(ViewState, PropertyScopeKeyName, "Site");
      }
      set
      {
        SetString(ViewState, PropertyScopeKeyName, value);
        m_shouldRenderInitialized = false;
      }
    }

    /// <summary>
    /// When left null, evaluation uses SPContext.Current.
    /// </summary>
    [DefaultValue(null)]
    [Category("Behavior")]
    public virtual SPContext RenderContext
    {
      get { return m_renderContext; }
      set { m_renderContext = value; }
    }

    /// <summary>
    /// The getter reports false when the property condition fails, even if base.Visible is true.
    /// </summary>
    public override bool Visible
    {
      [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
      get { return base.Visible && ShouldRender; }
      [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
      set { base.Visible = value; }
    }
    #endregion

    #region CurrentRender Summary

    /// <summary>
    /// base.OnLoad is not called, so Load handlers attached to this control are not raised.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
    }

    [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
    protected override void Render(HtmlTextWriter output)
    {
      if (ShouldRender)
      {
        base.Render(output);
      }
    }

    #endregion

    #region State Info

    /// <summary>
    /// Evaluated at most once until a setter resets it. HideOnMatch inverts the outcome: a match
    /// hides the control and a miss, including a failed lookup, shows it.
    /// </summary>
    internal bool ShouldRender
    {
      get
      {
        if (!m_shouldRenderInitialized)
        {
          m_shouldRenderInitialized = true;
          m_shouldRender = ShouldBeVisible(
            RenderContext,
            PropertyName,
            PropertyValue,
            PropertyScope
            );

          if (HideOnMatch)
          {
            m_shouldRender = !m_shouldRender;
          }
        }

        return m_shouldRender;
      }
    }

    private bool m_shouldRenderInitialized = false;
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
    #endregion

    /// <summary>
    /// Returns false for a null or empty property name or an unrecognised scope. Scope is compared
    /// upper-cased, so "site" and "Site" are equal and "WEBAPP" is accepted as an alias.
    /// </summary>
    internal static bool ShouldBeVisible(
      SPContext renderContext,
      string propertyName,
      string propertyValueMatch,
      string propertyScope)
    {
      if (renderContext == null)
      {
        renderContext = SPContext.Current;
      }

      if (String.IsNullOrEmpty(propertyName))
      {
        return false;
      }

      object propertyValue = null;

      try
      {
        // With this off, a missing permission raises an exception that is swallowed below and
        // leaves the value null, instead of sending the user to the access-denied page. The
        // finally block sets it to true whatever it was before.
        SPSecurity.CatchAccessDeniedException = false;

        switch (propertyScope.ToUpper())
        {
          case "FARM":
            propertyValue = renderContext.Site.WebApplication.Farm.Properties[propertyName];
            break;
          case "WEBAPP":
          case "WEBAPPLICATION":
            propertyValue = renderContext.Site.WebApplication.Properties[propertyName];
            break;
          case "SITE":
            // Site scope reads the root web's properties, not those of the current web.
            propertyValue = renderContext.Site.RootWeb.AllProperties[propertyName];
            break;
          case "WEB":
            propertyValue = renderContext.Web.AllProperties[propertyName];
            break;
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        SPSecurity.CatchAccessDeniedException = true;
      }

      bool bRetVal = false;

      // A null match means "the property exists". An empty match is different: it needs a value
      // whose ToString is empty. Comparison is case-sensitive on ToString, so a stored 5 matches
      // "5".
      if (propertyValueMatch == null)
      {
        // Si no se ha pasado un valor para comprobar, exigimos que la propiedad tenga valor
        bRetVal = propertyValue != null;
      }
      else
      {
        // Si se ha pasado un valor, exigimos que la propiedad tenga el mismo
        if (propertyValue != null)
        {
          bRetVal = (propertyValue.ToString() == propertyValueMatch);
        }
      }

      return bRetVal;
    }
  }
}
