using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using ComponentModel = System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using Logging = BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	/// <summary>
	/// Performs checking whether the html or aspx page contains any webpart inside.
	/// </summary>
	[SetupCondition("HasWebParts")]
	public sealed class HasWebpartsCondition : BaseHasWebpartsCondition
	{
		private static readonly Logging.ILog s_log = Logging.LogFactory.GetLogger(typeof (HasWebpartsCondition));
		public HasWebpartsCondition() : base("HasWebParts") { }

		private int min;
		private bool ignoreError;
		private bool ignoreVisible;
		private bool ignoreClosed;

		/// <summary>
		/// Specifies the minimum number of Webparts that must be found (default is 0)
		/// </summary>
		[ComponentModel.Browsable(true)]
		public int Min
		{
			get { return this.min; }
			set { this.min = value; }
		}

		/// <summary>
		/// Specifies if error web parts must be ignored (default is false)
		/// </summary>
		[ComponentModel.Browsable(true)]
		public bool IgnoreError
		{
			get { return this.ignoreError; }
			set { this.ignoreError = value; }
		}

		/// <summary>
		/// Specifies if webparts that are not visible must be ignored (default is false)
		/// </summary>
		[ComponentModel.Browsable(true)]
		public bool IgnoreVisible
		{
			get { return this.ignoreVisible; }
			set { this.ignoreVisible = value; }
		}

		/// <summary>
		/// Specifies if webparts that are closed must be ignored (default is false)
		/// </summary>
		[ComponentModel.Browsable(true)]
		public bool IgnoreClosed
		{
			get { return this.ignoreClosed; }
			set { this.ignoreClosed = value; }
		}

		/// <summary>
		/// Counts the web parts on the page after the optional filters and compares the count with
		/// Min.
		/// </summary>
		protected override bool CheckWebParts(SetupContext ctx, SPLimitedWebPartManager wpm)
		{
			if (wpm.WebParts == null && wpm.WebParts.Count == 0)
				return false;

			int count = 0;

			// With no filter set, the collection count is used without enumerating.
			if (!this.IgnoreClosed && !this.IgnoreError && !this.IgnoreVisible)
			{
				count = wpm.WebParts.Count;
			}
			else
			{
				foreach (WebPart webpart in wpm.WebParts)
				{
					if (this.IgnoreError)
					{
						if (WebPartUtility.IsErrorWebpart(webpart))
							continue;
					}

					// A closed part is skipped only when IgnoreClosed is set. IgnoreVisible
					// applies only to open parts and skips the hidden ones, so a closed hidden
					// part still counts when only IgnoreVisible is set.
					if (webpart.IsClosed ? this.IgnoreClosed : (this.IgnoreVisible && webpart.Hidden))
						continue;

					count++;
				}
			}

			// Min 0 means at least one part. For example, Min 0 with no parts fails, and Min 3
			// with three parts passes.
			if (this.Min == 0)
				return count > 0;
			return count >= this.Min;
		}
	}
}
