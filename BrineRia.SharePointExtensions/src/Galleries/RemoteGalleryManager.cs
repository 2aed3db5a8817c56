/*
 * Reads gallery items from a remote SharePoint list through the Lists and Views SOAP web services.
 * FetchListItems first resolves View to a view GUID, then calls GetListItems on Lists.asmx under
 * the configured base URL. It maps each z:row element of the response to a GalleryItem using
 * attributes prefixed with "ows_". After its first successful lookup, a non-null view GUID is
 * cached in a field, as is the Authentication object, so later calls on the same instance reuse
 * them. Service errors go through GalleryExplainError; copying is not supported.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using BrineRia.Common.Logging;
using BrineRia.Common.Security;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.Services.Protocols;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal sealed class RemoteGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(RemoteGalleryManager));

		/// <summary>
		/// A null value here means either "not looked up yet" or "no specific view", so an empty
		/// View or an unmatched view name is resolved again on every call.
		/// </summary>
		private string m_viewGuid = null;

		/// <summary>
		/// Created lazily by GetAuthentication and reused for every service call made by this
		/// instance.
		/// </summary>
		private Authentication auth;

		public RemoteGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}

		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			GalleryItem[] items = null;

			string viewGuid = this.GetViewGuid();

			// The endpoint is the configuration's base URL combined with the Lists.asmx path.
			string url = galleryConf.GetBaseUrl("_vti_bin/Lists.asmx");

			SpWsLists.Lists service = new SpWsLists.Lists();
			service.Url = url;
			this.Authenticate(service);

			if(s_log.IsDebugEnabled)	{
				s_log.Debug(string.Format("Get Gallery Items from '{0}' with view '{1}'.", service.Url, viewGuid ?? "*AllItems*"));
			}

			System.Xml.XmlNode xmlNode = null;
			try	{
				// A null view GUID leaves the choice of view to the service; all the other query
				// arguments are passed as null.
				xmlNode = service.GetListItems(galleryConf.List, viewGuid, null, null, null, null, null);

				if(s_log.IsDebugEnabled)	{
					s_log.Debug(string.Format("DescriptionColumnName: {0}.", galleryConf.DescriptionColumnName));
				}
			}
			catch(Exception ex)	{
				// Any service failure is translated by GalleryExplainError, which is given the
				// endpoint URL.
				throw GalleryExplainError.Instance.ExplainException(ex, service.Url);
			}
			finally	{
				// The proxy is disposed in finally, whether or not the call succeeded.
				service.Dispose();
			}

			if(xmlNode != null)	{
				NameTable table = new NameTable();
				XmlNamespaceManager nsm = new XmlNamespaceManager(table);
	
				// These prefixes bind the namespaces of the Lists service response so that the
				// XPath below can reach the rowset data rows.
				nsm.AddNamespace("soap", "http://schemas.microsoft.com/sharepoint/soap/");
				nsm.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
				nsm.AddNamespace("z", "#RowsetSchema");

				string xpath = @".//rs:data/z:row";

				// Each z:row is one list item, and its field values are attributes named "ows_"
				// plus the field name.
				XmlNodeList rows = xmlNode.SelectNodes(xpath, nsm);

				if(rows != null)	{
					// The array is sized to the row count, so a response with no rows gives an
					// empty array rather than null.
					items = new GalleryItem[rows.Count];

					int i = 0;
					GalleryItem item;
					string fileName;
					foreach(XmlElement row in rows)	{
						item = new GalleryItem();

						// ows_LinkFilename serves as both the key and the URL leaf. For example,
						// "report.docx" gives "~/report.docx", or the result of BuildFullUrl for
						// complete URLs.
						fileName = row.GetAttribute("ows_LinkFilename");
						if(completeUrls)	{
							item.Url = this.BuildFullUrl(fileName);
						}
						else	{
							item.Url = "~/" + fileName;
						}
						item.Key = fileName;

						// A configured TitleColumnName "Caption" reads attribute "ows_Caption".
						// Whether a column is configured or not, the title falls back to the file
						// name when the attribute is missing.
						if(!string.IsNullOrEmpty(galleryConf.TitleColumnName))	{
							string attName = "ows_" + galleryConf.TitleColumnName;
							if(row.HasAttribute(attName))	{
								item.Title = row.GetAttribute(attName);
							}
							else	{
								item.Title = fileName;
							}
						}
						else	{
							if(row.HasAttribute("ows_Title"))	{
								item.Title = row.GetAttribute("ows_Title");
							}
							else	{
								item.Title = fileName;
							}
						}

						// Description is set only when a column is configured and the row carries
						// its attribute.
						if(galleryConf.DescriptionColumnName != null && galleryConf.DescriptionColumnName.Length > 0)	{
							string attDescrName = "ows_" + galleryConf.DescriptionColumnName;
							if(row.HasAttribute(attDescrName))	{
								item.Description = row.GetAttribute(attDescrName);
							}
						}

						items[i] = item;

						i++;
					}
				}
			}

			// Null is returned when the service call produced no node.
			return items;
		}

		/// <summary>
		/// Turns View into the value passed to GetListItems. An empty View gives null, and text
		/// starting with "{" is taken as a GUID already. Any other text is compared with the
		/// DisplayName of each view returned by Views.asmx, and the matching view's Name attribute
		/// is used.
		/// </summary>
		private string GetViewGuid()
		{
			GalleryConfiguration galleryConf = this.Configuration;

			if(m_viewGuid == null)	{
				if(galleryConf.View == null || galleryConf.View.Length == 0)	{
					// REM: here's intentional
					m_viewGuid = null;
				}
				else if(galleryConf.View.StartsWith("{"))	{
					m_viewGuid = galleryConf.View;
				}
				else	{
					SpWsViews.Views service = new SpWsViews.Views();
					try	{
						service.Url = this.Configuration.GetBaseUrl("_vti_bin/Views.asmx");
						this.Authenticate(service);
						System.Xml.XmlNode xmlNode = service.GetViewCollection(Configuration.List);

						string xpath = @".//soap:View";

						NameTable table = new NameTable();
						XmlNamespaceManager nsm = new XmlNamespaceManager(table);
	
						nsm.AddNamespace("soap", "http://schemas.microsoft.com/sharepoint/soap/");

						XmlNodeList nodes = xmlNode.SelectNodes(xpath, nsm);
						if(nodes != null)	{
							string displayName;
							foreach(XmlElement node in nodes)	{
								displayName = node.GetAttribute("DisplayName");
								// The match is exact and case-sensitive, and the first matching
								// view wins; with no match the result stays null.
								if(displayName.Equals(galleryConf.View))	{
									m_viewGuid = node.GetAttribute("Name");
									break;
								}
							}
						}
					}
					catch(Exception ex)	{
						throw GalleryExplainError.Instance.ExplainException(ex, service.Url);
					}
					finally	{
						service.Dispose();
					}
				}
			}

			return m_viewGuid;
		}


		protected override int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options)
		{
			throw new System.NotSupportedException();
		}


		private void Authenticate(SoapHttpClientProtocol service)	{
			Authentication auth = this.GetAuthentication();

			auth.Authenticate(service);
		}


		/// <summary>
		/// If AccessConfiguration names an entry that AccessUtility returns, that entry's domain,
		/// user, password and type build the Authentication. Otherwise the default authentication
		/// mode is used.
		/// </summary>
		private Authentication GetAuthentication()	{
			if(auth == null)	{
				// search for an access configuration
				if(!string.IsNullOrEmpty(this.Configuration.AccessConfiguration))	{

					AccessConfiguration acc = AccessUtility.GetConfiguration(this.Configuration.AccessConfiguration);

					if(acc != null)	{
						BrineRia.Common.Security.AccessConfiguration dotNetAcc = 
							BrineRia.Common.Security.AccessConfiguration.Create(acc.Domain, acc.User, acc.Password, acc.Type);

						auth = AuthenticationFactory.CreateFromConfig(dotNetAcc, AuthenticationMode.Default);
					}
				}
				// This covers both an unset AccessConfiguration and a name that AccessUtility
				// could not resolve.
				if(auth == null)	{
					auth = AuthenticationFactory.Create(AuthenticationMode.Default);
				}
			}
			return auth;
		}
	}
}
