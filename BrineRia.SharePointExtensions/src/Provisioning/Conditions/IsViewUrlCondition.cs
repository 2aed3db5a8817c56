/*
 * Passes when the current view's URL, taken relative to its list's root folder, matches the
 * regular expression in Pattern, ignoring case.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System.Text.RegularExpressions;
using System;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// This condition returns 'true' if the view URL matches the specified pattern
	/// </summary>
	[SetupCondition("IsViewUrl")]
	public sealed class IsViewUrlCondition : ViewCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof(IsViewUrlCondition));
		public IsViewUrlCondition() : base("IsViewUrl") { }

		private string pattern;
		private Regex patternRegex;

		[ComponentModel.Browsable(true)]
		public string Pattern
		{
			get { return pattern; }
			set { pattern = value; }
		}

		protected override bool CheckView(SetupContext ctx, SPView view)
		{
			// IsMatch finds the pattern anywhere in the relative URL unless the pattern is
			// anchored.
			bool retVal = this.PatternRegex.IsMatch(GetViewUrl(view));
			return retVal;
		}

		/// <summary>
		/// The regex is built once from Pattern on first use and then reused. Setting Pattern
		/// afterwards leaves the earlier regex in place.
		/// </summary>
		private Regex PatternRegex
		{
			get
			{
				if (patternRegex == null)
				{
					patternRegex = new Regex(Pattern, RegexOptions.IgnoreCase);
				}
				return patternRegex;
			}
		}

		/// <summary>
		/// Strips the root folder and the separator after it. For example, view URL
		/// "Lists/Tasks/AllItems.aspx" with root folder "Lists/Tasks" gives "AllItems.aspx". A URL
		/// outside the root folder is returned unchanged.
		/// </summary>
		private static string GetViewUrl(SPView view)
		{
			string url = view.Url;
			SPList list = view.ParentList;
			string listUrl = list.RootFolder.Url;

			if (url.StartsWith(listUrl, StringComparison.OrdinalIgnoreCase))
			{
				url = url.Substring(listUrl.Length + 1);
			}
			return url;
		}
	}
}
