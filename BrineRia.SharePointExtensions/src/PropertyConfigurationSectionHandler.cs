/*
 * Builds a configuration section as a Hashtable of named string values taken from SharePoint
 * property bags. Each Property child element gives the entry name, the bag key to read, an
 * optional default and an optional encryption setting. Lookup tries the current web application's
 * properties before the farm's.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Security;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
  public sealed class PropertyConfigurationSectionHandler : IConfigurationSectionHandler
  {
    private static ILog s_log = LogFactory.GetLogger(typeof(PropertyConfigurationSectionHandler));

    public object Create(object parent, object context, XmlNode node)
    {
      IDictionary retVal = null;

      // A null section node returns null rather than an empty table.
      if (node != null)
      {
        retVal = new Hashtable();

        SPFarm farm = SPFarm.Local;
        SPWebApplication webapp = GetWebApplication();

        XmlNodeList propertyNodes = node.SelectNodes("Property");
        foreach (XmlElement propertyNode in propertyNodes)
        {
          string propertyName = propertyNode.GetAttribute("name");
          if (String.IsNullOrEmpty(propertyName))
          {
            continue;
          }

          string propertyNameInStorage = propertyNode.GetAttribute("property");

          string value = GetProperty(farm, webapp, propertyNameInStorage);

          // Only a missing or non-string bag value falls back to the default attribute; an element
          // with neither a value nor a default is left out of the table.
          if (value == null)
          {
            if (propertyNode.HasAttribute("default"))
              value = propertyNode.GetAttribute("default");
          }

          if (value != null)
          {
            // The default text is decrypted as well when an encryption attribute is present.
            if (propertyNode.HasAttribute("encryption"))
            {
              string encryption = propertyNode.GetAttribute("encryption");
              value = SecureConfigurationUtility.Decrypt(value, null, encryption);
            }

            // Hashtable.Add throws ArgumentException if two elements share a name.
            retVal.Add(propertyName, value);
          }
        }
      }

      return retVal;
    }

    private string GetProperty(SPFarm farm, SPWebApplication webapp, string propertyName)
    {
      string value = null;

      if (webapp != null)
      {
        value = webapp.Properties[propertyName] as string;
      }

      if (value == null && farm != null)
      {
        value = farm.Properties[propertyName] as string;
      }

      return value;
    }

    private SPWebApplication GetWebApplication()
    {
      // Outside a SharePoint request there is no current context, so only farm properties are
      // consulted.
      SPContext ctx = SPContext.Current;

      if (ctx == null)
      {
        return null;
      }

      return ctx.Site.WebApplication;
    }
  }
}
