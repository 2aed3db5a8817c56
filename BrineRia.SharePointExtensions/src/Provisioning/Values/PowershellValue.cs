/*
 * Runs a PowerShell script in a fresh runspace and turns its output into a setup value. GetValue
 * first requires the context's security features, then loads any listed assemblies once per
 * instance, picks the object for Scope and hands both to Run. Run exposes the context and that
 * object to the script as $setupctx and $setupobject. The script text comes from the Src file when
 * that file is non-empty, otherwise from Script. Any failure is logged and yields null.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	[DefaultProperty("Script")]
	[SetupValue("PSScript")]
	public sealed class PowershellScriptValue : BaseValue {
		private string scope;
		/// <summary>
		/// Null until EnsureAssemblies first runs; after that it caches the outcome, so a failed
		/// load makes every later evaluation of this instance return null without retrying.
		/// </summary>
		private bool? assembliesLoaded = null;

		public PowershellScriptValue()
			: base("PSScript") {
		}

		[Browsable(true)]
		public SetupProperty Script { get; set; }

		[Browsable(true)]
		public SetupProperty Src { get; set; }

		[Browsable(true)]
		public SetupProperty Assembly { get; set; }

		[Browsable(true)]
		public string Scope { get => scope; set => scope = value; }

		protected override object GetValue(SetupContext ctx, object oldValue) {
			if (!CommonUtility.AreSecurityFeaturesEnabled(ctx)) {
				ctx.Log.Error("Executing powershell scripts without elevation condition not allowed. ");
				return null;
			}

			if (!this.EnsureAssemblies(ctx)) {
				return null;
			}

			var obj = ctx.GetSubobjectForScope(this.Scope);

			return this.Run(ctx, obj);
		}

		public override string ToString() {
			var sb = new System.Text.StringBuilder();
			sb.Append("PS>");
			sb.Append(Script);
			return sb.ToString();
		}


		private object Run(SetupContext ctx, object ctxObj) {
			object result = null;

			Runspace rs = null;
			try {
				// A new runspace per evaluation keeps variables from one run out of the next; the
				// finally block disposes it on every path, including the early return for a
				// missing script.
				var state = InitialSessionState.CreateDefault();
				state.ThrowOnRunspaceOpenError = true;
				rs = RunspaceFactory.CreateRunspace(state);
				rs.Open();

				rs.SessionStateProxy.SetVariable("setupctx", ctx);
				rs.SessionStateProxy.SetVariable("setupobject", ctxObj);

				string text = null;
				if (Src != null) {
					var file = ctx.ResolvePath(ctx.Eval(Src));
					text = File.ReadAllText(file);
				}

				if (string.IsNullOrEmpty(text)) {
					text = ctx.Eval(Script);
				}

				if (string.IsNullOrEmpty(text)) {
					ctx.Log.Warn("Missing PSScript");
					return null;
				}


				using (var pl = rs.CreatePipeline(text)) {
					Assert.NotNull(pl, "no pipeline");

					Collection<PSObject> resultObjects = pl.Invoke();

					if (resultObjects != null) {
						ctx.Log.Debug($"Returned {resultObjects.Count} objects from script");
						// Zero objects give null, and one object gives its base object, except a
						// PSCustomObject, which also gives null; strings, primitives, enums and
						// all other types are returned unchanged.
						if (resultObjects.Count <= 1) {
							var outputitem = resultObjects.Count == 1 ? resultObjects[0] : null;
							var val = outputitem?.BaseObject;

							if (val == null) {
								result = null;
							}
							else if (val is string || val.GetType().IsPrimitive || val.GetType().IsEnum) {
								result = val;
							}
							else if (val is PSCustomObject) {
								ctx.Log.Debug("Ignore PSCustomObject");
							}
							else {
								result = val;
							}
						}else {
							// Two or more objects become an ArrayList of base objects with nulls
							// and PSCustomObjects dropped, so the list can end up shorter than the
							// output or empty.
							var list = new ArrayList();
							foreach (var outputitem in resultObjects) {
								if (outputitem == null) {
									continue;
								}
								var val = outputitem.BaseObject;

								if (val == null || val is PSCustomObject) {
									continue;
								} else {
									list.Add(val);
								}
							}
							result = list;
						}
					}
				}
			}
			catch (Exception ex) {
				ctx.Log.Warn("Failed to run powershell value", ex);
			}
			finally {
				if (rs != null) {
					rs.Dispose();
				}
			}

			return result;
		}

		private bool EnsureAssemblies(SetupContext ctx) {
			if (this.assembliesLoaded.HasValue) {
				return this.assembliesLoaded.Value;
			}

			// default to true
			this.assembliesLoaded = true;

			// Already ensured or nothing to do
			if (this.Assembly == null) {
				return this.assembliesLoaded.Value;
			}

			// Each name is passed to Assembly.Load; a name that fails is logged and marks the
			// whole set as failed, but the remaining names are still attempted.
			var assemblies = SetupProperty.GetValueAsStringCollection(Assembly, ctx, false);
			if (assemblies != null) {
				foreach (var a in assemblies) {
					try {
						System.Reflection.Assembly.Load(a);
					}
					catch (Exception ex) {
						ctx.Log.Warn($"Failed to load assembly {a}", ex);
						// fail
						this.assembliesLoaded = false;
					}
				}
			}

			return this.assembliesLoaded.Value;
		}
	}
}
