using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq.Expressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace BrineRia.SharePointExtensions
{
    public static class CultureUtility
    {
        /// <summary>
        /// Returns true when the specified Language is installed on the farm level.
        /// </summary>
        /// <param name="lcid">LCID of the checked language</param>
        /// <returns><em>true</em> if the language is supported; otherwise, <em>false</em>.</returns>
        public static bool IsLanguageInstalled(int lcid)
        {
            bool found = false;

            // The argument is the compatibility level whose installed languages are listed. The
            // scan stops at the first matching LCID.
            SPLanguageCollection coll = SPLanguageSettings.GetGlobalInstalledLanguages(16);
            foreach (SPLanguage lang in coll)
            {
                if (lang.LCID == lcid)
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns a list of server languages.
        /// </summary>
        public static IList<CultureInfo> GetServerLanguages()
        {
            // GetCultureInfo returns cached read-only instances, so the listed cultures cannot be
            // modified.
            SPLanguageCollection coll = SPLanguageSettings.GetGlobalInstalledLanguages(15);
            IList<CultureInfo> list = new List<CultureInfo>();

            foreach (SPLanguage lang in coll)
            {
                list.Add(CultureInfo.GetCultureInfo(lang.LCID));
            }

            return list;
        }

        public static string GetLanguageName(uint lcid)
        {
            // The uint is cast unchecked, so values above int.MaxValue become negative and
            // GetCultureInfo throws. For example, 1033 gives "en".
            CultureInfo culture = CultureInfo.GetCultureInfo((int)lcid);
            return culture.TwoLetterISOLanguageName;
        }

        public static CultureInfo GetLanguage(string cultureInfo)
        {
            CultureInfo culture;
            int lcid;

            // A purely numeric string is taken as an LCID ("1033" gives LCID 1033); anything else
            // is taken as a culture name. A name that matches no culture throws
            // CultureNotFoundException.
            if (int.TryParse(cultureInfo, out lcid))
            {
                culture = new CultureInfo(lcid);
            }
            else
            {
                culture = new CultureInfo(cultureInfo);
            }

            return culture;
        }

        public static IList<CultureInfo> GetLanguages(string culturesString)
        {
            IList<CultureInfo> langs = new List<CultureInfo>();
            // Parts are neither trimmed nor filtered, so each piece between separators, including
            // empty ones, goes to GetLanguage as is; duplicates are kept and the order of the
            // string is preserved.
            string[] sep = culturesString.Split(new char[] { ',', ';' });
            CultureInfo culture;

            foreach (string s in sep)
            {
                culture = GetLanguage(s);
                langs.Add(culture);
            }

            return langs;
        }


        #region culture scope

        /// <summary>
        /// Executes the cultured.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="codeToRun">The code to run.</param>
        /// <remarks>Disaster! <see cref="Microsoft.SharePoint.SPWeb.Locale"/> and <see cref="Microsoft.SharePoint.SPWeb.Language"/> returns the LCID of the default language!
        /// Only <see cref="Microsoft.SharePoint.SPWeb.UICulture"/> returns the correct locale!
        /// </remarks>
        public static void RunWithWebCulture(SPWeb web, CultureCodeToRunDelegate codeToRun)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (codeToRun == null)
            {
                throw new ArgumentNullException("codeToRun");
            }

            CultureInfo uiCulture = web.UICulture;
            // The web's Locale drives formatting, while its UICulture drives resources.
            CultureUtility.RunWithCultureScope(web.Locale, uiCulture, codeToRun);
        }

        /// <summary>
        /// Executes the cultured.
        /// </summary>
        /// <param name="culture">The culture info.</param>
        /// <param name="codeToRun">The code to run.</param>
        public static void RunWithCultureScope(CultureInfo culture, CultureCodeToRunDelegate codeToRun)
        {
            if (culture == null)
            {
                throw new ArgumentNullException("culture");
            }

            RunWithCultureScope(culture, culture, codeToRun);
        }

        /// <summary>
        /// Executes the cultured.
        /// </summary>
        /// <param name="culture">The culture.</param>
        /// <param name="uiCulture">The UI culture.</param>
        /// <param name="codeToRun">The code to run.</param>
        public static void RunWithCultureScope(CultureInfo culture, CultureInfo uiCulture, CultureCodeToRunDelegate codeToRun)
        {
            if (codeToRun == null)
            {
                throw new ArgumentNullException("codeToRun");
            }

            // Both cultures are captured before anything is changed, so the finally block restores
            // them even if assigning a null culture throws.
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            CultureInfo currentUiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;

                codeToRun();
            }
            catch
            {
                throw;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
                Thread.CurrentThread.CurrentUICulture = currentUiCulture;
            }
        }

        /// <summary>
        /// Executes the cultured.
        /// </summary>
        /// <param name="uiCulture">The UI culture.</param>
        /// <param name="codeToRun">The code to run.</param>
        public static void RunInUICultureScope(CultureInfo uiCulture, CultureCodeToRunDelegate codeToRun)
        {
            //backup
            CultureInfo currentCulture = CultureInfo.CurrentUICulture;
            // There is no null check here, so a null codeToRun throws only after the UI culture is
            // switched; the finally block still restores it.
            try
            {
                //scope
                Thread.CurrentThread.CurrentUICulture = uiCulture;

                //execute
                codeToRun();
            }
            finally
            {
                //restore
                Thread.CurrentThread.CurrentUICulture = currentCulture;
            }
        }

        /// <summary>
        /// Executes the cultured for all supported UI cultures.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="codeToRun">The code to run.</param>
        public static void RunForAllSupportedUICultures(SPWeb web, CultureCodeToRunDelegate codeToRun)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (codeToRun == null)
            {
                throw new ArgumentNullException("codeToRun");
            }

            CultureInfo currentUiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The UI culture is switched per iteration and restored only once, after the loop.
                // If codeToRun throws, the remaining cultures are skipped. An empty collection
                // means codeToRun never runs.
                foreach (CultureInfo ci in web.SupportedUICultures)
                {
                    Thread.CurrentThread.CurrentUICulture = ci;

                    codeToRun();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = currentUiCulture;
            }
        }

        /// <summary>
        /// Determines whether the culture is supported by the web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="cultureInfo">The culture info.</param>
        public static bool IsCultureSupported(SPWeb web, string cultureInfo)
        {
            // Unlike GetLanguage, this accepts only a culture name; a numeric LCID string is not
            // parsed as an LCID.
            CultureInfo ci = new CultureInfo(cultureInfo);
            return IsCultureSupported(web, ci);
        }

        /// <summary>
        /// Determines whether the culture is supported by the web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="ci">The ci.</param>
        public static bool IsCultureSupported(SPWeb web, CultureInfo ci)
        {
            bool result = false;

            foreach (CultureInfo cii in web.SupportedUICultures)
            {
                // Cultures are matched by LCID, not by reference or name.
                if (cii.LCID == ci.LCID)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Method delegate enabling SharePoint Culture-Api
        /// </summary>
        public delegate void CultureCodeToRunDelegate();

        #endregion

    }
}
