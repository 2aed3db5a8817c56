using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	/// <summary>
	/// Helper methods for supporting multilanguage
	/// </summary>
	internal static class CultureUtilityEx
	{
		/// <summary>
		/// Get the site's cultures.
		/// </summary>
		/// <param name="sctx"></param>
		/// <returns></returns>
		internal static IList<CultureInfo> GetServerLanguages(SetupContext sctx)
		{
			// These are the languages installed for the site's compatibility level, not only those
			// enabled on a web.
			SPLanguageCollection langs = SPLanguageSettings.GetGlobalInstalledLanguages(sctx.Site.CompatibilityLevel);
			IList<CultureInfo> cultures = new List<CultureInfo>();
			foreach (SPLanguage lang in langs)
				cultures.Add(CultureInfo.GetCultureInfo(lang.LCID));

			return cultures;
		}

		internal static bool UseWebCulture(string culturesString)
		{
			return String.IsNullOrEmpty(culturesString);
		}

		internal static bool CompareStrings(string str1, string str2)
		{
			CompareInfo comp = CultureInfo.InvariantCulture.CompareInfo;

			// Comparison is invariant and case-insensitive, so "ABC" matches "abc".
			return 0 == comp.Compare(str1, str2, CompareOptions.IgnoreCase);

		}


		/// <summary>
		/// Get the cultures from the given property value.
		/// If the property contains no value then by default use only language
		/// </summary>
		/// <param name="web">the on to get the languages from</param>
		/// <param name="culturesString">the property value, might be empty</param>
		/// <returns>List of CultuteInfo to use</returns>
		public static IList<CultureInfo> GetLanguagesOrSupported(SPWeb web, string culturesString, bool languageAsDefault)
		{
			// "." behaves like an empty value, and "*" selects every UI culture the web supports.
			// Any other value is parsed by CultureUtility.GetLanguages. Null is returned only for
			// an empty value or "." when languageAsDefault is false.
			if (string.IsNullOrEmpty(culturesString) || culturesString == ".")
			{
				if (false == languageAsDefault)
					return null;
				return new List<CultureInfo>() { CultureInfo.GetCultureInfo((int)web.Language) };
			}
			else if (culturesString == "*")
				return new List<CultureInfo>(web.SupportedUICultures);

			return CultureUtility.GetLanguages(culturesString);
		}

		/// <summary>
		/// Overload to SetupContext for convenience
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="codeToRun"></param>
		internal static void RunWithWebCulture(
			SetupContext ctx, CultureUtility.CultureCodeToRunDelegate codeToRun)
		{
			if (ctx == null)
				throw new ArgumentNullException("ctx");
			CultureUtility.RunWithWebCulture(ctx.Web, codeToRun);
		}

		/// <summary>
		/// Overload to SetupContext for convenience
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="codeToRun"></param>
		internal static T RunWithWebCulture<T>(
			SetupContext ctx, Func<T> codeToRun)
		{
			if (ctx == null)
				throw new ArgumentNullException("ctx");
			return RunWithWebCulture<T>(ctx.Web, codeToRun);
		}

		/// <summary>
		/// Overload to RunWithCulture(CultureInfo, CultureInfo, Func(Of T), T)
		/// Uses the Locale and UICulture of the current web.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="codeToRun"></param>
		internal static T RunWithWebCulture<T>(SPWeb web, Func<T> codeToRun)
		{
			if (web == null)
				throw new ArgumentNullException("web");
			if (codeToRun == null)
				throw new ArgumentNullException("codeToRun");

			CultureInfo uiCulture = web.UICulture;
			// The web's Locale becomes the formatting culture and its UICulture the resource
			// culture.
			return RunWithWebCulture<T>(web.Locale, uiCulture, codeToRun);
		}

		/// <summary>
		/// Overload to RunWithCulture(CultureInfo, CultureInfo, Func(Of T), T)
		/// Uses the same culture for machine culture and UI culture
		/// </summary>
		/// <param name="culture"></param>
		/// <param name="codeToRun"></param>
		internal static T RunWithWebCulture<T>(CultureInfo culture, Func<T> codeToRun)
		{
			if (culture == null)
				throw new ArgumentNullException("culture");

			return RunWithWebCulture<T>(culture, culture, codeToRun);
		}

		/// <summary>
		/// Runs the given delegate method with the defined UI culture.
		/// Resets the culture back once the method is executed.
		/// 
		/// The method is merely overloaded to allow different UI and machine Culture info
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="culture"></param>
		/// <param name="uiCulture"></param>
		/// <param name="codeToRun"></param>
		internal static T RunWithWebCulture<T>(
			CultureInfo culture, CultureInfo uiCulture, Func<T> codeToRun)
		{

			if (codeToRun == null)
				throw new ArgumentNullException("codeToRun");


			T val = default(T);

			// Save current culture and UI culture
			CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
			// Both cultures are captured before the change so the finally block can restore them
			// even when codeToRun throws.
			CultureInfo oldUICulture = Thread.CurrentThread.CurrentUICulture;

			try
			{
				// Change culture
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = uiCulture;

				// Is currently changed to the requested culture!
				val = codeToRun();
			}
			catch
			{
				throw;
			}
			finally
			{
				// Reset culture AGAIN back to the original culture
				Thread.CurrentThread.CurrentCulture = oldCulture;
				Thread.CurrentThread.CurrentUICulture = oldUICulture;
			}

			return val;
		}
		/// <summary>
		/// Updates a user resource for all given cultures
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="prop"></param>
		/// <param name="resource"></param>
		/// <param name="languages">The languages to update/translate</param>
		/// <returns>true if the UserResource was updated</returns>
		internal static bool UpdateUserResource(
			SetupContext ctx, SetupProperty prop, SPUserResource resource, string languages)
		{
            // Because languageAsDefault is true, an empty or "." value yields the web's default
            // language instead of null.
            IList<CultureInfo> cultures = GetLanguagesOrSupported(ctx.Web, languages, /* languageAsDefault */ true);
			if (cultures == null)
				return false;

			return UpdateUserResource(ctx, prop, resource, cultures);
		}
		/// <summary>
		/// Updates a user resource for all given cultures
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="prop"></param>
		/// <param name="resource"></param>
		/// <param name="cultures">The cultures to update/translate</param>
		/// <returns>true if the UserResource was updated</returns>
		internal static bool UpdateUserResource(
			SetupContext ctx, SetupProperty prop,
			SPUserResource resource, IList<CultureInfo> cultures)
		{
			bool changed = false;
			// ctx.Culture is switched per culture so that Eval sees it, and it is restored in
			// finally even when Eval throws.
			CultureInfo oldCulture = ctx.Culture;
			try
			{
				bool valueChanged;
				string val, evalResult;
				foreach (CultureInfo culture in cultures)
				{
					// Each culture is evaluated against its own current value. Only cultures whose
					// value changed are written back.
					val = resource.GetValueForUICulture(culture);
					ctx.Culture = culture;
					// Eval Property
					evalResult = ctx.Eval(prop, val, out valueChanged);
					if (valueChanged)
					{
						resource.SetValueForUICulture(culture, evalResult);
						ctx.Log.Debug(String.Format(
							"Changed Resource to {0} for culture {1}.", evalResult, culture.DisplayName));
						changed = true;
					}
				}
			}
			finally
			{
				ctx.Culture = oldCulture;
			}
			// True when at least one culture's value was changed.
			return changed;
		}
	}
}
