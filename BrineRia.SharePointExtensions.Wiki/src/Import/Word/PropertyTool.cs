/*
 * Stores and reads the Word import settings in the property bag of a SharePoint folder. Style
 * mappings live under the key StylePropertyPrefix + "." + Word style name, with the value
 * "Title|CSSName|OriginFile". Split and strip modes live under ConfigPropertyPrefix keys, each
 * holding the enum's integer as text. Every Write method builds its key the same way as the
 * matching Read method, so a written value reads back, and each write ends with folder.Update() to
 * persist it. DemoBag is a sample Hashtable in that layout, usable with the read methods that take
 * a Hashtable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    internal static class PropertyTool
    {
        /// <summary>
        /// Sample property bag, built on first access and shared by all callers through the static
        /// DemoBag; the setter replaces it.
        /// </summary>
        private static Hashtable demoPropBag;

        internal static Hashtable DemoBag
        {
            get
            {
                if (demoPropBag == null)
                {
                    demoPropBag = new Hashtable();

                    // Sample entries follow the stored layout: for ".heading1" the value "||"
                    // splits into three empty parts, StripFooter "1" reads back as
                    // StripMode.Always and StripTOC "3" as StripMode.User.
                    demoPropBag.Add(StyleMapping.StylePropertyPrefix + ".initMaps", "|MyCSSSubClass|");
                    demoPropBag.Add(StyleMapping.StylePropertyPrefix + ".strongEmphasis", "starke Betonung||none");
                    demoPropBag.Add(StyleMapping.StylePropertyPrefix + ".weakEmphasis", "schwache Betonung|ExtraBold|unknown");
                    demoPropBag.Add(StyleMapping.StylePropertyPrefix + ".heading1", "||");
                    demoPropBag.Add(StyleMapping.ConfigPropertyPrefix + ".StripFooter", "1");
                    demoPropBag.Add(StyleMapping.ConfigPropertyPrefix + ".StripCoverpage", "1");
                    demoPropBag.Add(StyleMapping.ConfigPropertyPrefix + ".StripTOC", "3");
                }
                return demoPropBag;
            }
            set { demoPropBag = value; }
        }

        /// <summary>
        /// Builds the style list from every key that starts with StylePropertyPrefix, handing out
        /// Ids from 1 in the order the Hashtable enumerates its keys.
        /// </summary>
        internal static List<StyleMapping> ReadStylesFromPropertyBag(SPFolder folder)
        {
            Hashtable props = folder.Properties;
            int idCounter = 1;
            List<StyleMapping> list = new List<StyleMapping>();
            foreach (Object key in props.Keys)
            {
                if (key.ToString().StartsWith(StyleMapping.StylePropertyPrefix))
                {
                    // Skips the prefix plus one character, which is the dot that the write methods
                    // put between the prefix and the style name.
                    String styleName = key.ToString().Substring(StyleMapping.StylePropertyPrefix.ToString().Length + 1);
                    String styleData = props[key] as string;
                    String styleTitle = String.Empty;
                    String cssClass = String.Empty;
                    String originFile = String.Empty;
                    // Missing parts become empty strings; for example, "Title|<h2>" gives Title
                    // "Title", CSSName "<h2>" and an empty OriginFile.
                    String[] styleSplit = styleData.Split('|');
                    styleTitle = styleSplit.Length > 0 ? styleSplit[0] : String.Empty;
                    cssClass = styleSplit.Length > 1 ? styleSplit[1] : String.Empty;
                    originFile = styleSplit.Length > 2 ? styleSplit[2] : String.Empty;
                    list.Add(new StyleMapping { WordStyleName = styleName, CSSName = cssClass, Id = idCounter, Title = styleTitle, OriginFile = originFile });
                    idCounter++;
                }
            }
            // No matching key means the folder was never configured, so the seven built-in
            // mappings are returned and also written to the folder; a first read therefore changes
            // the folder.
            if (list.Count == 0)
            {
                list = GetDefaultValues();
                WriteStylesIntoPropertyBag(list, folder);
            }
            return list;
        }

        private static List<StyleMapping> GetDefaultValues()
        {
            List<StyleMapping> list;
            list = new List<StyleMapping>()
                {
                    new StyleMapping() { WordStyleName = "Heading 1", CSSName = "<h1>", Id = 1, Title = "Heading 1", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Heading 2", CSSName = "<h2>", Id = 2, Title = "Heading 2", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Heading 3", CSSName = "<h3>", Id = 3, Title = "Heading 3", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Heading 4", CSSName = "<h4>", Id = 4, Title = "Heading 4", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Heading 5", CSSName = "<h5>", Id = 5, Title = "Heading 5", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Heading 6", CSSName = "<h6>", Id = 6, Title = "Heading 6", OriginFile = "[builtin]"},
                    new StyleMapping() { WordStyleName = "Standardtext", CSSName = "<p>", Id = 7, Title = "Standardtext", OriginFile = "[builtin]"}
                };
            return list;
        }

        /// <summary>
        /// Removes one mapping under the same key WriteStylesIntoPropertyBag builds; Update runs
        /// even when the key was absent.
        /// </summary>
        internal static void DeleteStylesIntoPropertyBag(StyleMapping style, SPFolder folder)
        {
            String propName;
            propName = String.Format("{0}.{1}", StyleMapping.StylePropertyPrefix, style.WordStyleName);
            if (folder.Properties.ContainsKey(propName))
                folder.Properties.Remove(propName);
            folder.Update();
        }

        /// <summary>
        /// Adds or overwrites each mapping in the list; entries already in the folder but not in
        /// the list are kept, so removal goes through DeleteStylesIntoPropertyBag.
        /// </summary>
        internal static void WriteStylesIntoPropertyBag(List<StyleMapping> list, SPFolder folder)
        {
            folder.ParentWeb.AllowUnsafeUpdates = true;
            String propName;
            String propValue;
            foreach (StyleMapping style in list)
            {
                propName = String.Format("{0}.{1}", StyleMapping.StylePropertyPrefix, style.WordStyleName);
                // The default Heading 1 mapping is stored as "Heading 1|<h1>|[builtin]", which the
                // split in ReadStylesFromPropertyBag turns back into the same three fields.
                propValue = String.Format("{0}|{1}|{2}", style.Title, style.CSSName, style.OriginFile);
                if (folder.Properties.ContainsKey(propName))
                {
                    folder.Properties[propName] = propValue;
                }
                else
                {
                    folder.AddProperty(propName, propValue);
                }
            }
            folder.Update();
            folder.ParentWeb.AllowUnsafeUpdates = false;
        }
        internal static SplitValue ReadSplitInfo(Hashtable propbag)
        {
            String propname;
            propname = String.Format("{0}.{1}", StyleMapping.ConfigPropertyPrefix, "SplitMode");
            if (propbag[propname] != null)
            {
                Int32 svalue = -1;
                // TryParse leaves 0 on failure, so a non-numeric value, 0 or a negative number all
                // fall through to SplitValue.Complete; a positive value is cast as is, so "2"
                // gives ByTitle.
                Int32.TryParse(propbag[propname].ToString(), out svalue);
                if (svalue > 0)
                    return (SplitValue)svalue;
            }
            return SplitValue.Complete;
        }
        /// <summary>
        /// Maps the StripProperty to its key (HeaderFooter uses "StripFooter") and returns the
        /// stored mode or a per-property default.
        /// </summary>
        internal static StripMode ReadStripInfo(Hashtable propbag, StripProperty prop)
        {
            String propname = StyleMapping.ConfigPropertyPrefix + ".";
            switch (prop)
            {
                case StripProperty.Coverpage:
                    propname = String.Format("{0}{1}", propname, "StripCoverpage");
                    break;
                case StripProperty.HeaderFooter:
                    propname = String.Format("{0}{1}", propname, "StripFooter");
                    break;
                case StripProperty.TOC:
                    propname = String.Format("{0}{1}", propname, "StripTOC");
                    break;
                default:
                    throw new InvalidEnumArgumentException("Not a valid property");
            }
            // Same parsing rule as ReadSplitInfo: "1" yields Always and "3" yields User.
            if (propbag[propname] != null)
            {
                int svalue = -1;
                Int32.TryParse(propbag[propname].ToString(), out svalue);
                if (svalue > 0)
                    return (StripMode)svalue;
            }
            // Defaults when no positive number is stored: header and footer are always stripped,
            // while TOC and cover page are left to the user.
            switch (prop)
            {
                case StripProperty.HeaderFooter:
                    return StripMode.Always; 
                case StripProperty.TOC:
                case StripProperty.Coverpage:
                default:
                    return StripMode.User;
            }
        }

        /// <summary>
        /// Stores the enum's integer as text so ReadSplitInfo can parse it; BySection is stored as
        /// "3".
        /// </summary>
        internal static void WriteSplitInfo(SPFolder folder, SplitValue value)
        {
            String propname;
            propname = String.Format("{0}.{1}", StyleMapping.ConfigPropertyPrefix, "SplitMode");
            if (folder.Properties[propname] == null)
            {
                folder.AddProperty(propname, ((Int32)value).ToString());
            }
            else
            {
                folder.Properties[propname] = ((Int32)value).ToString();
            }
            folder.Update();
        }
        /// <summary>
        /// Uses the same key mapping as ReadStripInfo, so the two switch blocks must stay in step;
        /// writing TOC with StripMode.Never stores "2" under the StripTOC key.
        /// </summary>
        internal static void WriteStripInfo(SPFolder folder, StripProperty prop, StripMode value)
        {
            String propname = StyleMapping.ConfigPropertyPrefix + ".";
            switch (prop)
            {
                case StripProperty.Coverpage:
                    propname = String.Format("{0}{1}", propname, "StripCoverpage");
                    break;
                case StripProperty.HeaderFooter:
                    propname = String.Format("{0}{1}", propname, "StripFooter");
                    break;
                case StripProperty.TOC:
                    propname = String.Format("{0}{1}", propname, "StripTOC");
                    break;
                default:
                    throw new InvalidEnumArgumentException("Not a valid property");
            }
            if (folder.Properties[propname] == null)
            {
                folder.AddProperty(propname, ((Int32)value).ToString());
            }
            else
            {
                folder.Properties[propname] = ((Int32)value).ToString();
            }
            folder.Update();
        }
    }
}
