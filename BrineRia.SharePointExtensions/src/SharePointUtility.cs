namespace BrineRia.SharePointExtensions {
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using System.Xml;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Security.Principal;
    using System.Configuration;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.WebPartPages;
	using Microsoft.SharePoint.Security;

    using BrineRia.Common.Logging;

    /// <summary>Utilities for SharePoint.</summary>
    public sealed class SharePointUtility {
        #region logger
        //----------------------------------------------------------
        // logger
        //----------------------------------------------------------
        #endregion
        // logger

        #region consts
        //----------------------------------------------------------
        // const
        //----------------------------------------------------------
        /// <summary>Format of the display name of a user</summary>
        public const string FormatUserName = "{0:displayname}";

        /// <summary>Format of the email of a user</summary>
        public const string FormatUserEmail = "{0:email}";

        /// <summary>Format of the login of a user</summary>
        public const string FormatUserLogin = "{0:login}";

        private static ILog s_log = LogFactory.GetLogger(typeof(SharePointUtility));

        /// <summary>
        /// Off unless enabled in configuration. When on, CurrentSite uses the per-thread site even
        /// inside a request, and CurrentWeb no longer reads the request context.
        /// </summary>
        private static readonly BooleanSwitch useDefaultWeb = new BooleanSwitch("BrineRia.SharePointExtensions.DefaultWeb","Use the Default Web as Current Web");

        /// <summary>MDOMAIN Separator</summary>
        public static char []DomainSeparator = new char [] {'\\'};

        /// <summary>List Separator</summary>
        public static char []ListSeparator = new char [] {';', ','};

        /// <summary>Map Separator</summary>
        public static char []MapSeparator = new char [] {'='};

        /// <summary>
        /// Configuration Item Listing AppDirecroy per Web
        /// </summary>
        private static string ConfigApplicationDirectoryFormat = "BrineRia.Spex.{0}.Directory";

        /// <summary>Separator of URL and Link Text</summary>
        private static string UrlSeparator = ", ";

        /// <summary>Separator between internal lookup value and text</summary>
        private static string ValueSeparator = ";#";

        /// <summary>Format of Multilookup value</summary>
        static string ValueFormat = "{0};#{1}";

        /// <summary>Regex Expression to split lookup or user into id and value part</summary>
        private static Regex UserRegex = new Regex("^(?<id>\\d+);#(?<val>.+)$",RegexOptions.Compiled);

        /// <summary>Regex to check if user is a lookup value</summary>
        private static Regex ValueRegex = new Regex("^(?<id>\\d+)(?:;#.*)?$",RegexOptions.Compiled);
		#endregion

		#region static fields
		//----------------------------------------------------------
		// static fields
		//----------------------------------------------------------
		// cached values within a Thread
		[ThreadStatic]
        private static SPWeb s_currentWeb = null;
		[ThreadStatic]
        private static SPSite s_currentSite = null;

		// the assembly version of the microsoft assemblies
		private static int majorServerVersion = 0;

		// Page Url Regex
		private static Regex DocLibViewUrlRegex = new Regex("^(?<folder>.+)/Forms/(?<view>.+)\\.aspx$",RegexOptions.Compiled);
		#endregion

        private SharePointUtility() {
        }

        #region ApplicationDirectory
        /// <summary>Get the application directory of the current site</summary>
        public static string ApplicationDirectory() {
            return ApplicationDirectory(CurrentSite);
        }

        /// <summary>Get the application directory configured for a site</summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public static string ApplicationDirectory(SPSite site) {
            // Per-site override from appSettings, e.g. key "BrineRia.Spex./sites/a.Directory" for
            // site "/sites/a"; a missing or empty entry falls back to the application-wide
            // directory.
            string key = string.Format(ConfigApplicationDirectoryFormat, site.ServerRelativeUrl);
            string dir = ConfigurationSettings.AppSettings[key];
            if (dir == null || dir.Length == 0) {
                dir = BrineRia.Common.Utils.AppUtils.ApplicationDirectory;
            }
            return dir;
        }

        /// <summary>Get the application directory configured for a web</summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static string ApplicationDirectory(SPWeb web) {
            // Same lookup keyed by the web's server-relative URL, so each subweb can have its own
            // entry.
            string key = string.Format(ConfigApplicationDirectoryFormat, web.ServerRelativeUrl);
            string dir = ConfigurationSettings.AppSettings[key];
            if (dir == null || dir.Length == 0) {
                dir = BrineRia.Common.Utils.AppUtils.ApplicationDirectory;
            }
            return dir;
        }
        #endregion

        #region Server version
        /// <summary>Major version of the SharePoint server</summary>
        public static int MajorServerVersion {
            get {
                // Always 16 once read; the server is not queried.
                if (majorServerVersion == 0) {
                    majorServerVersion = 16;
                }
                return majorServerVersion;
            }
        }

        /// <summary>Check if the context compatibility level is 15 or higher</summary>
        public static bool IsCompatibilityLevel15Up {
            get {
                return SPUtility.ContextCompatibilityLevel >= 15;
            }
        }
        #endregion

		#region SetItemValues
		//----------------------------------------------------------
		// SetItemValue
		//----------------------------------------------------------

		/// <summary>Sets Value to corresponding SPItem Column.</summary>
		/// <param name="item">SPListItem which the value is set to.</param>
		/// <param name="column">Name of the Column (StaticName) (FIRST HAS TO BE ID).</param>
		/// <param name="value">The Value to be set.</param>
		/// <remarks>Create a label in your contenttype form and fill the label with value an style attribute: invisible=true.
		/// Type the "static property name" in the first accessor. Need to be analysed more closely.</remarks>
        [Obsolete("Use ItemUtility")]
		public static void SetItemValue(SPListItem item, string column, object value) {
			// An empty column name does nothing.
			if (column == null || column.Length == 0)
				return;

            SPField field = null;

            try {
                field = ItemUtility.GetField(item, column);
            } catch (Exception ex) {
                // Lookup failures are rethrown with list and column name; a null field is ignored.
                throw new ApplicationException(string.Format("Column '{1}' not found in list '{0}'.", item.ParentList.Title, column), ex);
            }

            if (field != null) {
                // item.ID is 0 until the item is first saved, so read-only fields can still be
                // filled on new items; on saved items they are skipped silently.
                if (item.ID == 0 || (!field.ReadOnlyField)) {

                    object fvalue = value;
                    if (field.Type == SPFieldType.Lookup) {
                        // if value is from an id
                        if (value is string) {
                            string val = value as string;
                            // Lookup strings may be "12;#Text" or a bare "12"; both store the id
                            // 12. A non-numeric string throws FormatException, and non-string
                            // lookup values are stored unchanged.
                            int pos = val.IndexOf (SharePointUtility.ValueSeparator);
                            
                            if (pos >= 0) {
                                fvalue = int.Parse (val.Substring (0, pos));
                            } else {
                                fvalue = int.Parse (val);
                            }
                        }
                    } else {
                        Type clrType = SharePointConvert.SharepointToClr(field.Type);
                        // Other values are converted to the CLR type matching the field type;
                        // incompatible values throw.
                        fvalue = System.Convert.ChangeType(value,clrType);
                    }

                    // Written by field id, so the name used to find the field does not matter
                    // afterwards.
                    item[field.Id] = fvalue;
                }
            }
		}

        /// <summary>Sets Value to corresponding SPItem Column as String.</summary>
        /// <param name="item">SPListItem which the value is set to.</param>
        /// <param name="column">Name of the Column (StaticName) (FIRST HAS TO BE ID).</param>
        /// <param name="value">The Value to be set.</param>
        /// <remarks>Create a label in your contenttype form and fill the label with value an style attribute: invisible=true.
        /// Type the "static property name" in the first accessor. Need to be analysed more closely.</remarks>
        [Obsolete("Use ItemUtility")]
        public static void SetItemString(SPListItem item, string column, string value) {
            if (column == null || column.Length == 0) {
                if (s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("no column name defined."));
                }
                return;
            }

            SPField field = null;

            try {
                field = ItemUtility.GetField(item, column);
            } catch (Exception ex) {
                throw new ApplicationException(string.Format("Column '{1}' not found in list '{0}'.", item.ParentList.Title, column), ex);
            }

            if (field != null) {
                // Read-only fields are only written while item.ID is 0; otherwise the skip is
                // logged at info level.
                if ((item.ID == 0) || (field.ReadOnlyField == false)) {
                    Type clrType = SharePointConvert.SharepointToClr(field.Type);

                    object val = System.Convert.ChangeType(value, clrType);
                    item[field.Id] = val;
                } else {
                    if (s_log.IsInfoEnabled) {
                        s_log.Info(string.Format("setting field {0} to {1} is not accomplished (field is readonly)", column, value));
                    }
                }
            }
        }
		#endregion

		#region Convert from SPItem
		//----------------------------------------------------------
		// Convert from SPItem
		//----------------------------------------------------------
        /// <summary>Convert Item to SPUser</summary>
        /// <param name="item">list item</param>
        /// <param name="column">column is type User or Lookup </param>
        public static SPUser ConvertItemUser(SPListItem item, string column) {
            // Returns null for a null item, an empty value or an unknown user; failures during
            // lookup surface as ApplicationException.
            SPUser user = null;
            object value = null;
            if (item == null)
                return null;

            SPWeb web = null;
            try {
                web = item.ParentList.ParentWeb;

                SPField field = ItemUtility.GetField(item, column);
                value = item[field.Id];
                if (value != null) {
                    // Integer values are user ids for both User and Lookup fields.
                    if (value is int) {
                        if (field.Type == SPFieldType.User || field.Type == SPFieldType.Lookup) {
                            user = web.AllUsers.GetByID ((int)value);
                        }                     
                    } else {
                        string val = value.ToString();
                        if (field.Type == SPFieldType.User) {
                            // ValueRegex accepts a bare id or an id followed by ";#" and any text,
                            // so "12" and "12;#Jane" both give 12.
                            Match m = ValueRegex.Match(val);
                            if (m.Success) {
                                int id = System.Convert.ToInt32(m.Groups["id"].Value);
                                user = web.AllUsers.GetByID(id);
                            }
                        } else if (field.Type == SPFieldType.Lookup) {
                            Match m = ValueRegex.Match(val);
                            if (m.Success) {
                                int id = System.Convert.ToInt32(m.Groups["id"].Value);
                                user = web.AllUsers.GetByID(id);
                            }
                        } else {
                            // Values of any other field type are taken as login names.
                            user = FindUser(val,web);
                        }
                    }
                }

            }  catch (Exception ex) {
                throw new ApplicationException(string.Format("Converting item value '{2}' from field '{1}' to user in web '{0}' failed. {3}",
                    new object[] {web.Url, column, value, ex.Message}));
            }

            return user;
        }

		
	
		/// <summary> This Method converts a DateTimeValue of a SharePointSPListItem - Column to a DateTime format. </summary>
		/// <param name="item">The Item to apply the operation.</param>
		/// <param name="column">name of column.</param>
		/// <returns> returns DateTime Value if succeeded; otherwise MinValue.</returns>
		public static DateTime ConvertItemDateTimeValue(SPListItem item, string column) {
			// DateTime.MinValue signals failure. A null value also yields MinValue, since
			// Convert.ToDateTime returns it for null, and any exception is swallowed.
			DateTime date = DateTime.MinValue;
			try {
				object objValue = item[column];
				
				SPField spvalue = item.Fields[column];

				if (objValue is DateTime) {
					date = (DateTime)objValue;
				} else {
					date = System.Convert.ToDateTime(objValue);
				}
			
			} catch (Exception) {}

			return date;
		}

        /// <summary>
        /// Convert a Sharepoint value to a string
        /// </summary>
        /// <param name="item"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public static string ConvertItemValue(SPListItem item,string column) {
            return ConvertItemValue(item,column,null);
        }

        /// <summary>
        /// Convert a Sharepoint value to a string using a format
        /// </summary>
        /// <param name="item"></param>
        /// <param name="column"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string ConvertItemValue(SPListItem item,string column,string format) {
            string val = string.Empty;
            // Any failure, including an unknown column or a bad "#" index, returns an empty
            // string, as does a null value.
            try {
                // "{0}" passes the value through unchanged.
                if (format == null)
                    format = "{0}";


                // "#3" addresses the field by index 3 instead of by name.
                if (column.StartsWith ("#")) {
                    int idx = int.Parse (column.Substring (1));
                    object value = item[idx];
                    if (value != null) {
                        SPField field = item.Fields[idx];
                        // In the index form only user fields get special handling; lookup and URL
                        // fields are formatted as plain values.
                        if (field is SPFieldUser) {
                            val = ConvertItemValue((SPFieldUser)field,value,format);
                        } else {
                            val = ConvertItemValue(field,value,format);
                        }
                    }
                } else {
                    object value = item[column];
                    if (value != null) {
                        SPField field = item.Fields[column];
                        // User, lookup and URL fields are formatted through
                        // SharePointValueFormatter; all other fields through string.Format
                        // directly.
                        if (field is  SPFieldUser) {
                            val = ConvertItemValue((SPFieldUser)field, value, format);
                        } else if (field is SPFieldLookup) {
                            val = ConvertItemValue((SPFieldLookup)field, value, format);
                        } else if (field is SPFieldUrl) {
                            val = ConvertItemValue((SPFieldUrl)field, value, format);
                        } else {
                            val = ConvertItemValue(field, value, format);
                        }
                    }

                }
            } catch (Exception) {			
            }
            return val;
        }

        /// <summary>
        /// Convert the value of a lookup field in the format id;#value to an id
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int ConvertLookupId(string value) {
            int id = 0;
            // "12;#Foo" gives 12; a value without the separator gives 0.
            if (Regex.Match (value, "^[0-9]*" + ValueSeparator).Success) {
                id = System.Convert.ToInt32 (value.Substring (0, value.IndexOf (ValueSeparator)));
            }
            return id;
        }

        /// <summary>
        /// Convert the value of a lookup field to an id
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int ConvertLookupId(object value) {
            int id = 0;
            if (value is SPUser) {
                id = ((SPUser)value).ID;
            } else if (value is int) {
                id = (int)value;
            } else {
                // Any other value is read as "id;#text" through its string form; value must not be
                // null.
                id = ConvertLookupId(value.ToString());
            }
            return id;
        }

        public static string ConvertUrlLink(string value) {
            string val = value;
            if (val.IndexOf(UrlSeparator) >= 0) {
                val = val.Substring(0,val.IndexOf(UrlSeparator));
            }
            return val;
        }

        public static string ConvertUrlText(string value) {
            string val = value;
            if (val.IndexOf(UrlSeparator) >= 0) {
                val = val.Substring(val.IndexOf(UrlSeparator) + UrlSeparator.Length);
            }
            return val;
        }

        public static string FormatUrl(string url,string text) {
            string val = null;
            if (url != null && url.Length > 0) {
                if (text != null && text.Length > 0) {
                    // Builds the "url, text" form that ConvertUrlLink and ConvertUrlText split
                    // again; returns null when url is null or empty.
                    val = url + UrlSeparator + text;
                } else {
                    val = url;
                }
            }
            return val;
        }

        /// <summary>
        /// Convert the value of a lookup field in the format id;#value to the value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ConvertLookupValue(string value) {
            string val = null;
            if (Regex.Match (value, "^[0-9]*" + ValueSeparator).Success) {
                // "12;#Foo" gives "Foo"; a value without a leading id and separator gives null.
                val = value.Substring(value.IndexOf (ValueSeparator) + ValueSeparator.Length);
            }
            return val;
        }

        public static string [] ConvertMultipleChoice(string value) {
            string [] val = null;
            // Returns each text enclosed by two ";#" separators, e.g. ";#A;#B;#" gives ["A","B"].
            // A value without such a pair comes back as a one-element array holding the whole
            // value.
            MatchCollection mc = Regex.Matches(value,@"(?<=;#).*?(?=;#)");
            if (mc.Count > 0) {
                val = new string [mc.Count];
                for (int idx = 0; idx < mc.Count; ++idx) {
                    Match m = mc[idx];
                    val[idx] = m.Value;
                }
            } else {
                val = new string [1];
                val[0] = value;
            }
            return val;
        }

        internal static string ConvertItemValue(SPFieldLookup field,object value, string format) {
            return string.Format(format,new SharePointValueFormatter(value,SPFieldType.Lookup));
        }


        internal static  string ConvertItemValue(SPFieldUrl field,object value, string format) {
            return string.Format(format,new SharePointValueFormatter(value,SPFieldType.URL));
        }

        internal static  string ConvertItemValue(SPFieldUser field,object value, string format) {
            string val = string.Empty;
            string v = value.ToString();
            SPWeb  web = field.ParentList.ParentWeb;
            SPUser user = null;

            int id = 0;

            if(Regex.Match(v,"^[0-9]*" + ValueSeparator).Success) {
                id = System.Convert.ToInt32(v.Substring(0,v.IndexOf(ValueSeparator)));
            }

            // An id prefix wins. Without one the raw value is matched by e-mail or display name,
            // depending on LookupField, and is formatted as it is when no user is found.
            if (id > 0) {
                user = web.AllUsers.GetByID(id);
            } else {
                if (field.LookupField.Equals("EMail")) {
                    user = FindUserByEMail(v.ToString(),web);
                } else if (field.LookupField.Equals("displayname")) {
                    user = FindUserByName(v.ToString(), web);
                }
            }

            if (user != null) {
                val = string.Format(format,new SharePointValueFormatter(user,SPFieldType.User));
            } else {
                val = string.Format(format,v);
            }

            return val;
        }

        private static string ConvertItemValue(SPField field,object value, string format) {
            return string.Format(format,value);
        }

        #endregion
        #region CurrentServer
        //Property to locate current SharePoint Server
        [Obsolete ("Do not use this, because administrative rights are required since SP1",true)]
        public static SPVirtualServer CurrentServer {
            get {
                SPVirtualServer current = null;
        	    try {
					current = FindServerInternal(HttpContext.Current.Request.Url);
        	    } catch (Exception) {
			    }
                return current;
            }
        }

        public static string CurrentServerUrl {
            get {
                string url = null;
                SPSite site = CurrentSite;
                try {
                    if (site != null)
                        url = new Uri(site.Url).GetLeftPart(System.UriPartial.Authority);
                } catch (Exception) {
                }
                return url;
            }
        }

        #endregion
        #region FindServer
        /// <summary>Finds virtual server referenced by virtual directory</summary>
        /// <param name="url">Url of the server</param>
        [Obsolete("SPVirtualServer is obsolete",true)]
        public static SPVirtualServer FindServer(string url) {
			return FindServerInternal(new Uri(url));
        }

        /// <summary>Finds virtual server referenced by current context</summary>
        /// <param name="url">Url of the server</param>
        [Obsolete("SPVirtualServer is obsolete",true)]
        public static SPVirtualServer FindServer(Uri url) {
			return FindServerInternal(url);
        }

        private static SPVirtualServer FindServerInternal (Uri url) {
			SPVirtualServer server = null;

            using (SPGlobalAdmin admin = new SPGlobalAdmin()) {
                server = admin.OpenVirtualServer(url);
            }

        	return server;
        }
        #endregion
        #region FindSite
        /// <summary> Find the current SPSite, will find this if running in http context. </summary>
        [Obsolete ("Use Sharepoint Context for dispose safe handling",false)]
        public static SPSite CurrentSite {
            [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Obsolete")]
            [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110,"Obsolete")]
            get {
                SPSite site = null;
                // Within a request the site comes from the SharePoint context, unless the
                // DefaultWeb switch is on; then, and outside a request, the per-thread value set
                // through the setter is used. Lookup errors give null.
                if ((HttpContext.Current != null) && !useDefaultWeb.Enabled) {
                    // if HttpContext is present try to get the context site
                    try {
                        site = SPControl.GetContextSite(HttpContext.Current);
                    } catch (System.Exception) {
                    }
                } else {
                    if (s_currentSite != null) {
                        site = s_currentSite;
                    }
                }

                return site;
            }
            set {
                HttpContext context = HttpContext.Current;
                if (context != null) {
                    // if HttpContext is present setting will not work
                    throw (new NotSupportedException("Setting Current Site in ASP.NET Applications not supported."));
                } else {
                    // The field is thread-static, so each thread sees only the value it set
                    // itself; other threads keep null.
                    s_currentSite = value;
                }
            }
        }

        /// <summary>Finds site by url</summary>
        /// <param name="url">Url of the site</param>
        [Obsolete ("This method is not SPDisposeChecker safe",true)]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110,"Must be disposed by caller")]
        public static SPSite FindSite(string url) {
            SPSite site = null;

            UriBuilder uri1 = new UriBuilder(url);
            site = new SPSite(uri1.Uri.AbsoluteUri);

            return site;
        }
        #endregion
        #region FindWeb
		/// <summary>Tries to find web</summary>
		/// <remarks>
		/// (The SPSite.OpenWeb() is not compatible with terminal server.)
		/// 
		/// http://server.example/Main/Seiten/Default.aspx
		/// will provide:
		/// - Virtual Directory = "Main/Seiten/Default.aspx"
		/// - SPSite URL = "http://server.example/Main"
		/// - SPWeb URL = "http://server.example/Main/Seiten"
		/// </remarks>
		/// <param name="url">Url of the web</param>
		/// <exception cref="System.Security.SecurityException">Security exception</exception>
		/// <exception cref="System.Exception"> Exceptions of "SPSite" class constructor or "SPWeb.OpenWith(vdir)" method</exception>
        [Obsolete ("This method is not SPDisposeChecker safe",true)]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110,"Obsolete")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Obsolete")]
        public static SPWeb FindWeb (string url) {
            SPWeb web = null;

            Uri uri = new Uri (url);
            string fullUrl = uri.AbsoluteUri;

            SPSite site = null;
            try {
                site = new SPSite(fullUrl);
                web = site.OpenWeb();
            } catch {
            }

            return web;
        }
        #endregion
        #region GetList
        /// <summary>
        /// Find the first visible list in a web with the requested basetype
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <returns></returns>
       public static SPList FindFirstList(SPWeb web,SPBaseType type) {
           // -1 is a sentinel meaning any base template.
           return FindFirstList(web,type,unchecked((SPListTemplateType)(-1)));
       }
 
       /// <summary>
       /// Find the first visible list in a web with the requested basetype and which will appear in the Quick Launch 
       /// </summary>
       /// <param name="web"></param>
       /// <param name="type"></param>
       /// <param name="onQuickLaunch"></param>
       /// <returns></returns>
       public static SPList FindFirstList(SPWeb web,SPBaseType type,bool onQuickLaunch) {
            return FindFirstList (web, type, unchecked((SPListTemplateType)(-1)),onQuickLaunch);
        }

        /// <summary>
        /// Find the first visible list in a web with the requested basetype and base template
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static SPList FindFirstList(SPWeb web,SPBaseType type,SPListTemplateType template) {
            return FindFirstList(web, type, template,false);
        }

        /// <summary>
        /// Find the first visible list in a web with the requested basetype and base template and which will appear in the Quick Launch 
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <param name="template"></param>
        /// <param name="onQuickLaunch"></param>
        /// <returns></returns>
        public static SPList FindFirstList(SPWeb web,SPBaseType type,SPListTemplateType template,bool onQuickLaunch) {
            SPList list = null;
            SPListCollection lists =  web.Lists;

            if (lists != null) {
                // Restricts the enumeration to lists the current user can access.
                lists.ListsForCurrentUser = true;

                foreach (SPList l in lists) {
                    if (! l.Hidden && l.BaseType == type) {
                        if (template == unchecked((SPListTemplateType)(-1)) || l.BaseTemplate == template) {
                            // With onQuickLaunch false every visible list of the type qualifies;
                            // with true only lists shown on the Quick Launch.
                            if (!onQuickLaunch || l.OnQuickLaunch) {
                                list =l;
                                break;
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Find a field in a list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static SPField FindField (SPList list,string fieldName) {
            return FindField(list, fieldName,false);
        }

        /// <summary>
        /// Find a field in a list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="fieldName"></param>
        /// <param name="tryInternal"></param>
        /// <returns></returns>
        public static SPField FindField (SPList list,string fieldName,bool tryInternal) {
            SPField field = null;
            SPFieldCollection fields = list.Fields;

            // Accepted forms: "{guid}", a "[name]" alias, "SPBuiltInFieldId.<Member>" read by
            // reflection, or a display name.
            if (fieldName.StartsWith ("{")) {
                field = fields[new Guid (fieldName)];
            } else if (fieldName.StartsWith ("[")) {
                // predefined Fields
                Guid builtInFieldId = Guid.Empty;
                // Aliases match case-insensitively; an unknown alias throws.
                switch (fieldName.ToLower()) {
                        // ID of list item in its list
                    case "[id]":
                        builtInFieldId = SPBuiltInFieldId.ID;
                        break;
                        // Display name of list item
                    case "[title]":
                        builtInFieldId = SPBuiltInFieldId.Title;
                        break;
                        // Basically the filename of document
                    case "[name]":
                        builtInFieldId = SPBuiltInFieldId.Name;
                        break;
                        // Person who created this item
                    case "[author]":
                        builtInFieldId = SPBuiltInFieldId.Author;
                        break;
                        // Person who created this item
                    case "[createdby]":
                        builtInFieldId = SPBuiltInFieldId.Created_x0020_By;
                        break;
                        // Date item was created
                    case "[created]":
                        builtInFieldId = SPBuiltInFieldId.Created;
                        break;
                        // Person who last edited this item
                    case "[modifiedby]":
                        builtInFieldId = SPBuiltInFieldId.Modified_x0020_By;
                        break;
                        // Date item was last edited
                    case "[modified]":
                        builtInFieldId = SPBuiltInFieldId.Modified;
                        break;
                        // Full name of document (relative path + Title exception)
                    case "[fileref]":
                        // assigning by ID doesn't work for all fields, e.g. references in document libraries
                        builtInFieldId = SPBuiltInFieldId.FileRef;
                        break;
                        // Full name of document (relative path + Title exception)
                    case "[fileleafref]":
                        // assigning by ID doesn't work for all fields, e.g. references in document libraries
                        builtInFieldId = SPBuiltInFieldId.FileLeafRef;
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException(string.Format("Predefined field name {0} unknown",fieldName));
                }
                field = fields[builtInFieldId];
            } else if (fieldName.StartsWith ("SPBuiltInFieldId.")) {
                Guid builtInFieldId = Guid.Empty;
                try {
                    string fieldPropertyName = fieldName.Substring("SPBuiltInFieldId.".Length);
                    Type type = typeof(SPBuiltInFieldId);
                    FieldInfo fieldInfo = type.GetField (fieldPropertyName);                
                    builtInFieldId = (Guid) fieldInfo.GetValue (null);
                } catch (Exception) {
                }
                // An unknown SPBuiltInFieldId member leaves the id empty and returns null instead
                // of throwing.
                if (builtInFieldId != Guid.Empty) {
                    field = fields[builtInFieldId];
                }      
            } else {
                try {
                    field = fields[fieldName];
                } catch (Exception ex) {
                    // With tryInternal the name is retried as an internal name; otherwise the
                    // failure is rethrown with web and list in the message.
                    if (tryInternal) {
                        field = fields.GetFieldByInternalName (fieldName);
                    } else {
                        throw new ApplicationException(string.Format("Field {2} not found in list {1} in web {0}"
                            ,list.ParentWeb.Url
                            ,list.Title
                            ,fieldName)
                            ,ex);
                    }
                }
            }

            return field;
        }

        [Obsolete ("Do not use to get file",true) ]
        public static SPFile FindFile (string url) {
            SPWeb web = SharePointContext.GetCurrentWeb(true);

            return web.GetFile (url);
        }

        [Obsolete ("Do not use to get folder",true) ]
        public static SPFolder FindFolder (string url) {
            SPWeb web = CurrentWeb;
            return FindFolder (url, web);
        }

        public static SPFolder FindFolder (string url,SPWeb web) {
            return web.GetFolder (url);
        }

        /// <summary>Finds the current web</summary>
        /// <remarks>
        /// If run in http context tries to find the web in the current context and to use default
        /// web otherwise.
        /// </remarks>
        [Obsolete ("Use Sharepoint Context for dispose safe handling",false)]
        public static SPWeb CurrentWeb {
            [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Obsolete")]
            [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110,"Obsolete")]
            get {
                SPWeb web = null;
                HttpContext httpContext = HttpContext.Current;
                // Unlike CurrentSite, with a request present and the DefaultWeb switch on, no web
                // is looked up, which ends in the exception below.
                if (httpContext != null ) {
                    if (!useDefaultWeb.Enabled) {
                        // if HttpContext is present try to get the context web
                        try {
                            web = SPControl.GetContextWeb(httpContext);
                        } catch (Exception) {
                        }
                    }
                } else {
                    if (s_currentWeb != null) {
                        web = s_currentWeb;
                    }
                }

                // Never returns null; a missing web throws ApplicationException.
                if (web == null) {
                    throw new ApplicationException("Current web not found.");
                } else {
                    return web;
                }
            }
            set {
                HttpContext context = HttpContext.Current;
                if (context != null) {
                    // if HttpContext is present setting will not work
                    throw (new NotSupportedException("Setting Current Web in ASP.NEt Applications not supported."));
                } else {
                    // Per-thread value for code running without HttpContext; the getter never
                    // reads it inside a request.
                    s_currentWeb = value;
                }
            }
        }

        /// <summary>Gets current web using HttpContext</summary>
        /// <remarks>
        /// Don't use this method on Machines without Sharepoint, since SPControl.GetContextWeb is quite slow in that case
        /// </remarks>
        /// <param name="web"></param>
        /// <returns></returns>
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Disposed by IDispose interface")]
        [Obsolete ("Use TryCurentWebWithoutDefault",true)]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110,"Disposed by IDispose interface")]
        internal static bool TryCurrentWeb (out SPWeb web) {
            web = null;

            HttpContext httpContext = HttpContext.Current;
            if (httpContext != null) {
                if (!useDefaultWeb.Enabled) {
                    // if HttpContext is present try to get the context web
                    try {
                        web = SPControl.GetContextWeb(httpContext);
                    } catch (System.Exception) {
                    }
                }
            } else {
                if (s_currentWeb != null) {
                    web = s_currentWeb;
                }
            }

            // Only with the switch on: the site and web at the configured default URL are opened
            // and kept in the thread-static fields, so later calls on this thread reuse them.
            if (web == null && useDefaultWeb.Enabled) {            
                // if no web could be found use default determined by DefaultWeb Setting
                string defaultWeb = ConfigurationSettings.AppSettings["BrineRia.SharePointExtensions.CurrentWeb"];  
                if (defaultWeb != null) {
                    if (s_log.IsDebugEnabled) {
                        s_log.Debug (string.Format("Using Default Web With Url '{0}'.", defaultWeb));
                    }
                    s_currentSite = new SPSite (defaultWeb);
                    web = s_currentSite.OpenWeb ();
                    s_currentWeb = web;
                }
            }


            return web != null;
        }

        internal static bool TryCurrentWebWithoutDefault (out SPWeb web) {
            web = null;

            HttpContext httpContext = HttpContext.Current;
            if (httpContext != null) {
                // if HttpContext is present try to get the context web
                try {
                    // This variant ignores the DefaultWeb switch and never opens a default web.
                    web = SPControl.GetContextWeb(httpContext);
                } catch (System.Exception) {
                }
            } else {
                if (s_currentWeb != null) {
                    web = s_currentWeb;
                }
            }

            return web != null;
        }

        internal static SharePointContext CreateThreadStaticContext() {
            // The web is preferred over the site; null when neither was set on this thread.
            if (s_currentWeb != null) {
                // if not in app context (=web or site) the current object will be not disposed after using it with the SharePoint context
                return SharePointContext.CreateContext(s_currentWeb);
            } else if (s_currentSite != null) {
                return SharePointContext.CreateContext(s_currentSite);
            }

            return null;
        }
    

        /// <summary>Gets List in web using list name</summary>
        /// <param name="web">The web to retrieve the list from</param>
        /// <param name="listName">Name of the list</param>
        /// <exception cref="Exception">If List not exists, throw application exception</exception>
        public static SPList GetList(SPWeb web, string listName) {
            return GetList(web,listName,false);
        }

        [Obsolete ("This method is not SPDisposeChecker safe",true)]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Obsolete")]
        public static SPList GetLookupList(SPWeb web,SPFieldLookup lookupField) {
            SPWeb lookupweb = web;

            Guid listGuid = Guid.Empty;
            try {
                listGuid = new Guid(lookupField.LookupList);
                if (lookupField.LookupWebId != Guid.Empty) {
                    lookupweb = web.Site.OpenWeb(lookupField.LookupWebId);
                }
                return lookupweb.Lists[listGuid];
            } catch (Exception ex) {
                throw new ApplicationException(string.Format("Unable to get list {0} from web {1}.",lookupField.LookupList,lookupweb.Url),ex);
            }

        }

        public static Guid GetLookupListId(SPFieldLookup lookupField) {
            if (lookupField == null || string.IsNullOrEmpty (lookupField.LookupList)) {
                return Guid.Empty;
            }
            
            Guid listGuid = Guid.Empty;
            // A LookupList value that is not a GUID yields Guid.Empty.
            try {                
                listGuid = new Guid(lookupField.LookupList);                
            } catch (Exception) {                
            }

            return listGuid;
        }


        /// <summary>Gets List in web using list name</summary>
        /// <param name="web">The web to retrieve the list from</param>
        /// <param name="listName">Name of the list</param>
        /// <param name="includeRootfolder">Otpion to include root folder</param>
        /// <exception cref="Exception">If List not exists, throw application exception</exception>
        public static SPList GetList(SPWeb web, string listName, bool includeRootfolder) {
            SPList list = null;

            SPListCollection lists = web.Lists;
            // GetRootFolder and GetUrl(SPList) only read RootFolder directly when this flag was
            // set on the collection the list came from.
            lists.IncludeRootFolder = includeRootfolder;

            try {
                // A leading '{' means a list GUID, otherwise a title; any failure becomes
                // ApplicationException without the original exception.
                if (listName.StartsWith("{")) {
                    list = lists[new Guid(listName)];
                } else {
                    list = lists[listName];
                }
            } catch (Exception) {
                throw new ApplicationException(string.Format("List '{1}' not found in web {0}.", web.Url, listName));
            }

            return list;
        }

        /// <summary>List List with url or name</summary>
        /// <param name="web"></param>
        /// <param name="listName"></param>
        /// <returns></returns>
        public static SPList TryGetListByUrlOrName(SPWeb web, string listName) {
            return TryGetListByUrlOrName(web, listName, false);
        }

        /// <summary>
        /// Try to get a lis by name or url
        /// </summary>
        /// <param name="web"></param>
        /// <param name="nameOrUrl"></param>
        /// <param name="quiet"></param>
        /// <returns></returns>
        public static SPList TryGetListByUrlOrName(SPWeb web, string nameOrUrl, bool quiet) {
            SPList list = null;
            try {
                // first try url with DocLib webparts this is more relieable
                list = TryGetListByUrl(web, nameOrUrl, true);
                if (list == null) {
                    // try name next
                    list = TryGetListByName(web, nameOrUrl, true);
                    if (list == null) {
                        if (!quiet && s_log.IsInfoEnabled) {
                            s_log.Info(string.Format("Can not find list {1} in web {0}",
                                                     web.ServerRelativeUrl, nameOrUrl));
                        }
                    }
                }
            } catch (UnauthorizedAccessException) {
                // Missing rights are logged at debug level whatever quiet says.
                s_log.Debug(string.Format("No access to list {1} in web {0}", web.ServerRelativeUrl, nameOrUrl));
            } catch (FileNotFoundException) {
                if (!quiet && s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Can not find list {1} in web {0}",
                                                web.ServerRelativeUrl, nameOrUrl));
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Can not get list {1} in web {0} ..",
                                             web.ServerRelativeUrl, nameOrUrl), e);
                }
            }

            return list;
        }

        /// <summary>
        /// Get a list by name without throwing execeptions
        /// </summary>
        /// <param name="web"></param>
        /// <param name="listName"></param>
        /// <returns></returns>
        public static SPList TryGetListByName(SPWeb web, string listName) {
            return TryGetListByName(web, listName, false);
        }

        /// <summary>
        /// Get a list by name without throwing execeptions
        /// </summary>
        /// <param name="web"></param>
        /// <param name="listName"></param>
        /// <param name="quiet"></param>
        /// <returns></returns>
        public static SPList TryGetListByName(SPWeb web, string listName, bool quiet) {
            SPList list = null;
            SPListCollection lists = web.Lists;

            try {
                if (listName.StartsWith("{")) {
                    list = lists[new Guid(listName)];
                } else {
                    list = lists[listName];
                }
            } catch (UnauthorizedAccessException) {
                s_log.Debug(string.Format("No access to list {1} in web {0}", web.ServerRelativeUrl, listName));
            } catch (FileNotFoundException) {
                if (!quiet && s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Can not find list {1} in web {0}",
                                                web.ServerRelativeUrl, listName));
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Can not get list {1} in web {0}, retry by url compare ..",
                                             web.ServerRelativeUrl, listName), e);
                }
            }

            return list;
        }

        /// <summary>
        /// Get a list by URL relative to the web
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static SPList TryGetListByUrl(SPWeb web, string url) {
            return TryGetListByUrl(web, url, false);
        }

        /// <summary>
        /// Get a list by URL relative to the web
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <param name="quiet"></param>
        /// <returns></returns>
        public static SPList TryGetListByUrl(SPWeb web, string url, bool quiet) {
            SPList list = null;

            try {
                // url is relative to the web, e.g. "Lists/Tasks" in web "/sites/a" resolves
                // "/sites/a/Lists/Tasks".
                list = web.GetList(SPUrlUtility.CombineUrl(web.ServerRelativeUrl,url));
            } catch (UnauthorizedAccessException) {
                s_log.Debug (string.Format("No access to list {1} in web {0}", web.ServerRelativeUrl, url));
            } catch (FileNotFoundException ) {
                if (!quiet && s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Can not find list {1} in web {0}",
                                                web.ServerRelativeUrl, url));
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Can not get list {1} in web {0}, retry by url compare ..",
                                             web.ServerRelativeUrl, url), e);
                }
            }

            return list;
        }

        /// <summary>
        /// Find a list by URL relative to the web compteline going throug all lists to
        /// find a list
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <param name="quiet"></param>
        /// <returns></returns>
        internal static SPList TryFindListByUrl(SPWeb web, string url, bool quiet) {
            SPList list = null;
            string lurl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, url);
            try {
                foreach (SPList l in web.Lists) {
                    // Walks every list and compares root folder URLs case-insensitively.
                    if (l.RootFolder.ServerRelativeUrl.Equals(lurl, StringComparison.OrdinalIgnoreCase)) {
                        list = l;
                        break;
                    }
                }
            } catch (UnauthorizedAccessException) {
                s_log.Debug(string.Format("No access to list {1} in web {0}", web.ServerRelativeUrl, url));
            } catch (FileNotFoundException) {
                if (!quiet && s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Can not find list {1} in web {0}",
                                                web.ServerRelativeUrl, url));
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Can not get list {1} in web {0}", web.ServerRelativeUrl, url), e);
                }
            }

            return list;
        }

        /// <summary>Gets View in list using view name</summary>
        /// <remarks> Case sensitive match is tried.</remarks>
        /// <param name="list">The list to retrieve the view from</param>
        /// <param name="viewName">Name/Id (beginning with '{') of the view</param>
        /// <exception cref="Exception">If view not exists, throw application exception</exception>
        public static SPView GetView(SPList list, string viewName) {
            SPView view = null;
            try {
                if (viewName != null && viewName.Length != 0) {
                    if (viewName.StartsWith("{")) {
                        view = list.Views[new Guid(viewName)];
                    } else if (viewName == ".") {
                        view = list.DefaultView;                    
                    } else {
                        view = list.Views[viewName];
                    }
                }
            } catch (Exception) {
                throw new ApplicationException(string.Format("View '{2}' not found in list '{1}' of web {0}.", list.ParentWeb.Url, list.Title, viewName));
            }

            return view;
        }
        
        /// <summary>
        /// Get visible view from list based on the basic_view_id
        /// </summary>
        /// <param name="list"></param>
        /// <param name="viewBaseId"></param>
        /// <returns></returns>
        public static SPView GetViewByBaseId(SPList list, string viewBaseId) {
            return GetViewByBaseId(list,viewBaseId, true);
        }

        /// <summary>
        /// Get visible view from list based on the basic_view_id
        /// </summary>
        /// <param name="list"></param>
        /// <param name="viewBaseId"></param>
        /// <param name="ignoreHidden"></param>
        /// <returns></returns>
        public static SPView GetViewByBaseId(SPList list, string viewBaseId, bool ignoreHidden) {
            SPView view = null;
            try {
                foreach (SPView v in list.Views) {
                    // With ignoreHidden true hidden views are considered too; false skips them.
                    // The short overload passes true. BaseViewID is compared case-insensitively.
                    if (ignoreHidden || !v.Hidden) {
                        if (string.Equals(v.BaseViewID, viewBaseId, StringComparison.OrdinalIgnoreCase)) {
                            view = v;
                            break;
                        }
                    }
                }
            } catch (Exception) {
                throw new ApplicationException(string.Format("View with Base ID '{2}' not found in list '{1}' of web {0}.", list.ParentWeb.Url, list.Title, viewBaseId));
            }

            return view;
        }
        #endregion

        #region GetWeb
        /// <summary>
        /// Gets a web
        /// </summary>
        /// <param name="webPath">relative path to webPath to site</param>
        /// <returns></returns>
        [Obsolete ("Not safe for disposing",true)]
        public static SPWeb GetWeb (string webPath) {
            return GetWeb(CurrentWeb,webPath);
        }

        /// <summary>
        /// Gets a web from a site
        /// </summary>
        /// <param name="site">Site</param>
        /// <param name="webPath">relative path to webPath to site</param>
        /// <returns></returns>
        [Obsolete ("Not safe for disposing",false)]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140,"Returns Rootweb")]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Disposed by IDispose interface")]
        public static SPWeb GetWeb (SPSite site, string webPath) {
            SPWeb web = null;

            // null, "", "/" and "." mean the root web; "!" and ".." are rejected here; "*" uses
            // the current web.
            if (webPath == null || webPath.Equals("/") || webPath.Equals(".") || webPath.Length == 0) {
                web = site.RootWeb;
            } else if (webPath.Equals("!") || webPath.Equals("..")) {
                throw new ArgumentException(string.Format("Webname {0} is not valid",webPath));
            } else if (webPath.Equals("*")) {
                web = CurrentWeb;
            } else {
                // Only this branch opens a new SPWeb.
                web = site.OpenWeb (webPath);
            }

            return web;
        }

        /// <summary>
        /// Gets a web from a web
        /// </summary>
        /// <param name="baseWeb">Base webPath</param>
        /// <param name="webPath">relative path to webPath from base</param>
        /// <returns></returns>
        [Obsolete ("Not safe for disposing",false)]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Obsolete, Shouzld be disposed by caller ciat DisposeWeb")]
        public static SPWeb GetWeb (SPWeb baseWeb, string webPath) {
            bool openedWeb;

            return GetWeb(baseWeb,webPath,out openedWeb);
        }

        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140,"returns bool if web should be disposed")]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120,"Disposed by IDispose interface")]
        [SPDisposeCheck.SPDisposeCheckIgnore (SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_170,"returns bool if web should be disposed")]
        internal static SPWeb GetWeb (SPWeb baseWeb, string webPath, out bool openedWeb) {
            // openedWeb tells the caller whether the returned web was opened here and must be
            // disposed by it; it is true only for "!" and explicit paths.
            openedWeb = false;
            SPWeb web = null;

            if (webPath == null) {
                web = baseWeb;
            } else if (webPath.Equals(".")) {
                web = baseWeb;
            } else if (webPath.Equals("!")) {
                // own root web
                string rooturl = baseWeb.ServerRelativeUrl;
                openedWeb = true;
                web = baseWeb.Site.OpenWeb (rooturl);
            } else if (webPath.Equals("*")) {
                web = CurrentWeb;
            } else if (webPath.Equals("..")) {
                // The parent web is returned as SharePoint provides it and is not counted as
                // opened.
                web = baseWeb.ParentWeb;
            } else if (webPath.Length == 0 || webPath.Equals ("/")) {
                // "" and "/" give the site's root web without opening one.
                if (baseWeb.IsRootWeb) {
                    web = baseWeb;
                } else {
                    web = baseWeb.Site.RootWeb;
                }
            } else {
                web = baseWeb.Site.OpenWeb (webPath);
                openedWeb = true;
            }

            return web;
        }

        /// <summary>
        /// Check if current thread is running as anonymous user
        /// </summary>
        public static bool IsAnonymousUser {
            get {
                HttpContext http = HttpContext.Current;
                // Outside a request the thread does not count as anonymous.
                if (http == null) {
                    return false;
                } else {
                    return !http.User.Identity.IsAuthenticated;
                }
            }
        }

        /// <summary>Gets the current user.</summary>
        /// <returns>The user defined in the HttpContext.Request.User, using the current web of the site (HttpContext.Current.Site).</returns>
        public static SPUser CurrentUser {
            get {
                if (HttpContext.Current == null) {
                    return null;
                }

                HttpContext http = HttpContext.Current;
                // Null outside a request and for anonymous users; otherwise the user of the
                // current web.
                if (!http.User.Identity.IsAuthenticated) {
                    return null;
                }

                SPWeb web = SharePointContext.GetCurrentWeb(true);
                if (web != null) {
                    return web.CurrentUser;
                } else {
                    return null;
                }
            }
        }
        #endregion
        #region Get others
        /// <summary>Gets the rootfolder of a list</summary>
        /// <remarks>Uses the property Lists.IncludeRootFolder for that and generates one otherwise</remarks>
        /// <param name="list">Source List</param>
        /// <returns>Rootfolder of the list</returns>
        public static SPFolder GetRootFolder(SPList list) {
            SPFolder folder = null;

            // RootFolder is only read directly when the list's collection was loaded with
            // IncludeRootFolder; otherwise, or on error, the folder is derived from the default
            // view URL.
            if (list.Lists.IncludeRootFolder) {
                try {
                    folder = list.RootFolder;
                } catch (System.Exception) {
                }
            }

            if (folder == null) {
                // workaround if rootfolder is not accessible			
                SPWeb web = list.ParentWeb;

                string folderURL = list.DefaultViewUrl;
                if (list.BaseType == SPBaseType.DocumentLibrary) {
                    // take url format /documentlib/forms/viewname.aspx and return /documentlib
                    Match m = DocLibViewUrlRegex.Match(folderURL);

                    if (m.Success) {
                        // Length of the web's server-relative URL plus its trailing slash, or 1
                        // for the root web "/". With web "/sites/a" and default view
                        // "/sites/a/Docs/Forms/AllItems.aspx", the folder "/sites/a/Docs" is cut
                        // at 9 to the web-relative "Docs".
                        int rootLength = web.ServerRelativeUrl.Equals("/")?1:web.ServerRelativeUrl.Length+1;

                        folderURL = m.Groups["folder"].ToString().Substring(rootLength);
                        folder = web.GetFolder (folderURL);
                    } else {
                        // If the view URL does not match ".../Forms/<view>.aspx", the list title
                        // is taken as the folder name.
                        folder = web.GetFolder (list.Title);
                    }

                } else {
                    // For lists that are not document libraries, the folder is taken to be
                    // "Lists/<title>" below the web.
                    folder = web.GetFolder("Lists/" + list.Title);
                }
            }

            return folder;
        }

        /// <summary>
        /// Get the folder for an item.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static SPFolder GetParentFolder(SPListItem item) {
            return item.Folder;
        }

        /// <summary>Getting ParentList from SPItem</summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static SPList GetListForItem(SPListItem item) {
            return item.ParentList;
        }

        /// <summary>
        /// Get list for file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static SPList GetListForFile(SPFile file) {
            if (!file.InDocumentLibrary)
                return null;

            return file.DocumentLibrary;
        }

        /// <summary>
        /// Get list for a folder
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static SPList GetListForFolder(SPFolder folder) {
            // Folders outside any list have an empty ParentListId and give null.
            if (folder.ParentListId == Guid.Empty) {
                return null;
            }

            return folder.ParentWeb.Lists[folder.ParentListId];
        }   

        /// <summary>Getting ParentWeb from SPItem</summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static SPWeb GetWebForItem(SPListItem item) {
            return item.ParentList.ParentWeb;
        }

        /// <summary>Gets user of HttpContext for a specified web </summary>
        /// <param name="web">Web to get user from</param>
        public static SPUser CurrentUserForWeb(SPWeb web) {
            string userName = NormalizeUserName (HttpContext.Current.User.Identity.Name);

           return FindUser(userName,web);
       }

        /// <summary>
        /// Normalize username to format
        /// DOMAIN\username
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string NormalizeUserName(string name) {
            if (name.IndexOf(DomainSeparator[0]) > 0) {
                string[] ids = name.Split(DomainSeparator,2);
                return ids[0].ToUpper() + "\\" + ids[1].ToLower();
            } else {
                return name.ToLower();
            }
        }
        #endregion

        #region Find Member/User/Group/Role

        /// <summary> Find a member of a web, based on current web of http session</summary>
        /// <param name="login">Member login</param>
        /// <returns>Member represented by login. 
        /// If none such member is presented in the current web null is returned.</returns>
        [Obsolete ("Use method with web",false)]
        public static SPMember FindMember(string login) {
            return FindMember(login,CurrentWeb);
        }

        /// <summary> Find a member of a web</summary>
        /// <param name="login">Member login</param>
        /// <param name="web">Web in which the user resides</param>
        /// <returns>Member represented by login. 
        /// If none such member is presented in the current web null is returned.</returns>
        public static SPMember FindMember(string login, SPWeb web) {
            SPMember member = null;

            if (login == null || login.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("Member name empty, returning no member."));
                }
                return member;
            }

            // Lookup order is user, web group, role, then site group; the first hit wins. The
            // inner lookups are quiet, so a single warning is logged when nothing matches.
            member = FindUser(login,web);
            if (member == null) {
                member = FindGroup(login,web,true);
            }
            if (member == null) {
                member = FindRole(login,web,true);
            }
            if (member == null) {
                member = FindSiteGroup(login,web,true);
            }
            if (member == null && s_log.IsWarnEnabled) {
                s_log.Warn(string.Format("Member {0} not in web {1}.",login,web.Url));
            }

            return member;
        }

        /// <summary> Find a user of current web</summary>
        /// <param name="login">User login</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        [Obsolete ("Use method with web",false)]
        public static SPUser FindUser(string login) {
            return FindUser(login,CurrentWeb);
        }

        /// <summary> Find a user of a web</summary>
        /// <param name="login">User login</param>
        /// <param name="web">Web in which the user resides</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        public static SPUser FindUser(string login, SPWeb web) {
            return FindUser (login, web, false);
        }

        /// <summary> Find a user of a web</summary>
        /// <param name="login">User login</param>
        /// <param name="web">Web in which the user resides</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        private static SPUser FindUser(string login, SPWeb web, bool quiet) {
            if (login == null || login.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("User name empty, returning no user."));
                }
                return null;
            }

            SPUserCollection users = web.AllUsers;
            SPUser user = null;

            try {
                // The indexer throws for unknown logins; that becomes null, with a warning unless
                // quiet.
                user = users[login];
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn (string.Format("user {0} not in web {1}.",login,web.Url),e);
                }
            }

            return user;
        }

        /// <summary> Find a group of current web</summary>
        /// <param name="groupName">User login</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        public static SPGroup FindGroup(string groupName) {
            return FindGroup(groupName,CurrentWeb,false);
        }

        /// <summary> Find a group of current web</summary>
        /// <param name="groupName">User login</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        public static SPGroup FindGroup(string groupName, SPWeb web) {
            return FindGroup(groupName,web,false);
        }

        /// <summary> Find a user of a web</summary>
        /// <param name="groupName">User login</param>
        /// <param name="web">Web in which the user resides</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        private static SPGroup FindGroup(string groupName, SPWeb web, bool quiet) {
            if (groupName == null || groupName.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("Group name empty, returning no group."));
                }
                return null;
            }

           SPGroupCollection groups = web.Groups;
            SPGroup group = null;

            try {
                // "#owners", "#members" and "#visitors" select the web's associated groups instead
                // of a group by name.
                if (groupName.StartsWith("#")) {
                    group = FindAssociatedGroup(groupName.Substring(1),web);
                } else {
                    group = groups[groupName];
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("group '{0}' not in web '{1}'.",groupName,web.Url),e);
                }
            }

            return group;
        }

        /// <summary> Find a sitegroup of current web</summary>
        /// <param name="groupName">User login</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        public static SPGroup FindSiteGroup(string groupName) {
            return FindSiteGroup(groupName,CurrentWeb,false);
        }

        /// <summary> Find a group of current web</summary>
        /// <param name="groupName">User login</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        public static SPGroup FindSiteGroup(string groupName, SPWeb web) {
            return FindSiteGroup(groupName,web,false);
        }

        /// <summary> Find a user of a web</summary>
        /// <param name="groupName">User login</param>
        /// <param name="web">Web in which the user resides</param>
        /// <returns>User represented by login. 
        /// If none such user is presented in the current web null is returned.</returns>
        private static SPGroup FindSiteGroup(string groupName, SPWeb web, bool quiet) {
            if (groupName == null || groupName.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("Group name empty, returning no group."));
                }
                return null;
            }

            SPGroupCollection groups = web.SiteGroups;
            SPGroup group = null;

            try {
                if (groupName.StartsWith("#")) {
                    group = FindAssociatedGroup(groupName.Substring(1),web);
                } else {
                    group = groups[groupName];
                }
            } catch (Exception e) {
                if (!quiet && s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("sitegroup '{0}' not in web '{1}'.",groupName,web.Url),e);
                }
            }

            return group;
        }

        public static SPGroup FindAssociatedGroup (string groupName, SPWeb web) {
            if (groupName == null || groupName.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("Group name empty, returning no group."));
                }
                return null;
            }

            SPGroupCollection groups = web.Groups;
            SPGroup group = null;

            try {
                switch (groupName.ToLower()) {
                    case "owners": group = web.AssociatedOwnerGroup; break;
                    case "members": group = web.AssociatedMemberGroup; break;
                    case "visitors": group = web.AssociatedVisitorGroup; break;
                    // Unknown names throw here and are caught below, so the caller only gets null
                    // and a warning.
                    default: throw new ApplicationException(string.Format("{0} is not a predefined groupname.", groupName));
                }
            } catch(Exception e) {
                if (s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Associated group '{0}' not in web '{1}'.",groupName,web.Url),e);
                }
            }
            return group;
        }

        /// <summary> Find a role of current web</summary>
        /// <param name="roleName">Role name</param>
        /// <returns>Role represented by name. 
        /// If none such role is presented in the current web null is returned.</returns>
        [Obsolete ("Use method with web",false)]
        public static SPRole FindRole(string roleName) {
            return FindRole(roleName,CurrentWeb,false);
        }

        /// <summary> Find a role of a web</summary>
        /// <param name="roleName">Role name</param>
        /// <param name="web">Web in which the role resides</param>
        /// <returns>Role represented by name. 
        /// If none such role is presented in the current web null is returned.</returns>
        public static SPRole FindRole(string roleName, SPWeb web) {
            return FindRole(roleName,web,false);
        }

        /// <summary> Find a role of a web</summary>
        /// <param name="roleName">Role name</param>
        /// <param name="web">Web in which the role resides</param>
        /// <returns>Role represented by name. 
        /// If none such role is presented in the current web null is returned.</returns>
        private static SPRole FindRole(string roleName, SPWeb web, bool quiet) {
            if (roleName == null || roleName.Length == 0) {
                if (s_log.IsDebugEnabled) {
                    s_log.Debug(string.Format("Group name empty, returning no group."));
                }
                return null;
            }

            SPRoleCollection roles = web.Roles;
            SPRole role = null;

            try {
                // First by role name, then by SPRoleType member name; Enum.Parse here is
                // case-sensitive.
                role = roles[roleName];
            } catch (Exception) {
            }
            if (role == null) {
                SPRoleType roleType = SPRoleType.None;
                try {
                    roleType = (SPRoleType) Enum.Parse(typeof(SPRoleType),roleName);
                    role = roles.GetSpecialRole (roleType);
                } catch (Exception) {
                }
            }
            if (role == null) {
                if (!quiet && s_log.IsWarnEnabled) {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format("Role '{0}' not in web '{1}'.",roleName,web.Url));
                }
            }

            return role;
        }

        /// <summary>Find a User of the current web by email</summary>
        /// <param name="email">The email.</param>
        /// <returns>SPUser or null</returns>
        [Obsolete ("Use method with web",false)]
        public static SPUser FindUserByEMail(string email) {
            return FindUserByEMail(email,CurrentWeb);
        }

        /// <summary>Find a User of the current web by email</summary>
        /// <param name="email">The email.</param>
        /// <param name="web">Web.</param>
        /// <returns>SPUser or null</returns>
        public static SPUser FindUserByEMail(string email, SPWeb web) {
            SPUser user = null;

            SPUserCollection users = web.AllUsers;
            user = users.GetByEmail(email);

            return user;
        }

        /// <summary>Find a User of the current web by name</summary>
        /// <param name="name">The name.</param>
        /// <returns>SPUser or null</returns>
        [Obsolete ("Use method with web",false)]
        public static SPUser FindUserByName(string name) {
            return FindUserByName(name,CurrentWeb);
        }

        /// <summary>Find a User of the current web by name</summary>
        /// <param name="name">The name.</param>
        /// <param name="web">Web.</param>
        /// <returns>SPUser or null</returns>
        public static SPUser FindUserByName(string name, SPWeb web) {
            SPUser user = null;

            SPUserCollection users = web.AllUsers;

            foreach (SPUser u in users) {
                // Linear scan over all users with a case-sensitive match on the display name; the
                // first match wins.
                if (u.Name.Equals(name)) {
                    user = u;
                    break;
                }
            }

            return user;
        }


        #endregion

        #region Userinfo

        /// <summary> Build SPUserInfo of a login</summary>
        /// <param name="name">The login name.</param>
        /// <returns> SPUserInfo of login.</returns>
        [Obsolete("Use method with web",false)]
        public static SPUserInfo BuildUserInfo(String name) {
            return BuildUserInfo(name,CurrentWeb);
        }

        /// <summary> Build SPUserInfo of a login</summary>
        /// <param name="name">The login name.</param>
        /// <returns> SPUserInfo of login.</returns>
        public static SPUserInfo BuildUserInfo(String name, SPSite site) {
            return BuildUserInfo(name, site.RootWeb);   // workaround sp1: GetNTFullNameandEmailfromLogin is protected
        }

        /// <summary>Build SPUserInfo of a login</summary>
        /// <param name="name">The login name.</param>
        /// <param name="web">The web applying the login to.</param>
        /// <returns> SPUserInfo of login.</returns>
        public static SPUserInfo BuildUserInfo(String name, SPWeb web) {
            SPUserInfo userInfo;
            userInfo = new SPUserInfo();

            string normName = null;
            normName = name;

            try {
                string displayName = null;
                string email = null;
                SPUtility.GetNTFullNameandEmailfromLogin(web, normName, out displayName, out email);
                // LoginName, Name and Email are only set when the lookup succeeds, so a failure
                // returns an SPUserInfo without them.
                userInfo.LoginName = normName;
                userInfo.Name = displayName;
                userInfo.Email = email;
            } catch (Exception ex) {
                s_log.Error(string.Format("Could not get user info ({0}).", ex.Message),ex);
            }

            return userInfo;
        }
        #endregion
        #region Resolve
        /// <summary> Get concrete users from possibly group containing entities</summary>
        /// <param name="members">string: containing user names/entities</param>
        /// <returns>IList: list of concrete users presented in <code>members</code></returns>
        [Obsolete ("Use ResolveMembers with web")]
        public static System.Collections.IList ResolveMembers(string members) {
            return ResolveMembers(members,CurrentWeb);
        }

        /// <summary> Get concrete users from possibly group containing entities</summary>
        /// <param name="members">string: containing user names/entities</param>
        /// <param name="web">The web referring to.</param>
        /// <returns>IList: list of concrete users presented in <code>members</code></returns>
        public static System.Collections.IList ResolveMembers(string members, SPWeb web) {
            ArrayList result = new ArrayList();
            if (members != null) {
                // Both ';' and ',' separate members. A user named in several entries or groups is
                // added once per occurrence.
                string[] memberNames = members.Split(ListSeparator);

                IList list;
                foreach (string member in memberNames) {
                    list = ResolveMember(member,web);

                    if (list != null) {
                        result.AddRange(list);
                    }
                }
            }
            return result;
        }

        /// <summary>Resolves current member. </summary>
        /// <param name="memberName">The login name (user name/group/sitegourp/website role) representation.</param>
        /// <returns>An IList either containing SPUser (in case of SPUser), SPGroup, SPRole </returns>
        [Obsolete ("Use method with web",false)]
        public static IList ResolveMember(string memberName) {
            return ResolveMember(memberName,CurrentWeb);
        }

        /// <summary>Resolves current member. </summary>
        /// <param name="memberName">The login name (user name/group/sitegourp/website role) representation.</param>
        /// <returns>An IList either containing SPUser (in case of SPUser), SPGroup, SPRole </returns>
        public static IList ResolveMember(string memberName, SPWeb web) {
            IList users = new ArrayList();
            if (memberName != null) {
                SPMember member = FindMember(memberName,web);

                if (member is SPUser) {
                    users.Add(member);
                } else if (member is SPGroup) {
                    // resolve group users
                    SPGroup group = (SPGroup) member;
                    // Members of a group whose membership the current user may not view are
                    // skipped with a warning.
                    if (group.CanCurrentUserViewMembership) {
                        foreach (SPUser u in group.Users) {
                            users.Add(u);
                        }
                    } else if (s_log.IsWarnEnabled) {
                            s_log.Warn (string.Format("Current User can not view membership of the group  {0}",memberName));
                    }
                } else if (member is SPRole) {
                    // resolve role users
                    SPRole role = (SPRole) member;
                    foreach (SPUser u in role.Users) {
                        users.Add(u);
                    }
                }
            }

            return users;
        }
        #endregion


        #region User Get
        /// <summary>
        /// Get the User object in this context by the user id
        ///</summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Obsolete ("Use method with web",false)]
        public static SPUser GetUser(int id) {
            return GetUser(id,CurrentWeb);
        }

        /// <summary>
        /// user in this context by the user id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        public static SPUser GetUser(int id,SPWeb web) {
            SPUser info = null;
            try {
                // Unknown ids give null instead of throwing.
                info = web.AllUsers.GetByID(id);
            } catch (Exception) {
            }
            return info;
        }

        public static SPUserInfo GetUserInfo(string name, SPWeb web) {
            SPUserInfo info;
            info = new SPUserInfo();
            info.LoginName = name;
            try {
                SPUtility.GetNTFullNameandEmailfromLogin(new SPGlobalAdmin(), name, out info.Name, out info.Email);
            } catch (Exception ex) {
                // if not a login or permission missing treat as display name
                info.Name = name;
                info.Email = name;
                if (s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Exception {0} in Getting Login {1}", ex.Message, name), ex);
                }
            }

            return info;
        }

        #endregion
        #region Content Type

        /// <summary>
        /// Get a content type from either the id or name
        /// </summary>
        /// <param name="web"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SPContentTypeId GetContentTypeId(SPWeb web,string name) {
            SPContentTypeId id = SPContentTypeId.Empty;
            // Values starting with "0x" are parsed as content type ids; such an id is not checked
            // against the web, only names are looked up.
            if (name.StartsWith("0x")) {
                try { 
                    id = new SPContentTypeId(name);
                } catch (Exception ex) {
                    if (s_log.IsWarnEnabled) {
                        s_log.Warn(string.Format("Could not find content type id with ID {0}.", name), ex);
                    }
                }
            } else {
                try { 
                    SPContentType type = web.ContentTypes[name];
                    if (type != null) {
                        id = type.Id;
                    }
                } catch (Exception ex) {
                    if (s_log.IsWarnEnabled) {
                        s_log.Warn(string.Format("Could not find content type id with name {0} in web {1}.", name,web.Url), ex);
                    }
                }

            }
            // SPContentTypeId.Empty signals that nothing was found.
            return id;
        }

        /// <summary>
        /// Get a content type from either the id or name
        /// </summary>
        /// <param name="web"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SPContentType GetContentType(SPWeb web,string name) {
            SPContentType type = null;
            // Both invalid ids and unknown names return null.
            if (name.StartsWith("0x")) {
                SPContentTypeId id = SPContentTypeId.Empty;
                try { 
                    id = new SPContentTypeId(name);
                    type = web.ContentTypes[id];
                } catch (Exception ex) {
                    if (s_log.IsWarnEnabled) {
                        s_log.Warn(string.Format("Could not find content type with ID {0}.", name), ex);
                    }
                }
            } else {
                try { 
                    type = web.ContentTypes[name];
                } catch (Exception ex) {
                    if (s_log.IsWarnEnabled) {
                        s_log.Warn(string.Format("Could not find content type with name {0} in web {1}.", name,web.Url), ex);
                    }
                }

            }
            return type;
        }

        #endregion
        #region Formatter
        /// <summary>
        /// Format a Url value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [Obsolete ("Use ItemUtility")]
        public static string FormatUrl(object value) {
            return FormatUrl(value,"");
        }

        /// <summary>
        /// Format a Url value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        [Obsolete ("Use ItemUtility")]
        public static string FormatUrl(object value, string format) {
            string val = string.Empty;
            if (value != null) {
                // "T", "Text" and "text" return the description, "L" and "Link" the URL, anything
                // else the stored value.
                switch (format) {                    
                    case "T" :
                    case "Text" :
                    case "text" :
                        val = ConvertUrlText (value.ToString());
                        break;
                    case "L" :
                    case "Link" :
                        val = ConvertUrlLink (value.ToString());
                        break;
                    default :
                        val = value.ToString();
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Format a Lookup value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [Obsolete ("Use ItemUtility")]
        public static string FormatLookup(object value) {
            return FormatLookup(value,"");
        }

        /// <summary>
        /// Format a Lookup value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        [Obsolete ("Use ItemUtility")]
        public static string FormatLookup(object value, string format) {
            string val = string.Empty;
            if (value != null) {
                int id;
                switch (format) {
                    case "I" :
                    case "ID" :
                    case "id" :
                        id = ConvertLookupId(value.ToString());
                        // Ids of 0, including values without the "id;#" form, yield an empty
                        // string.
                        if (id > 0) {
                            val = id.ToString();
                        }
                        break;
                    case "V" :
                    case "Value" :
                    case "value" :
                    case "T" :
                    case "Text" :
                    case "text" :
                    case "IV":
                        // All value formats, including "IV", return the text after ";#", or null
                        // when the value has no id prefix.
                        val = ConvertLookupValue (value.ToString());
                        break;
                    default :
                        val = value.ToString();
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Format a SharePoint User
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static string FormatUser(SPUser user) {
            return FormatUser (user,"Login");
        }

        /// <summary>
        /// Format a SharePoint User
        /// </summary>
        /// <param name="user"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string FormatUser(SPUser user,SPField field) {
            if (user == null) {
                return string.Empty;
            }

            string val =  user.LoginName;
            if (field != null && field is SPFieldUser) {
                // For user fields the value is "id;#" plus the property named by LookupField; a
                // null LookupField leaves just "7;#". Other fields, and a null field, get the bare
                // login name.
                val = user.ID.ToString() + ValueSeparator;
                string lookupField = ((SPFieldUser)field).LookupField;
                if (lookupField != null) {
                    switch (lookupField.ToLower()) {
                        case "email" :
                            val += user.Email;
                            break;
                        case "name" :
                            val += user.Name;
                            break;
                        case "login" :
                            val += user.LoginName;
                            break;
                        default :
                            val += user.Name;
                            break;
                    }
                }
            }
            return val;
        }
  
        /// <summary>
        /// Format a SharePoint User
        /// </summary>
        /// <param name="user"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string FormatUser(SPUser user,string format) {
            return FormatUser(user,format,true);
        }

        /// <summary>
        /// Format a SharePoint User
        /// </summary>
        /// <param name="user"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string FormatUser(SPUser user,string format, bool addId) {
            string val = string.Empty;
            if (user != null ) {
                if (format != null) {
                    switch (format.ToLower()) {
                        case  "id" :
                            val = user.ID.ToString();
                            break;
                        case "email" :
                            val = user.Email;
                            break;
                        // The "only" variants switch the id prefix off whatever addId was passed.
                        case "emailonly" :
                            val = user.Email;
                            addId = false;
                            break;
                        case "name" :
                        case "title" :
                            val = user.Name;
                            break;
                        case "nameonly" :
                            val = user.Name;
                            addId = false;
                            break;
                        case "l" :
                        case "login" :
                            val = user.LoginName;
                            break;
                        case "loginonly" :
                            val = user.LoginName;
                            addId = false;
                            break;
                    }
                }
                // With addId the result is "id;#part", e.g. "7;#Alice"; without it only the part.
                // An unknown or null format leaves the part empty, giving "7;#".
                string format2 = addId? "{0}{1}{2}" : "{2}";
                val = string.Format(format2,user.ID,ValueSeparator,val);
            }
            return val;
        }

        /// <summary>
        /// Format a SharePoint Group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string FormatGroup(SPGroup group,string format) {
            return FormatGroup(group,format,true);
        }

        /// <summary>
        /// Format a SharePoint Group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="format"></param>
        /// <param name="addId"></param>
        /// <returns></returns>
        public static string FormatGroup(SPGroup group,string format,bool addId) {
            string val = string.Empty;
            if (group != null ) {
                if (format != null) {
                    switch (format.ToLower()) {
                        case  "id" :
                            val = group.ID.ToString();
                            break;
                        case "name" :
                        case "title" :
                            val = group.Name;
                            break;
                        case "nameonly" :
                            val = group.Name;
                            addId = false;
                            break;
                        case "l" :
                        case "login" :
                            val = group.LoginName;
                            break;
                        case "loginonly" :
                            val = group.LoginName;
                            addId = false;
                            break;
                    }
                }
                // Same layout as FormatUser: "3;#Owners", or only the part for the "only" formats
                // or when addId is false.
                string format2 = addId? "{0}{1}{2}" : "{2}";
                val = string.Format(format2,group.ID,ValueSeparator,val);
            }
            return val;
        }

        /// <summary>
        /// Format a textstring as HTML
        /// </summary>
        /// <param name="szStr"></param>
        /// <returns></returns>
        public static string FormatTextAsHtml(string szStr) {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < szStr.Length; i++) {
                char curChar = szStr[i];
                // Control characters are dropped, except a line feed, which becomes <br/>;
                // carriage returns and tabs therefore disappear.
                if (curChar < 32) {
                    if (curChar == '\n') {
                        sb.Append("<br/>");
                    }
                    continue;
                }
        
                switch (curChar) {
                    case ' ':
                        // The first space of a run stays a normal space and each following one
                        // becomes &nbsp;, so "a   b" becomes "a &nbsp;&nbsp;b" and keeps its width
                        // when rendered.
                        if (i > 0  &&  szStr[i-1] == ' ') {
                            sb.Append("&nbsp;");
                        } else {
                            sb.Append(' ');
                        }
                        break;
                    case '\"':
                        sb.Append("&quot;");
                        break;
                    case '&':
                        sb.Append("&amp;");
                        break;
                    case '\'':
                        sb.Append("&#39;");
                        break;
                    case '<':
                        sb.Append("&lt;");
                        break;
                    case '>':
                        sb.Append("&gt;");
                        break;
                    // A non-breaking space character is written as the &nbsp; entity.
                    case (char) 160:
                        sb.Append("&nbsp;");
                        break;
                    default:
                        sb.Append(szStr[i]);
                        break;
                }
            }
         
            return sb.ToString();
        }

        /// <summary> Format Permissions as a string</summary>
        /// <param name="rights">SPRights as integer</param>
        /// <returns></returns>
        [Obsolete ("Use PermissionUtility.FormatPermissions")]
        public static string FormatPermissions(SPRights rights) {
            string val = string.Empty;
            
            // Empty and full masks get fixed names; other values list their flag names as
            // Enum.Format with "g" writes them.
            if (rights == SPRights.EmptyMask) {
                val = "empty";
            } else if (rights == SPRights.FullMask) {
                val = "all";
            } else {
                val = System.Enum.Format (typeof(SPRights),rights,"g");
            }

            return val;
        }


        #endregion
        #region XmlUtil
        //----------------------------------------------------------
        // XmlUtil functions
        //----------------------------------------------------------

        /// <summary>Creates an Xml Document and addes it to a folder.</summary>
        /// <param name="folder">The folder to add new created file</param>
        /// <param name="id">String used as path and id.</param>
        /// <param name="xml">The string - content of the file.</param>
        /// <returns>SPFile object of the added file</returns>
        [Obsolete ("Please use XmlUtility to create xml byte stream")]
        public static SPFile CreateXmlDocument(SPFolder folder, string id, string xml) {
            SPFile file = null;

            int len = xml.Length;
            UTF8Encoding encoding = new UTF8Encoding();
            // The buffer is sized in UTF-8 bytes while len counts characters, as GetBytes expects.
            // The encoding writes no byte order mark, and a file of the same name is overwritten.
            byte[] bytes = new byte[encoding.GetByteCount(xml)];

            encoding.GetBytes(xml, 0, len, bytes, 0); // write the page content
            file = folder.Files.Add(id, bytes, true);

            return file;
        }
        #endregion

        public static string LookupInternalValue(int id, object value) {
            string val = string.Empty;
           
            // (5, "Foo") gives "5;#Foo"; a null value gives "5;#".
            val = string.Format(ValueFormat, id, value != null ? value : string.Empty);

            return val;
        }

        public static string LookupValue(object value, string format) {
            string val = string.Empty;
            string v = value.ToString();
            // UserRegex needs digits, ";#" and at least one more character: "5;#Foo" yields "Foo";
            // anything else, including "5;#", is returned unchanged.
            Match m = UserRegex.Match(v);         
            if (m.Success) {
                v = m.Groups["val"].ToString();
            }
            return v;
        }
        #region Permission

        /// <summary> Parse permission string into SPRights</summary>
        /// <param name="rightNames">The string</param>
        /// <returns>The SPRights value</returns>
        [Obsolete]
        public static SPRights ParsePermission(string rightNames) {
            return ParsePermission(rightNames,SPRights.EmptyMask);
        }

        /// <summary> Parse permission string into SPRights</summary>
        /// <param name="rightNames">The string</param>
        /// <returns>The SPRights value</returns>
        [Obsolete]
        public static SPRights ParsePermission(string rightNames, SPRights defaultRights) {
            SPRights rights = defaultRights;
            if (rightNames != null) {
                // Both ';' and ',' separate names.
                string[] pnames = rightNames.Split(ListSeparator);

                SPRights p;
                foreach (string name in pnames) {
                    // Names match case-insensitively and are ORed onto the default; an unknown
                    // name, or an empty entry such as one left by a trailing separator, throws
                    // from Enum.Parse.
                    p = (SPRights) System.Enum.Parse (typeof (SPRights),name,true);
                    rights |= p;
                }
            }
            return rights;
        }
        #endregion
        #region Url

        /// <summary>
        /// Get the current Request URL
        /// </summary>
        /// <returns></returns>
        public static string GetRequestUrl() {
            // Scheme and host come from the alternate-access context URI, the path from the
            // original server-relative request URL.
            return SPUrlUtility.CombineUrl(SPAlternateUrl.ContextUri.GetLeftPart(UriPartial.Authority),SPUtility.OriginalServerRelativeRequestUrl);
        }

        private static Uri GetAbsoluteUrl(SPWeb web, string siterelativeUrl) {
            if (siterelativeUrl.StartsWith("/")) {
                return new Uri(GetUrl(web),siterelativeUrl);
            } else {
                string webUrl = web.Url;
                if (!webUrl.EndsWith("/")) {
                    webUrl +="/";
                }
                return new Uri (webUrl + siterelativeUrl);
            }
        }

        public static string GetFullUrl(SPWeb web,string siterelativeUrl) {
            string webUrl = web.Url;
            // Always web URL, one '/' and the value as given.
            if (!webUrl.EndsWith("/")) {
                webUrl +="/";
            }
            return webUrl + siterelativeUrl;
        }

        /// <summary>Gets the URL of the site.</summary>
        /// <param name="site">The site whose URL is to be retrieved.</param>
        /// <returns>URL of the given site.</returns>
        public static Uri GetUrl(SPSite site) {
            return new Uri(site.Url);
        }

        /// <summary>Gets the URL of the web along with its VDir.</summary>
        /// <param name="web">web whose URL is to be retrieved.</param>
        /// <returns>URL of the given web.</returns>
        public static Uri GetUrl(SPWeb web) {
            return new Uri(web.Url);
        }

        /// <summary>Gets the home page URL of the web application.</summary>
        /// <param name="webapp">The web application whose URL is requested.</param>
        /// <returns>URL with which the given web application can be accessed.</returns>
        public static Uri GetUrl(SPWebApplication webapp) {
            return webapp.GetResponseUri(SPUrlZone.Default);
        }

        public static Uri GetUrl(SPWebApplication webapp,string url) {
            Uri app = webapp.GetResponseUri(SPUrlZone.Default);
            if (url == null) {
                return app;
            } else {
                return new Uri (app,url);
            }
        }

        /// <summary>Gets the URL of the web along with its VDir.</summary>
        /// <remarks>
        /// With the current developement only spsites are relevant frontend. In addition, the
        /// urls host header returns always the same server (the last index) so this
        /// method returns a not accetable result to generate a user friendly url.
        /// </remarks>
        /// <param name="server">virtual server whose URL is to be retrieved.</param>
        /// <returns>URL of the given virtual server.</returns>
        [Obsolete ("Virtual Server is deprecated",true)]
        public static Uri GetUrl(SPVirtualServer server) {
            return server.Url;
        }

        /// <summary>Gets URL of the Root folder of a List along with its VDir.</summary>
        public static Uri GetUrl(SPList list) {
            Uri uriAbsolute = null;

            SPWeb web = list.ParentWeb;

            string webUrl = web.Url;
            if (!webUrl.EndsWith("/")) {
                webUrl +="/";
            }

            // RootFolder is only used when the collection was loaded with IncludeRootFolder;
            // otherwise, or on error, the URL is derived from the default view.
            if (list.Lists.IncludeRootFolder) {
                try {
                    SPFolder folder = list.RootFolder;
                    uriAbsolute = GetAbsoluteUrl(web,folder.Url);
                } catch  (System.Exception) {
                }
            }

            if (uriAbsolute == null) {
                // workaround if rootfolder is not accessible			
                string folderURL = list.DefaultViewUrl;
                if (list.BaseType == SPBaseType.DocumentLibrary) {
                    // take url format /documentlib/forms/viewname.aspx and return /documentlib
                    Match m = DocLibViewUrlRegex.Match(folderURL);

                    if (m.Success) {
                        // The folder group is server-relative, so GetAbsoluteUrl resolves it
                        // against the web's host.
                        folderURL = m.Groups["folder"].ToString();
                        uriAbsolute = GetAbsoluteUrl(web,folderURL);
                    } else {
                        uriAbsolute = GetAbsoluteUrl(web,list.Title);
                    }
                } else {
                    // For lists that are not document libraries, the default view URL itself is
                    // used, not its folder.
                    uriAbsolute = GetAbsoluteUrl(web,list.DefaultViewUrl);
                }
            }

            return uriAbsolute;
        }

        /// <summary>Gets URL of the Folder along with its VDir.</summary>
        public static Uri GetUrl(SPFolder folder) {
            Uri uriAbsolute = GetAbsoluteUrl (folder.ParentWeb,folder.Url);

            return uriAbsolute;
        }

        /// <summary>Gets URL of the File along with its VDir.</summary>
        public static Uri GetUrl(SPFile file) {
            return GetAbsoluteUrl (file.ParentFolder.ParentWeb,file.Url);
        }

        /// <summary>Gets URL of the File along with its VDir.</summary>
        public static string GetFullUrl(SPFile file) {
            return GetFullUrl(file.ParentFolder.ParentWeb,file.Url);
        }

        /// <summary>Gets URL of the Item along with its VDir.</summary>
        public static string GetFullUrl(SPListItem item) {
            return GetFullUrl(item.ParentList.ParentWeb,item.Url);
        }

        /// <summary>Gets URL of the Item along with its VDir.</summary>
        public static string GetFullUrl(SPWeb web, SPListItem item) {
            return GetFullUrl(web,item.Url);            
        }

        /// <summary>Gets URL of an Item along with its VDir.</summary>
        /// <remarks>Uses the URL of the List's DispForm and only appends '?ID=...'.</remarks>
        public static Uri GetUrl(SPListItem item) {
            // Library items point to their file, other items to their display form.
            if (item.ParentList.BaseType == SPBaseType.DocumentLibrary) {
                return GetUrl(item.File);
            } else {
                return GetUrl(item,false);
            }
        }
        /// <summary>Gets URL of an Item along with its VDir.</summary>
        /// <remarks>Uses the URL of the List's DispForm (EditForm) and only appends '?ID=...'</remarks>
        public static Uri GetUrl(SPListItem item, bool forEdit) {
            Uri uriAbsolute = GetUrl(item.ParentList);
            
            // Display or edit form of the list; the result is web URL, form URL and "?ID=" with
            // the item id. Without such a form the list URL is returned.
            SPForm dispForm = item.ParentList.Forms[forEdit?PAGETYPE.PAGE_EDITFORM:PAGETYPE.PAGE_DISPLAYFORM];
            if (dispForm != null) {
                string relUrl = string.Format("{0}/{1}?ID={2}",
                    GetWebForItem(item).Url,
                    dispForm.Url,
                    item.ID);
    
                uriAbsolute = new Uri(relUrl);
            }

            return uriAbsolute;
        }

        /// <summary> Gets the relative URL of the folder containing an item.</summary>
        /// <param name="item">an SPItem object.</param>
        public static string GetServerRelativeFolderUrl(SPListItem item) {
            if (ItemUtility.IsFile(item)) {
                // Only the part after ";#" of FileDirRef is used, with "/" in front; without a
                // separator the result is "/". Items that are not files give null.
                return "/" + ConvertLookupValue(item[SPBuiltInFieldId.FileDirRef] as string);
            }
            return null;
        }

        /// <summary> Gets the relative URL of the folder containing a file.</summary>
        /// <param name="file">an SPFile object.</param>
        public static string GetServerRelativeFolderUrl(SPFile file) {
            return file.ParentFolder.ServerRelativeUrl;
        }

        public static string GetServerRelativeUrl(SPSecurableObject secObj) {
            if (secObj is SPListItem) {
                return GetServerRelativeUrl((SPListItem)secObj);
            } else if (secObj is SPList) {
                return GetServerRelativeUrl((SPList)secObj);
            } else if (secObj is SPWeb) {
                return GetServerRelativeUrl((SPWeb)secObj);
            }
            // Only list items, lists and webs are handled; other securable objects give null.
            return null;
        }

        /// <summary>Gets the relative URL of a folder.</summary>
        /// <param name="folder">an SPFolder object.</param>
        public static string GetServerRelativeUrl(SPFolder folder) {
            return folder.ServerRelativeUrl;
        }

        /// <summary>Gets the relative URL of a file.</summary>
        /// <param name="file">an SPFile object.</param>
        public static string GetServerRelativeUrl(SPFile file) {
            return file.ServerRelativeUrl;
        }

        /// <summary>Gets the relative URL of an item object.</summary>
        /// <param name="item">an SPItem object.</param>
        /// <remarks>
        /// <para>In the case of a document, this method returns the path to the document object.</para>
        /// <para>In case of list item, it depends on the same conditions mentioned in the GetUrl method.</para>
        /// </remarks>
        public static string GetServerRelativeUrl(SPListItem item) {
            if (item.ParentList.BaseType == SPBaseType.DocumentLibrary) {
                // For library items the URL is the web's server-relative path plus item.Url.
                return SPUrlUtility.CombineUrl (GetWebForItem(item).ServerRelativeUrl,item.Url);
            } else {
                return GetServerRelativeUrl(item,false);
            }
        }

        public static string GetServerRelativeUrl(SPListItem item, bool forEdit) {
            string relativeUrl = GetServerRelativeUrl(item.ParentList);
            
            SPForm dispForm = item.ParentList.Forms[forEdit?PAGETYPE.PAGE_EDITFORM:PAGETYPE.PAGE_DISPLAYFORM];
            if (dispForm != null) {
                // Without such a form the list's root folder URL is returned.
                relativeUrl = SPUrlUtility.CombineUrl (GetWebForItem(item).ServerRelativeUrl,string.Format("{0}?ID={1}",dispForm.Url,item.ID));
            }

            return relativeUrl;
        }

        /// <summary>Gets the relative URL of a List.</summary>
        /// <param name="list">an SPList object.</param>
        public static string GetServerRelativeUrl(SPList list) {
           return list.RootFolder.ServerRelativeUrl;            
        }

        /// <summary>Gets the relative URL of a Web object.</summary>
        /// <param name="web">an SPWeb object.</param>
        public static string GetServerRelativeUrl(SPWeb web) {
            return web.ServerRelativeUrl;
        }

        #endregion
        #region MiscUrlFunctions
        /// <summary>Resolve a form url relative to the url of a list</summary>
        /// <param name="list"></param>
        /// <param name="sourceURL"></param>
        /// <returns></returns>
        public static string GetFormUrl(SPList list, String sourceURL) {  
            Uri uri = GetUrl(list);
            if (uri == null) {
                if (s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("ResolveListFormURL is unable to get the URI for list {0}", list.Title));
                }
                return null;
            }
            
            // An empty or blank source URL returns the list URL itself.
            if (String.IsNullOrEmpty(sourceURL)  ||  sourceURL.Trim().Length == 0) {
                return uri.AbsoluteUri;
            }
    
            if (!sourceURL.Contains("~list")) {
                if (s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("ResolveListFormURL: Source URL \"{0}\" does not contain the ~list token.", sourceURL));
                }
                // Without the token the whole source URL is appended to the list URL.
                return ConcatUrl(uri,sourceURL);
            }   

            // Everything after the 5 characters of "~list" is appended with one slash, so
            // "~list/NewForm.aspx" adds "NewForm.aspx" to the list URL.
            return ConcatUrl(uri,sourceURL.Substring(sourceURL.IndexOf("~list", StringComparison.InvariantCultureIgnoreCase) + 5));
        }

        /// <summary>
        /// Get a Relative Path of a file inside the document library accorrding to the SPList-Property RootFolder
        /// which is normally connected to the list name
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetLibraryRelativeFolder(SPFile file) {
            string webRelative = file.Url;
            if (file.InDocumentLibrary)  {
                SPList list = file.DocumentLibrary;
                string libraryRelative = list.RootFolder.Url;
                if (webRelative.StartsWith(libraryRelative, StringComparison.OrdinalIgnoreCase)) {
                    // The +1 drops the slash after the library folder, e.g. "Docs/a/b.docx" in
                    // library "Docs" gives "a/b.docx". Files outside a library or its folder keep
                    // their web-relative URL.
                    webRelative = webRelative.Substring(libraryRelative.Length+1);
                }
            }
            return webRelative;
        }

        /// <summary>
        /// Get a Relative Path of a file inside the document library accorrding to the SPList-Property RootFolder
        /// which is normally connected to the list name
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetLibraryRelativePath(SPFile file) {
            if (!file.InDocumentLibrary) {
                return file.Url;
            }

            string fileUrl = file.Url;

            SPFolder folder = file.ParentFolder;
            SPList list = folder.ParentWeb.Lists[folder.ParentListId];

            string rootFolder = list.RootFolder.Url;
            
            if (!fileUrl.StartsWith(rootFolder,StringComparison.OrdinalIgnoreCase)) {
                return fileUrl;
            }
            // Drops the library folder and its slash; URLs not starting with the folder are
            // returned unchanged.
            return fileUrl.Substring(rootFolder.Length + 1);
        }

        /// <summary>
        /// Get a Relative Path of a item inside the document library accorrding to the SPList-Property RootFolder
        /// which is normally connected to the list name
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string GetLibraryRelativePath(SPListItem item) {
            string fileUrl = item.Url;
            SPList list = item.ParentList;

            string rootFolder = list.RootFolder.Url;
            
            if (!fileUrl.StartsWith(rootFolder,StringComparison.OrdinalIgnoreCase)) {
                return fileUrl;
            }
            return fileUrl.Substring(rootFolder.Length + 1);
        }

        /// <summary>
        /// Get the uri for an admin.aspx page
        /// </summary>
        /// <param name="web"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public static Uri GetAdminUrl(SPWeb web,string page) {
            StringBuilder link = new StringBuilder(web.Url);

            // One slash is added between web URL and page unless the web URL already ends with
            // one.
            if (link[link.Length-1] != '/') {
                link.Append("/");
            }
            link.Append(page);

            return new Uri (link.ToString());
        }

        /// <summary>
        /// Get the uri for an admin.aspx page
        /// </summary>
        /// <param name="web"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public static string GetAdminLink(SPWeb web,string page) {
            StringBuilder link = new StringBuilder(web.ServerRelativeUrl);

            if (link[link.Length-1] != '/') {
                link.Append("/");
            }
            link.Append(page);

            return link.ToString();
        }
        #endregion

        #region ConcatUrl
        /// <summary>
        /// Combine two urls using / where necessary
        /// </summary>
        /// <param name="rootUri"></param>
        /// <param name="relativeUrl"></param>
        /// <returns>absolute url</returns>
        public static string ConcatUrl(Uri rootUri,string relativeUrl) {
            StringBuilder url = new StringBuilder(rootUri.AbsoluteUri);
            

            if (!rootUri.AbsoluteUri.EndsWith("/")) {
                url.Append("/");
            }

            if (relativeUrl.StartsWith ("/")) {
                relativeUrl = relativeUrl.Substring (1);
            }
            url.Append (relativeUrl);

            return url.ToString();
        }
        
        /// <summary>
        /// Combine two web-relative urls using / where necessary
        /// </summary>
        /// <param name="web"></param>
        /// <param name="relativeUrl"></param>
        /// <returns>return a web-relative url</returns>
        public static string ConcatUrl(SPWeb web,string relativeUrl) {
            return ConcatUrl(web.Url,relativeUrl,null);
        }
        
        /// <summary>
        /// Combine two web-relative urls using / where necessary
        /// </summary>
        /// <param name="web"></param>
        /// <param name="relativeUrl"></param>
        /// <returns>return a web-relative url</returns>
        public static string ConcatUrl(SPWeb web,string relativeUrl, string query) {
            return ConcatUrl(web.Url,relativeUrl,query);
        }

        /// <summary>
        /// Combine two web-relative urls using / where necessary
        /// </summary>
        /// <param name="web"></param>
        /// <param name="relativeUrl"></param>
        /// <returns>return a absolute url</returns>
        public static string ConcatServerRelativeUrl(SPWeb web,string relativeUrl) {
            return ConcatUrl(web.ServerRelativeUrl,relativeUrl,null);
        }
        
        /// <summary>
        /// Combine two web-relative urls using / where necessary
        /// </summary>
        /// <param name="web"></param>
        /// <param name="relativeUrl"></param>
        /// <returns>return a absolute url</returns>
        public static string ConcatServerRelativeUrl(SPWeb web,string relativeUrl, string query) {
            return ConcatUrl(web.ServerRelativeUrl,relativeUrl,query);
        }

        private static string ConcatUrl(string baseUrl,string relativeUrl,string query) {
            StringBuilder url = new StringBuilder(baseUrl);

            if (!baseUrl.EndsWith("/")) {
                url.Append("/");
            }

            if (relativeUrl.StartsWith ("/")) {
                relativeUrl = relativeUrl.Substring (1);
            }
            url.Append (relativeUrl);

            if (!string.IsNullOrEmpty(query)) {
                // A '?' is inserted only if the query lacks one: ("/sites/a", "/Lists/x", "ID=1")
                // gives "/sites/a/Lists/x?ID=1".
                if (!query.StartsWith("?")) {
                    url.Append ("?");
                }
                url.Append(query);
            }

            return url.ToString();
        }

        #endregion

        #region List and view utilities
        /// <summary>Check if given list is a system list</summary>
        public static bool IsSystemList(SPList list) {
            // Lists built from these catalog, user-information and workflow templates count as
            // system lists.
            return list.BaseTemplate == SPListTemplateType.UserInformation
                || list.BaseTemplate == SPListTemplateType.MasterPageCatalog
                || list.BaseTemplate == SPListTemplateType.WorkflowProcess
                || list.BaseTemplate == SPListTemplateType.WorkflowHistory
                || list.BaseTemplate == SPListTemplateType.WebPartCatalog 
                || list.BaseTemplate == SPListTemplateType.ListTemplateCatalog
                || list.BaseTemplate == SPListTemplateType.WebTemplateCatalog;
        }

        /// <summary>Get the internal name of the specified column.</summary>
        /// <remarks>If not found, an empty string is returned.</remarks>
        /// <returns>Internal name of the column</returns>
        public static string GetQueryField (SPList list, string column) {
            string queryField = string.Empty;

            try {
                SPField f = null;
                // Any failure to find the field gives an empty string.
                f = list.Fields[column];
                queryField = f.InternalName;
            } catch (System.Exception ) {
            }

            return queryField;
        }
        #endregion

        /// <summary>Get calling assembly deployment directory</summary>
        /// <remarks>
        /// GetExecutingAssembly is not ok since one Assembly can come from different physical locations in same .net session
        /// Ok GetExecutingAssembly is NOT the same assembly as GetCallingAssembly, for example if this utility library is deployed in the GAC it points to the gac directory. get the deployment http server directory
        /// </remarks>
        /// <returns></returns>
        public static string GetResourceDir () {
            // GetCallingAssembly is evaluated here so that it names the caller of this method.
            return GetResourceDir(Assembly.GetCallingAssembly());
        }

        /// <summary>Get calling assembly deployment directory</summary>
        /// <remarks>
        /// GetExecutingAssembly is not ok since one Assembly can come from different physical locations in same .net session
        /// Ok GetExecutingAssembly is NOT the same assembly as GetCallingAssembly, for example if this utility library is deployed in the GAC it points to the gac directory. get the deployment http server directory
        /// </remarks>
        /// <returns></returns>
        public static string GetResourceDir (Assembly assembly) {
            HttpContext ctx = HttpContext.Current;
            bool isFromCache = assembly.GlobalAssemblyCache;
            AssemblyName name = assembly.GetName ();
            // GAC assemblies map to "/_wpresources/<name>/<version>", others to
            // "/wpresources/<name>/<version>"; mapping needs a current HttpContext.
            string rel = string.Format ("/{0}/{1}/{2}",isFromCache?"_wpresources":"wpresources",name.Name,name.Version);

            return ctx.Server.MapPath (rel) ;
        }

        /// <summary>Get the versioned setup path of the server</summary>
        public static string GetGenericSetupPath (string path) {
            return GetGenericSetupPath (path, 0);
        }

        /// <summary>
        /// Get the versioned setup path of the server
        /// </summary>
        /// <param name="path"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string GetGenericSetupPath (string path, int version) {
            // A version of 0 or less falls back to MajorServerVersion, i.e. 16.
            return SPUtility.GetVersionedGenericSetupPath(path,version>0?version:MajorServerVersion);
        }


        /// <summary>Get the setup path for the compatibility level of a site</summary>
        public static string GetGenericSetupPath (string path,SPSite site) {
            // Uses the site's compatibility level rather than the server version.
            return SPUtility.GetVersionedGenericSetupPath(path,site.CompatibilityLevel);
        }

        internal static string GetLayoutsUrlForPath(string path) {
            string layoutsUrl = null;

            // The version 15 setup folder is tried first, then 14. The result is null when the
            // path lies under neither TEMPLATE folder or outside IMAGES, LAYOUTS and
            // CONTROLTEMPLATES.
            layoutsUrl = GetLayoutsUrlForPath (path,15);
            if (layoutsUrl == null)
                layoutsUrl = GetLayoutsUrlForPath (path,14);

            return layoutsUrl;
        }

        internal static string GetLayoutsUrlForPath(string path,int version) {
            string layoutsUrl = null;

            string basepath = GetGenericSetupPath("TEMPLATE",version);
            if (path.StartsWith(basepath,StringComparison.OrdinalIgnoreCase)) {
                // The +1 skips the separator after TEMPLATE; backslashes become slashes so the
                // folder checks below work with '/'.
                string templateRelativePath = path.Substring(basepath.Length + 1).Replace('\\','/');
                if (templateRelativePath.StartsWith("IMAGES/",StringComparison.OrdinalIgnoreCase)) {
                    if (version < 15) {
                        // 7 is the length of "IMAGES/". Below version 15 images are served from
                        // /_layouts/images/, from 15 on from /_layouts/<version>/images/.
                        layoutsUrl = SPUrlUtility.CombineUrl("/_layouts/images/", templateRelativePath.Substring(7));
                    } else {
                        layoutsUrl = BrineRia.Common.Utils.UrlUtility.CombineUrls("/_layouts/",version.ToString(), "images",templateRelativePath.Substring(7));
                    }
                } else if (templateRelativePath.StartsWith("LAYOUTS/",StringComparison.OrdinalIgnoreCase)) {
                    if (version < 15) {
                        // 8 is the length of "LAYOUTS/".
                        layoutsUrl = SPUrlUtility.CombineUrl("/_layouts/", templateRelativePath.Substring(8));
                    } else {
                        layoutsUrl = BrineRia.Common.Utils.UrlUtility.CombineUrls("/_layouts/",version.ToString(),templateRelativePath.Substring(8));
                    }
                } else if (templateRelativePath.StartsWith("CONTROLTEMPLATES/",StringComparison.OrdinalIgnoreCase)) {
                    if (version < 15) {
                        // 17 is the length of "CONTROLTEMPLATES/".
                        layoutsUrl = SPUrlUtility.CombineUrl("/_controltemplates/", templateRelativePath.Substring(17));
                    } else {
                        layoutsUrl = BrineRia.Common.Utils.UrlUtility.CombineUrls("/_controltemplates/",version.ToString(),templateRelativePath.Substring(17));
                    }
                }
            }

            return layoutsUrl;
        }

        public static string GetLayoutsUrl(SPContext spctx) {
            if (spctx == null) {
                throw new ArgumentNullException ("spctx");
            }
            return GetLayoutsUrl (spctx.Site.CompatibilityLevel);
        }


        public static string GetLayoutsUrl (SPSite site) {
            if (site == null) {
                throw new ArgumentNullException ("site");
            }
            return GetLayoutsUrl (site.CompatibilityLevel);
        }

        public static string GetLayoutsUrl (SPWeb web) {
            if (web == null) {
                throw new ArgumentNullException ("web");
            }
            return GetLayoutsUrl (web.Site.CompatibilityLevel);
        }

        private static string GetLayoutsUrl (int compatibilityLevel) {
            string url = "_layouts";
            // No leading slash: level 15 gives "_layouts/15", lower levels plain "_layouts".
            if (compatibilityLevel >= 15) {
                url += "/" + compatibilityLevel;
            }
            return url;
        }

        public static string GetControlTemplatesUrl(SPContext spctx) {
            if (spctx == null) {
                throw new ArgumentNullException ("spctx");
            }
            return GetControlTemplatesUrl (spctx.Site.CompatibilityLevel);
        }


        public static string GetControlTemplatesUrl (SPSite site) {
            if (site == null) {
                throw new ArgumentNullException ("site");
            }
            return GetControlTemplatesUrl(site.CompatibilityLevel);
        }

        public static string GetControlTemplatesUrl (SPWeb web) {
            if (web == null) {
                throw new ArgumentNullException ("web");
            }
            return GetControlTemplatesUrl(web.Site.CompatibilityLevel);
        }

        private static string GetControlTemplatesUrl (int compatibilityLevel) {
            string url = "_controltemplates";
            // Same rule: "_controltemplates/15" or plain "_controltemplates".
            if (compatibilityLevel >= 15)
            {
                url += "/" + compatibilityLevel;
            }
            return url;
        }


        /// <summary>
        /// Emulate MakeLayoutsUrl
        /// </summary>
        /// <param name="site"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeLayoutsUrl (SPSite site, string url) {
            return MakeLayoutsUrl (site, url, null);
        }

        /// <summary>
        /// Emulate MakeLayoutsUrl
        /// </summary>
        /// <param name="site"></param>
        /// <param name="url"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public static string MakeLayoutsUrl (SPSite site, string url, string queryString) {
            if (site == null) {
                throw new ArgumentNullException ("site");
            }

            // The site overload never adds a web prefix, so its URLs are always server-root based.
            return MakeLayoutsUrl (site.CompatibilityLevel, null, url, queryString);
        }

        /// <summary>
        /// Emulate MakeLayoutsUrl
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeLayoutsUrl (SPWeb web, string url) {
            return MakeLayoutsUrl (web, false, url, null);
        }

        /// <summary>
        /// Emulate MakeLayoutsUrl
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeLayoutsUrl (SPWeb web, bool webRelative, string url) {
            return MakeLayoutsUrl (web, webRelative, url, null);
        }

        /// <summary>
        /// Emulate MakeLayoutsUrl
        /// </summary>
        /// <param name="web"></param>
        /// <param name="webRelative"></param>
        /// <param name="url"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public static string MakeLayoutsUrl (SPWeb web, bool webRelative, string url, string queryString) {
            if (web == null) {
                throw new ArgumentNullException ("web");
            }

            return MakeLayoutsUrl (web.Site.CompatibilityLevel, webRelative ? web.ServerRelativeUrl: null, url, queryString);
        }

        private static string MakeLayoutsUrl (int compatibilityLevel, string prefix, string url, string queryString) {
            StringBuilder sb = new StringBuilder ();
            // A web prefix makes the URL web-relative: "/sites/a" at level 15 with "page.aspx" and
            // query "x=1" gives "/sites/a/_layouts/15/page.aspx?x=1". Without a prefix the URL
            // starts at "/". queryString is expected without a leading '?'.
            if (prefix != null) 
            { 
                sb.Append(prefix);
                if (!prefix.EndsWith("/"))
                {
                    sb.Append("/");
                }
            }
            else
            {
                sb.Append("/");
            }

            sb.Append ("_layouts/");
            if (compatibilityLevel >= 15) {
                sb.Append (compatibilityLevel);
                sb.Append ("/");
            }
            sb.Append (url);

            if (!string.IsNullOrEmpty (queryString)) {
                sb.Append ("?");
                sb.Append (queryString);
            }

            return sb.ToString ();
        }



        /// <summary>
        /// Emulate MakeControltemplatesUrl
        /// </summary>
        /// <param name="hctx"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeControltemplatesUrl (HttpContext hctx, string url) {
            return MakeControltemplatesUrl (SPContext.GetContext (hctx), url);
        }

        /// <summary>
        /// Emulate MakeControltemplatesUrl
        /// </summary>
        /// <param name="spctx"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeControltemplatesUrl (SPContext spctx, string url) {
            if (spctx == null) {
                throw new ArgumentNullException ("spctx");
            }
            return MakeControltemplatesUrl (spctx.Site, url);
        }

        /// <summary>
        /// Emulate MakeControltemplatesUrl
        /// </summary>
        /// <param name="site"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeControltemplatesUrl (SPSite site, string url) {
            if (site == null) {
                throw new ArgumentNullException ("site");
            }
            return MakeControltemplatesUrl (site.CompatibilityLevel, url);
        }

        /// <summary>
        /// Emulate MakeControltemplatesUrl
        /// </summary>
        /// <param name="web"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string MakeControltemplatesUrl (SPWeb web, string url) {
            if (web == null) {
                throw new ArgumentNullException ("web");
            }
            return MakeControltemplatesUrl (web.Site.CompatibilityLevel, url);
        }

        private static string MakeControltemplatesUrl (int compatibilityLevel, string url) {
            StringBuilder sb = new StringBuilder ();
            // Always server-root based: level 15 and "a.ascx" give "/_controltemplates/15/a.ascx".
            sb.Append ("/_controltemplates/");
            if (compatibilityLevel >= 15) {
                sb.Append (compatibilityLevel);
                sb.Append ("/");
            }
            sb.Append (url);

            return sb.ToString ();
        }
        #region Resolve Prefixed Url
        /// <summary>
        /// Resolve %, ~ Prefixed Urls to server urls
        /// </summary>
        /// <param name="web"></param>
        /// <param name="prefixedUrl"></param>
        /// <returns></returns>
        public static string ResolvePrefixedUrl(SPWeb web, string prefixedUrl) {
            return ResolvePrefixedUrl (web,null,prefixedUrl);
        }
        /// <summary>
        /// Resolve %, ~ Prefixed Urls to server urls
        /// </summary>
        /// <param name="web"></param>
        /// <param name="prefixedUrl"></param>
        /// <returns></returns>
        public static string ResolvePrefixedUrl(SPWeb web, SPList list, string prefixedUrl) {
            // Null and one-character values, values not starting with '~' and unknown '~' prefixes
            // are returned unchanged.
            if (prefixedUrl == null || prefixedUrl.Length <= 1) {
                return prefixedUrl;
            }
            if (prefixedUrl[0] == '~') {
                StringBuilder sb = new StringBuilder (prefixedUrl.Length);
                int prefixLen = -1;
                // Prefix matching ignores case. With web "/sites/a", "~site/Lists/x" gives
                // "/sites/a/Lists/x".
                if (prefixedUrl.StartsWith (SPUtility.WebRelativeUrlPrefix,true,CultureInfo.InvariantCulture)) {
                    sb.Append (web.ServerRelativeUrl);
                    prefixLen = SPUtility.WebRelativeUrlPrefix.Length;
                } else if (prefixedUrl.StartsWith (SPUtility.SiteRelativeUrlPrefix,true,CultureInfo.InvariantCulture)) {
                    sb.Append(web.Site.ServerRelativeUrl);
                    prefixLen = SPUtility.SiteRelativeUrlPrefix.Length;
                } else if (prefixedUrl.StartsWith ("~list/",true,CultureInfo.InvariantCulture)) {
                    // "~list/" needs a list argument.
                    if (list == null) {
                        throw new ArgumentNullException("list","List is not defined for prefixed url");
                    }
                    sb.Append (list.RootFolder.ServerRelativeUrl);
                    prefixLen = "~list/".Length;
                }
                if (prefixLen < 0) {
                    return prefixedUrl;
                }
                // The base can already end with '/', as the root web "/" does, so a slash is only
                // added when missing.
                if (sb.Length <= 0 || sb[sb.Length-1] != '/') {
                    sb.Append ('/');
                }
                sb.Append(prefixedUrl.Substring(prefixLen));
                return sb.ToString();
            }
            return prefixedUrl;
        }
        #endregion

        #region ResolvePath
        /// <summary>
        /// Resolve %, ~ Prefixed Path to server urls
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ResolvePath (string path) {
            string ret = path;
            if (path == null) {
                return null;
            }
            if (path.StartsWith ("%")) {
                int pos = path.IndexOf('%',1);
                // pos is the index of the closing '%': -1 when it is missing and 1 for "%%", both
                // rejected.
                if (pos < 2) {
                    throw new ArgumentException ("Invalid path syntax (missing %)","path");
                }
                string prefix = path.Substring (1,pos-1);
                string resolvedPrefix = null;
                switch (prefix.ToLower()) {
                    case "spfeatures": 
                        resolvedPrefix = GetGenericSetupPath("template\\features");
                        break;
                    case "splayouts":
                        resolvedPrefix = GetGenericSetupPath("template\\layouts");
                        break;
                    case "spsetup" :
                        resolvedPrefix = GetGenericSetupPath("");
                        break;
                }
                if (resolvedPrefix != null) {
                    if (path.Length > pos + 1) {
                        // Skips the closing '%' and one separator character, so
                        // "%splayouts%\img\x.png" becomes the layouts directory combined with
                        // "img\x.png".
                        ret = Path.Combine(resolvedPrefix, path.Substring(pos+2));
                    } else {
                        ret = resolvedPrefix;
                    }
                } else { 
                    // Unknown %name% prefixes are left to the general path resolver.
                    ret = BrineRia.Common.Utils.PathUtility.ResolvePath(path);
                }
            } else {
                ret = BrineRia.Common.Utils.PathUtility.ResolvePath(path);
            }
            return ret;
        }
        #endregion

        #region Site/Web Disposal
        //----------------------------------------------------------
        // Site/Web Disposal
        //----------------------------------------------------------
        /// <summary>
        /// Dispose a web but don't dispose if in current context
        /// </summary>
        /// <param name="web"></param>
        public static void DisposeWeb (SPWeb web) {
            if (web != null) {
                SPContext current = SPContext.Current;
                // The context web belongs to SPContext and is never disposed here; any other web,
                // and every web outside a context, is.
                if ((current == null) || web != current.Web) {
                    web.Dispose();
                }
            }
        }

        /// <summary>
        /// Dispose a site but don't dispose if in current context
        /// </summary>
        /// <param name="site"></param>
        public static void DisposeSite (SPSite site) {
            if (site != null) {
                SPContext current = SPContext.Current;
                // The context site is never disposed here; any other site, and every site outside
                // a context, is.
                if ((current == null) || site != current.Site) {
                    site.Dispose();
                }
            }
        }
        #endregion

        public static bool IsSearchCrawl (HttpContext hctx) {
            return IsSearchCrawl (hctx.Request);
        }

        public static bool IsSearchCrawl (HttpRequest req) {
            string userAgent = req.UserAgent;
            // Case-insensitive check for "ms search" in the user agent; requests without a user
            // agent are not crawls.
            return userAgent != null && userAgent.ToLower().IndexOf("ms search") >= 0;
        }

        #region AJAX
        /// <summary>
        /// Analysis if current request is an Ajax Delta Request
        /// </summary>
        /// <param name="hctx"></param>
        /// <returns></returns>
        public static bool IsAnAjaxDeltaRequest (HttpContext hctx) {
            if (hctx != null) {
                string pragma = hctx.Request.Headers["Pragma"];
                if (pragma != null && pragma.Contains ("SharePointAjaxDelta=")) {
                    return true;
                }

                string header = hctx.Request.Headers["X-Sharepoint"];
                if (header != null && header.Contains ("SharePointAjaxDelta=")) {
                    return true;
                }
                if ("POST" == hctx.Request.HttpMethod) {
                    string t = hctx.Request.Form["AjaxDelta"];
                    return !string.IsNullOrEmpty(t) && t.Trim() == "1";
                } else {
                    return !string.IsNullOrEmpty(hctx.Request.QueryString["AjaxDelta"]);
                }
            }
            return false;
        }
        #endregion

        #region SOAP and WEC
        /// <summary>
        /// Analysis if current request is a SOAP or WEC request
        /// </summary>
        /// <returns></returns>
        public static bool IsSOAPOrWECRequest () {
            return IsSOAPOrWECRequest (HttpContext.Current);
        }

        /// <summary>
        /// Analysis if current request is a SOAP or WEC request
        /// </summary>
        /// <param name="hctx"></param>
        /// <returns></returns>
        public static bool IsSOAPOrWECRequest (HttpContext hctx) {
            bool isSOAP = false;
            bool isWEC = false;

            IsSOAPOrWECRequest (hctx,out isSOAP,out isWEC);
            
            return (isSOAP || isWEC);
        }

        /// <summary>
        /// Analysis if current request is a SOAP or WEC request
        /// </summary>
        /// <param name="isSOAP"></param>
        /// <param name="isWEC"></param>
        public static void IsSOAPOrWECRequest (out bool isSOAP, out bool isWEC) {
            
            HttpContext hctx = HttpContext.Current;

            IsSOAPOrWECRequest (hctx, out isSOAP, out isWEC);
        }

        /// <summary>
        /// Analysis if current request is a SOAP or WEC request
        /// </summary>
        /// <param name="hctx"></param>
        /// <param name="isSOAP"></param>
        /// <param name="isWEC"></param>
        public static void IsSOAPOrWECRequest (HttpContext hctx, out bool isSOAP, out bool isWEC) {
            isSOAP = false;
            isWEC = false;

            // Without request or headers both flags stay false.
            if (hctx == null || hctx.Request == null || hctx.Request.Headers == null)
                return;

            NameValueCollection headers = hctx.Request.Headers;
            
            // The first matching header sets its flag and returns, so at most one flag is true. A
            // SOAPAction header or a content type starting with application/soap+xml marks SOAP;
            // X-Vermeer-Content-Type marks WEC.
            foreach (string key in headers.AllKeys) {
                if (key != null) {
                    switch (key.ToLowerInvariant ()) {
                        case "soapaction" : 
                            isSOAP = true; 
                            return;
                        case "content-type" :
                            string val = headers[key];
                            if (val != null && val.Trim().StartsWith ("application/soap+xml", StringComparison.InvariantCultureIgnoreCase)) {
                                isSOAP = true;
                                return;
                            }
                            break;
                        case "x-vermeer-content-type" :
                            isWEC = true;
                            return;
                    }
                }
            }
        }
        #endregion

        #region Browser Close (beta)
        /// <summary>If user closes the browser, skip the rest of the page</summary>
        /// <param name="page">The page.</param>
        public static void StopProcessingRequestIfNotNeeded(System.Web.UI.Page page) {
            if (ShouldStopProcessingRequest(page)) {
                // Response.End ends the request by throwing ThreadAbortException, so code after
                // this call does not run.
                page.Response.End();
            }
        }

        /// <summary>Determines whether this SPControl [should stop] processing the request.</summary>
        public static bool ShouldStopProcessingRequest(System.Web.UI.Page page) {
            try {
                if (page != null && page.Response != null) {
                    return !page.Response.IsClientConnected;
                } else {
                    return false;
                }
            } catch (HttpException) {
                // If the connection state cannot be read, processing continues.
                return false;
            }
        }
        #endregion

        #region Version infos
        /// <summary>
        /// Get the version label (major.minor) from a version id
        /// </summary>
        /// <param name="versionId"></param>
        /// <returns></returns>
        public static string GetVersionLabelFromId(int versionId) {
        
            // Major and minor come from division and remainder by 512, e.g. 1025 gives "2.1" and
            // 512 gives "1.0".
            int majorVersionNo = versionId/512;
            int minorVersionNo = versionId%512;
            
            return majorVersionNo.ToString() + '.' + minorVersionNo.ToString(); 

        }

        #endregion

        #region Dialog
        /// <summary>
        /// Check if a request ist a dialog request
        /// </summary>
        public static bool IsPopupDialog (HttpContext ctx) {
            return !string.IsNullOrEmpty(ctx.Request.QueryString["IsDlg"]);
        }

        /// <summary>
        /// Check if a request ist a dialog request
        /// </summary>
        public static bool IsPopupDialog (HttpRequest req) {
            return !string.IsNullOrEmpty (req.QueryString["IsDlg"]);
        }
        #endregion

        #region Save Conflicts
        /// <summary>
        /// Extension to standard Save methods: if conflicting data is detected,
        /// retries the save action a few times.
        /// </summary>
        /// <param name="action">SP save method as expression</param>
        /// <example>
        /// <code>
        /// SharePointUtility.HandleSaveConflict(
        ///     delegate() {item.Update();});
        /// </code>
        /// </example>
        public static void HandleSaveConflict(System.Action action) {

            using (SPMonitoredScope logscope = new SPMonitoredScope(
                string.Format(CultureInfo.InvariantCulture, 
                              "HandleSaveConflict for method: {0}", 
                              action.Method.Name))) {
                // Up to five attempts in all: a save conflict on attempts one to four waits 100 ms
                // and retries, while a conflict on the fifth attempt, or any SPException that is
                // not a conflict, is rethrown. Exceptions of other types pass through at once.
                int retryNo = 0;
                while (retryNo < 5) {
                    try {
                        action();
                        break;
                    } catch (SPException sple) {
                        s_log.Debug("Save conflict in action " + action.Method.Name);
                        if (retryNo < 4 && IsSaveConflictException(sple)) {
                            Thread.Sleep(100);
                            ++retryNo;
                        } else {
                            // A bare throw keeps the original stack trace.
                            throw;
                        }
                    }
                }

            }   

        }

        /// <summary>Checks if the the failure of the current save action 
        /// was due to the presence of conflicting save data.</summary>
        /// <param name="ex">The exception thrown when the save action failed</param>
        /// <returns>True if the <paramref name="ex"/> was a save conflict exception, false otherwise.</returns>
        public static bool IsSaveConflictException(System.Exception ex) {
            return Microsoft.SharePoint.Utilities.SPUtility.IsSaveConflictException (ex);
        }

        /// <summary>Detects a save conflict and returns the error code.</summary>
        /// <param name="ex">An exception thrown from a save action</param>
        /// <param name="hrErr">An out parameter derived from <paramref name="ex"/> 
        /// which corresponds to the HRESULT error code conveyed by the exception</param>
        /// <returns>True if the <paramref name="ex"/> was a save conflict exception, false otherwise.</returns>
        /// <exception cref="ArgumentNullException">Thrown when ex is null</exception>
        internal static bool IsSaveConflictException(System.Exception ex, out int hrErr) {
            if (ex == null) {
                throw new ArgumentNullException("ex");
            }

            int hr = 0;
            hrErr = 0;

            // Only SPException and COM exceptions carry an HRESULT here; any other type is checked
            // with 0, which never counts as a conflict.
            if (ex is SPException) {
                hr = (ex as SPException).ErrorCode;
            } else if (ex is System.Runtime.InteropServices.COMException) {
                hr = (ex as System.Runtime.InteropServices.ExternalException).ErrorCode;
            }

            bool isSaveConflict = IsSaveConflictHresult(hr); 
            if (!isSaveConflict && ex.InnerException != null) {
                // Inner exceptions are searched until a conflict code is found; hrErr then holds
                // the code of the exception that matched.
                isSaveConflict = IsSaveConflictException(ex.InnerException, out hr); // recursive call to unwrap inner exceptions
            }
            if (isSaveConflict) {
                hrErr = hr;
            }

            return isSaveConflict;
        }

        internal static bool IsSaveConflictHresult(int hr) {
            // Only these three HRESULT values count as save conflicts.
            return hr == unchecked((int)0x81020015) ||
                (hr == unchecked((int)0x81020037)) ||
                (hr == unchecked((int)0x8007047E));
        }
        #endregion
        #region MDS
        /// <summary>
        /// Evaluates whether MDS is enabled for the current context.
        /// Static version.
        /// </summary>
        public static bool IsMDSEnabled (HttpContext ctx) {
            // A null context returns false before any other check; start pages, mobile requests
            // and levels below 15 never count as MDS.
            return ctx != null &&
                  !DeltaPage.IsStartPage &&
                  !SPMobileUtility.IsMobilePageRequest(ctx, ctx.Request.Browser) &&
                   SPUtility.ContextCompatibilityLevel >= 15 &&                
                  (SPContext.Current != null && SPContext.Current.Web != null) &&
                   SPContext.Current.Web.EnableMinimalDownload;
        }
        #endregion

        #region ControlMode
        /// <summary>
        /// Check if the page is currently in Edit mode. Uses the HttpContext.Current
        /// </summary>
        /// <returns></returns>
        public static bool IsPageCurrentlyInEditMode (HttpContext hctx) {
            // Either the posted form state or the SPContext form mode can signal edit.
            return GetContextualControlModeFromPostedForm (hctx) == SPControlMode.Edit ||
                GetControlMode(hctx) == SPControlMode.Edit;
        }

        /// <summary>
        /// Check if the page is currently in Edit mode. Uses the HttpContext.Current
        /// </summary>
        /// <returns></returns>
        public static bool IsPageCurrentlyInEditMode (HttpContext hctx,Page page) {
            return IsWikiPageCurrentlyInEditMode (page) || GetContextualControlModeFromPostedForm (hctx) == SPControlMode.Edit ||
                GetControlMode (hctx) == SPControlMode.Edit;
        }

        /// <summary>
        /// Check if the is currently edited in edit mode. This uses the page instance
        /// </summary>
        /// <returns></returns>
        public static bool IsPageCurrentlyInEditMode (Page page) {
            return GetContextualControlMode (page) == SPControlMode.Edit ||
                GetControlMode() == SPControlMode.Edit;
        }

        /// <summary>
        /// Check if the wiki page ist currently edited in edit mode. This uses the page instance
        /// </summary>
        /// <returns></returns>
        public static bool IsWikiPageCurrentlyInEditMode (Page page) {
            if (page == null || !(page is WikiEditPage)) {
                return false;
            }
            try {
                // ControlMode is non-public on WikiEditPage, so it is read by reflection; if it is
                // missing or unreadable the page counts as not in edit mode.
                PropertyInfo pinfo = typeof (WikiEditPage).GetProperty ("ControlMode",BindingFlags.Instance | BindingFlags.NonPublic);
                if (pinfo != null) {
                    SPControlMode cm = (SPControlMode) pinfo.GetValue (page);
                    return cm == SPControlMode.Edit;
                }
            } catch (InvalidOperationException) {
            } catch (Exception e) {
                s_log.Info ("Can not get ControlMode from Edit Page",e);
            }
            return false;
        }

        /// <summary>
        /// Get Control mode from HttpContext.Current.
        /// </summary>
        /// <returns></returns>
        public static SPControlMode GetControlMode () {
            return GetControlMode (HttpContext.Current);
        }

        /// <summary>
        /// Gets the control mode from http context.
        /// </summary>
        /// <param name="hctx">The Http context containing control mode.</param>
        public static SPControlMode GetControlMode (HttpContext hctx) {
            return GetControlMode(SPContext.GetContext(hctx));
        }

        /// <summary>
        /// Gets the control mode from a context.
        /// </summary>
        /// <param name="spctx">The SP context containing control mode.</param>
        public static SPControlMode GetControlMode (SPContext spctx) {
            if (spctx != null && spctx.FormContext != null) {
                return ((SPContext)spctx).FormContext.FormMode;
            } else {
                // Without SPContext or form context the mode is Invalid.
                return SPControlMode.Invalid;
            }
        }

        /// <summary>Gets the contextual control mode.</summary>
        /// <returns>SPControlMode either Invalid, Display, Toolbox, Edit or New</returns>
        public static SPControlMode GetContextualControlModeFromPostedForm() {
            HttpContext hctx = HttpContext.Current;
            return GetContextualControlModeFromPostedForm (hctx);
        }

        /// <summary>
        /// Gets the contextual control mode.
        /// </summary>
        /// <param name="hctx">The http context</param>
        /// <returns>SPControlMode either Invalid, Display, Toolbox, Edit or New</returns>
        public static SPControlMode GetContextualControlModeFromPostedForm(HttpContext hctx) {
            if (hctx == null) {
                return SPControlMode.Invalid;
            }
            SPControlMode controlMode = SPControlMode.Invalid;

            HttpRequest req = hctx.Request;
            SPContext spctx = SPContext.GetContext (hctx);

            if (spctx != null && spctx.ListItem != null && spctx.ItemId != 0) {
                // Only a current list item with a non-zero id yields a mode; the authoring console
                // form field set to "1" marks edit.
                controlMode = req.Form.Get("MSOAuthoringConsole_FormContext")=="1"? SPControlMode.Edit : SPControlMode.Display;
            }

            if (controlMode == SPControlMode.Display) {
                // The query string can only turn Display into Edit; Invalid stays Invalid.
                if (req.QueryString.Get("ControlMode") == "Edit") {
                    controlMode = SPControlMode.Edit;
                }
            }

            return controlMode;
        }

        internal static SPControlMode GetContextualControlMode (Page currentPage) {
            //default is display.
            SPControlMode currentControlMode = SPControlMode.Display;

            if (currentPage != null)
            {                
                //Attempt to get the display mode from the page.                
                SPWebPartManager spWebPartManager = (object)WebPartManager.GetCurrentWebPartManager(currentPage) as SPWebPartManager;

                if (spWebPartManager!=null)
                {
                    try
                    {
                        WebPartDisplayMode webPartDisplayMode = spWebPartManager.GetDisplayMode();

                        if (webPartDisplayMode!=null)
                        {
                            // Display modes that allow page design count as edit; any failure
                            // leaves Display.
                            if (webPartDisplayMode.AllowPageDesign)
                            {
                                currentControlMode = SPControlMode.Edit;
                            }
                        }
                    }
                    catch (SPException spEx)
                    {
                        //This will convey that we were unable to determine the current display mode from the page
                        currentControlMode = SPControlMode.Display;
                        s_log.Info("Exception getting DisplayMode from SPWebPartManager.",spEx);
                    }
                    catch (NullReferenceException nrEx)
                    {
                        //This will convey that we were unable to determine the current display mode from the page
                        currentControlMode = SPControlMode.Display;
                        s_log.Info("Exception getting DisplayMode from SPWebPartManager.",nrEx);
                    }
                }
            }

            return currentControlMode;
        }
        #endregion
        #region Authentication
        /// <summary>Ensure that the current context is authenticated.</summary>
        /// <exception cref="SPException">Thrown if the user is not authenticated and the authentication was not successful.</exception>
        /// <remarks>If the user is not authenticated, this method will redirect to the login page</remarks>
        public static void EnsureAuthentication(HttpContext hctx) {
            SPWeb web = null;
            try {
                // If there is no context web, null is passed on to SPUtility.EnsureAuthentication.
                web = SPControl.GetContextWeb(hctx);
            } catch (InvalidOperationException) {
            }

            Microsoft.SharePoint.Utilities.SPUtility.EnsureAuthentication(web);
        }
        #endregion
    }
}
