/*
 * Provides an ASP.NET cache dependency tied to a SharePoint file. The constructor registers it
 * with the SharePointFileWatcher for the site. The watcher calls RaiseChangedEvent to invalidate
 * the dependent cache entries. Disposal removes the registration again.
 */
using BrineRia.Common.Logging;
using System;
using Microsoft.SharePoint.Administration;
using System.Web.Caching;

namespace BrineRia.SharePointExtensions
{
	internal sealed class SharePointFileCacheDependency : CacheDependency
	{
		#region Constants
		private static readonly ILog s_log =
			LogFactory.GetLogger(typeof(SharePointFileCacheDependency));
		#endregion

		#region Event Handlers

		/// <summary>
		/// Passes the watcher's change notification to the base class, which marks the dependency
		/// as changed.
		/// </summary>
		internal void RaiseChangedEvent(object sender, SharePointFileCacheEventArgs e)
		{
			base.NotifyDependencyChanged(sender, e);
		}
		#endregion

		#region Fields
		string _siteUrl;
		string _itemUrl;
		/// <summary>
		/// A new GUID for each instance, so no two dependencies report the same unique ID.
		/// </summary>
		private string _uniqueID = Guid.NewGuid().ToString();
		#endregion

		#region Ctor
		public SharePointFileCacheDependency(string siteUrl, string fileUrl)
		{
			// The lowercased URLs are kept for the removal in DependencyDispose.
			_itemUrl = fileUrl.ToLower();
			_siteUrl = siteUrl.ToLower();

			SharePointFileWatcher watcher =
				SharePointFileWatcher.Current(siteUrl);
			watcher.AddDependentItem(this, fileUrl);
		}
		#endregion

		#region Methods

		public override string GetUniqueID()
		{
			return _uniqueID;
		}
		#endregion 

		#region DependencyDispose
		protected override void DependencyDispose()
		{
			try
			{
				SharePointFileWatcher watcher =
					SharePointFileWatcher.Current(_siteUrl);

				// Drop this instance from the already 
				// fired list
				watcher.RemoveDependentItem(
					this, _itemUrl);

				base.DependencyDispose();
			}
			catch ( Exception ex )
			{
				// Any failure while removing the registration is logged at Info level and not
				// rethrown.
				if (s_log.IsInfoEnabled)
					s_log.Info(String.Format(
						"Failed to dispose cahe dependency: {0}",
						_itemUrl), ex);
			}
		}
		#endregion

	}
}
