using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// Returns a existing page which is not new, withou manipulation.
	/// </summary>
	[Provisioning.Engine.SetupAction("ExistingPage")]
	public sealed class ExistingPageSetupAction : CompositePageSetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExistingPageSetupAction" /> class.
		/// </summary>
		public ExistingPageSetupAction()
			: base("ExistingPage")
		{
		}

		/// <summary>
		/// Template
		/// </summary>
		public string Template { get; set; }

		/// <summary>
		/// Returns always NULL to indicate that file is not new
		/// </summary>
		/// <param name="ctx">Context</param>
		/// <param name="folder">ParentFolder</param>
		/// <param name="fileName">FileName</param>
		/// <param name="name">Name</param>
		/// <returns></returns>
		protected override SPFile CreateItem(SetupContext ctx, SPFolder folder, string fileName, string name)
		{
			// Never creates a file. Every call returns null, so this action makes no new page and
			// leaves page creation to nothing.
			return null;
		}
	}
}
