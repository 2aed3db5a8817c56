/*
 * Sets the web's alternate CSS URL from an evaluated setup property. It writes to the web only
 * when the new value differs from the current one. It returns Succeeded with a message, or Skipped
 * with a null message.
 */
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("AlternateCssUrl")]
	public sealed class AlternateCssUrlSetupAction : SetupAction
	{

		#region Constructors

		public AlternateCssUrlSetupAction()
			: base("AlternateCssUrl")
		{
		}
		#endregion

		private SetupProperty cssUrl;

		[Browsable (true)]
		public SetupProperty CssUrl
		{
			get { return cssUrl; }
			set { cssUrl = value; }
		}

		protected override SetupActionResult Execute(SetupContext ctx)
		{

			var web = ctx.Web;
			string url = ctx.Eval(CssUrl);

			bool applied = false;
			string message = null;

			// The comparison ignores case, so "/Style.css" against "/style.css" counts as
			// unchanged and Update is never called. A null URL against a set value counts as
			// different and is written.
			applied = (string.Compare(url, web.AlternateCssUrl, ignoreCase: true) != 0);

			if (applied)
			{
				web.AlternateCssUrl = url;

				UnsafeUpdates.Restore(web, () => web.Update());

				message = string.Format("Alternate CSS {0} applied", url);
			}

			SetupResultLevel resultLevel = SetupResultLevel.Skipped;
			if (applied)
			{
				resultLevel = SetupResultLevel.Succeeded;
			}

			return SetupActionResult.Create(resultLevel, message);
		}
	}
}
