using System;
using System.Collections.Generic;
using System.Linq;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Galleries;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.IO;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning
{
	/// <summary>
	/// Provides information about available setup definitions
	/// </summary>
	public sealed class SetupGallery : IDisposable
	{
		#region Constants

		/// <summary>
		/// Section name that DefaultConfiguration reads. SetupOperationPage passes the same string
		/// literally, so a rename must be made in both places.
		/// </summary>
		internal const string DefaultConfigurationSection = "BrineRia.Provisioning/Galleries";
		#endregion

		#region Fields

		private static ILog s_log =
			LogFactory.GetLogger(typeof(SetupGallery));

		private GalleryContext galleryCtx;
		private GalleryConfiguration galleryCfg;
		private SetupEnvironment setupEnv;

		#endregion

		#region Properties
		/// <summary>
		/// Get the default gallery configuration
		/// </summary>
		public static GalleryConfiguration DefaultConfiguration
		{
			get
			{
				// Read on every access and never cached. It may return null, which the Create
				// methods treat as "no gallery".
				return GalleryService.GetConfiguration(
					DefaultConfigurationSection, null);
			}
		}
		#endregion

		#region Public Gallery Methods
		/// <summary>
		/// Create the <see cref="SetupGallery"/> context
		/// from the default configuration.
		/// </summary>
		/// <returns>The created gallery context</returns>
		public static SetupGallery Create()
		{
			return Create(null, null, null);
		}

		/// <summary>
		/// Create the <see cref="SetupGallery"/> context
		/// from the default configuration.
		/// </summary>
		/// <returns>The created gallery context</returns>
		public static SetupGallery Create(SetupEnvironment setupEnv)
		{
			return Create(null, null, setupEnv);
		}

		/// <summary>
		/// Create the <see cref="SetupGallery"/> context
		/// from the specified configuration.
		/// </summary>
		/// <param name="ctx">The shared gallery context</param>
		/// <param name="cfg">The gallery configuration</param>
		/// <returns>The created gallery context</returns>
		public static SetupGallery Create(
			GalleryContext ctx, GalleryConfiguration cfg, SetupEnvironment setupEnv = null)
		{
			ILog log = GetLog(setupEnv);
			
			// An explicit configuration wins; the default section is consulted only when cfg is
			// null.
			GalleryConfiguration gcfg = cfg ?? DefaultConfiguration;
			if (gcfg == null)
			{
				log.Warn("Missing Gallery configuration. No Gallery is created.");
				// Callers get null rather than an exception when no configuration exists, so they
				// must check the result before use.
				return null;
			}
			
			log.Info(String.Format(
				"Create Gallery from configuration '{0}.", gcfg));

			// A null context falls back to the one from GalleryContext.GetContext.
			GalleryContext gctx = ctx ??
				GalleryContext.GetContext();
			
			return new SetupGallery(gctx, gcfg, setupEnv);
		}

		/// <summary>
		/// Create the <see cref="SetupGallery"/> context
		/// from the specified directory
		/// </summary>
		/// <param name="galleryPath">The directory path</param>
		/// <param name="ctx">The shared gallery context</param>
		/// <returns>The created gallery context</returns>
		public static SetupGallery CreateDirectoryList(GalleryContext ctx, string galleryPath)
		{
			return CreateDirectoryList(ctx, galleryPath, null);
		}

		/// <summary>
		/// Create the <see cref="SetupGallery"/> context
		/// from the specified directory
		/// </summary>
		/// <param name="galleryPath">The directory path</param>
		/// <param name="ctx">The shared gallery context</param>
		/// <returns>The created gallery context</returns>
		public static SetupGallery CreateDirectoryList(GalleryContext ctx, string galleryPath,
			SetupEnvironment setupEnv)
		{
			ILog log = GetLog(setupEnv);

			GalleryConfiguration gcfg;
			// A given path becomes a DirectoryList configuration over the resolved path. A null
			// path falls back to the default section, whose gallery type may differ.
			if (galleryPath != null)
				gcfg = GalleryConfiguration.Create(
					GalleryType.DirectoryList,
					SharePointUtility.ResolvePath(galleryPath));
			else
				gcfg = DefaultConfiguration;

			if (gcfg == null)
			{
				log.Warn("Missing Gallery configuration. No Gallery is created.");
				return null;
			}

			log.Info(String.Format(
				"Create Gallery from configuration '{0}.", gcfg));

			GalleryContext gctx = ctx ??
				GalleryContext.GetContext();
			return new SetupGallery(gctx, gcfg, setupEnv);
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Get items from the specified configuration
		/// </summary>
		/// <param name="cfg">The gallery configuration</param>
		/// <returns>The list of <see cref="GalleryItem"/></returns>
		public static IList<GalleryItem> GetGalleryItems(GalleryConfiguration cfg)
		{
			GalleryContext gctx = GalleryContext.GetContext();
			// Here the reader is set on the context returned by GetContext itself. The overload
			// below sets it on a new GalleryContext copied from ctx instead.
			gctx.ItemReader = new GalleryItemReader(cfg);
			
			IGalleryManager gmgr = GalleryService.Create(gctx, cfg);
			return gmgr.GetItems(gctx);
		}

		/// <summary>
		/// Get items from the specified configuration
		/// </summary>
		/// <param name="cfg">The gallery configuration</param>
		/// <returns>The list of <see cref="GalleryItem"/></returns>
		public static IList<GalleryItem> GetGalleryItems(GalleryContext ctx, GalleryConfiguration cfg)
		{
			GetLog(null);

			GalleryContext gctx;
			// Copying ctx keeps the ItemReader assignment below off the caller's context.
			if (ctx != null)
				gctx = new GalleryContext(ctx);
			else 
				gctx = GalleryContext.GetContext();

			// While listing, the reader fills each item's title, description, image and details
			// URL from its definition.
			gctx.ItemReader = new GalleryItemReader(cfg);
			IGalleryManager gmgr = GalleryService.Create(gctx, cfg);
			return gmgr.GetItems(gctx, false);
		}

		/// <summary>
		/// Get only the available setup descriptions.
		/// </summary>
		/// <param name="ctx">The gallery configuration</param>
		/// <param name="setupctx">The setup context containing list of installed descriptions</param>
		/// <returns></returns>
		public static IList<GalleryItem> GetAvailableGalleryItems(
			GalleryContext ctx, GalleryConfiguration cfg, SetupContext setupctx)
		{
			GetLog(null);

			GalleryContext gctx;
			if (ctx != null)
				gctx = new GalleryContext(ctx);
			else
				gctx = GalleryContext.GetContext();

			gctx.ItemReader = new GalleryItemReader(cfg);
			IGalleryManager gmgr = GalleryService.Create(gctx, cfg);
			return gmgr.GetItems(gctx, false);
		}

		/// <summary>
		/// Get the setup definition of the given gallery item
		/// </summary>
		/// <param name="item">The gallery item</param>
		/// <returns>The definition</returns>
		public static SetupDefinition GetSetup(GalleryContext gctx, GalleryConfiguration gcfg,
			GalleryItem item)
		{
			GalleryService.Create(gctx, gcfg);
			string url = gcfg.BuildUrl(item.Url);

			return SetupDefinition.Read(url);
		}
		#endregion

		#region Setup Gallery Service methods

		/// <summary>
		/// Instances come from the Create and CreateDirectoryList factories, which have already
		/// resolved a non-null configuration and context.
		/// </summary>
		internal SetupGallery(GalleryContext ctx,
				GalleryConfiguration cfg, SetupEnvironment setupEnv)
		{
			this.galleryCtx = ctx;
			this.galleryCfg = cfg;
			this.setupEnv = setupEnv;
		}

		/// <summary>
		/// Get items from the specified gallery
		/// </summary>
		public IList<GalleryItem> GetGalleryItems()
		{
			// Goes through the static overload, so galleryCtx is copied and keeps its own
			// ItemReader.
			return GetGalleryItems(galleryCtx, galleryCfg);
		}

		/// <summary>
		/// Get the gallery item by the definition ID
		/// </summary>
		/// <param name="id">The definition ID</param>
		/// <returns>The item or null if not found</returns>
		public GalleryItem GetGalleryItem(string id)
		{
			ILog log = GetLog(setupEnv);

			if (log.IsDebugEnabled)
				log.Debug(String.Format(
					"Lookup setup definition by the ID={0} ...", id));
			
			// A new manager is created on every lookup; nothing is kept between calls.
			IGalleryManager gmgr =
				GalleryService.Create(galleryCtx, galleryCfg);
			GalleryItem item =
				GetGalleryItem(galleryCtx, gmgr, id);
			
			if (item != null)
			{
				if (log.IsInfoEnabled)
					log.Info(String.Format(
						"Found setup configuration with ID={0}.", id));
			}
			else
			{
				if (log.IsWarnEnabled)
					log.Warn(String.Format(
						"No setup configuration with ID={0} found.", id));
			}
			// Null when the key is unknown; the miss is only logged as a warning.
			return item;
		}

		/// <summary>
		/// Get the setup definition by the definition name
		/// </summary>
		/// <param name="definitionName">The definition name</param>
		/// <returns>The definition or null if not found</returns>
		public SetupDefinition GetSetup(string definitionName)
		{
			ILog log = GetLog(setupEnv);

			IGalleryManager gmgr =
				GalleryService.Create(galleryCtx, galleryCfg);
			GalleryItem item =
				GetGalleryItem(galleryCtx, gmgr, definitionName);

			// An unknown name gives null, not an exception.
			if (item == null)
			{
				if ( log.IsWarnEnabled )
					log.Warn(String.Format(
					"No setup definition with name {0} found.", definitionName));
				return null;
			}
			
			// Items are looked up with completeUrls false, so item.Url must be combined with the
			// gallery location here before reading.
			string url = galleryCfg.BuildUrl(item.Url);
			if ( log.IsDebugEnabled )
				log.Debug(String.Format(
					"Loading setup definition {0} from url {1} found.", definitionName, url));


			// Passing setupEnv makes reading use the same environment as this gallery.
			return SetupDefinition.Read(url, setupEnv);
		}


		/// <summary>
		/// Get the setup definition reader by the definition name
		/// </summary>
		/// <param name="definitionName">The definition name</param>
		/// <returns>The definition reader</returns>
		public SetupDefinitionReader GetSetupReader(string definitionName)
		{
			IGalleryManager gmgr =
				GalleryService.Create(galleryCtx, galleryCfg);
			GalleryItem item = GetGalleryItem(galleryCtx, gmgr, definitionName);
			if (item == null)
				return null;
			string url = galleryCfg.BuildUrl(item.Url);

			// The gallery type selects the reader implementation for the URL.
			return SetupDefinitionReaderFactory.Create(
				galleryCfg.GalleryType, url, setupEnv);
		}
		#endregion

		#region Gallery Access methods

		private static GalleryItem GetGalleryItem(
			GalleryContext gctx, IGalleryManager gmgr, string id)
		{
			// completeUrls false leaves item.Url as stored, which is why callers pass it through
			// BuildUrl.
			return gmgr.GetItemByKey(gctx, id, /*completeUrls:*/ false);
		}

		#endregion

		#region Dispose

		public void Dispose()
		{
		}

		#endregion

		#region Item Reader

		/// <summary>
		/// Used as the context's ItemReader to fill the display fields of each listed item from its
		/// setup definition.
		/// </summary>
		class GalleryItemReader : IGalleryItemReader
		{
			GalleryConfiguration gcfg;

			internal GalleryItemReader(GalleryConfiguration gcfg)
			{
				this.gcfg = gcfg;
			}

			public void ReadItem(GalleryItem item)
			{
				string url = item.Url;
				// Without a configuration the stored URL is read as it is.
				if (gcfg != null)
					url = gcfg.BuildUrl(url);

				// Any failure reading a definition is caught here. The item keeps the fields it
				// already had, and listing goes on with the next item.
				try
				{
					SetupDefinitionInfo definition =
						SetupDefinitionInfo.Read(url);

					// A definition without a title is shown by its name.
					item.Title = definition.Title ?? definition.Name;
					item.Description = definition.Description;
					item.ImageUrl = definition.PictureUrl;
					item.DetailsUrl = definition.MoreUrl;
				}
				catch (Exception) { }
			}
		}

		#endregion
		#region Private methods
		/// <summary>
		/// Prefers the environment's log so messages go to the caller's run log; otherwise the
		/// class log is used.
		/// </summary>
		private static ILog GetLog(SetupEnvironment setupEnv)
		{
			ILog log = s_log;

			if (setupEnv != null && setupEnv.Log != null)
				log = setupEnv.Log;
			return log;
		}
		#endregion
	}

}//namespace BrineRia.SharePointExtensions.Provisioning
