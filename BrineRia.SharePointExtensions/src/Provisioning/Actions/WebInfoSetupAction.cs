/*
 * Sets the title and description of the context web and saves the web only when one of them
 * changed. Depending on Cultures it either writes the plain properties under the web's culture or
 * updates the localized resources for a set of languages.
 */
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Changes properties of web like title or description.
	/// </summary>
	[SetupAction("WebInfo")]
	public sealed class WebInfoSetupAction : SetupAction
	{
		public WebInfoSetupAction() : base("WebInfo")
		{
		}

		public string Cultures
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Title
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Description
		{
			get;
			set;
		}

		protected override SetupActionResult Execute(SetupContext ctx)
		{
			bool updateRequired = this.UpdateSubweb(ctx, ctx.Web);

			return SetupActionResult.Create(updateRequired);
		}


		private bool UpdateSubweb(SetupContext ctx, SPWeb web)
		{
			bool updateRequired = false;

			if (CultureUtilityEx.UseWebCulture(this.Cultures))
			{
				// Set title and description (by current culture)
				CultureUtilityEx.RunWithWebCulture(ctx, () =>
				{
					// The closure sets the outer flag, so changes made here reach the save check
					// below.
					if (this.Title != null)
					{
						var title = ctx.Eval(this.Title);
						if (web.Title != title)
						{
							web.Title = title;
							updateRequired = true;
						}
					}

					if (this.Description != null)
					{
						var description = ctx.Eval(this.Description);
						if (web.Description != description)
						{
							web.Description = description;
							updateRequired = true;
						}
					}
				});
			}
			else 
			{
				// The languages come from the web and the Cultures setting; each resource call
				// reports whether it changed anything.
				var cultures = CultureUtilityEx.GetLanguagesOrSupported(ctx.Web, this.Cultures, true);

				// Sets the CurrentUICulture to languages that occur in web + in setup.
				// Thus single Title / Description setups will be translated.

				if (this.Title != null)
				{
					updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, this.Title, web.TitleResource, cultures);
				}
				if (this.Description != null)
				{
					// The |= keeps a title change from being lost when the description resource is
					// unchanged.
					updateRequired |= CultureUtilityEx.UpdateUserResource(ctx, this.Description, web.DescriptionResource, cultures);
				}
			}
			
			if (updateRequired)
			{
				// Only a real change reaches Update, so repeated runs leave an unchanged web
				// alone.
				UnsafeUpdates.Restore(web, () =>
				{
					web.Update();
				});
			}
			return updateRequired;
		}
	}
}
