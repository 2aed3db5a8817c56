using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	/// <summary>
	/// SetupAction für Sub-Felder
	/// </summary>
	[SetupAction("WebFields")]
	public sealed class WebFieldsSetupAction : CompositeSetupAction
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WebFieldsSetupAction" /> class.
		/// </summary>
		public WebFieldsSetupAction()
			: base("WebFields")
		{
		}

		/// <summary>
		/// Ausführung
		/// </summary>
		/// <param name="ctx">Kontext</param>
		/// <returns>Ergebnis</returns>
		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			// Runs only the child actions with the unchanged context and sets no field object of
			// its own.
			return this.ExecuteSubactions(ctx);
		}
	}
}
