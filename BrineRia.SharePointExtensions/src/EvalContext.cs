using System;
using System.Xml;
using System.ComponentModel;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// To be used for NVelocity scripting and database stored procedure parameter replacement.
	/// </summary>
	public class EvalContext
	{
		private static ILog s_log = LogFactory.GetLogger(typeof(EvalContext).FullName);
		
		private SPListItem item;
		private SharePointListConfiguration cfg;
		private bool useInternalNames;
		
		private IDictionary args;
		private SPUser user;

		/// <summary></summary>
		public EvalContext() : this(null){}
		/// <summary></summary>
		public EvalContext(SPListItem item) : this(item, null){}
		/// <summary></summary>
		public EvalContext(SPListItem item, IDictionary eventArgs) : this(item, eventArgs, SharePointUtility.CurrentUser, null){}
		/// <summary></summary>
		public EvalContext(SPListItem item, IDictionary eventArgs, SPUser user) : this(item, eventArgs, user, null){}
		/// <summary></summary>
		public EvalContext(SPListItem item,IDictionary eventArgs,bool useInternalNames) : this(item,eventArgs,SharePointUtility.CurrentUser,useInternalNames){}
		/// <summary></summary>
		public EvalContext(SPListItem item,IDictionary eventArgs,SPUser user, bool useInternalNames) : this(item,eventArgs,user,null)
		{
			// These overloads always pass a null configuration, so column names are not mapped.
			this.useInternalNames = useInternalNames;
		}
		/// <summary></summary>
		public EvalContext(SPListItem item, IDictionary eventArgs, SharePointListConfiguration cfg) : this(item, eventArgs, SharePointUtility.CurrentUser, cfg) {}

		/// <summary></summary>
		public EvalContext(SPListItem item, IDictionary eventArgs, SPUser user, SharePointListConfiguration cfg)
		{
			this.item = item;
			this.args = eventArgs;
			this.user = user;
			this.cfg = cfg;
		}

		/// <summary></summary>
		[Browsable(false)]
		public SharePointListConfiguration Configuration {
			get{ return cfg; }
		}
		
		/// <summary></summary>
		public virtual object this[string column]
		{
			// A configuration maps the column name to a field name first. User, lookup and URL
			// values are wrapped in a formatter, and other values are returned raw. Null is
			// returned when there is no item or no matching field.
			get{
				object val = null;
				if (item != null){
					string internalName = column;
					if (cfg != null)
						internalName = ConfigurationUtility.GetFieldname(cfg,internalName);

					SPField field = null;
					// With useInternalNames the lookup goes through TryGetField with its flag set.
					// Otherwise GetField is used.
					if (useInternalNames)
						field = ItemUtility.TryGetField(item,internalName,true);
					else
						field = ItemUtility.GetField(item,internalName);
                    
					if (field == null) return null;
					// Reads by field Id, so the value matches the resolved field even if display
					// names collide.
					val = item[field.Id];
					if (field.Type == SPFieldType.User)
					   val = new SharePointValueFormatter(val,SPFieldType.User);
					else if (field.Type == SPFieldType.Lookup)
					   val = new SharePointValueFormatter(val,SPFieldType.Lookup);
					else if (field.Type == SPFieldType.URL)
						val = new SharePointValueFormatter(val,SPFieldType.URL);
				}
				return val;
			}
		}

		/// <summary></summary>
		public virtual int ItemId{
			get{
				if (item != null)
					return item.ID;
				// 0 stands for no item.
				return 0;
			}
		}

		/// <summary>For doc libs is filename else following title,name convention</summary>
		public virtual string ItemName{
			get{
				string itemName = null;
				if (item != null){
					// Document libraries use the file name field. Other lists use Title.
					if (item.ParentList.BaseType == SPBaseType.DocumentLibrary)
						itemName = Convert.ToString(item[SPBuiltInFieldId.Name]);
					else
						itemName = Convert.ToString(item[SPBuiltInFieldId.Title]);
				}
				return itemName;
			}
		}

		/// <summary>Item.DisplayName from common interface SPListItem</summary>
		public virtual string ItemDisplayName {
			get{
				if (item != null){
					return item.DisplayName;
				}
				// Empty string when there is no item, unlike ItemName and ItemUrl, which return
				// null.
				return string.Empty;
			}
		}
        /// <summary></summary>
        public virtual string ItemTitle {
            get{
                if (item != null){
                    // Any exception from Title gives an empty string.
                    try{
                        return item.Title;
                    }catch(Exception){
                    }
                }
                return string.Empty;
            }
        }
		
		/// <summary></summary>
		public virtual string ItemUrl
		{
			get{
				string itemUrl = null;
				if (item != null){
					itemUrl = SharePointUtility.GetUrl(item,false).AbsoluteUri;
				}
				return itemUrl;
			}
		}

		/// <summary>Value is null if item is not within a folder.</summary>
		public SPFolder ItemFolder {
			get{
				if (item == null) return null;
				return item.Folder;
			}
		}

		/// <summary>
		/// </summary>
		public SPListItem ListItem {
			get{ return item;}
		}
		
		/// <summary>
		/// (HTTP) Url for the Document(Library), don't know Display- or EditX U.
		/// </summary>
		public virtual string Url{
			get{
				return SharePointUtility.GetUrl(item).AbsoluteUri;
			}
		}

		/// <summary></summary>
		public IDictionary EventArgs{
			get{ return args; }
			set{ args = value; }
		}

		/// <summary></summary>
		public virtual SPList List{
			get{ return item.ParentList;}
		}

		/// <summary></summary>
		public virtual SPWeb Web{
			get{ return item.ParentList.ParentWeb;}
		}

		/// <summary></summary>
		public virtual IDictionary WebProperties {
			// A new table is built on every read, so changes to it never reach the web. With no
			// item, the current web is used. An error is logged and whatever was copied so far is
			// returned.
			get {
				Hashtable props = new Hashtable();
				try { 
					SPPropertyBag webprops = null;
					SPWeb web = null;
					if (item != null){
						web = Web; // try what if listitem is inside the web
					}else{
						web = SharePointContext.GetCurrentWeb(true);
					}
					if (web != null){
						webprops = web.Properties;
						// Is a StringDictionary not a Dictionary
						foreach (string key in webprops.Keys){
							// The property bag is not an IDictionary, so it is copied key by key.
							props.Add(key,webprops[key]);
							if (s_log.IsDebugEnabled)
								s_log.Debug(string.Format("Adding web property '{0}'='{1}'",key,webprops[key]));
						}
					}
				}catch(Exception ex){
					s_log.Error("Error getting web properties",ex);
				}
				return props;
			}
		}

		/// <summary>
		/// Allows for using the current user (as opposed to anonymous user from event handlers)
		/// </summary>
		public SPUser User{
			get{ return user;}
			set{ user = value;}
		}
		
		/// <summary>Make sure to not dispose as long as accessing the xml externally.</summary>
		[Obsolete("Use Xml for Evaluation")]
		public XmlNode xml {
			get{ return Xml;}
		}
		
		/// <summary>Make sure to not dispose as long as accessing the xml externally.</summary>
		public virtual XmlNode Xml {
			get{ return ItemUtility.GetXml(item);}
		}

		/// <summary>System.DateTime</summary>
		public DateTime Now {
			get{ return DateTime.Now;}
		}
		
		/// <summary>
		/// Replaces values from the current context and the EventArgs (including form values).
		/// </summary>
		/// <param name="pattern">NVelocity expression: i.e. $EventArgs["key"]</param>
		/// <param name="args">optional, may contain parameters for callout context</param>
		/// <returns>A string with replaced values.</returns>
		public static string Eval(string pattern,IDictionary args){
			return Eval(pattern,null,args);
		}
		
		/// <summary></summary>
		public static string Eval(string pattern,SPListItem item,IDictionary args){
			string evaluated = string.Empty;
			EvalContext evalContext = new EvalContext(item);
			if (args != null) evalContext.EventArgs = args;
			try{
				evaluated = DataFormat.Format(evalContext,null,pattern,false);
			}catch(Exception){
				// raising here causes the action to fail otw.
			}
			return evaluated;
		}
	}
}
