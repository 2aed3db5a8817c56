using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Extensions for .NET Managed Code InfoPathForms
    /// </summary>
    public sealed class LookupUtility
    {
    	private static ILog s_log = LogFactory.GetLogger(typeof(LookupUtility));
    	
    	/// <summary>
    	/// Private so the class, which has only static members, cannot be instantiated.
    	/// </summary>
    	private LookupUtility()
    	{
    	}

        /// <summary>
        /// Gets the configured value of an AppSetting or ConnectionString
        /// in a section of the configuration that contains two values separated
        /// by comma or semicolon. If includeList is true this is concatenated with
        /// a '/' to the host.
        /// </summary>
        /// <param name="section">Section with appSettings, connectionStrings or custom NameValueCollection.</param>
        /// <param name="key">Key of the key-value pair</param>
        /// <param name="includeList">False only includes the first part of the split string.</param>
        /// <returns>A normalized Url String with an ending slash.</returns>
        public static string GetConfigUrl(string section, string key, bool includeList)
        {
        	// Callers get an empty string, never null, when the key is missing or unreadable.
        	StringBuilder url = new StringBuilder();
        	string data = GetConfigValue(section,key);
            if (data != null)
            {
                string[] list = data.Split(",;".ToCharArray());
                url.Append(list[0]);
                if (includeList && list.Length > 1)
                {
                    if (!list[0].EndsWith("/"))
                        url.Append("/");
                    url.Append(list[1]);
                }
            }
            return url.ToString();
        }

        /// <summary>
        /// Returns the value of the configured key-value pair.
        /// </summary>
        /// <param name="section">Section must be a NameValueCollection.</param>
        /// <param name="key"></param>
        /// <returns>The value of the configued key.</returns>
        public static string GetConfigValue(string section, string key)
        {
            string ret = null;
            // Any exception while reading the section makes the method return null, the same as a
            // missing key.
            try
            {
                // section is a NameValueCollection
                // returns null with missing config values
                object configSection = ConfigurationManager.GetSection(section);
                if (configSection != null)
                {
                    if (configSection is NameValueCollection)
                    {
                        ret = ((NameValueCollection)configSection)[key];
                    }
                    else if (configSection is IDictionary)
                    {
                        // A dictionary entry whose value is not a string gives null.
                        ret = ((IDictionary)configSection)[key] as string;
                    }
                }
            }
            catch (Exception)
            { /* ignore (logging is ugly here) */ }
            return ret;
        }

        /// <summary>
        /// Returns a LookupValues list from key values pairs in the
        /// given configuration section.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigKeys(string section)
        {
            return GetConfigKeys(section,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigKeys(string section, string emptyText)
        {
        	return GetConfigKeys(section,emptyText,null);
        }
        
        /// <summary>
        /// Optionally keyPattern will filter the key list.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <param name="keyPattern">Regualet expression pattern for filtering keys.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigKeys(string section, string emptyText,string keyPattern)
        {
            ArrayList list = new ArrayList();
            // Only NameValueCollection sections are listed, so a dictionary-backed section gives
            // no keys here even though GetConfigValue can read it.
            NameValueCollection appSettings = ConfigurationManager.GetSection(section) as NameValueCollection;
            Regex regex = null;
            if (keyPattern != null){
            	// An invalid pattern throws ArgumentException here, since this method has no
            	// catch. IsMatch is unanchored, so "Mail" matches any key containing it; use
            	// "^Mail" to match a prefix.
            	regex = new Regex(keyPattern);
            }
            // Added before the loop, so the empty entry is always first.
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            if (appSettings != null){
            	bool match;
                foreach (string key in appSettings.AllKeys){
                	match = true;
					if (regex != null)						
						match = regex.IsMatch(key);
					if (match)
                        list.Add(new LookupValue(key, key));
				}
            }
            return list;
        }
        
        /// <summary>
        /// Returns a LookupValues list from key values pairs in the
        /// given configuration section.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigValues(string section)
        {
            return GetConfigValues(section,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigValues(string section, string emptyText)
        {
        	return GetConfigValues(section,emptyText,null);
        }
        
        /// <summary>
        /// Optionally keyPattern will filter the key list.
        /// </summary>
        /// <param name="section">String name of the ConfigurationManager section.</param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <param name="keyPattern">Regualet expression pattern for filtering keys.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetConfigValues(string section, string emptyText,string keyPattern)
        {
            ArrayList list = new ArrayList();
            // Same rules as GetConfigKeys: non-NameValueCollection sections give an empty list
            // apart from the empty entry.
            NameValueCollection appSettings = ConfigurationManager.GetSection(section) as NameValueCollection;
            Regex regex = null;
            if (keyPattern != null){
            	regex = new Regex(keyPattern);
            }
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            if (appSettings != null){
            	bool match;
                foreach (string key in appSettings.AllKeys){
                	match = true;
					if (regex != null)						
						match = regex.IsMatch(key);
					if (match)
                        list.Add(new LookupValue(appSettings[key], key));
				}
            }
            return list;
        }
        
        /// <summary>
        /// Returns a LookupValues list of the subwebs in the given site.
        /// </summary>
        /// <param name="web"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetSubwebs(SPWeb web)
        {
        	return GetSubwebs(web,null);
        }
        
        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetSubwebs(SPWeb web, string emptyText)
        {
            ArrayList list = new ArrayList();
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            // Every SPWeb in this collection is disposed right after its ID and title are read, so
            // nothing here keeps a reference to an open web.
            SPWebCollection subWebs = web.GetSubwebsForCurrentUser();
            foreach (SPWeb subWeb in subWebs){
            	try{
                    // Subweb IDs are formatted without braces, unlike list and view IDs below.
                    list.Add(new LookupValue(subWeb.ID.ToString(), subWeb.Title));
				}finally{
					subWeb.Dispose();
				}
            }
            return list;
        }

        /// <summary>
        /// Returns a LookupValues list from all Lists that are not hidden.
        /// </summary>
        /// <param name="web"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetLists(SPWeb web)
        {
            return GetLists(web,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetLists(SPWeb web, string emptyText)
        {
            return GetLists(web,emptyText,false);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list and checkes for the hidden flag.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <param name="includeHidden">Whether or not a metalist should be returned.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetLists(SPWeb web, string emptyText, bool includeHidden)
        {
            ArrayList list = new ArrayList();
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            try{
            	SPListCollection onlyList = web.Lists;
            	// Set before enumeration so only lists the current user can access are returned.
            	onlyList.ListsForCurrentUser = true;
	            foreach (SPList oneList in onlyList)
	            {
	                if (includeHidden || !oneList.Hidden)
	                    list.Add(new LookupValue(oneList.ID.ToString("B"), oneList.Title));
	            }
            }catch{}
            return list;
        }

        /// <summary>
        /// Returns a LookupValues list from all Lists that are not hidden, have a certain type.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetListsOfType(SPWeb web, SPListTemplateType type)
        {
            return GetListsOfType(web, type,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetListsOfType(SPWeb web, SPListTemplateType type, string emptyText)
        {
        	return GetListsOfType(web,type,emptyText,false);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list and checkes for the hidden flag.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="type"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <param name="includeHidden">Whether or not a metalist should be returned.</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetListsOfType(SPWeb web, SPListTemplateType type, string emptyText, bool includeHidden)
        {
            ArrayList list = new ArrayList();
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            try{
            	SPListCollection onlyList = web.Lists;
            	onlyList.ListsForCurrentUser = true;
	            foreach (SPList oneList in onlyList)
	            {
	                // A list must pass the hidden check and match the template type to be added.
	                if (includeHidden || !oneList.Hidden)
	                    if (oneList.BaseTemplate == type)
	                        list.Add(new LookupValue(oneList.ID.ToString("B"), oneList.Title));
	            }
            }catch{}
            return list;
        }
        
        /// <summary>
        /// Returns a LookupValues list of all Views that are not hidden.
        /// </summary>
        /// <param name="list"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetViews(SPList list)
        {
            return GetViews(list,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetViews(SPList list, string emptyText)
        {
            ArrayList lookupList = new ArrayList();
            if (emptyText != null)
                lookupList.Add(new LookupValue(string.Empty, emptyText));
            try{
	            // Hidden views are always skipped; there is no overload to include them.
	            foreach (SPView oneView in list.Views)
	            {
	                if (!oneView.Hidden)
	                    lookupList.Add(new LookupValue(oneView.ID.ToString("B"), oneView.Title));
	            }
            }catch{}
            return lookupList;
        }
        
        /// <summary>
        /// Returns a LookupValues list of all Groups.
        /// </summary>
        /// <param name="web"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetGroups(SPWeb web)
        {
            return GetGroups(web,null);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetGroups(SPWeb web, string emptyText)
        {
            ArrayList groupList = new ArrayList();
            if (emptyText != null)
                groupList.Add(new LookupValue(string.Empty, emptyText));
            // No try block here, so errors while reading site groups reach the caller.
            foreach (SPGroup oneGroup in web.SiteGroups)
            {
                // Group IDs are integers, formatted as plain decimal text.
                groupList.Add(new LookupValue(oneGroup.ID.ToString(), oneGroup.Name, oneGroup.Description));
            }
            return groupList;
        }

        /// <summary>
        /// Returns a LookupValues list of all Fields that are not hidden.
        /// </summary>
        /// <param name="list"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetFields(SPList list)
        {
            return GetFields(list, null, true);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetFields(SPList list, string emptyText)
        {
            return GetFields(list, emptyText, true);
        }

        /// <summary>
        /// Optionally one can set a emptyText to be inserted at the beginning of the list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="emptyText">Optionaly an entry is created for empty values (settings don't have this.)</param>
        /// <param name="includeReadOnly"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList GetFields(SPList list, string emptyText, bool includeReadOnly)
        {
            ArrayList fieldList = new ArrayList();
            if (emptyText != null)
                fieldList.Add(new LookupValue(string.Empty, emptyText));
            try{
	            foreach (SPField oneField in list.Fields)
	            {
	                // Hidden fields are always skipped; includeReadOnly only controls read-only
	                // fields.
	                if (!oneField.Hidden)
	                    if (includeReadOnly || !oneField.ReadOnlyField)
	                        fieldList.Add(new LookupValue(oneField.InternalName, oneField.Title, oneField.Description));
	            }
            }catch{}
            return fieldList;
        }

        /// <summary>
        /// Returns the list sorted by keys
        /// </summary>
        /// <param name="list"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList Sort(IList list)
        {
            // Adapter wraps the given list instead of copying it, so sorting reorders the caller's
            // list in place and the returned object is a view over it.
            ArrayList al = ArrayList.Adapter(list);
            // Uses each element's own IComparable implementation.
            al.Sort();
            return al;
        }

        /// <summary>
        /// Returns the list sorted by keys
        /// </summary>
        /// <param name="list"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList SortByKey(IList list)
        {
            ArrayList al = ArrayList.Adapter(list);
            // An element that is not a LookupValue throws InvalidCastException during the sort.
            al.Sort(new KeyLookupValueComparer());
            return al;
        }

        /// <summary>
        /// Returns the list sorted by text values ("by Key" is default)
        /// </summary>
        /// <param name="list"></param>
        /// <returns>An IList of points of class LookupValue.</returns>
        public static IList SortByTitle(IList list)
        {
            ArrayList al = ArrayList.Adapter(list);
            // The empty entry moves along with the others, so it may no longer be first after
            // sorting.
            al.Sort(new TextLookupValueComparer());
            return al;
        }

        /// <summary>
        /// Compares LookupValues by their keys
        /// </summary>
        internal sealed class KeyLookupValueComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                // String.CompareTo compares culture-sensitively; a null Key on the left side
                // throws.
                return ((LookupValue)x).Key.CompareTo(((LookupValue)y).Key);
            }
        }

        /// <summary>
        /// Compares LookupValues by their text
        /// </summary>
        internal sealed class TextLookupValueComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                // A null Text on the left side throws NullReferenceException.
                return ((LookupValue)x).Text.CompareTo(((LookupValue)y).Text);
            }
        }
    }
}
