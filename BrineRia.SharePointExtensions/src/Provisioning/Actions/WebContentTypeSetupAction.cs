/*
 * Finds a content type on the context web by id and creates it when it is absent and a Name is
 * set. It then runs the nested actions against that content type. The content type is saved only
 * when those actions report changes.
 */
using Microsoft.SharePoint;
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("WebContentType")]
	public sealed class WebContentTypeSetupAction : CompositeSetupAction
	{
		public WebContentTypeSetupAction()
			: base("WebContentType")
		{
		}

		[Browsable(true)]
		public string Id
		{
			get;
			set;
		}

		[Browsable(true)]
		public SetupProperty Name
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

		[Browsable(true)]
		public SetupProperty Group
		{
			get;
			set;
		}

		public bool? PushChanges
		{
			get;
			set;
		}

		protected override SetupActionResult ExecuteLoop(SetupContext ctx)
		{
			SPWeb web = ctx.Web;

			var ctid = ContentTypeUtility.TryGetContentTypeId(this.Id);

			SPContentType ct = null;
			try
			{
				// A failing lookup is logged as a warning and treated the same as not found.
				ct = web.ContentTypes[ctid];
			}
			catch (Exception ex)
			{
				ctx.Log.Warn(string.Format("Content Type {0} not found", this.Id), ex);
			}
			if (ct == null)
			{
				ct = this.TryCreate(ctx, ctid);
			}

			SetupActionResult result = null;

			if (ct != null)
			{
				ctx.Log.Info(string.Format("Execute Content Type {0} ({1}) ...", this.Id, ct.Name));
				result = base.ExecuteSubactionsForObject(ctx, ct);

				if (SetupActionResult.HasChanges(result))
				{
					ctx.Log.Info(string.Format("Updating content type {0}", ct.Name));
					bool pc = true;
					// Without PushChanges the update also pushes the changes to child content
					// types; false limits the update to this one.
					if (this.PushChanges.HasValue)
						pc = this.PushChanges.Value;
					ct.Update(pc);
				}
			}

			return result;
		}


		private SPContentType TryCreate(SetupContext ctx, SPContentTypeId ctid)
		{
			// With no Name the type cannot be created, so the action ends with a null result.
			if (this.Name == null) return null;

			var web = ctx.Web;
			var name = ctx.Eval(this.Name);

			var ct = new SPContentType(ctid, web.ContentTypes, name);
			web.ContentTypes.Add(ct);
			return ct;
		}
	}
}
