/*
 * Reads and copies items of a SharePoint list through the server object model, with subclasses
 * supplying the SharePointContext of the source web. FetchListItems and CopyListItems each open
 * that context, find the list named by List, and take either all its items or those of View. Each
 * disposes the context in finally. Both turn SPSecurity.CatchAccessDeniedException off for the
 * call and restore its previous value afterwards. Fetching maps each list item to a GalleryItem
 * through configurable key, title and description columns; copying hands the items to ItemCopier.
 */
using System;
using BrineRia.Common.Security;
using System.ComponentModel;
using BrineRia.Common.Logging;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal abstract class BaseInternalGalleryManager : GalleryManager
	{
		private static ILog s_log = LogFactory.GetLogger(typeof(BaseInternalGalleryManager).FullName);



		/// <summary>
		/// Each call is expected to open a new context, because the caller disposes it when the
		/// fetch or copy ends.
		/// </summary>
		protected abstract SharePointContext GetContext(GalleryContext gctx, GalleryConfiguration galleryConf);


		public BaseInternalGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}

		
		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			List<GalleryItem> items = null;

			SharePointContext ctx = null;
			// The previous value of this process-wide flag is kept so that the finally block can
			// restore it whatever happens.
			bool oldCAD = SPSecurity.CatchAccessDeniedException;

			try	{
				SPSecurity.CatchAccessDeniedException = false;

				ctx = this.GetContext(gctx, galleryConf);

				SPWeb web = ctx.Web;

				string listNameUrl = galleryConf.List;

				// The list is looked up by GetList first, then by TryFindListByUrl. An error
				// naming the web's server-relative URL and the configured list is thrown only if
				// both lookups fail.
				SPList list = SharePointUtility.GetList(ctx.Web, listNameUrl);
				if(list == null)	{
					list = SharePointUtility.TryFindListByUrl(ctx.Web, listNameUrl, true);
					if(list == null)
						throw new ApplicationException(
							string.Format(this.LoadResource("error.list.notfound"), ctx.Web.ServerRelativeUrl, listNameUrl)
						);
				}

				string viewNameUrl = galleryConf.View;
				
				SPListItemCollection items2 = null;
				// A null or empty View selects every item of the list; any other value must name
				// an existing view, or an error is thrown.
				if(viewNameUrl == null || viewNameUrl.Length == 0)	{
					if(s_log.IsDebugEnabled)	{
						s_log.Debug(string.Format("Get Gallery Items from '{0}' in list '{1}'.", web.Url, list.Title));
					}

					items2 = list.Items;
				}
				else	{
					SPView view = SharePointUtility.GetView(list, viewNameUrl);
					if(view == null)	{
						throw new ApplicationException(
							string.Format(this.LoadResource("error.view.notfound"), web.ServerRelativeUrl, list.Title, viewNameUrl));
					}

					if(s_log.IsDebugEnabled)	{
						s_log.Debug(string.Format("Get Gallery Items from web '{0}' in list {1} with view '{2}'.", web.Url, list.Title, view.Title));
					}

					items2 = list.GetItems(view);
				}

				// If the list or view returns no items, items stays null and the method returns
				// null.
				if(items2 != null && items2.Count > 0)	{
					int count = 0;
					items = new List<GalleryItem>(items2.Count);
					GalleryItem item;
					string fileRef;
					foreach(Microsoft.SharePoint.SPListItem it in items2)	{
						item = new GalleryItem();

						// The key is chosen in this order: a configured KeyColumnName, then the
						// library-relative path for folders and files, and otherwise the numeric
						// item ID, such as "42".
						if(! string.IsNullOrEmpty(this.Configuration.KeyColumnName))	{
							item.Key = ItemUtility.GetValueAsString(it, this.Configuration.KeyColumnName);
						}
						else if(it.FileSystemObjectType == SPFileSystemObjectType.Folder || ItemUtility.IsFile(it))	{
							item.Key = SharePointUtility.GetLibraryRelativePath(it);
						}
						else	{
							item.Key = it.ID.ToString();
						}

						if(completeUrls)	{
							item.Url = SharePointUtility.GetFullUrl(web, it);
						}
						else	{
							// Relative URLs use the FileLeafRef field prefixed with "~/".
							fileRef = it[SPBuiltInFieldId.FileLeafRef] as string;
							item.Url = "~/" + fileRef;
						}
						// Folder URLs pass through FixTrailingSlash, for both complete and
						// relative URLs.
						if(it.FileSystemObjectType == SPFileSystemObjectType.Folder)	{
							item.Url = BrineRia.Common.Utils.UrlUtility.FixTrailingSlash(item.Url);
						}

						// Without a TitleColumnName, the title comes from
						// ItemUtility.GetItemTitle.
						if(! string.IsNullOrEmpty(this.Configuration.TitleColumnName))	{
							item.Title = ItemUtility.GetValueAsString(it, this.Configuration.TitleColumnName);
						}
						else	{
							item.Title = ItemUtility.GetItemTitle(it, true);
						}

						// Description stays unset when no DescriptionColumnName is configured.
						if(! string.IsNullOrEmpty(this.Configuration.DescriptionColumnName))	{
							item.Description = ItemUtility.GetValueAsString(it, this.Configuration.DescriptionColumnName);
						}

						items.Add(item);

						count++;
					}
				}
			}
			catch(System.Exception)	{
				throw;
			}
			finally	{
				// ctx is still null if GetContext threw, so only a context that was actually
				// opened is disposed.
				if(ctx != null)	{
					ctx.Dispose();
				}
				SPSecurity.CatchAccessDeniedException = oldCAD;
			}

			if(items == null)	{
				return null;
			}
			
			return items.ToArray();
		}


		protected override int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options)
		{
			Assert.NotNull(targetList, "Targetlist must not be empty");

			GalleryConfiguration galleryConf = this.Configuration;

			// result stays -1 until Copy returns, so the error message reports -1 for failures
			// that happen before the copy.
			int result = -1;

			string listNameUrl = null;

			SharePointContext ctx = null;
			SPWeb targetWeb = targetList.ParentWeb;
			bool oldCAD = SPSecurity.CatchAccessDeniedException;
			
			try	{
				SPSecurity.CatchAccessDeniedException = false;

				ctx = this.GetContext(gctx, galleryConf);

				SPWeb web = ctx.Web;

				listNameUrl = galleryConf.List;

				// Unlike fetching, the source list is resolved in one step by
				// TryGetListByUrlOrName.
				SPList sourceList = SharePointUtility.TryGetListByUrlOrName(web, listNameUrl, true);
				if(sourceList == null)
					throw new ApplicationException(
						string.Format(this.LoadResource("error.list.notfound"), web.ServerRelativeUrl, listNameUrl)
					);

				// Source and target must have the same BaseType, so for example a document library
				// cannot be copied into a generic list. The error names both lists and their
				// types.
				if(sourceList.BaseType != targetList.BaseType)
					throw new ApplicationException(String.Format(
						this.LoadResource("error.list.nomatch"),
						web.ServerRelativeUrl,
						listNameUrl,
						sourceList.BaseType,
						targetList.Title,
						targetList.BaseType));

				if(s_log.IsDebugEnabled)	{
					s_log.Debug(string.Format("Get Gallery Items from web '{0}' in list '{1}'.", web.Url, sourceList.Title));
				}

				string viewName = galleryConf.View;

				SPListItemCollection collection = null;
				if(viewName == null || viewName.Length == 0)	{
					collection = sourceList.Items;
				}
				else	{
					SPView view = SharePointUtility.GetView(sourceList, viewName);
					if(view == null)	{
						throw new ApplicationException(String.Format(
							this.LoadResource("error.view.notfound"),
							web.ServerRelativeUrl,
							sourceList.Title,
							viewName));
					}

					collection = sourceList.GetItems(view);
				}
				ItemCopier copier = ItemCopier.Create(sourceList, targetList);
				ItemCopier.CopyOptions copyOpts = ItemCopier.CopyOptions.None;
				// Only the Overwrite and Checkin flags are carried over to ItemCopier options;
				// null options leave CopyOptions.None.
				if(options != null)	{
					if((options.Options & GalleryCopyOptions.Overwrite) == GalleryCopyOptions.Overwrite)	{
						copyOpts = copyOpts | ItemCopier.CopyOptions.Overwrite;
					}
					if((options.Options & GalleryCopyOptions.Checkin) == GalleryCopyOptions.Checkin)	{
						copyOpts = copyOpts | ItemCopier.CopyOptions.Checkin;
					}
				}
				copier.Options = copyOpts;
				result = copier.Copy(collection);
			}
			catch(Exception ex)	{
				// Every failure is wrapped, with the source web URL left null if the context never
				// opened.
				throw new GalleryException(
					string.Format("Failed to copy {2} Gallery Items from web '{0}' list '{1}' into list '{3}'.", ctx != null ? ctx.WebUrl : null, listNameUrl, result, targetList.Title),
					ex);
			}
			finally	{
				if(ctx != null)	{
					ctx.Dispose();
				}
				SPSecurity.CatchAccessDeniedException = oldCAD;
			}

			return result;
		}
	}
}
