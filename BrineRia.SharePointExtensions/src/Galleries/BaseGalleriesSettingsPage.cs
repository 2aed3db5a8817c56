/*
 * Reads the list of gallery configurations that settings pages keep as XML in a web application
 * property, and hands it to derived pages. GetGalleryConfigurationContainerList deserializes the
 * property named by ConfigurationSectionName from the web application the base page resolves. It
 * then drops every entry whose Name equals the argument, so a null argument drops only nameless
 * entries. GalleryConfigurations is the view with that null argument.
 */
using System.Web.UI;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;
using System.Web;
using System.IO;
using System.Security.Permissions;
using Security = Microsoft.SharePoint.Security;
using BrineRia.SharePointExtensions;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Galleries
{
	public class BaseGalleriesSettingsPage : BaseSettingsPage
	{
		static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(BrineRia.SharePointExtensions.Galleries.BaseGalleriesSettingsPage));

		/// <summary>
		/// Returns null rather than an empty list if the lookup throws, so callers that enumerate
		/// it must allow for null.
		/// </summary>
		protected IList GalleryConfigurations
		{
			get
			{
				List<GalleryConfigurationContainer> configurations = null;
				try
				{
					configurations = GetGalleryConfigurationContainerList(null);
				}
				catch (Exception ex)
				{
					if (s_log.IsErrorEnabled) s_log.Error("Failed to get GalleryConfigurations", ex);
				}
				return configurations;
			}
		}
		/// <summary>
		/// Property-bag key under which the serialized list is stored; overriding it moves both
		/// this read and the write in ModifyGallerySettingsPage to another key.
		/// </summary>
		protected virtual string ConfigurationSectionName
		{
			get { return "BrineRia.Test/Galleries"; }
		}

		/// <summary>
		/// Never returns null: a missing or empty property, or any failure while resolving, reading
		/// or deserializing, yields an empty list and a logged error. Passing a name removes every
		/// stored entry with that name, e.g. stored A, B, A with "A" gives B, which lets a caller
		/// replace an entry by appending its new version.
		/// </summary>
		protected List<GalleryConfigurationContainer> GetGalleryConfigurationContainerList(string distinctName)
		{
			List<GalleryConfigurationContainer> configurations = new List<GalleryConfigurationContainer>();

			try
			{
				// Get current xml property
				string xConfigurationContent = (string)WebApp.Properties[ConfigurationSectionName];

				XmlSerializer deserializer = new XmlSerializer(typeof(List<GalleryConfigurationContainer>));
				if (!string.IsNullOrEmpty(xConfigurationContent))
				{
					StringReader reader = new StringReader(xConfigurationContent);
					configurations = (List<GalleryConfigurationContainer>)deserializer.Deserialize(reader);
				}

				// Remove old configuration with same name
				for (int i = configurations.Count - 1; i >= 0; i--)
				{
					// Walking backwards keeps the indices valid while items are removed; Remove
					// finds the item by reference because the container does not override Equals.
					GalleryConfigurationContainer c = configurations[i];
					if (c.Name == distinctName)
					{
						configurations.Remove(c);
					}
				}
			}
			catch (Exception ex)
			{
				if (s_log.IsErrorEnabled) s_log.Error(string.Format("Failed to get gallery configuration list."), ex);
			}

			return configurations;

		}
	}
}
