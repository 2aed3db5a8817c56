/*
 * One selectable choice for a configuration parameter, holding a key, a display title and a value.
 */
namespace BrineRia.SharePointExtensions.Provisioning
{
	public sealed class SetupConfigurationParameterItem
	{
		/// <summary>
		/// Uses the title as the key too, so ("Blue", 1) gives key "Blue" and title "Blue".
		/// </summary>
		internal SetupConfigurationParameterItem(string title, object value)
			: this(title, title, value)
		{ }
		internal SetupConfigurationParameterItem(string key, string title, object value)
		{
			this.key = key;
			this.title = title;
			this.value = value;
		}

		private string key;

		public string Key
		{
			get { return this.key; }
			internal set { this.key = value; }
		}

		private string title;

		public string Title
		{
			get { return title; }
			internal set { this.title = value; }
		}

		private object value;

		public object Value
		{
			get { return this.value; }
			internal set { this.value = value; }
		}

	}
}
