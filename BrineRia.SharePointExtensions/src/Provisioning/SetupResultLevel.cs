namespace BrineRia.SharePointExtensions.Provisioning {
	/// <summary>
	/// SetupResultLevel
	/// </summary>
	public enum SetupResultLevel {
		Ignored = -2,
		NoChange = -1,
		Success = 0,
		Verbose = 1,
		Info	= 2,
		Warn	= 3,
		Error	= 4,
		Fatal	= 9,

		// names that the actions use for the levels above
		Skipped = Ignored,
		Exists = NoChange,
		/// <summary>
		/// Aliases share numeric values, so Created, Updated and Success cannot be told apart once
		/// stored.
		/// </summary>
		Default = Success,
		Created = Success,
		Updated = Success,
		Succeeded = Success,
		Successful = Success,
		ActionFailed = Error
	}

}
