/*
 * Loads gallery items by deserializing an XML file at the configured Url into an array of
 * GalleryItem. The file's root element must be named GalleryItems. A missing file and a parse
 * failure are both logged as warnings and rethrown wrapped in a GalleryException. Copying is not
 * supported.
 */
using System;
using BrineRia.Common.Security;
using System.Xml;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using System.Xml.Serialization;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal sealed class FileGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(FileGalleryManager));

		public FileGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}
		
		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			GalleryItem[] items = null;

			try	{
				// The Url is used directly as a file path here, whereas the directory managers
				// pass it through SharePointUtility.ResolvePath first.
				System.IO.FileInfo file = new System.IO.FileInfo(galleryConf.Url);

				if(!file.Exists)	{
					throw new GalleryException(
						string.Format(this.LoadResource("error.file.notfound"), galleryConf.Url)
					);
				}

				// The root override sets the top element name to GalleryItems; the child elements
				// follow XmlSerializer's default mapping of GalleryItem.
				XmlSerializer serializer = new XmlSerializer(typeof(GalleryItem[]), new XmlRootAttribute("GalleryItems"));
				using(System.IO.Stream stream = file.OpenRead())	{
					XmlReaderSettings settings = new XmlReaderSettings();
					// DTDs are ignored and no resolver is set, so parsing does not load external
					// DTDs or entities.
					settings.DtdProcessing = DtdProcessing.Ignore;
					settings.XmlResolver = null;
					using(XmlReader reader = XmlReader.Create(stream, settings))	{
						items = (GalleryItem[]) serializer.Deserialize(reader);
					}
				}
			}
			catch(Exception ex)	{
				if(s_log.IsWarnEnabled)	{
					s_log.Warn(string.Format("Unexpected error getting gallery items from file {0}.", galleryConf.Url), ex);
				}

				throw new GalleryException(
					string.Format("Unexpected error getting gallery items from file {0}.", galleryConf.Url),
					ex);
			}

			// The deserialized array is returned as it is, with no filtering or URL completion;
			// completeUrls is not used by this manager.
			return items;
		}


		protected override int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options)
		{
			throw new System.NotSupportedException();
		}
	}
}
